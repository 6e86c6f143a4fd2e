// Part of the stand-in for the ZigBee library: the ZCL Read Attributes command.

using System.Collections.Generic;
using System.Linq;

namespace ZigBee.Zcl.Foundation
{
    /// <summary>
    /// Read Attributes (foundation 0x00, client to server). Payload: the attribute ids, 16 bits
    /// each. The cluster is that of the attributes.
    /// </summary>
    public class ReadAttributes : ZclCommand
    {
        private const byte ReadAttributesCommandId = 0x00;

        /// <summary>
        /// Asks for the given attributes, all of one cluster.
        /// </summary>
        public ReadAttributes(byte sequenceNumber, params ZclAttribute[] attributes)
            : base(attributes[0].ClusterId, ReadAttributesCommandId, ZclFrameType.ProfileWide,
                ZclDirection.ClientToServer, ZclDisableDefaultResponse.Never, sequenceNumber)
        {
            AttributeIds = attributes.Select(attribute => attribute.AttributeId).ToArray();
        }

        private ReadAttributes()
            : base(0, ReadAttributesCommandId, ZclFrameType.ProfileWide, ZclDirection.ClientToServer,
                ZclDisableDefaultResponse.Never, 0)
        {
        }

        /// <summary>
        /// The ids of the attributes asked for.
        /// </summary>
        public ushort[] AttributeIds { get; private set; }

        /// <summary>
        /// Writes the attribute ids.
        /// </summary>
        public override void WriteToPayload(PayloadWriter writer)
        {
            foreach (ushort attributeId in AttributeIds)
            {
                writer.WriteUInt16(attributeId);
            }
        }

        /// <summary>
        /// Reads attribute ids up to the end.
        /// </summary>
        protected override bool ReadFromPayload(PayloadReader reader)
        {
            List<ushort> attributeIds = new List<ushort>();
            while (reader.Remaining > 0)
            {
                attributeIds.Add(reader.ReadUInt16());
            }
            AttributeIds = attributeIds.ToArray();
            return true;
        }
    }
}
