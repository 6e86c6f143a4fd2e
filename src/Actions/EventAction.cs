/*
 * Captures an event handler with its sender and arguments so that raising the event can be
 * deferred and run later as an IAction.
 */
using System;

namespace ZigbeeIoLib.Actions
{
    internal class EventAction<TEventArgs> : IAction where TEventArgs : EventArgs
    {
        private EventHandler<TEventArgs> callback;
        private object sender;
        private TEventArgs e;

        public EventAction(EventHandler<TEventArgs> callback, object sender, TEventArgs e)
        {
            this.callback = callback;
            this.sender = sender;
            this.e = e;
        }

        /// <summary>
        /// The handler is the one captured at construction, so later subscription changes are not
        /// seen. A null handler makes this do nothing.
        /// </summary>
        public void Execute()
        {
            if (callback != null)
            {
                callback(sender, e);
            }
        }
    }
}
