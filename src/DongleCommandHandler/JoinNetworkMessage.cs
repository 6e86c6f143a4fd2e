/*
 * Builds the join-network request for the dongle and parses its reply into an error code, an IEEE
 * address and an extended PAN id. SendMessage stores the sequence number in a static field that
 * all instances share. The constructor fills in the reply fields only when the reply's second
 * argument echoes that number, so each reply is matched against the most recent request. Parse is
 * the factory paired with the Type template for subscribing to replies.
 */
using System;
using Philips.FlexUnit;
using ZigBee;

namespace ZigbeeIoLib.DongleCommandHandler
{
    class JoinNetworkMessage : DeviceMessage
    {
        private static string component = "Commissioning";
        private static string function = "JoinNetwork";
        private static readonly string request = "REQ";
        private static readonly string response = "RSP";

        /// <summary>
        /// Static, so a later SendMessage call replaces the number that any earlier outstanding
        /// reply is checked against.
        /// </summary>
        private static byte sequenceNr;
        
        /// <summary>
        /// Response template returned by Type; the constructor rejects any command that does not
        /// compare equal to it.
        /// </summary>
        private static readonly Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, response);
        
        private Command command;

        private Error errorResult;
        private UInt64 ieeeAddress;
        private UInt64 extendedPanId;

        public static Command Type
        {
            get
            {
                return COMMAND_MESSAGE;
            }
        }

        public JoinNetworkMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd == COMMAND_MESSAGE)
            {
                // Needs at least three arguments. For example, after SendMessage(7, ...) a reply
                // whose Arguments[1] is "7" is parsed, while "8" leaves every reply field at its
                // default. byte.Parse throws on text that is not a number from 0 to 255.
                if (cmd.Arguments.Count > 2 && byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);

                    errorResult = (Error)byte.Parse(cmd.Arguments[2]);
                    // A success code that arrives without an IEEE address argument is turned into
                    // ERR_FAILED; when only the address is present, ExtendedPanId stays 0.
                    if (errorResult == Error.ERR_OK)
                    {
                        if (cmd.Arguments.Count > 3)
                        {
                            // Substring(2) drops a two character prefix before hex parsing; the
                            // extended PAN id follows the IEEE address when the reply carries it.
                            this.ieeeAddress = UInt64.Parse(cmd.Arguments[3].Substring(2), System.Globalization.NumberStyles.HexNumber);
                            if (cmd.Arguments.Count > 4)
                            {
                                this.extendedPanId = UInt64.Parse(cmd.Arguments[4].Substring(2), System.Globalization.NumberStyles.HexNumber);
                            }
                        }
                        else
                        {
                            errorResult = Error.ERR_FAILED;
                        }
                    }
                }
            }
            else
            {
                // A command of the wrong kind throws instead of producing an empty message.
                throw new ArgumentException("Specified cmd not of type " + this.GetType().Name);
            }
        }
        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new JoinNetworkMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr, ulong extendedPanId)
        {
            // Stored before the command is built so that the reply constructor can match against
            // it.
            JoinNetworkMessage.sequenceNr = sequenceNr;
            // The extended PAN id is sent in long address form after the sequence number.
            return new Command(component, function, request, sequenceNr, ZigBee.Address.Long(extendedPanId));
        }

        public Error ErrorResult
        {
            get { return errorResult; }
        }

        public ulong IeeeAddress
        {
            get { return this.ieeeAddress; }
        }           

        public ulong ExtendedPanId
        {
            get { return extendedPanId; }
        }
    }
}
