/*
 * Builds each kind of operation from its request data and a typed callback and returns it as an
 * IOperation, so callers handle every kind through the same Start, Interrupt and Cleanup
 * lifecycle. The callback types match the results: string events for versions and reset, node
 * lists for scans and queries, and ResultEventArgs for plain success or failure.
 */
using System;
using System.Collections.Generic;

namespace ZigbeeIoLib.Operations
{
    internal interface IOperationFactory
    {
        IOperation MakeGetVersionNumberOperation(EventHandler<StringEventArgs> callback);

        IOperation MakeResetToFactoryNewOperation(EventHandler<StringEventArgs> callback);

        IOperation MakeScanOperation(EventHandler<ZigbeeNodeListEventArgs> callback);

        /// <summary>
        /// Identify has two builders: a ZCL one with nullable group, dispatch list and period, and
        /// an interpan one for a single target node.
        /// </summary>
        IOperation MakeZclIdentifyOperation(ulong ExtPanId, ushort? GroupId, IEnumerable<ControlAreaNode> unicastDispatchList, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback);

        IOperation MakeInterpanIdentifyOperation(ZigBeeNode target, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback);

        IOperation MakeStartNetworkOperation(EventHandler<NetworkStartedEventArgs> callback);

        IOperation MakeQueryNetworkOperation(ulong extendedPanId, EventHandler<ZigbeeNodeListEventArgs> callback);

        IOperation MakeLinkDeviceOperation(ulong extendedPanId, ulong deviceIeeeAddress, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback);

        /// <summary>
        /// Takes no PAN id; ClassicJoinOperation's constructor accepts this same callback type.
        /// </summary>
        IOperation MakeClassicJoinOperation(EventHandler<AddToNetworkEventArgs> callback);

        IOperation MakeQueryControlAreaOperation(ulong extendedPanId, ControlAreaProfile controlAreaProfile, uint capabilities, EventHandler<ControlAreaQueriedEventArgs> callback);

        IOperation MakeCreateGroupIdOperation(ulong extendedPanId, int groupCount, EventHandler<GroupIdCreatedEventArgs> callback);

        IOperation MakeObtainControlAreaProfileOperation(ZigBeeNode zigBeeNode, EventHandler<ControlAreaProfileEventArgs> callback);

        IOperation MakeObtainControlZoneIdOperation(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, EventHandler<ControlZoneIdEventArgs> callback);

        /// <summary>
        /// Takes a ZigBeeNode, whereas StartAddToControlZoneOperation on IGroupingOperations takes
        /// a ControlAreaNode.
        /// </summary>
        IOperation MakeAddToControlZoneOperation(ZigBeeNode zigBeeNode, ControlZoneKind controlZoneKind, ushort controlZoneId, EventHandler<ResultEventArgs> callback);

        IOperation MakeAddToControlAreaOperation(ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback);

        IOperation MakeButtonLinkOperation(bool StartButtonLink, ulong extPanId, uint linkPeriod, ControlAreaProfile controlAreaProfile, EventHandler<DeviceButtonLinkedEventArgs> callback);

        IOperation MakeUnlinkDeviceOperation(ulong ieeeAddress, EventHandler<ResultEventArgs> callback);

        /// <summary>
        /// The node and callback types match GetSwVersionDeviceOperation's constructor.
        /// </summary>
        IOperation MakeGetSoftwareVersionOperation(ZigBeeNode zigBeeNode, EventHandler<StringEventArgs> callback);

        IOperation MakeGetDeviceInfoOperation(ZigBeeNode zigBeeNode, EventHandler<DeviceInfoEventArgs> callback);

        /// <summary>
        /// Memory operations take a sub-bank as well as a bank and an address, which the public
        /// IZigbeeMemoryBank calls lack.
        /// </summary>
        IOperation MakeMemoryReadOperation(ZigBeeNode zigBeeNode, ushort bank, ushort subbank, ushort address, byte length, EventHandler<ReadMemoryBankDoneEventArgs> callback);

        IOperation MakeMemoryWriteOperation(ZigBeeNode zigBeeNode, ushort bank, ushort subbank, ushort address, byte[] data, EventHandler<WriteMemoryBankDoneEventArgs>callback);
    }
}
