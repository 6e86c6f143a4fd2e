// Part of the stand-in for the ZigBee library: the model identifier attribute of the Basic cluster.

using ZigBee.Zcl.Foundation;

namespace ZigBee.Zcl.BasicCluster
{
    /// <summary>
    /// The model identifier attribute (0x0005, CharString) of the Basic cluster.
    /// </summary>
    public class ModelIdentifierAttribute : ZclAttribute
    {
        /// <summary>
        /// The attribute without a value, to read it.
        /// </summary>
        public ModelIdentifierAttribute()
            : base(ZclClusterId.Basic, (ushort)BasicCluster.AttributeId.ModelIdentifier, ZclDataType.CharString, null)
        {
        }
    }
}
