/*
 * Discovery API for querying a network or a control area by extended PAN id and for identifying
 * devices, each reported through its own event.
 */
using System;
using System.Collections.Generic;

namespace ZigbeeIoLib
{
    public interface IDiscover
    {
        void QueryNetwork(ulong extendedPanId);
        event EventHandler<ZigbeeNodeListEventArgs> NetworkQueried;

        void QueryControlArea(ulong extendedPanId, ControlAreaProfile controlAreaProfile, uint capabilities);
        event EventHandler<ControlAreaQueriedEventArgs> ControlAreaQueryResult;

        /// <summary>
        /// Identify targets one node, a PAN with an optional group, or a group with an explicit
        /// dispatch list; all three report through Identified.
        /// </summary>
        void Identify(ZigBeeNode zigBeeNode, ushort? identifyPeriod);

        void Identify(ulong extendedPanId, ushort? groupId, ushort? identifyPeriod);

        void Identify(ulong extendedPanId, ushort? groupId, IEnumerable<ControlAreaNode> dispatchList, ushort? identifyPeriod);

        event EventHandler<ResultEventArgs> Identified;   
    }
}
