/*
 * Builds the request that scans the area for devices and parses the response into an error code
 * and the number of devices found. The sequence number given to SendMessage is kept in a static
 * field that all instances share. The constructor reads a response only when argument 1 equals
 * that number, so the request has to be created before its reply is parsed. Parse is a factory
 * that has the same signature as the constructor. It lets callers hold a constructor-like
 * delegate.
 */
using System;
using Philips.FlexUnit;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class ScanAreaMessage : DeviceMessage
    {
        static readonly string component = "Commissioning";
        static readonly string function = "ScanArea";
        static readonly string request = "REQ";
        static readonly string response = "RSP";
        static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, new object[] { response });
        /// <summary>
        /// This field is written by SendMessage and read by every constructor call, so a newer
        /// request makes replies to older ones ignored.
        /// </summary>
        static byte sequenceNr;
        Command command;
        byte numberOfDevicesFound;
        Error errorResult;

        public static Command Type { get { return COMMAND_MESSAGE; } }

        public ScanAreaMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            // Argument 1 is the sequence number and argument 2 the error code. With fewer than
            // three arguments, or a mismatched number, NumberOfDevicesFound stays 0 and
            // ErrorResult keeps its default.
            if (cmd.Arguments.Count > 2)
            {
                if (byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    errorResult = (Error)byte.Parse(cmd.Arguments[2]);
                    if (errorResult == Error.ERR_OK)
                    {
                        // An OK status with no count argument becomes ERR_FAILED rather than
                        // reporting zero devices as a success.
                        if (cmd.Arguments.Count > 3)
                        {
                            numberOfDevicesFound = byte.Parse(cmd.Arguments[3]);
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
            return new ScanAreaMessage(timestamp, cmd);
        }

        /// <summary>
        /// The request arguments are REQ, the sequence number and nrOfDevices, in that order.
        /// </summary>
        public static Command SendMessage(byte sequenceNr, byte nrOfDevices)
        {
            ScanAreaMessage.sequenceNr = sequenceNr;

            return new Command(component, function, new object[]
                { request, sequenceNr, nrOfDevices });
        }

        public byte NumberOfDevicesFound
        {
            get { return numberOfDevicesFound; }
        }

        public Error ErrorResult
        {
            get { return errorResult; }
        }
    }
}
