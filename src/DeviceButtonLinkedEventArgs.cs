using ZigbeeIoLib.Proxies;
using ZigBee;

namespace ZigbeeIoLib
{
    /// <summary>
    /// Arguments returned by callback which indicate whether a device is linked. Derived from <see cref="ResultEventArgs"/>
    /// </summary>
    public class DeviceButtonLinkedEventArgs : ResultEventArgs
    {
        /// <summary>
        /// Linked IEEE address.
        /// </summary>
        public ulong ieeeAddress;
        /// <summary>
        /// True when the link ended because linking was stopped rather than by a device being
        /// linked.
        /// </summary>
        public bool buttonLinkStopped;

        public DeviceButtonLinkedEventArgs(Error error) : base(error)
        {
            
        }

        public DeviceButtonLinkedEventArgs(ulong ieeeAddress, bool buttonLinkStopped, Error error)
            : base(error)
        {
            this.ieeeAddress = ieeeAddress;
            this.buttonLinkStopped = buttonLinkStopped;
        }
    }
}
