using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Wraps System.Threading.Timer, so the callback runs on a pool thread. A call already queued
    /// when Dispose runs can still arrive, and the disposed flag drops it.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        //--------------------------------
        //USAGE:
        //	SOLNOTECTimer timer = new SOLNOTECTimer(delegate { ... }, 30, true, false);		//every 30 seconds, first in 30 seconds
        //	timer.Dispose();																	//the callback is not called again

        readonly Action callback;
        readonly Timer timer;
        volatile bool disposed = false;

        //--------------------------------

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediate)
        {
            this.callback = callback;

            TimeSpan interval = TimeSpan.FromSeconds(seconds);

            // A period of Timeout.InfiniteTimeSpan fires once. A zero interval also fires only
            // once, even with repeat. Negative seconds make this constructor throw.
            timer = new Timer(elapsed, null, immediate ? TimeSpan.Zero : interval, repeat ? interval : Timeout.InfiniteTimeSpan);
        }

        protected void elapsed(object state)
        {
            if (disposed) { return; }

            try
            {
                callback?.Invoke();
            }
            catch (Exception)
            {
                //the callback owns its errors; a throw here would end the process
            }
        }

        //--------------------------------

        public void Dispose()
        {
            // Set before timer.Dispose so a late pool callback sees it.
            disposed = true;

            timer.Dispose();
        }
    }
}
