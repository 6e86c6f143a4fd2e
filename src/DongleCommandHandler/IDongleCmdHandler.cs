using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    /// <summary>
    /// The handler's return value indicates whether it accepted the acknowledge.
    /// </summary>
    internal delegate bool AckMessageHandler(AcknowledgeMessage ackCmd);
    internal delegate void DeviceMessageReceivedDelegate(DeviceMessage message);
    /// <summary>
    /// Builds a typed message from a raw dongle command; may throw when the command does not match
    /// its type.
    /// </summary>
    internal delegate DeviceMessage DeviceMessageCommandParser(System.DateTime timestamp, Command command);

    internal interface IDongleCmdHandler
    {
        void RegisterAckHandler(string component, AckMessageHandler ackHandler);

        /// <summary>
        /// Messages matching the type pattern are parsed by the parser and then delivered to the
        /// callback.
        /// </summary>
        void DoSubscribe(Command type, DeviceMessageCommandParser parser, DeviceMessageReceivedDelegate callback);

        void UnSubscribe(Command type, DeviceMessageReceivedDelegate callback);

        /// <summary>
        /// True when the request could not be sent or no acknowledgement was accepted in time.
        /// </summary>
        bool SendRequest(Command command, int timeout);
    }
}
