using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Bounded queue with one background worker; items are handled one at a time in enqueue order.
    /// </summary>
    public class PCQueue<T>
    {
        //--------------------------------
        //USAGE:
        //	PCQueue<Action> queue = new PCQueue<Action>("name", ThreadPriority.BelowNormal, 1000);
        //	queue.onDequeued = delegate (Action work) { work(); };		//runs on the worker, one item at a time, in order
        //	queue.TryEnqueue(work);
        //	queue.Stop(false);

        readonly Queue<T> items = new Queue<T>();
        readonly object locked = new object();
        readonly int capacity;
        readonly Thread worker;
        bool stopped = false;

        //--------------------------------

        public Action<T> onDequeued = null;        //called on the worker thread for each item

        //--------------------------------

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.capacity = capacity;

            worker = new Thread(run) { IsBackground = true, Name = name, Priority = priority };
            worker.Start();
        }

        protected void run()
        {
            while (true)
            {
                T item;

                lock (locked)
                {
                    // The condition is checked again after every wake, so a Pulse with nothing
                    // queued just waits again.
                    while (!stopped && items.Count == 0) { Monitor.Wait(locked); }
                    // Stop takes priority over queued items; they stay in the queue for TryTake.
                    if (stopped) { return; }
                    item = items.Dequeue();
                }

                try
                {
                    // Runs outside the lock, so producers are not blocked while an item is
                    // handled.
                    onDequeued?.Invoke(item);
                }
                catch (Exception)
                {
                    //the handler owns its errors; the worker goes on with the next item
                }
            }
        }

        public bool TryEnqueue(T item)
        {
            //false when full or stopped

            lock (locked)
            {
                // A capacity of zero or less rejects every item.
                if (stopped || items.Count >= capacity) { return false; }

                items.Enqueue(item);
                Monitor.Pulse(locked);
                return true;
            }
        }

        public bool TryTake(out T item)
        {
            //takes an item the worker has not started

            lock (locked)
            {
                // Also works after Stop.
                if (items.Count == 0) { item = default(T); return false; }

                item = items.Dequeue();
                return true;
            }
        }

        public void Stop(bool wait)
        {
            //ends the worker after its current item; items not started stay for TryTake

            lock (locked)
            {
                stopped = true;
                Monitor.PulseAll(locked);
            }

            // The worker joining itself would never return, so it skips the wait.
            if (wait && Thread.CurrentThread != worker) { worker.Join(); }
        }
    }
}
