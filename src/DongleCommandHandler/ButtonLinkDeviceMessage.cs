/*
 * Builds Commissioning/ButtonLink requests and parses the matching responses from the dongle.
 * SendMessage stores the request's sequence number in a static field and returns the REQ command.
 * A later RSP is decoded only when its sequence argument equals that stored value. It yields the
 * error code and, on success, the linked device's IEEE and network addresses.
 */
using System;
using System.Globalization;
using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class ButtonLinkDeviceMessage : DeviceMessage
    {
        private static string component = "Commissioning";
        private static string function = "ButtonLink";
        private static readonly string request = "REQ";
        private static readonly string response = "RSP";

        public static Command Type
        {
            get { return COMMAND_MESSAGE; }
        }

        private static readonly Command COMMAND_MESSAGE =
            new Command(CommandOptions.Partial, component, function, response);

        /// <summary>
        /// Static, so all instances share it; it holds the number from the most recent SendMessage
        /// call, and a response to an earlier request no longer matches.
        /// </summary>
        private static byte sequenceNr;
        private Command command;
        private Error errorResult;
        private ulong ieeeAddress;
        private ushort networkAddress;

        public ButtonLinkDeviceMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            // Arguments[1] is the sequence number and Arguments[2] the error code; with fewer than
            // three arguments, or a mismatched sequence number, every field keeps its default.
            if (cmd.Arguments.Count > 2)
            {
                if (byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    errorResult = (Error) byte.Parse(cmd.Arguments[2]);

                    if (errorResult == Error.ERR_OK)
                    {
                        // A success response also needs Arguments[3] (IEEE address) and
                        // Arguments[4] (network address); if they are missing, the result is
                        // downgraded to ERR_FAILED.
                        if (cmd.Arguments.Count > 4)
                        {
                            // The first two characters are dropped and the rest is parsed as hex,
                            // e.g. "0x1A" gives 26; the network address is parsed as decimal.
                            ieeeAddress = ulong.Parse(cmd.Arguments[3].Substring(2), NumberStyles.HexNumber);
                            networkAddress = ushort.Parse(cmd.Arguments[4]);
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
            return new ButtonLinkDeviceMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr, bool startButtonLink)
        {
            ButtonLinkDeviceMessage.sequenceNr = sequenceNr;
            return new Command(component, function, request, sequenceNr, startButtonLink);
        }

        public Error ErrorResult
        {
            get { return errorResult; }
        }

        public ulong IEEEAddress
        {
            get { return ieeeAddress; }
        }

        public ushort NetworkAddress
        {
            get { return networkAddress; }
        }
    }
}
