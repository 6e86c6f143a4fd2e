using System;
using System.Threading;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib
{
    /// <summary>
    /// Base class for each interface port.
    /// </summary>
    /// <remarks>
    /// The <see cref="InterfacePort"/> keeps track of the <see cref="DongleCommandHandler"/>'s connection, 
    /// and most mainly whether or not the <see cref="DongleCommandHandler"/> connection was successfully opened or closed.
    /// </remarks>
    internal abstract class InterfacePort : IConnectionObserver
    {
        private readonly object sync = new object();
        private readonly ManualResetEvent callbackDoneEvent = new ManualResetEvent(true);

        /// <summary>
        /// true when the interface to the dongle is blocked
        /// </summary>
        private bool Blocked { get; set; }

        /// <summary>
        /// Initializes an InterfacePort
        /// </summary>
        protected InterfacePort()
        {
            Blocked = true;
        }

        /// <summary>
        /// Observes changes in the connection.
        /// </summary>
        /// <remarks>
        /// If the connection is closed then <see cref="Blocked"/> is true, otherwise false.
        /// </remarks>
        public void HandleConnectionEvent(object sender, ConnectionEventArgs args)
        {
            lock (sync)
            {
                // Any event other than Closed unblocks the port; it starts blocked until the first
                // connection event.
                Blocked = args.EventType == ConnectionEventType.Closed;
            }
        }

        protected void CallSafeOperationStart<T>(StartOperationDelegate startOperationDelegate, EventHandler<T> handler) where T : ResultEventArgs
        {
            // Blocked is read without the lock here, so a close happening at the same moment can
            // still let one start through.
            if (Blocked)
                throw new InvalidOperationException("Operation not allowed because interface is not initialized.");

            // The precondition must not be handled in a separate thread
            var startResult = startOperationDelegate();

            // A failed start is reported through the handler at once, by building T from a
            // constructor that takes the single Error.
            if (startResult != Error.ERR_OK)
            {
                var args = (T) Activator.CreateInstance(typeof(T), new object[]{ startResult });
                handler(this, args);
            }
        }

        protected void BeginAsyncEventHandlerInvoke<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            lock (sync)
            {
                if (!Blocked)
                {
                    // This wait happens while holding sync, so connection events are delayed until
                    // the previous callback has finished.
                    callbackDoneEvent.WaitOne(); // only one callback is allowed active at a time
                    callbackDoneEvent.Reset();
                    // BeginInvoke takes a delegate with a single target, so all subscribers are
                    // called through one.
                    EventHandler<T> subscribers = (sender, args) => handler(sender, args);
                    subscribers.BeginInvoke(this, e, CompletionCallback<T>, null);
                }
            }
        }

        private void CompletionCallback<T>(IAsyncResult iar) where T : EventArgs
        {
            var ar = (System.Runtime.Remoting.Messaging.AsyncResult)iar;
            var invokedMethod = (EventHandler<T>)ar.AsyncDelegate;
            try
            {
                invokedMethod.EndInvoke(iar);
            }
            catch (Exception)
            {
                // A subscriber's exception is not passed on: on this thread it would end the
                // process, and the next callback must still be allowed to run.
            }
            callbackDoneEvent.Set();
        }

        protected delegate Error StartOperationDelegate();
    }
}
