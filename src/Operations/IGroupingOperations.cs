/*
 * Starts grouping operations for control areas and zones, each returning an immediate Error and
 * reporting through its callback.
 */
using System;

namespace ZigbeeIoLib.Operations
{
    internal interface IGroupingOperations
    {
        /// <summary>
        /// Takes a count of group ids wanted for the PAN; IGrouping exposes no matching call.
        /// </summary>
        Error StartCreateGroupIdOperation(ulong extendedPanId, int groupCount, EventHandler<GroupIdCreatedEventArgs> callback);

        Error StartObtainControlAreaProfileOperation(ZigBeeNode zigBeeNode, EventHandler<ControlAreaProfileEventArgs> callback);

        Error StartObtainControlZoneIdOperation(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, EventHandler<ControlZoneIdEventArgs> callback);

        Error StartAddToControlZoneOperation(ControlAreaNode controlAreaNode, ControlZoneKind controlZoneKind, ushort controlZoneId, EventHandler<ResultEventArgs> callback);

        Error StartAddToControlAreaOperation (ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile, EventHandler<ResultEventArgs> callback);
    }
}
