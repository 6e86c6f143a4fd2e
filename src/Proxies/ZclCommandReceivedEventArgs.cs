using System;
using ZigBee;
using ZigBee.Zcl;

namespace ZigbeeIoLib.Proxies
{
    /// <summary>
    /// Event data for a ZCL command received through the dongle; handlers match it to their request
    /// by the command's sequence number.
    /// </summary>
    internal class ZclCommandReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Source address from which the command was received (e.g. sourceAddress)
        /// </summary>
        public Address sourceAddress;

        /// <summary>
        /// Endpoint the command was sent to (e.g. destEndpoint)
        /// </summary>
        public byte destinationEndpoint;

        /// <summary>
        /// Received ZclCommand
        /// </summary>
        public ZclCommand zclCommand;

        /// <summary>
        /// All three values are stored as given, without copying or null checks.
        /// </summary>
        public ZclCommandReceivedEventArgs(Address sourceAddress, byte destinationEndpoint, ZclCommand zclCommand)
        {
            this.sourceAddress = sourceAddress;
            this.destinationEndpoint = destinationEndpoint;
            this.zclCommand = zclCommand;
        }
    }
}
