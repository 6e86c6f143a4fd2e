/*
 * Turns a Zdp MgmtLqi RSP command from the device into one fragment of a neighbor table, and
 * builds the matching REQ command. SendMessage stores the request's sequence number in a static
 * field that every later constructor call compares against, so only the response to the most
 * recent request is parsed and a new request causes earlier responses to be ignored. Parsed values
 * are exposed through read-only properties. On a mismatched sequence number or a short argument
 * list the object is still created but stays empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Philips.FlexUnit;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib.DongleCommandHandler
{
    /// <summary>
    /// Parsed MgmtLqi response message received from the device.
    /// </summary>
    class MgmtLqiMessage: DeviceMessage
    {
        /// <summary>
        /// Shared by all instances and written only by SendMessage; it stays 0 until a request is
        /// built.
        /// </summary>
        static byte sequenceNr = 0;
        
        private static readonly string component = "Zdp";
        private static readonly string function  = "MgmtLqi";
        private static readonly string request  = "REQ";
        private static readonly string response = "RSP";

        public static Command Type { get { return COMMAND_MESSAGE; } } 

        /// <summary>
        /// Command message PVxx->Device
        /// </summary>
        private static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, new object[] { response }); 

        Command command = null;

        Error errorResult;

        private List<NeighborTableEntry> neighborTableFragment;

        private byte neighborTableEntries;
        private byte startIndex;
        private byte neighborTableListCount;
        
        public MgmtLqiMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            // cmd must compare equal to COMMAND_MESSAGE (Zdp, MgmtLqi, first argument RSP);
            // anything else throws, and Parse passes that exception on to its caller.
            if(cmd != COMMAND_MESSAGE)
                throw new System.ArgumentException("Specified cmd not of type "+this.GetType().Name);

            // Arguments[1] is the sequence number and Arguments[2] the status. With three or fewer
            // arguments nothing is parsed, NeighborTableFragment stays null and the other fields
            // keep their defaults.
            if (cmd.Arguments.Count > 2 )
            {
                if (byte.Parse(cmd.Arguments[1]) == sequenceNr)
                {
                    neighborTableFragment = new List<NeighborTableEntry>();

                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    errorResult = (Error)byte.Parse(cmd.Arguments[2]);

                    if (errorResult == Error.ERR_OK)
                    {
                        // A successful status needs more than nine arguments: the total entry
                        // count, start index and list count at 3 to 5, then the entries from index
                        // 6. With fewer, the status is downgraded to ERR_FAILED and the fragment
                        // stays empty.
                        if (cmd.Arguments.Count > 9)
                        {
                            neighborTableEntries = byte.Parse(cmd.Arguments[3]);
                            startIndex = byte.Parse(cmd.Arguments[4]);
                            neighborTableListCount = byte.Parse(cmd.Arguments[5]);

                            // read a fragment of the nt in command
                            int idx = 6;
                            // Each entry takes seven arguments, so entry i starts at 6 + 7i; with
                            // a list count of 2 the loop reads arguments 6 through 19.
                            for (int i = 0; i < neighborTableListCount; ++i)
                            {
                                // The first two characters of each address argument are dropped
                                // before the rest is read as hexadecimal; the network address, by
                                // contrast, is read as decimal.
                                ulong extendedPanId = ulong.Parse(cmd.Arguments[idx++].Substring(2), NumberStyles.HexNumber);
                                ulong ieeeAddr = ulong.Parse(cmd.Arguments[idx++].Substring(2), NumberStyles.HexNumber);
                                ushort networkAddr = ushort.Parse(cmd.Arguments[idx++]);
                                // Only the two low bits select the type: a value of 6 masks to 2
                                // and maps to an end device, while 3 leaves DEVICETYPE_NONE.
                                int deviceTypeInt = int.Parse(cmd.Arguments[idx++]) & 3; // bits 0,1 contain the Device type.
                                ZigBeeNode.DeviceType type = ZigBeeNode.DeviceType.DEVICETYPE_NONE;
                                switch(deviceTypeInt) 
                                {
                                case 0:
                                    type = ZigBeeNode.DeviceType.DEVICETYPE_COORDINATOR;
                                    break;
                                case 1:
                                    type = ZigBeeNode.DeviceType.DEVICETYPE_ROUTER;
                                    break;
                                case 2:
                                    type = ZigBeeNode.DeviceType.DEVICETYPE_ENDDEVICE;
                                    break; 
                                case 3:
                                    type = ZigBeeNode.DeviceType.DEVICETYPE_NONE;
                                    break;
                                }

                                // Permit join, depth and link quality are not stored, but they
                                // must still be stepped over to keep idx on the next entry.
                                idx++; // permit join
                                idx++; // depth
                                idx++; // link quality

                                NeighborTableFragment.Add(new NeighborTableEntry( ieeeAddr, extendedPanId, type,
                                                                                  networkAddr));
                            }// eo for
                        }
                        else
                        {
                            errorResult = Error.ERR_FAILED;
                        }
                    }// eo handle message
                }// eo valid seqnr
            }
        }

        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new MgmtLqiMessage(timestamp, cmd);
        }

        /// <summary>
        /// Coordinator request
        /// </summary>
        public static Command SendMessage(byte sequenceNr, byte startIndex,
            ZigBee.Address destAddress)
        {
            // Recorded before the REQ command is built, so that the constructor accepts only the
            // response carrying this number.
            MgmtLqiMessage.sequenceNr = sequenceNr;
            return new Command(component, function, new object[] { request, sequenceNr, startIndex, destAddress});
        }

        public List<NeighborTableEntry> NeighborTableFragment
        {
            get
            {
                return neighborTableFragment;
            }
        }

        public byte NeighborTableEntries
        {
            get
            {
                return neighborTableEntries;
            }
        }

        public byte StartIndex
        {
            get
            {
                return startIndex;
            }
        }

        public byte NeighborTableListCount
        {
            get
            {
                return neighborTableListCount;
            }
        }

        public Error ErrorResult
        {
            get
            {
                return this.errorResult;
            }
        }
    }
}
