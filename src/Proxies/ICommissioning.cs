/*
 * Commissioning proxy on the dongle for scanning, identify, starting and joining networks,
 * linking, button linking, reset and classic join; each call answers on the callback it is given.
 */
using System;
using ZigbeeIoLib.ConnectionController;

namespace ZigbeeIoLib.Proxies
{
    internal interface ICommissioning
    {
        void ScanData(byte index, EventHandler<DeviceDataEventArgs> callback);

        /// <summary>
        /// ScanArea reports a device count, and ScanData then fetches one device's data by byte
        /// index.
        /// </summary>
        void ScanArea(byte maxNrOfDevices, EventHandler<DevicesInAreaCountedEventArgs> callback);

        void InterpanIdentify(ZigBeeNode node, ushort? identifyPeriod, EventHandler<ResultEventArgs> callback);

        void StartNetwork(EventHandler<NetworkStartedEventArgs> callback);

        void JoinNetwork(ConnectionHandle handle, EventHandler<NetworkJoinedEventArgs> callback);

        void LinkDevice(ulong deviceIeeeAddress, EventHandler<DeviceLinkedEventArgs> callback);

        void ButtonLinkDevice(bool startButtonLink, EventHandler<DeviceButtonLinkedExtEventArgs> callback);

        void ResetDevice(ulong deviceIeeeAddress, EventHandler<ResultEventArgs> callback);

        void BeginClassicJoin(EventHandler<AddToNetworkEventArgs> callback);
    }
}
