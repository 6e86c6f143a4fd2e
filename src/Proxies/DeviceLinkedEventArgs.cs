namespace ZigbeeIoLib.Proxies
{
    internal class DeviceLinkedEventArgs : ResultEventArgs
    {
        /// <summary>
        /// Network address of the device the result refers to.
        /// </summary>
        public ushort networkAddress;
        public DeviceLinkedEventArgs(ushort networkAddress, Error error)
            : base(error)
        {
            this.networkAddress = networkAddress;
        }
    }
}
