// Part of the stand-in for the ZigBee library: the addressing modes of an Address.

namespace ZigBee
{
    /// <summary>
    /// How an Address reaches its target.
    /// </summary>
    public enum AddressingMode
    {
        /// <summary>
        /// A 16-bit network address.
        /// </summary>
        Short,

        /// <summary>
        /// A 64-bit IEEE address (also used for extended PAN ids).
        /// </summary>
        Long,

        /// <summary>
        /// A 16-bit group id.
        /// </summary>
        Group,

        /// <summary>
        /// A broadcast; the target is a BroadcastMode value.
        /// </summary>
        Broadcast,

        /// <summary>
        /// The local device.
        /// </summary>
        Local
    }
}
