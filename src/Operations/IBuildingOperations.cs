/*
 * Internal starters behind building commissioning. Each takes its request data and a result
 * callback and returns an Error at once, separate from the result delivered later.
 */
using System;

namespace ZigbeeIoLib.Operations
{
    internal interface IBuildingOperations
    {
        Error StartScanAreaOperation(EventHandler<ZigbeeNodeListEventArgs> callback);

        Error StartStartNetworkOperation(EventHandler<NetworkStartedEventArgs> callback);

        /// <summary>
        /// Takes the device's raw IEEE address rather than a ZigBeeNode.
        /// </summary>
        Error StartLinkDeviceOperation(ulong extendedPanId, ulong ieeeAddress, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback);

        Error StartButtonLinkOperation(bool startButtonLink, ulong extPanId, uint linkPeriod, ControlAreaProfile controlAreaProfile, EventHandler<DeviceButtonLinkedEventArgs> callback);

        Error StartUnlinkDeviceOperation(ulong ieeeAddress, EventHandler<ResultEventArgs> callback); 

        Error StartClassicJoinForTheDongle(EventHandler<AddToNetworkEventArgs> callback);
    }
}
