/*
 * Builds Commissioning/LinkDevice requests that name a device by its IEEE address, and parses the
 * matching responses. SendMessage stores the request's sequence number in a static field. A
 * response is decoded only when its sequence argument matches that value, yielding an error code
 * and, on success, the device's network address.
 */
using System;
using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class LinkDeviceMessage : DeviceMessage
    {
        private static string component = "Commissioning";
        private static string function = "LinkDevice";
        private static readonly string request = "REQ";
        private static readonly string response = "RSP";

        public static Command Type
        {
            get { return COMMAND_MESSAGE; }
        }

        private static readonly Command COMMAND_MESSAGE =
            new Command(CommandOptions.Partial, component, function, response);

        /// <summary>
        /// Shared by all instances, so only a reply to the latest SendMessage call is decoded.
        /// </summary>
        private static byte sequenceNr;
        private Command command;
        private Error errorResult;
        private ushort networkAddress;

        public LinkDeviceMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            // Arguments[1] holds the sequence number and Arguments[2] the error code; shorter or
            // non-matching responses leave all fields at their defaults.
            if (cmd.Arguments.Count > 2)
            {
                if (byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    errorResult = (Error) byte.Parse(cmd.Arguments[2]);

                    if (errorResult == Error.ERR_OK)
                    {
                        // On success Arguments[3] carries the network address in decimal; without
                        // it the result becomes ERR_FAILED.
                        if (cmd.Arguments.Count > 3)
                        {
                            networkAddress = ushort.Parse(cmd.Arguments[3]);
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
            return new LinkDeviceMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr, ulong ieeeAddress)
        {
            LinkDeviceMessage.sequenceNr = sequenceNr;
            return new Command(component, function, request, sequenceNr, ZigBee.Address.Long(ieeeAddress));
        }

        public Error ErrorResult
        {
            get { return errorResult; }
        }

        public ushort NetworkAddress
        {
            get { return networkAddress; }
        }
    }
}
