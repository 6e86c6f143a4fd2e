// Part of the stand-in for the ZigBee library: the ZCL Write Attributes Response command.

using System.Collections.Generic;

namespace ZigBee.Zcl.Foundation
{
    /// <summary>
    /// Write Attributes Response (foundation 0x04, server to client). Payload: the single status
    /// byte 0 when every write succeeded; otherwise one record per failed attribute: status byte
    /// (Failure), id (16 bits).
    /// </summary>
    public class WriteAttributesResponse : ZclCommand
    {
        private const byte WriteAttributesResponseCommandId = 0x04;

        /// <summary>
        /// A response of the given cluster listing the attributes that failed; none means all
        /// succeeded.
        /// </summary>
        public WriteAttributesResponse(ZclClusterId clusterId, byte sequenceNumber, ZclAttribute[] attributes)
            : base(clusterId, WriteAttributesResponseCommandId, ZclFrameType.ProfileWide,
                ZclDirection.ServerToClient, ZclDisableDefaultResponse.OnlyOnError, sequenceNumber)
        {
            Attributes = attributes;
        }

        private WriteAttributesResponse()
            : this(0, 0, null)
        {
        }

        /// <summary>
        /// The attributes whose write failed (without values); empty when all succeeded.
        /// </summary>
        public ZclAttribute[] Attributes { get; private set; }

        /// <summary>
        /// Writes the success status, or the failure records.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            if (Attributes.Length == 0)
            {
                writer.WriteByte((byte)ZclStatus.Success);
            }
            foreach (ZclAttribute attribute in Attributes)
            {
                writer.WriteByte((byte)ZclStatus.Failure);
                writer.WriteUInt16(attribute.AttributeId);
            }
        }

        /// <summary>
        /// Reads the single success status, or failure records up to the end.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            List<ZclAttribute> attributes = new List<ZclAttribute>();
            if (reader.Remaining == 1)
            {
                Attributes = attributes.ToArray();
                return reader.ReadByte() == (byte)ZclStatus.Success;
            }
            while (reader.Remaining > 0)
            {
                reader.ReadByte();
                attributes.Add(new ZclAttribute(ClusterId, reader.ReadUInt16(), null));
            }
            Attributes = attributes.ToArray();
            return true;
        }
    }
}
