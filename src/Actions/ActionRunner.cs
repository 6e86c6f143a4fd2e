using System;
using System.Collections.Generic;
using System.Linq;
using ZigbeeIoLib;
using ZigbeeIoLib.Proxies;
using System.Diagnostics;
using ZigbeeIoLib.DongleCommandHandler;
using System.Threading;

namespace ZigbeeIoLib.Actions
{
    /// <summary>
    /// Runs posted actions in post order on one background thread. The thread exits when a pass
    /// finds nothing new and is started again by the next post.
    /// </summary>
    class ActionRunner : IActionRunner 
    {
        /// <summary>
        /// Due to the difficult design for patching we currently have to use 
        /// a singleton during run time. Because our apps already use the singleton
        /// pattern the overhead of introducing an indirection layer of a static 
        /// unique instance management class of this action runner is assumed to be 
        /// acceptable. Once the object structure of our apps has settled it 
        /// may be worth while to get rid of this singleton pattern.
        /// </summary>
        private static ActionRunner instance;

        public static ActionRunner Instance
        {
            get 
            {
                if (instance == null)
                {
                    instance = new ActionRunner();
                }
                return instance;
            }
        }

        /* pending actions to run */
        private Queue<IAction> pendingActions = new Queue<IAction>();

        /* private */
        private Thread runnerThread;
        private bool running;
        private bool shutdown;
        private object shutdownLock = new object();

        private Stopwatch stopwatch;
        
        /// <summary>
        /// default constructor
        /// </summary>
        public ActionRunner()
        {
            stopwatch = Stopwatch.StartNew();
        }

        public void PostAction(IAction action)
        {
            lock (pendingActions)
            {
                pendingActions.Enqueue(action);
                // Tells a running thread that work arrived since its last drain, so it loops again
                // instead of exiting.
                shutdown = false;
            }

            lock (shutdownLock)
            {
                if (!running)
                {
                    // Joins the finished thread first so that two runner threads never execute
                    // actions at the same time.
                    if (runnerThread != null)
                    {
                        runnerThread.Join();
                    }

                    running = true;
                    runnerThread = new Thread(RunnerTask) {Name = "ActionRunner"}; 
                    runnerThread.Start();
                }
            }
        }

        public void EventAction<TEventArgs>(EventHandler<TEventArgs> callback, object sender, TEventArgs e) where TEventArgs : EventArgs
        {
            PostAction(new EventAction<TEventArgs>(callback, sender, e));
        }

        public void SelfAction(SelfActionDelegate d)
        {
            PostAction(new SelfAction(d));
        }


        public void DeviceMessageAction(DongleCommandHandler.DeviceMessageReceivedDelegate callback, DeviceMessage message)
        {
            PostAction(new DeviceMessageAction(callback, message));
        }


        /* delegates: these methods can be used by sub classes to set up delegates for their callback functions */

        /// <summary>
        /// Helper delegate method call setup method
        /// </summary>
        /// <typeparam name="TEventArgs"></typeparam>
        /// <param name="callback"></param>
        public EventHandler<TEventArgs> EventActionDelegate<TEventArgs>(EventHandler<TEventArgs> callback) where TEventArgs : EventArgs
        {
            // The returned handler may be invoked on any thread. The wrapped callback always runs
            // later on the runner thread.
            return delegate(object sender, TEventArgs e)
            {
                PostAction(new EventAction<TEventArgs>(callback, sender, e));
            };
        }

        public IZigBeeIoTimerManager NewZigBeeIoTimerManager()
        {
            return new ZigBeeIoTimerManager(this);
        }

        public long GetElapsedMilliseconds()
        {
            return stopwatch.ElapsedMilliseconds;
        }

        /* -- private methods ------------------------------------------------------------------ */
        private void RunnerTask()
        {
            while (running)
            {
                Queue<IAction> queueCopy;

                lock (pendingActions)
                {
                    // Actions run on a copy outside the lock, so they can post further actions
                    // without blocking. Those actions run in the next pass.
                    queueCopy = new Queue<IAction>(pendingActions);
                    pendingActions.Clear();
                    // Set under the same lock as the drain; any PostAction after this point clears
                    // it again.
                    shutdown = true;
                }

                while (queueCopy.Count > 0)
                {
                    IAction action = queueCopy.Dequeue();
                    action.Execute();
                }

                // do not block when adding
                lock (shutdownLock)
                {
                    // Exits only if nothing was posted during this pass. Otherwise the loop drains
                    // again.
                    if (shutdown)
                    {
                        running = false;
                    }
                }
            }
        }
    }
}
