/*
 * Builds Commissioning/StartNetwork requests and parses their responses, which on success report
 * the extended PAN ID of the started network. The static sequence number set by SendMessage gates
 * decoding, so only a reply to the latest request fills the fields.
 */
using System;
using System.Globalization;
using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class StartNetworkMessage : DeviceMessage
    {
        private static string component = "Commissioning";
        private static string function = "StartNetwork";
        private static readonly string request = "REQ";
        private static readonly string response = "RSP";

        public static Command Type
        {
            get { return COMMAND_MESSAGE; }
        }

        private static readonly Command COMMAND_MESSAGE =
            new Command(CommandOptions.Partial, component, function, response);

        /// <summary>
        /// Written only by SendMessage and read by every constructed response.
        /// </summary>
        private static byte sequenceNr;
        private Command command;
        private Error errorResult;
        private ulong extPanId;

        public StartNetworkMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            // Arguments[1] is the sequence number and Arguments[2] the error code; if there are
            // fewer than three arguments or the number differs, nothing is decoded.
            if (cmd.Arguments.Count > 2)
            {
                if (byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    errorResult = (Error) byte.Parse(cmd.Arguments[2]);

                    if (errorResult == Error.ERR_OK)
                    {
                        if (cmd.Arguments.Count > 3)
                        {
                            // The first two characters of Arguments[3] are skipped and the
                            // remainder is parsed as hex; an OK response without this argument is
                            // turned into ERR_FAILED.
                            extPanId = ulong.Parse(cmd.Arguments[3].Substring(2), NumberStyles.HexNumber);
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
            return new StartNetworkMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr)
        {
            StartNetworkMessage.sequenceNr = sequenceNr;
            return new Command(component, function, request, sequenceNr);
        }

        public Error ErrorResult
        {
            get { return errorResult; }
        }

        public ulong ExtPanId
        {
            get { return extPanId; }
        }
    }
}
