// Part of the stand-in for the ZigBee library: the ZCL Read Attributes Response command.

using System.Collections.Generic;

namespace ZigBee.Zcl.Foundation
{
    /// <summary>
    /// Read Attributes Response (foundation 0x01, server to client). Payload: one record per
    /// attribute: id (16 bits), status byte, then data type and value when the status is 0.
    /// </summary>
    public class ReadAttributesResponse : ZclCommand
    {
        private const byte ReadAttributesResponseCommandId = 0x01;

        /// <summary>
        /// A response of the given cluster. An attribute without a value gives a record with
        /// status Failure.
        /// </summary>
        public ReadAttributesResponse(ZclClusterId clusterId, byte sequenceNumber, ZclAttribute[] attributes)
            : base(clusterId, ReadAttributesResponseCommandId, ZclFrameType.ProfileWide,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            Attributes = attributes;
        }

        private ReadAttributesResponse()
            : this(0, 0, null)
        {
        }

        /// <summary>
        /// The attributes; those that could not be read have a null Value.
        /// </summary>
        public ZclAttribute[] Attributes { get; private set; }

        /// <summary>
        /// Writes one record per attribute.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            foreach (ZclAttribute attribute in Attributes)
            {
                writer.WriteUInt16(attribute.AttributeId);
                if (attribute.Value == null)
                {
                    writer.WriteByte((byte)ZclStatus.Failure);
                }
                else
                {
                    writer.WriteByte((byte)ZclStatus.Success);
                    writer.WriteByte((byte)attribute.Value.Type);
                    attribute.Value.Write(writer);
                }
            }
        }

        /// <summary>
        /// Reads records up to the end; false on an unknown data type.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            List<ZclAttribute> attributes = new List<ZclAttribute>();
            while (reader.Remaining > 0)
            {
                ushort attributeId = reader.ReadUInt16();
                ZclAttributeValue value = null;
                if (reader.ReadByte() == (byte)ZclStatus.Success)
                {
                    value = ZclAttributeValue.Read((ZclDataType)reader.ReadByte(), reader);
                    if (value == null)
                    {
                        return false;
                    }
                }
                attributes.Add(new ZclAttribute(ClusterId, attributeId, value));
            }
            Attributes = attributes.ToArray();
            return true;
        }
    }
}
