namespace ZigbeeIoLib.Proxies
{
    using System;
    using ZigBee;
    using ZigBee.Zcl;

    /// <summary>
    /// Interface for the ZCL API.
    /// </summary>
    internal interface IZcl
    {
        /// <summary>
        /// Occurs when a ZCL-command is received from the device.
        /// </summary>
        event EventHandler<ZclCommandReceivedEventArgs> ZclCommandReceived;

        /// <summary>
        /// Sends a ZCL command to the endpoint(s) represented by the specified address.
        /// </summary>
        /// <param name="messageDestination">Destination address for the ZCL-message.</param>
        /// <param name="sourceEndpoint">The source endpoint.</param>
        /// <param name="command">The ZCL command to send.</param>
        /// <param name="callback">Handler function that will be called when the response is received, if any.</param>
        void SendZclCommand(Address messageDestination, byte sourceEndpoint, ZclCommand command, EventHandler<ZclResultCallbackEventArgs> callback);

        /// <summary>
        /// Gets a the next ZCL sequence number to use.
        /// </summary>
        /// <returns>The next sequence number.</returns>
        byte GetNextSequenceNumber();
    }
}
