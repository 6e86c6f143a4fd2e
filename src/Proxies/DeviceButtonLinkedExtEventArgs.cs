/*
 * Button-link result for the commissioning proxy: the device's IEEE and network addresses, whether
 * button linking stopped, and the base error code, all held in public fields.
 */
namespace ZigbeeIoLib.Proxies
{
    internal class DeviceButtonLinkedExtEventArgs : ResultEventArgs
    {
        public DeviceButtonLinkedExtEventArgs(ulong ieeeAddress, ushort networkAddress, bool buttonLinkStopped, Error error)
            : base(error)
        {
            this.ieeeAddress = ieeeAddress;
            this.networkAddress = networkAddress;
            this.buttonLinkStopped = buttonLinkStopped;
        }

        public ulong ieeeAddress;
        public ushort networkAddress;
        public bool buttonLinkStopped;
    }
}
