/*
 * Builds the request that asks the dongle for its firmware version and parses the matching
 * response into an error code and a version string. SendMessage records the request's sequence
 * number in a static field that every instance shares. The constructor accepts only a response
 * that carries that same number. SendMessage must therefore run before the reply is parsed, and a
 * later request replaces the number the parser accepts. Parse is a factory that has the same
 * signature as the constructor.
 */
using System;
using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class GetVersionNumberMessage : DeviceMessage
    {
        private static readonly string component = "Upload";
        private static readonly string function = "GetVersionNumber";
        private static readonly string request = "REQ";
        private static readonly string response = "RSP";
        private static readonly Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, new object[] { response });
        /// <summary>
        /// This field is set by SendMessage and compared with argument 1 of each response, so only
        /// the reply to the most recent request is taken.
        /// </summary>
        private static byte sequenceNr;
        private Command command;
        private Error errorResult;
        private string version;

        public static Command Type
        {
            get { return COMMAND_MESSAGE; }
        }

        public GetVersionNumberMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            // A reply needs at least three arguments: tag, sequence number and error code. A
            // shorter reply, or one with another sequence number, leaves ErrorResult at its
            // default and Version null. byte.Parse throws if argument 1 or 2 is not a number from
            // 0 to 255.
            if (cmd.Arguments.Count > 2)
            {
                if (byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    errorResult = (Error)byte.Parse(cmd.Arguments[2]);
                    if (errorResult == Error.ERR_OK)
                    {
                        // An OK status without a fourth argument is turned into ERR_FAILED, so a
                        // success never comes with a null Version.
                        if (cmd.Arguments.Count > 3)
                        {
                            version = cmd.Arguments[3];
                        }
                        else
                        {
                            errorResult = Error.ERR_FAILED;
                        }
                    }
                }
            }
        }

        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new GetVersionNumberMessage(timestamp, cmd);
        }

        /// <summary>
        /// The request carries REQ and this sequence number.
        /// </summary>
        public static Command SendMessage(byte sequenceNr)
        {
            GetVersionNumberMessage.sequenceNr = sequenceNr;

            return new Command(component, function, new object[]
                { request, sequenceNr });
        }

        public Error ErrorResult
        {
            get { return errorResult; }
        }

        public string Version
        {
            get { return version; }
        }
    }
}
