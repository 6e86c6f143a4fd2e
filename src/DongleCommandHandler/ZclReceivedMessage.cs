/*
 * Turns a ZCL frame report from the dongle into a message that holds the sender address, the
 * destination endpoint, a unicast flag and a ZclCommand. The constructor checks the command
 * against the Type template and requires at least twelve arguments. It then reads arguments 1
 * through 11 by position and builds the ZclCommand from the frame header fields and a payload
 * reader over the last argument. Parse is the factory paired with Type for subscription, and the
 * public setters let callers replace the parsed values afterwards.
 */
using System;
using Philips.FlexUnit;
using ZigBee;
using ZigBee.Zcl;

using ZigBee.Zcl.Foundation;

namespace ZigbeeIoLib.DongleCommandHandler
{

    class ZclReceivedMessage : DeviceMessage
    {
        private static readonly string component = "Zcl";
        private static readonly string function = "Rec";
        private static readonly string request = "REQ";
        /// <summary>
        /// Matches commands that carry the REQ marker, unlike reply messages such as
        /// JoinNetworkMessage, which match RSP.
        /// </summary>
        private static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, request);

        private Command command;

        private ZigBee.Address sourceAddress;
        private byte destinationEndpoint;

        private byte wasUnicast;
        private ZclCommand zclCommand;

        public static Command Type
        {
            get
            {
                return COMMAND_MESSAGE;
            }
        }

        public ZclReceivedMessage(DateTime timestamp, Command cmd)
            : base(timestamp)
        {
            if (cmd == COMMAND_MESSAGE)
            {
                // Twelve is the minimum because indexes 1 to 11 are read; argument 0 is not used
                // here and extra arguments are ignored.
                if (cmd.Arguments.Count >= 12)
                {
                    command = AbstractDeviceMonitor.MakeCopyOfCommand(cmd);
                    sourceAddress = ZigBee.Address.Parse(cmd.Arguments[1]);
                    destinationEndpoint = byte.Parse(cmd.Arguments[2]);
                    
                    // Kept as the raw byte; nothing limits it to 0 or 1.
                    wasUnicast = byte.Parse(cmd.Arguments[3]);

                    // Enum.Parse accepts a member name or a numeric string and throws
                    // ArgumentException for an unknown name; any parse failure in these lines
                    // escapes the constructor.
                    ZclFrameType frameType = (ZclFrameType)Enum.Parse(typeof(ZclFrameType), cmd.Arguments[4]);
                    ZclDirection direction = (ZclDirection)Enum.Parse(typeof(ZclDirection), cmd.Arguments[5]);
                    ZclDisableDefaultResponse disableDefaultResponse = (ZclDisableDefaultResponse)Enum.Parse(typeof(ZclDisableDefaultResponse), cmd.Arguments[6]);
                    ZclManufacturerCode manufacturerCode = (ZclManufacturerCode)Enum.Parse(typeof(ZclManufacturerCode), cmd.Arguments[7]);
                    byte manufacturerSpecific = byte.Parse(cmd.Arguments[8]);
                    byte sequenceNumber = byte.Parse(cmd.Arguments[9]);
                    ZclClusterId clusterId = (ZclClusterId)Enum.Parse(typeof(ZclClusterId), cmd.Arguments[10]);
                    // The payload text becomes a Payload, which the ZclCommand reads through a
                    // PayloadReader.
                    ZigBee.Payload payload = new ZigBee.Payload(cmd.Arguments[11]);

                    zclCommand = new ZclCommand(clusterId, frameType, direction, disableDefaultResponse, manufacturerCode, manufacturerSpecific, sequenceNumber, new PayloadReader(payload));
                }
                else
                {
                    // Too few arguments raise an exception rather than being reported through an
                    // error field.
                    throw new ArgumentException("Incorrect number of arguments " + this.GetType().Name);
                }
            }
            else
            {
                throw new ArgumentException("Specified cmd not of type " + this.GetType().Name);
            }
        }

        public static DeviceMessage Parse(DateTime timestamp, Command cmd)
        {
            return new ZclReceivedMessage(timestamp, cmd);
        }

        public ZigBee.Address SourceAddress
        {
            get
            {
                return this.sourceAddress;
            }
            set
            {
                this.sourceAddress = value;
            }
        }

        public byte DestinationEndpoint
        {
            get
            {
                return this.destinationEndpoint;
            }
            set
            {
                this.destinationEndpoint = value;
            }
        }

        public byte WasUnicast
        {
            get
            {
                return this.wasUnicast;
            }
            set
            {
                this.wasUnicast = value;
            }
        }
        public ZclCommand ZclCommand
        {
            get
            {
                return this.zclCommand;
            }
            set
            {
                this.zclCommand = value;
            }
        }
    }
}
