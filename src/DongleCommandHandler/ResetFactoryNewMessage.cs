using Philips.FlexUnit;
namespace ZigbeeIoLib.DongleCommandHandler
{
    /// <summary>Representation of a ResetFactoryNew response from the ZigBee dongle.</summary>
    internal class ResetFactoryNewMessage : DeviceMessage
    {
        /// <summary>
        /// Static, so it holds the number from the most recent SendMessage, shared by all
        /// instances; responses carrying any other number are not taken up.
        /// </summary>
        private static byte sequenceNr;

        /// <summary>Command used to match incoming messages to this message.</summary>
        public static Command Type { get { return COMMAND_MESSAGE; } }

        /// <summary>
        /// Constructs instance based on device response
        /// </summary>
        /// <param name="timestamp">Timestamp of arrival of response</param>
        /// <param name="cmd">Device response</param>
        /// <exception cref="System.ArgumentException">Thrown when response is badly formed</exception>
        public ResetFactoryNewMessage(System.DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new System.ArgumentException("Specified cmd not of type " + GetType().Name);
            }
            // A response needs more than two arguments and this sequence number in the second.
            // Otherwise command and errorResult keep their defaults. byte.Parse throws if an
            // argument is not a number from 0 to 255.
            if (cmd.Arguments.Count > 2 && byte.Parse(cmd.Arguments[1]) == sequenceNr)
            {
                this.command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                this.errorResult = (Error)byte.Parse(cmd.Arguments[2]);
            }
        }

        /// <summary>Parses a device response into an instance of this response message.</summary>
        public static DeviceMessage Parse(System.DateTime timestamp, Command cmd)
        {
            return new ResetFactoryNewMessage(timestamp, cmd);
        }

        private static string component = "Upload";
        private static string function = "RestoreToFactoryNew";
        private static readonly string request = "REQ";
        private static readonly string response = "RSP";

        /// <summary>
        /// Call before the response arrives; a later call overwrites the stored number, so only the
        /// latest request's response is matched.
        /// </summary>
        public static Command SendMessage(byte sequenceNr)
        {
            ResetFactoryNewMessage.sequenceNr = sequenceNr;
            return new Command(component, function, new object[] { request, sequenceNr });
        }

        /// <summary>
        /// Must stay below component and function: static initializers run in textual order, so
        /// moving it up would build it with null strings.
        /// </summary>
        private static readonly Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, new object[] { response });
        private Command command;

        private Error errorResult;

        /// <summary>Result of the actual reset command</summary>
        public Error ErrorResult
        {
            get
            {
                return errorResult;
            }
        }
    }
}
