// Part of the stand-in for the ZigBee library: the ZigBee broadcast addresses.

namespace ZigBee
{
    /// <summary>
    /// The devices a broadcast reaches; each value is its ZigBee broadcast address.
    /// </summary>
    public enum BroadcastMode : ushort
    {
        /// <summary>
        /// Every device in the network.
        /// </summary>
        AllDevices = 0xFFFF,

        /// <summary>
        /// Every device whose receiver is on while idle.
        /// </summary>
        RxOnWhenIdle = 0xFFFD,

        /// <summary>
        /// Routers and the coordinator.
        /// </summary>
        RoutersAndCoordinators = 0xFFFC
    }
}
