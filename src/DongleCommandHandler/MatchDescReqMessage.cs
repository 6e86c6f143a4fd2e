/*
 * Builds ZDP Match Descriptor requests and parses their responses into the endpoints a device
 * offers. SendMessage records the sequence number in a static field shared by every instance and
 * returns a REQ command. Parse fits the DeviceMessageCommandParser delegate and builds a message
 * from an incoming command. The constructor refuses commands that differ from the RSP template. It
 * only reads further when argument 1 equals the last sent sequence number, so SendMessage must run
 * before the reply is parsed, and only the newest request's reply is decoded.
 */
using System;
using System.Collections.Generic;
using Philips.FlexUnit;
using ZigBee;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal class MatchDescReqMessage : DeviceMessage
    {
        public MatchDescReqMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            // Anything not equal to the RSP template is refused with ArgumentException.
            if (cmd != COMMAND_MESSAGE)
            {
                throw new ArgumentException("Specified cmd not of type " + GetType().Name);
            }

            //0: MatchDescr, 1: SequenceNr, 2:ErrorCode, 3: nwNwkAddressOfInterest, 4 End points
            if (cmd.Arguments.Count > 2 && byte.Parse(cmd.Arguments[1]) == sequenceNr)
            {
                command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);

                // Argument 2 is parsed as a decimal byte and cast to Error, so "0" gives ERR_OK
                // and "2" gives ERR_FAILED.
                errorResult = (Error)byte.Parse(cmd.Arguments[2]);

                endpointList = new List<byte>();

                if (errorResult == Error.ERR_OK)
                {
                    if (cmd.Arguments.Count > 4)
                    {
                        this.nwkAddressOfInterest = ushort.Parse(cmd.Arguments[3]);
                        // Argument 4 holds endpoints as two hex digits each, so "0A0B" yields 10
                        // and then 11. An odd-length string fails on its last Substring and is
                        // rethrown as ArgumentException. Non-hex digits throw FormatException from
                        // Convert.ToByte, which is not wrapped.
                        for (int index = 0; index < cmd.Arguments[4].Length; index += 2)
                        {
                            try
                            {
                                endpointList.Add(System.Convert.ToByte(cmd.Arguments[4].Substring(index, 2), 16));
                            }
                            catch (ArgumentOutOfRangeException e)
                            {
                                throw new ArgumentException("Invalid hex string", e);
                            }
                        }
                    }
                    else
                    {
                        // An OK response without address or endpoints is treated as a failure.
                        errorResult = Error.ERR_FAILED;
                    }
                }
            }
        }

        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new MatchDescReqMessage(timestamp, cmd);
        }

        public static Command SendMessage(byte sequenceNr, ushort nwkAddressOfInterest, ushort profileId, ushort clusterId, Address destAddress)
        {
            MatchDescReqMessage.sequenceNr = sequenceNr;
            return new Command(component, function, new object[] { request, sequenceNr, nwkAddressOfInterest, profileId, clusterId, destAddress });
        }

        public List<byte> EndpointList { get { return endpointList; } }
        public ushort NwkAddressOfInterest { get { return nwkAddressOfInterest; } }
        public Error ErrorResult { get { return errorResult; } }
        public static Command Type { get { return COMMAND_MESSAGE; } }

        readonly static string component = "Zdp";
        readonly static string function = "MatchDescr";
        readonly static string request = "REQ";
        readonly static string response = "RSP";
        static byte sequenceNr;

        Command command;
        static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, new object[] { response });

        Error errorResult;
        ushort nwkAddressOfInterest;
        List<byte> endpointList;
    }
}
