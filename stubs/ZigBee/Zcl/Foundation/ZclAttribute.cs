// Part of the stand-in for the ZigBee library: ZclAttribute, one attribute of a cluster.

namespace ZigBee.Zcl.Foundation
{
    /// <summary>
    /// An attribute: cluster, attribute id and, when known, a typed value.
    /// </summary>
    public class ZclAttribute
    {
        /// <summary>
        /// An attribute; a null value means none (an attribute to read, or a failed record).
        /// </summary>
        public ZclAttribute(ZclClusterId clusterId, ushort attributeId, ZclDataType dataType, object value)
            : this(clusterId, attributeId, value == null ? null : new ZclAttributeValue(dataType, value))
        {
        }

        internal ZclAttribute(ZclClusterId clusterId, ushort attributeId, ZclAttributeValue value)
        {
            ClusterId = clusterId;
            AttributeId = attributeId;
            Value = value;
        }

        /// <summary>
        /// The cluster the attribute belongs to.
        /// </summary>
        public ZclClusterId ClusterId { get; private set; }

        /// <summary>
        /// The attribute id within the cluster.
        /// </summary>
        public ushort AttributeId { get; private set; }

        /// <summary>
        /// The value, or null when there is none.
        /// </summary>
        public ZclAttributeValue Value { get; private set; }

        /// <summary>
        /// The value when it is a string; otherwise null.
        /// </summary>
        public string GetValueString()
        {
            return Value == null ? null : Value.Data as string;
        }
    }
}
