using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Crestron.SimplSharp;

namespace SOLNOTEC.Support
{

    //--------------------------------

    public class SOLNOTECScheduleEvent
    {
        /// <summary>
        /// Scheduling compares this value after converting it to UTC: a Utc kind is used as is, and
        /// any other kind is converted as local time.
        /// </summary>
        public String name;
        public DateTime datetime;
    }

    //--------------------------------

    public class SOLNOTECScheduler : IDisposable
    {
        //--------------------------------
        //VERSION:	5.2.20241115

        //USAGE:
        //to create a scheduler call 'new SOLNOTECScheduler()' and configure
        //call 'scheduleDefine' functions to populate event queue
        //call 'scheduleStart' to run scheduler till 'scheduleStop' or 'Dispose'

        //--------------------------------
        //CONFIGURATION

        protected readonly object locked = new Object();   //mutual exclusion

        /// <summary>
        /// Both lists are kept sorted by UTC time and share the same event objects. eventsList
        /// keeps every defined event, and upcomingList holds only those still ahead since the last
        /// start.
        /// </summary>
        protected readonly List<SOLNOTECScheduleEvent> eventsList = new List<SOLNOTECScheduleEvent>();
        protected readonly List<SOLNOTECScheduleEvent> upcomingList = new List<SOLNOTECScheduleEvent>();

        //the timer waits at most this long, so every wakeup re-evaluates the queue
        //against the wall clock and clock changes are caught without a separate watcher
        static readonly TimeSpan FireCap = TimeSpan.FromSeconds(30);

        //a discontinuity equal to or greater than this is treated as a clock change
        //(backward) or a clock jump (forward)
        static readonly TimeSpan ClockChangeThreshold = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Created lazily by scheduleStart and set to null by Dispose. nextCycle does nothing while
        /// it is null.
        /// </summary>
        protected System.Threading.Timer timer = null;
        protected bool started = false;
        protected bool disposed = false;

        //whenever the owner mutates eventsList / upcomingList or starts a new run,
        //the generation is bumped so an already-dispatched fire stops dispatching and re-arming
        protected int generation = 0;

        //stopwatch reference captured together with a UTC time; the expected time is
        //startDateTime + (clock.Elapsed - stopwatchAtCapture), and the stopwatch uses
        //monotonic elapsed time so it is unaffected by any RTC change once captured
        protected DateTime startDateTime = DateTime.MinValue;
        /// <summary>
        /// Together with startDateTime, this forms the expected-time baseline for the next fire.
        /// Both are recaptured on every wakeup, so drift is measured only since the previous
        /// wakeup.
        /// </summary>
        protected TimeSpan stopwatchAtCapture = TimeSpan.Zero;

        //--------------------------------
        //operation handlers

        public Action<String> onConsole = null;                 //debug console handler
        public Action<String, Exception> onException = null;    //exception handler

        /// <summary>
        /// Example: an event at 08:30:45.250 is reported as 08:30:00 with the same Kind.
        /// </summary>
        public Action<DateTime> onEventTriggered = null;        //called once per fired event with its time truncated to the minute, before onEventFired
        public Action<SOLNOTECScheduleEvent> onEventFired = null;  //called once per upcoming event
        public Action<SOLNOTECScheduleEvent> onEventMissed = null; //called once per missed event (bounding window exceeded)
        public Action<TimeSpan> onClockChanged = null;          //called when a clock change is detected

        //--------------------------------
        //queue management

        public void scheduleClear()
        {
            if (onConsole != null) { onConsole("schedule/clear"); }

            lock (locked)
            {
                eventsList.Clear();
                upcomingList.Clear();
                // While not started, scheduleEvent only records into eventsList and any in-flight
                // fire returns early. The events come back only on the next scheduleStart.
                started = false;

                //if a fire is already dispatched it stops on its own generation snapshot mismatch
                generation++;
                if (timer != null) { timer.Change(Timeout.Infinite, Timeout.Infinite); }
            }
        }

        public void scheduleReset()
        {
            if (onConsole != null) { onConsole("schedule/reset"); }

            try
            {
                lock (locked)
                {
                    if (disposed) { return; }

                    eventsList.Clear();
                    upcomingList.Clear();

                    // started is left as it is. nextCycle on the now empty queue disarms the
                    // timer.
                    generation++;

                    nextCycle();    //cancel last event, if any, and arm up the next
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("schedule/reset", e); }
            }
        }

        public void scheduleEvent(string name, DateTime datetime)
        {
            if (onConsole != null) { onConsole(string.Format("schedule/define/name:{0}/datetime:{1}", name, datetime)); }

            try
            {
                lock (locked)
                {
                    if (disposed) { return; }

                    var evt = new SOLNOTECScheduleEvent { name = name, datetime = datetime };

                    // Always recorded here, even when in the past, so a later scheduleStart
                    // rebuilds upcomingList from it.
                    insertSorted(eventsList, evt);

                    if (!started) { return; }

                    // An event at or before now is kept for later starts but not queued. It gets
                    // no onEventMissed call, only a console line.
                    if (utcTime(datetime) <= DateTime.UtcNow)
                    {
                        if (onConsole != null) { onConsole("schedule/past/onEventMissing/name:" + name + "/ignored"); }
                        return;
                    }

                    insertSorted(upcomingList, evt);

                    // Re-armed because the new event may be earlier than the one the timer is
                    // waiting for.
                    nextCycle();    //cancel last event, if any, and arm up the next
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("schedule/queue", e); }
            }
        }

        //--------------------------------
        //firing

        public void scheduleStart()
        {
            try
            {
                lock (locked)
                {
                    if (disposed) { return; }

                    // Any fire dispatched from the previous run stops dispatching and does not
                    // re-arm.
                    generation++;

                    upcomingList.Clear();

                    DateTime nowUtc = DateTime.UtcNow;
                    int missedCount = 0;

                    // Events at or before now are only counted as missed. onEventMissed is not
                    // raised for them.
                    foreach (var evtItem in eventsList)
                    {
                        if (utcTime(evtItem.datetime) > nowUtc) { upcomingList.Add(evtItem); }
                        else { missedCount++; }
                    }

                    // Captured before arming, so the first fire measures clock drift from this
                    // start.
                    captureStopwatchRef(nowUtc);       //captures stopwatch atomically with UTC snapshot

                    if (onConsole != null) { onConsole(string.Format("schedule/count/upcoming:{0}/missed:{1}", upcomingList.Count, missedCount)); }

                    started = true;

                    // Created disarmed; nextCycle decides the first due time.
                    if (timer == null) { timer = new System.Threading.Timer(fireCycle, null, Timeout.Infinite, Timeout.Infinite); }

                    nextCycle();    //arm no event or earliest event, as applicable
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("schedule/start", e); }
            }
        }

        public void Dispose()
        {
            //cleanup if application is to terminate
            try
            {
                if (onConsole != null) { onConsole("schedule/dispose"); }

                lock (locked)
                {
                    // Repeated calls do nothing, and exceptions during disposal are swallowed.
                    if (disposed) { return; }

                    //set to prevent further timer arm-ups while draining any already-dispatched cycle
                    disposed = true;
                    started = false;
                    generation++;

                    // A callback already running is not waited for here. It returns on the
                    // disposed flag at either of its lock sections.
                    if (timer != null) { timer.Dispose(); }

                    timer = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Callers hold 'locked'. It relies on upcomingList[0] being the earliest event.
        /// </summary>
        protected void nextCycle()
        {
            //arm the timer for the earliest upcoming event, waiting at most FireCap

            if (timer == null) { return; }

            if (upcomingList.Count == 0)
            {
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                if (onConsole != null) { onConsole("schedule/empty"); }
                return;
            }

            TimeSpan remaining = utcTime(upcomingList[0].datetime) - DateTime.UtcNow;
            // An overdue event is fired immediately rather than passing a negative due time.
            if (remaining < TimeSpan.Zero) { remaining = TimeSpan.Zero; }
            // Example: an event 5 minutes ahead arms 30 s; each wakeup finds nothing due and
            // re-arms, until the remaining time drops under 30 s.
            if (remaining > FireCap) { remaining = FireCap; }

            // One-shot: the period is infinite, so the only re-arming is through nextCycle.
            timer.Change(remaining, Timeout.InfiniteTimeSpan);
        }

        protected void fireCycle(Object state)
        {
            //compares the stopwatch-derived expected time with the wall clock to detect clock
            //changes, then takes every upcoming event that is due; events that a forward clock
            //jump passed by more than ClockChangeThreshold are reported as missed instead of fired

            try
            {
                List<SOLNOTECScheduleEvent> firingList = null;
                List<SOLNOTECScheduleEvent> missedList = null;
                int snapshot;
                TimeSpan clockDelta = TimeSpan.Zero;

                lock (locked)
                {
                    // A timer callback queued before a stop or dispose ends here without touching
                    // the queue.
                    if (disposed || !started) { return; }

                    snapshot = generation;

                    DateTime nowUtc = DateTime.UtcNow;

                    // Example: baseline 10:00:00 plus 30 s of stopwatch gives an expected
                    // 10:00:30. A wall clock reading 10:05:30 then means a 5 minute forward
                    // change.
                    var clockElapsed = startDateTime + (clock.Elapsed - stopwatchAtCapture);

                    captureStopwatchRef(nowUtc);

                    // Only a gap strictly greater than the threshold counts. A positive delta is a
                    // forward jump and a negative one is a backward change.
                    if (nowUtc - clockElapsed > ClockChangeThreshold || clockElapsed - nowUtc > ClockChangeThreshold) { clockDelta = nowUtc - clockElapsed; }

                    //handle all events that are due
                    while (upcomingList.Count > 0 && utcTime(upcomingList[0].datetime) <= nowUtc)
                    {
                        var evtItem = upcomingList[0];
                        DateTime eventTime = utcTime(evtItem.datetime);
                        // Removed before dispatch, so a backward clock change never fires the same
                        // event twice.
                        upcomingList.RemoveAt(0);

                        //bounding window exceeded — diverted to collection buffer for onEventMissed firing
                        if (eventTime > clockElapsed && nowUtc - eventTime > ClockChangeThreshold)
                        {
                            // Missed only if the event lies after the expected time, so it became
                            // due just through a jump, and the wall clock is more than 2 minutes
                            // past it. Example: expected 10:00:30, wall 10:10:30, event 10:05 is
                            // missed, while an event at 10:00:20 still fires.
                            if (onConsole != null) { onConsole(string.Format("schedule/skipExpired/name:{0}/datetime:{1}", evtItem.name, evtItem.datetime)); }
                            if (missedList == null) { missedList = new List<SOLNOTECScheduleEvent>(); }
                            missedList.Add(evtItem);
                            continue;
                        }

                        if (firingList == null) { firingList = new List<SOLNOTECScheduleEvent>(); }
                        firingList.Add(evtItem);
                    }
                }

                //dispatch outside lock to allow onEventFired handlers to call back into the scheduler
                if (firingList != null)
                {
                    foreach (var evtItem in firingList)
                    {
                        // Read outside the lock. If a handler restarts, resets or clears the
                        // scheduler, the rest of this batch is dropped and not re-queued.
                        if (snapshot != Volatile.Read(ref generation)) { break; }

                        fireEvent(evtItem);
                    }
                }

                //missed firing happens after upcoming events, if any
                if (missedList != null)
                {
                    foreach (var evtItem in missedList)
                    {
                        if (snapshot != Volatile.Read(ref generation)) { break; }

                        try {
                            if (onEventMissed != null) { onEventMissed(evtItem); }
                        } catch (Exception e) {
                            if (onException != null) { onException("schedule/missed/" + evtItem.name, e); }
                        }
                    }
                }

                // The clock change is reported after the fired and missed events of the same
                // wakeup.
                if (clockDelta != TimeSpan.Zero)
                {
                    if (onConsole != null) { onConsole(string.Format("schedule/clockChanged/deltaSeconds:{0}", clockDelta)); }

                    try {
                        if (onClockChanged != null) { onClockChanged(clockDelta); }
                    } catch (Exception e) {
                        if (onException != null) { onException("schedule/clockChanged", e); }
                    }
                }

                lock (locked)
                {
                    // A changed generation means the caller that bumped it has already re-armed or
                    // disarmed the timer.
                    if (disposed || !started || snapshot != generation) { return; }

                    nextCycle();    //arm up next event, if any
                }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("schedule/fire", e); }
            }
        }

        protected void fireEvent(SOLNOTECScheduleEvent evt)
        {
            if (onConsole != null) { onConsole(string.Format("schedule/onEventDue/name:{0}/datetime:{1}", evt.name, evt.datetime)); }

            DateTime triggered = evt.datetime;

            try
            {
                if (onEventTriggered != null) { onEventTriggered(new DateTime(triggered.Year, triggered.Month, triggered.Day, triggered.Hour, triggered.Minute, 0, triggered.Kind)); }
            }
            catch (Exception e)
            {
                // Each handler has its own try, so a failing onEventTriggered still lets
                // onEventFired run.
                if (onException != null) { onException("schedule/cast/" + evt.name, e); }
            }

            try
            {
                if (onEventFired != null) { onEventFired(evt); }
            }
            catch (Exception e)
            {
                if (onException != null) { onException("schedule/exec/" + evt.name, e); }
            }
        }

        //--------------------------------
        //utility

        protected static void insertSorted(List<SOLNOTECScheduleEvent> queue, SOLNOTECScheduleEvent evt)
        {
            //list is typically small so linear insertion is suitable
            DateTime evtUtcTime = utcTime(evt.datetime);
            int position = queue.Count;
            // Scans from the end and stops at the first entry not later than the new one. Equal
            // times therefore stay in definition order, e.g. A then B both at 09:00 fire A first.
            while (position > 0 && utcTime(queue[position - 1].datetime) > evtUtcTime) { position--; }
            queue.Insert(position, evt);
        }

        /// <summary>
        /// Monotonic from construction; RTC changes do not affect Elapsed.
        /// </summary>
        protected readonly Stopwatch clock = Stopwatch.StartNew();

        protected void captureStopwatchRef(DateTime utcNow)
        {
            //callers must already hold 'locked'; binds startDateTime to stopwatchAtCapture as
            //a single snapshot — subsequent relative timing is purely via the stopwatch
            startDateTime = utcNow;
            stopwatchAtCapture = clock.Elapsed;
        }

        protected static DateTime utcTime(DateTime datetime)
        {
            //our lack of cooperation with this language's DateTimeKind Semantic of datetime 
            //...is getting us into trouble so we must defend our sanity from rules we don't trust

            if (datetime.Kind == DateTimeKind.Utc) { return datetime; }

            // ToUniversalTime treats an Unspecified kind as local time.
            return datetime.ToUniversalTime();
        }

    }

    //--------------------------------
}
