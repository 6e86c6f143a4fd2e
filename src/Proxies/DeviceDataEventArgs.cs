/*
 * Pairs a ZigBee node with an error code that the ResultEventArgs base holds.
 */
namespace ZigbeeIoLib.Proxies
{
    internal class DeviceDataEventArgs : ResultEventArgs
    {
        public ZigBeeNode zigbeeNode;

        public DeviceDataEventArgs(ZigBeeNode zigbeeNode, Error error) :
            base(error)
        {
            this.zigbeeNode = zigbeeNode;
        }
    }
}
