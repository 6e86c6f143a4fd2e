/*
 * Builds the Commissioning BeginClassicJoin request and parses its response into an error code,
 * the extended PAN id, the dongle's IEEE address and the PAN id. SendMessage produces the outgoing
 * REQ command. Parse, or the constructor directly, turns a received command that matches the
 * partial RSP template into a message.
 */
using System;
using System.Globalization;
using Philips.FlexUnit;
using ZigBee;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class ClassicJoinMessage : DeviceMessage
    {
        private static string component = "Commissioning";
        private static string function = "BeginClassicJoin";
        private static readonly string request = "REQ";
        private static readonly string response = "RSP";

        /// <summary>
        /// Partial RSP template that incoming commands are compared against. It is also exposed
        /// through Type.
        /// </summary>
        private static readonly Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, response);

        private static byte sequenceNr;

        private Command command;
        private Error errorResult;
        private ulong ieeeAddressofDongle;
        private ulong extPandID;
        private ushort panId;

        /// <summary>
        /// Arguments read here: [1] is the error code, [2] the extended PAN id and [3] the IEEE
        /// address, both hex with the first two characters stripped, and [4] the PAN id in decimal.
        /// For example, "0x1F" becomes 31.
        /// </summary>
        public ClassicJoinMessage(DateTime timestamp, Command cmd) :
            base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            // With fewer than three arguments, all values stay zero and the result is ERR_FAILED.
            if (cmd.Arguments.Count > 2)
            {
                command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                errorResult = (Error)byte.Parse(cmd.Arguments[1]);

                if (errorResult == Error.ERR_OK)
                {
                    // An OK code is downgraded to ERR_FAILED unless all five arguments are
                    // present.
                    if (cmd.Arguments.Count > 4)
                    {
                        extPandID = ulong.Parse(cmd.Arguments[2].Substring(2), NumberStyles.HexNumber);
                        ieeeAddressofDongle = ulong.Parse(cmd.Arguments[3].Substring(2), NumberStyles.HexNumber);
                        panId = ushort.Parse(cmd.Arguments[4]);
                    }
                    else
                    {
                        errorResult = Error.ERR_FAILED;
                    }
                }
                else
                {
                    // With a non-OK code, the values are still parsed when five arguments exist,
                    // and the code is then replaced by ERR_FAILED. Otherwise the reported code is
                    // kept.
                    if (cmd.Arguments.Count > 4)
                    {
                        extPandID = ulong.Parse(cmd.Arguments[2].Substring(2), NumberStyles.HexNumber);
                        ieeeAddressofDongle = ulong.Parse(cmd.Arguments[3].Substring(2), NumberStyles.HexNumber);
                        panId = ushort.Parse(cmd.Arguments[4]);
                        errorResult = Error.ERR_FAILED;
                    }
                }
            }
            else
            {
                extPandID = 0;
                ieeeAddressofDongle = 0;
                panId = 0;
                errorResult = Error.ERR_FAILED;
            }
        }

        public static Command Type
        {
            get { return COMMAND_MESSAGE; }
        }

        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new ClassicJoinMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr)
        {
            // The number goes into a static field, so each call overwrites it for every instance.
            ClassicJoinMessage.sequenceNr = sequenceNr;
            return new Command(component, function, request, sequenceNr);
        }

        public Error ErrorResult { get { return errorResult; } }
        public ulong IeeeAddressofDongle { get { return ieeeAddressofDongle; } }
        public ulong ExtPandID { get { return extPandID; } }
        public ushort PanId { get { return panId; } }
    }
}
