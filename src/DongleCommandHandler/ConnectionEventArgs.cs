/*
 * Event data saying whether a connection opened or closed; the kind is fixed at construction.
 */
using System;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(ConnectionEventType eventType)
        {
            EventType = eventType;
        }

        public ConnectionEventType EventType { get; private set; }
    }
}
