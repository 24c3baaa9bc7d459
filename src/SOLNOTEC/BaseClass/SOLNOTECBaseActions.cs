/*
 * Every callback is a public delegate field that stays null until assigned, so a caller must check
 * for null before invoking one. Dispose is empty here and releases nothing.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    // Base of the device controllers: the events they raise towards the platform
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public Action onBegin;
        public Action onEnd;
        public Action onInvalidIP;
        public Action onInvalidLogin;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public bool isLinked;
        public bool isOnline;
        public int pollingSeconds;

        public virtual void Dispose()
        {
        }
    }
}
