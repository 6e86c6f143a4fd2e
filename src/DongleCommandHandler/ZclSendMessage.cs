/*
 * Turns a ZCL command into a dongle send request: the command writes its frame into a payload, and
 * the request carries the addressing and ZCL header fields, then the payload length, then the
 * payload itself.
 */
using System;
using Philips.FlexUnit;
using ZigBee;
using ZigBee.Zcl;

namespace ZigbeeIoLib.DongleCommandHandler
{
    class ZclSendMessage : DeviceMessage
    {
		private static readonly string component = "Zcl";
		private static readonly string function = "Send";
		private static readonly string request = "REQ";
		private static readonly string response = "RSP";

		private static Command COMMAND_MESSAGE = new Command(CommandOptions.Partial, component, function, response);

		public static Command Type
		{
			get { return COMMAND_MESSAGE; }
		}

        public static Command SendMessage(byte msgSequenceNr, Address destAddress, byte srcEndpoint, ZclCommand zclCommand)
        {
            // The payload has to be filled first because its Count is sent ahead of it as the
            // length.
            Payload payload = new Payload();
            zclCommand.WriteToPayload(new PayloadWriter(payload));
            // The enum header fields are cast to int so they are passed as plain numbers.
            return new Command(ZclSendMessage.component, ZclSendMessage.function, ZclSendMessage.request,
                msgSequenceNr,
                destAddress, 
                srcEndpoint,
                (int)zclCommand.ClusterId,
                zclCommand.CommandId,
                (int)zclCommand.FrameType,
                (int)zclCommand.Direction,
                (int)zclCommand.DisableDefaultResponse,
                (int)zclCommand.ManufacturerCode,
                zclCommand.SequenceNumber,
                payload.Count,
                payload
                );
        }
    }
}
