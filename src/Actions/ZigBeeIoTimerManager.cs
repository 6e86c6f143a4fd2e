/*
 * Runs one-shot timers keyed by their callback delegate and routes each expiry through the action
 * runner instead of running it directly on the timer thread. Start always disposes any pending
 * timer for the same callback before adding a new one, so each callback has at most one live
 * timer. An inner timer fires once, runs its wrapper, then disposes itself. The dictionary entry
 * for a fired timer is only dropped on the next Start (by CleanupDisposedTimers) or on a Stop for
 * that callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZigbeeIoLib.Actions
{
    internal class ZigBeeIoTimerManager : IZigBeeIoTimerManager
    {
        /// <summary>
        /// Wraps a System.Threading.Timer; setting the field to null after disposal is what marks
        /// the wrapper as disposed.
        /// </summary>
        private class ZigBeeIoTimer : IDisposable
        {
            private Timer timer;

            public Boolean Disposed { get { return timer == null; } }

            public ZigBeeIoTimer(int timeout, ZigBeeIoTimerCallback callback)
            {
                // Due time is timeout milliseconds and the period is Timeout.Infinite, so the
                // timer fires exactly once; the callback travels as the state object.
                this.timer = new Timer(TimerCallback, callback, timeout, Timeout.Infinite);
            }

            /// <summary>
            /// Suspends the timer without disposing it, so Disposed stays false and the entry is
            /// not pruned.
            /// </summary>
            public void Stop()
            {
                if (!this.Disposed)
                {
                    this.timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            public void Dispose()
            {
                // Locking serializes disposal from the thread-pool callback and from the manager,
                // so the inner timer is disposed and nulled only once.
                lock (this)
                {
                    if (!this.Disposed)
                    {
                        this.timer.Dispose();
                        this.timer = null;
                    }
                }
            }

            // Private functions --------------------------------------------------------------------------------------
            private void TimerCallback(Object state)
            {
                // If the wrapper was disposed before the callback runs, nothing is invoked.
                if (!this.Disposed)
                {
                    ZigBeeIoTimerCallback callback = state as ZigBeeIoTimerCallback;
                    if (callback != null)
                    {
                        callback.Invoke();
                        // Self-disposal after invoking lets CleanupDisposedTimers recognise this
                        // entry as finished.
                        this.Dispose();
                    }
                }
            }
        }


        // Variables ############################################################################################################

        private IActionRunner actionRunner = null;
        /// <summary>
        /// Keyed by delegate; delegates for the same method on the same instance compare equal, so
        /// passing a method group again finds the existing entry.
        /// </summary>
        private Dictionary<ZigBeeIoTimerCallback, ZigBeeIoTimer> timers = null;


        public ZigBeeIoTimerManager(IActionRunner actionRunner)
        : base()
        {
            this.actionRunner = actionRunner;

            timers = new Dictionary<ZigBeeIoTimerCallback, ZigBeeIoTimer>();
        }


        /// <summary>
        /// Example: Start(HandleZclTimeout, 1000) while an earlier HandleZclTimeout timer is
        /// pending disposes the old one and arms a fresh 1000 ms timer whose expiry hands
        /// callback.Invoke to actionRunner.SelfAction.
        /// </summary>
        public void Start(ZigBeeIoTimerCallback callback, int timeout)
        {
            // Clearing first keeps Dictionary.Add from throwing on a duplicate key.
            this.Stop(callback);
            timers.Add(callback, new ZigBeeIoTimer(timeout,
                                                delegate
                                                {
                                                    actionRunner.SelfAction(delegate
                                                    {
                                                        callback.Invoke();
                                                    });
                                                }
            ));

            this.CleanupDisposedTimers();
        }


        /// <summary>
        /// Disposing before removal prevents a pending expiry from firing; an unknown callback is a
        /// no-op.
        /// </summary>
        public void Stop(ZigBeeIoTimerCallback callback)
        {
            if (timers.ContainsKey(callback))
            {
                timers[callback].Dispose();
                timers.Remove(callback);
            }
        }


        // Private functions --------------------------------------------------------------------------------------------
        private void CleanupDisposedTimers()
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws InvalidOperationException.
            List<ZigBeeIoTimerCallback> disposedTimers = new List<ZigBeeIoTimerCallback>();

            foreach (KeyValuePair<ZigBeeIoTimerCallback, ZigBeeIoTimer> pair in this.timers)
            {
                if (pair.Value.Disposed)
                {
                    disposedTimers.Add(pair.Key);
                }
            }

            foreach (ZigBeeIoTimerCallback callback in disposedTimers)
            {
                this.timers.Remove(callback);
            }
        }
    }
}
