/*
 * Holds the result of a ZDP address request: the remote device's IEEE and network addresses plus
 * an error code. A copy constructor duplicates all three from another instance.
 */
using Philips.FlexUnit;

namespace ZigbeeIoLib.Proxies
{
    internal class ZdpAddressResponseCallbackEventArgs: ResultEventArgs
    {

        /// <summary>
        /// Readonly, so both addresses are fixed once constructed.
        /// </summary>
        public readonly ulong IeeeAddressRemoteDevice;
        public readonly ushort NetworkAddressRemoteDevice;

        public ZdpAddressResponseCallbackEventArgs(ulong ieeeAddressRemoteDevice, ushort networkAddressRemoteDevice, Error error)
            : base(error)
        {
            IeeeAddressRemoteDevice = ieeeAddressRemoteDevice;
            NetworkAddressRemoteDevice = networkAddressRemoteDevice;
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="e"></param>
        public ZdpAddressResponseCallbackEventArgs(ZdpAddressResponseCallbackEventArgs e)
            : this(e.IeeeAddressRemoteDevice, e.NetworkAddressRemoteDevice, e.Errorcode)
        {
        }
    }
}
