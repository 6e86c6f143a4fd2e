/*
 * Starts identify and query operations, each returning an immediate Error and sending its results
 * to the callback.
 */
using System;
using System.Collections.Generic;

namespace ZigbeeIoLib.Operations
{
    internal interface IDiscoverOperations
    {
        Error StartIdentifyOperation(ulong extPanId, ushort? groupId, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback);

        Error StartIdentifyOperation(ZigBeeNode target, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback);

        /// <summary>
        /// Identify has three forms: a PAN with an optional group, a single node, or a PAN and
        /// group plus a list of nodes to address one by one.
        /// </summary>
        Error StartIdentifyOperation(ulong extPanId, ushort? groupId, IEnumerable<ControlAreaNode> unicastDispatchList, ushort? identifyTimeout, EventHandler<ResultEventArgs> callback);

        Error StartQueryNetworkOperation(ulong extendedPanId, EventHandler<ZigbeeNodeListEventArgs> callback);

        Error StartQueryControlAreaOperation(ulong extendedPanId, ControlAreaProfile controlAreaProfile, uint capabilities, EventHandler<ControlAreaQueriedEventArgs> callback);
    }
}
