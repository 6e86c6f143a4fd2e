/*
 * Public commissioning API for a building: scanning the area, starting a network, linking, button
 * linking, adding to a network and resetting devices. Each call returns nothing, and its outcome
 * arrives on the paired event.
 */
using System;

namespace ZigbeeIoLib
{
    /// <summary>
    /// Kinds of control zone; Undefined is the first value, so a default ControlZoneKind is
    /// Undefined.
    /// </summary>
    public enum ControlZoneKind
    {
        Undefined,
        MultiwayControlZone,
        OccupancyControlZone
    }
    
    public interface IBuilding
    {
        void ScanArea();
        event EventHandler<ZigbeeNodeListEventArgs> AreaScanned;

        void StartNetwork();
        event EventHandler<NetworkStartedEventArgs> NetworkStarted;

        void LinkDevice(ZigBeeNode node, ulong extendedPanId, ControlAreaProfile controlAreaProfile);
        void LinkDevice(ZigBeeNode node, ulong extendedPanId);
        event EventHandler<ResultEventArgs> DeviceLinked;

        event EventHandler<AddToNetworkEventArgs> AddedToNetwork;
        void AddToNetwork();

        /// <summary>
        /// The overloads differ only in adding a link period, a control area profile, or both; all
        /// of them report through DeviceButtonLinked.
        /// </summary>
        void ButtonLinkDevice(bool startButtonLink, ulong extendedPanId);
        void ButtonLinkDevice(bool startButtonLink, ulong extendedPanId, uint linkPeriod);
        void ButtonLinkDevice(bool startButtonLink, ulong extendedPanId, ControlAreaProfile controlAreaProfile);
        void ButtonLinkDevice(bool startButtonLink, ulong extendedPanId, uint linkPeriod, ControlAreaProfile controlAreaProfile);
        event EventHandler<DeviceButtonLinkedEventArgs> DeviceButtonLinked;

        void ResetDevice(ZigBeeNode node);
        event EventHandler<ResultEventArgs> DeviceResetted;
    }
}
