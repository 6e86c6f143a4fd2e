/*
 * Builds ScanData requests for the dongle and parses the matching responses. SendMessage stores
 * the request's sequence number in a static field shared by all instances. The constructor fills
 * its fields only from a response carrying that number, so the request must be sent first. An OK
 * response with fewer than six arguments is turned into ERR_FAILED.
 */
using System;
using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    class ScanDataMessage : DeviceMessage
    {

        private static string component = "Commissioning";
        private static string function = "ScanData";

        private static byte sequenceNr;

        // Request control bytes
        private static readonly string request = "REQ";

        // Response control bytes
        private static readonly string response = "RSP";

        // response command message
        private static readonly Command COMMAND_MESSAGE = new Command(
            CommandOptions.Partial,
            component, function, response);



        private Command command;
        private byte deviceIndex;
        ulong ieeeAddress;
        ulong extPanId;
        Error errorResult;

        public static Command Type
        {
            get { return COMMAND_MESSAGE; }
        }

        public ScanDataMessage(DateTime timestamp, Command cmd)
            :
            base(timestamp)
        {
            // Uses the Command equality operator to compare against the response template; any
            // other command raises an ArgumentException.
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + this.GetType().Name);
            }

            // Arguments[1] is the sequence number and Arguments[2] the status; more than two
            // arguments keeps both indexes in range. Another sequence number leaves every field at
            // its default.
            if (cmd.Arguments.Count > 2 && Byte.Parse(cmd.Arguments[1]) == sequenceNr)
            {
                command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);

                errorResult = (Error) Byte.Parse(cmd.Arguments[2]);
                if (errorResult == Error.ERR_OK)
                {
                    if (cmd.Arguments.Count > 5)
                    {
                        deviceIndex = Byte.Parse(cmd.Arguments[3]);
                        // Substring(2) strips a two-character prefix before hex parsing; for
                        // example "0x1A" becomes 26.
                        ieeeAddress = UInt64.Parse(cmd.Arguments[4].Substring(2), System.Globalization.NumberStyles.HexNumber);
                        extPanId = UInt64.Parse(cmd.Arguments[5].Substring(2), System.Globalization.NumberStyles.HexNumber);
                    }
                    else
                    {
                        errorResult = Error.ERR_FAILED;
                    }
                }
            }
        }

        /// <summary>
        /// This method returns a new instance
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new ScanDataMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr, byte deviceNr)
        {
            ScanDataMessage.sequenceNr = sequenceNr;
            return new Command(component, function, request, sequenceNr, deviceNr);
        }



        public Error ErrorResult
        {
            get { return errorResult; }
        }

        public byte DeviceIndex
        {
            get { return deviceIndex; }
        }

        public ulong IeeeAddress
        {
            get { return ieeeAddress; }
        }

        public ulong ExtPanId
        {
            get { return extPanId; }
        }

    }
}
