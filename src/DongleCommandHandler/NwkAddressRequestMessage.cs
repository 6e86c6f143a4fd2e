/*
 * Builds a Zdp NwkAddrReq request for an IEEE address and parses the matching RSP into an error
 * code, that IEEE address and its network address. The sequence number passed to SendMessage is
 * kept statically. A response is parsed only when it carries that same number.
 */
using System;
using System.Globalization;
using Philips.FlexUnit;
using ZigBee;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class NwkAddressRequestMessage : DeviceMessage
    {
        private static readonly string component = "Zdp";
        private static readonly string function = "NwkAddrReq";

        private static readonly string request = "REQ";
        private static readonly string response = "RSP";

        /// <summary>
        /// Shared by all instances. SendMessage sets it, and argument [1] of every response is
        /// compared against it.
        /// </summary>
        private static byte sequenceNr;

        private static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, response);

        private Command command;
        private Error errorResult;
        private ulong ieeeAddress;
        private ushort networkAddress;

        public NwkAddressRequestMessage(DateTime timestamp, Command cmd) :
            base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            if (cmd.Arguments.Count > 2)
            {
                // Only the reply to the most recent request is read. After SendMessage(7, …), a
                // response carrying "7" is parsed, while one carrying "6" leaves every field at
                // its default without throwing.
                if (byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    // [2] is the error code, [3] the IEEE address in hex with the first two
                    // characters removed, and [4] the network address in decimal. A non-OK code is
                    // kept as reported, and an OK code without five arguments becomes ERR_FAILED.
                    errorResult = (Error)byte.Parse(cmd.Arguments[2]);

                    if (errorResult == Error.ERR_OK)
                    {
                        if (cmd.Arguments.Count > 4)
                        {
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

        public static Command Type
        {
            get { return COMMAND_MESSAGE; }
        }

        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new NwkAddressRequestMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr, ulong ieeeAddrOfInterest, Address targetAddress)
        {
            NwkAddressRequestMessage.sequenceNr = sequenceNr;
            // Sent to targetAddress, asking for the network address of the device whose IEEE
            // address is given.
            return new Command(component, function, request, sequenceNr, targetAddress, Address.Long(ieeeAddrOfInterest));
        }

        public ulong IeeeAddress { get { return ieeeAddress; } }
        public ushort NetworkAddress { get { return networkAddress; } }
        public Error ErrorResult { get { return errorResult; } }
    }
}
