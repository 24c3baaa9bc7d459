using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs onTimedout on a SOLNOTECTimer period, never concurrently with itself, and backs off
    /// after reported failures.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        //--------------------------------
        //CONTRACT:	act like poor man's priority queue versus SOLNOTECTimer
        //VERSION:	5.2.20250926

        //USAGE:
        //code to be polled is in 'Timedout' callback, it is called repeatedly using schedule input
        //if full polling takes more than 1 second to complate, please call 'PollNow' every second
        //it will not execute concurrently, it will wait
        //please do not start a thread and call PollNow in it
        //if comm channel operates on own thread, you can call synchronous command directly

        protected SOLNOTECTimer activeTimer = null;
        protected int generation = 0;                //avoids delayed resume if 'Start' called twice
        protected volatile Int32 timerRunning = 0;	//avoids reentrancy
        protected volatile Int32 timerRequired = 0;	//allows coalescing of PollNow requests
        protected object locked = new Object();		//mutual exclusion between Start/Stop/PollNow

        /// <summary>
        /// Positive Start values below this are raised to it. It is also the base interval for
        /// failures when no interval is configured.
        /// </summary>
        public int minimum = 30;                            //resume interval clamped between two values
        /// <summary>
        /// Ceiling for backoff; a configured interval above it becomes the ceiling instead.
        /// </summary>
        public int backoffMaximum = 300;

        protected int failureCount = 0;                     //consecutive failure counter
        /// <summary>
        /// The failure count stops here, which bounds the doubling loop in calculate.
        /// </summary>
        protected int failureMaximum = 16;                  //constraints backoff interval

        protected volatile bool isReady = false;            //polling is safe to be active
        protected int resumeValue = 0;                      //calculated resume interval

        protected int resumeSeconds = 0;                    //original parameter from Start

        //--------------------------------
        //event handlers, example:
        //	driver.polling.onTimedout = new Action(delegate () { protocol.Upload(delegate (string error, string response) { driver.ProtocolTimedout(error, response); } ); } );

        public Action onTimedout = null;
        public Action<string> onConsole = null;
        public Action<string, Exception> onException = null;

        //--------------------------------
        //LOW PRIORITY EXECUTION CONTROLS

        // When true, the timedout callback is enqueued on the per-scope queue, whose worker
        // thread runs at below-normal priority, instead of running directly on the timer thread.
        public bool lowPriority = true;

        // Default scope for instances created on the current thread.
        [ThreadStatic]
        public static object ambient;

        // Instances sharing a scope share one serialized worker queue.
        public object scope = ambient;

        // Watchdog threshold: if the per-scope worker has been executing the current
        // callback continuously for longer than this many seconds, the queue is replaced
        // by a fresh one under the same scope key and not-yet-started items are moved
        // into it. The watchdog is checked before new work is enqueued. Default 300 seconds.
        public static int stuckSeconds = 300;

        //scope keyed static registry, one worker queue per scope shared by all polling instances using it
        protected static readonly object registryLock = new object();
        protected static readonly object nullScope = new object();
        protected static readonly Dictionary<object, ScopeQueue> registry = new Dictionary<object, ScopeQueue>();

        protected static ScopeQueue scopeQueue(object scope)
        {
            //returns the worker queue for the scope, creating it on first use
            lock (registryLock)
            {
                ScopeQueue entry;
                // A null scope maps to nullScope, since a Dictionary cannot hold a null key.
                if (registry.TryGetValue(scope ?? nullScope, out entry)) { return entry; }

                entry = new ScopeQueue();
                entry.scope = scope;
                // Holds 1000 items; when it is full, TryEnqueue fails, and the poll is skipped.
                entry.queue = new PCQueue<Action>("polling/watchdog", ThreadPriority.BelowNormal, 1000);
                entry.queue.onDequeued = delegate (Action work)
                {
                    // started is written before busy, so a reader that sees busy set also sees
                    // this callback's start time.
                    Volatile.Write(ref entry.started, Environment.TickCount);
                    Volatile.Write(ref entry.busy, 1);
                    // busy is cleared even when work throws; PCQueue then swallows the exception.
                    try { work(); }
                    finally { Volatile.Write(ref entry.busy, 0); }
                };
                registry[scope ?? nullScope] = entry;
                return entry;
            }
        }

        public static void release(object scope)
        {
            //tears down the per-scope priority queue and its worker thread, useful in simple (one context) scenarios
            lock (registryLock)
            {
                ScopeQueue i;
                // release(null) does nothing; the queue for the null scope is not torn down here.
                if (scope == null) { return; }
                if (!registry.TryGetValue(scope, out i)) { return; }
                registry.Remove(scope);
                // Does not wait for a running callback. Items still queued are not moved and do
                // not run.
                i.queue.Stop(false);
            }
        }

        protected static bool watchdogCheck(object scope)
        {
            //replaces a stuck scope queue, moving its pending items to a fresh queue
            lock (registryLock)
            {
                ScopeQueue stuck;
                if (!registry.TryGetValue(scope ?? nullScope, out stuck) || Volatile.Read(ref stuck.busy) == 0) { return false; }
                // The int subtraction wraps, so elapsed time stays right across the TickCount
                // wraparound. Division truncates: 299,999 ms counts as 299 s, which is not yet
                // stuck at 300.
                if ((Environment.TickCount - Volatile.Read(ref stuck.started)) / 1000 < stuckSeconds) { return false; }

                registry.Remove(scope ?? nullScope);
                // scopeQueue takes registryLock again; Monitor locks are reentrant, so this does
                // not block.
                ScopeQueue fresh = scopeQueue(scope);

                Action pending;
                // The fresh queue is empty with the same capacity, so every pending item fits.
                while (stuck.queue.TryTake(out pending)) { fresh.queue.TryEnqueue(pending); }

                // The stuck thread is not interrupted; it ends once its current callback returns.
                stuck.queue.Stop(false);
                return true;
            }
        }

        //--------------------------------

        public void Start(int seconds)
        {
            //setup polling to run if seconds is positive, stop if zero or negative
            //called by connecting device driver to start

            if (onConsole != null) { onConsole(string.Format("polling/start/seconds={0}", seconds)); }

            // Zero and negative values pass unchanged and mean stop. With minimum 30, Start(5)
            // polls every 30 s and Start(60) every 60 s.
            if (seconds > 0 && seconds < minimum) { seconds = minimum; }

            lock (locked)
            {
                resumeSeconds = seconds;
                // A new Start clears any backoff.
                failureCount = 0;
                isReady = true;

                // Start(0) cancels the timer but leaves isReady set, so Failed can still schedule
                // backoff polls from minimum.
                timer(seconds);
            }
        }

        public void Stop()
        {
            //stop polling, kill the underlying timer, causes cease (Timedout never called)

            if (onConsole != null) { onConsole("polling/stop"); }

            lock (locked)
            {
                isReady = false;
                cancel();
            }

            Volatile.Write(ref timerRequired, 0);   //Stop cancels any pending pollNow
        }

        public void Dispose()
        {
            //IDisposable interface implementation for clean exits, etc

            if (onConsole != null) { onConsole("polling/dispose"); }

            Stop();
        }

        //--------------------------------

        public void PollNow()
        {
            //cause a poll cycle as soon as the previous one is complete, useful for synchronous fetch logic

            if (onConsole != null) { onConsole("polling/pollnow"); }

            lock (locked)
            {
                if (!isReady) { return; }
                // Restarts the period, so the next timed poll comes a full interval after this
                // forced one.
                timer(resumeValue);       //cancel current timer, setup new timer at current resume value
            }

            // The forced poll runs on a thread pool thread, and PollNow returns at once.
            ThreadPool.QueueUserWorkItem(pollQueued);
        }

        public void Failed()
        {
            //failure counter, used by computed resume for exponential backoff

            if (onConsole != null) { onConsole("polling/failed"); }

            lock (locked)
            {
                if (failureCount < failureMaximum) { failureCount++; }

                reset();
            }
        }

        public void Succeeded()
        {
            //success counter, used by computed resume for exponential backoff

            if (onConsole != null) { onConsole("polling/success"); }

            lock (locked)
            {
                failureCount = 0;

                reset();
            }
        }

        protected void reset()
        {
            //failure or success have changed the backoff calculation

            if (onConsole != null) { onConsole(string.Format("polling/reset/failures={0}", failureCount)); }

            // After Stop, the counters still change, but no timer is set.
            if (!isReady) { return; }

            int resume = calculate();                   //retrieves latest configured and iteration constraints value

            // An unchanged interval keeps the running timer and its phase.
            if (resume == resumeValue) { return; }      //no change

            if (onConsole != null) { onConsole(string.Format("resume/change/seconds={0}", resume)); }

            timer(resume);                              //reset to new resume value
        }

        protected int calculate()
        {
            //used to calculate the optimal polling time using the failure count and constraints

            if (onConsole != null) { onConsole("polling/calculate"); }

            bool unconfigured = resumeSeconds <= 0;

            if (unconfigured && failureCount == 0) { return 0; }    //polling valid but inactive

            // Failures with no configured interval back off from minimum.
            int configured = unconfigured ? minimum : resumeSeconds;

            int maximum = Math.Max(configured, backoffMaximum);

            int result = configured;

            // Doubles once per failure after the first, up to maximum. With configured 30 and
            // backoffMaximum 300, failure counts 0 or 1 give 30, 2 gives 60, 3 gives 120, 4 gives
            // 240, and 5 or more give 300.
            for (int i = 1; i < failureCount && result < maximum; i++, result = Math.Min(maximum, result*2)) { }

            return result;
        }

        protected int timer(int resume)
        {
            if (onConsole != null) { onConsole(string.Format("timer t:{0}", resume)); }

            cancel();

            // Recorded even when zero, so PollNow then cancels and does not rearm.
            resumeValue = resume;

            if (resume <= 0) { return generation; }     //polling valid but inactive

            int current = generation;

            // A fire from this timer counts only while generation still equals current.
            activeTimer = new SOLNOTECTimer(delegate { elapsed(current); }, resume, true, false);

            return current;
        }

        protected void cancel()
        {
            // Callers hold locked; elapsed reads generation without the lock.
            generation++;       //avoids delayed fire if had already occurred

            SOLNOTECTimer currentTimer = activeTimer;
            activeTimer = null;

            if (currentTimer != null) { currentTimer.Dispose(); }
        }

        protected void elapsed(int generation)
        {
            //avoids delayed fire if had already occurred
            if (generation != Volatile.Read(ref this.generation)) { return; }

            timerElapsed(false);
        }

        protected void timerElapsed(bool force)
        {
            // isReady is volatile and is checked without the lock.
            if (!isReady) { return; }               //shutdown

            //watchdog: see comment on the `stuckSeconds` field, replaces a stuck worker before enqueuing new work
            if (lowPriority && watchdogCheck(scope)) {
                if (onException != null) { onException("polling/watchdog", new System.TimeoutException(string.Format("polling/scope stuck, abandoning worker thread after {0}s", stuckSeconds))); }
            }

            //coalesce requests, avoid recursion and reentrancy
            if (force) { Volatile.Write(ref timerRequired, 1); }   //preserve the force-fire hint across the busy retry
            // Only one caller gets past this point. A forced caller that loses leaves
            // timerRequired set, so the running poll repeats once. A timed fire that loses is
            // dropped.
            if (Interlocked.Exchange(ref timerRunning, 1) == 1) {
                if (onConsole != null) { onConsole(string.Format("polling/busy f:{0}", force)); } return; }
            Volatile.Write(ref timerRequired, 0);                  //the run about to start serves the requests made so far

            if (!lowPriority) { execute(); return; }                //runs directly on the timer thread

            // timerRunning stays set until execute runs on the worker and clears it.
            if (!scopeQueue(scope).queue.TryEnqueue(execute)) {
                if (onConsole != null) { onConsole("polling/enqueue failed"); }
                Volatile.Write(ref timerRunning, 0);           //cleanup flag on enqueue failure
            }
        }

        protected void execute()
        {
            try {
                // Stop between enqueue and run skips the callback, but the flag is still cleared
                // below.
                if (!isReady) { return; }
                if (onConsole != null) { onConsole("polling/timeout"); }
                if (onTimedout != null) { onTimedout(); }
            } catch (Exception e) {
                if (onException != null) { onException("polling/callback", e); }
            } finally {
                // Cleared before timerRequired is checked, so the repeat below can take the flag
                // itself.
                Volatile.Write(ref timerRunning, 0);
            }

            //a forced poll that arrived while this callback was executing runs now
            if (Interlocked.Exchange(ref timerRequired, 0) == 1)
            {
                // Forced requests made during the callback collapse into this single repeat.
                timerElapsed(true);
            }
        }

        protected void pollQueued(object state)
        {
            // Matches the WaitCallback signature that ThreadPool.QueueUserWorkItem takes.
            timerElapsed(true);
        }

        /// <summary>
        /// One worker queue per scope, plus the state the watchdog reads.
        /// </summary>
        protected sealed class ScopeQueue
        {
            public PCQueue<Action> queue;
            public object scope;
            public int busy;            //worker is executing a callback
            public int started;         //tick count when the current callback started
        }
    }
}
