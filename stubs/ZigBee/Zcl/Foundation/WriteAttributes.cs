// Part of the stand-in for the ZigBee library: the ZCL Write Attributes command.

using System.Collections.Generic;

namespace ZigBee.Zcl.Foundation
{
    /// <summary>
    /// Write Attributes (foundation 0x02, client to server). Payload: one record per attribute:
    /// id (16 bits), data type, value. The cluster is that of the attributes.
    /// </summary>
    public class WriteAttributes : ZclCommand
    {
        private const byte WriteAttributesCommandId = 0x02;

        /// <summary>
        /// Writes the given attributes, all of one cluster and each with a value.
        /// </summary>
        public WriteAttributes(byte sequenceNumber, ZclAttribute[] attributes)
            : base(attributes[0].ClusterId, WriteAttributesCommandId, ZclFrameType.ProfileWide,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
            Attributes = attributes;
        }

        private WriteAttributes()
            : base(0, WriteAttributesCommandId, ZclFrameType.ProfileWide, ZclDirection.ClientToServer,
                ZclDisableDefaultResponse.Never, 0)
        {
        }

        /// <summary>
        /// The attributes with their new values.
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
                writer.WriteByte((byte)attribute.Value.Type);
                attribute.Value.Write(writer);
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
                ZclAttributeValue value = ZclAttributeValue.Read((ZclDataType)reader.ReadByte(), reader);
                if (value == null)
                {
                    return false;
                }
                attributes.Add(new ZclAttribute(ClusterId, attributeId, value));
            }
            Attributes = attributes.ToArray();
            return true;
        }
    }
}
