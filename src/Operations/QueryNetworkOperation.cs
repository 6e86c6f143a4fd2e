/*
 * Discovers the nodes of one network by walking neighbor tables through the dongle. After the
 * connection succeeds, the dongle itself is the first entry and its table is requested with a
 * management LQI request from index 0. Response pages are appended, with entries from other
 * networks and duplicates dropped. Before the next node is queried, unknown IEEE addresses (all
 * ones) are resolved with IEEE address requests, and each failed request is retried once. Each
 * response triggers at most one new request, and destAddress and nwkAddrOfInterest record that
 * request's target. When every entry is finished, the node list is stored and OperationCompleted
 * raised, and OnCleanup hands the result to the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;

namespace ZigbeeIoLib.Operations
{
    /// <summary>
    /// Contains the logic to query a known network for registered ZigBee devices.
    /// This operation is restricted to a single network.
    /// It is permitted to call <see cref="Operation.Cleanup"/> without prior <see cref="Operation.Start"/>.
    /// </summary> 
    internal class QueryNetworkOperation : NetworkOperation
    {
        /// <summary>
        /// Tracks one discovered node. Index is the next start index for its neighbor table, 0xFF
        /// means no further table requests, and Retried marks the single allowed retry as used.
        /// </summary>
        private class NeighborObject
        {
            public NeighborObject(NeighborTableEntry zigBeeNode, byte index)
            {
                ZigBeeNode = zigBeeNode;
                Index = index;
                Retried = false;
            }

            public NeighborTableEntry ZigBeeNode { get; set; }
            public byte Index { get; set; }
            public bool Retried { get; set; }
        }

        #region Member declarations

        // Extended PanId of network to query.
        private readonly ulong extendedPanId;

        // Callback to call when network is queried.
        private EventHandler<ZigbeeNodeListEventArgs> networkQueriedCallback;

        // Argument to pass to callback.
        private ZigbeeNodeListEventArgs zigbeeNodeListEventArgs;

        // Node data args of found nodes.
        private readonly List<NeighborObject> neighborObjects = new List<NeighborObject>();
        /// <summary>
        /// Target of the most recent request. Responses find their entry through it, which relies
        /// on only one request being outstanding.
        /// </summary>
        private ZigBee.Address destAddress;
        private ushort nwkAddrOfInterest;

        /// <summary>
        /// Stays failed unless ConcludeOperation records completion, and OnCleanup checks it to
        /// choose between the stored result and a failure.
        /// </summary>
        private OperationEventType operationEventType = OperationEventType.OperationFailed;

        /// <summary>
        /// The dongle's own IEEE address, left out of the final list.
        /// </summary>
        private ulong dongleAddress = 0;

        #endregion Member declarations

        #region Constructors

        /// <summary>
        /// Constructs a QueryNetworkOperation
        /// </summary>
        /// <param name="callback">Callback method for results. It may be null.</param>
        public QueryNetworkOperation(IActionRunner actionRunner, IConnectionController connectionController, ulong extendedPanId, EventHandler<ZigbeeNodeListEventArgs> callback)
            : base(actionRunner, connectionController, extendedPanId)
        {
            this.extendedPanId = extendedPanId;
            // The callback also serves as a live flag: handlers return early once it is null.
            networkQueriedCallback = callback;
        }

        #endregion Constructors

        protected override void OnInterrupt()
        {
            // After an interrupt OnCleanup reports ERR_FAILED, because completion was never
            // recorded.
            ConcludeOperation(OperationEventType.OperationFailed);
        }

        protected override void OnConnectSuccess()
        {
            // With no callback no request is sent at all.
            if (networkQueriedCallback != null)
            {
                dongleAddress = ConnectionHandle.Node.IeeeAddress;
                // The dongle's entry gets network address 0xFFFF, so IsAllIeeeAddressesResolved
                // never sends it an IEEE address request. It is found by its long address instead.
                NeighborTableEntry dongleNode = new NeighborTableEntry(dongleAddress, extendedPanId, ZigBeeNode.DeviceType.DEVICETYPE_ROUTER, 0xFFFF);
                NeighborObject nodeDongle = new NeighborObject(dongleNode, 0);
                neighborObjects.Add(nodeDongle);

                // The first page of the dongle's own neighbor table, starting at index 0.
                MgmtLqiReq(0, Address.Long(dongleAddress));
            }
        }

        /// <summary>
        /// Wrap up network query in case of connect failure.
        /// </summary>
        protected override void OnConnectFailure()
        {
            // OnCleanup builds its own failure result unless the query reached OperationCompleted.
            zigbeeNodeListEventArgs = new ZigbeeNodeListEventArgs(new List<ZigBeeNode>(0), Error.ERR_FAILED);
        }

        /// <summary>
        /// Wraps up the query, calling any callback, cleaning things up.
        /// </summary>
        /// <remarks>
        /// When cleanup operation is called we call connection completed.
        /// </remarks>
        protected override void OnCleanup()
        {
            if (networkQueriedCallback != null)
            {
                // Interrupt, connect failure or cleanup without Start all end here with an empty
                // list and ERR_FAILED.
                if (operationEventType != OperationEventType.OperationCompleted)
                {
                    // Notify subscribers that query has failed.
                    zigbeeNodeListEventArgs = new ZigbeeNodeListEventArgs(new List<ZigBeeNode>(), Error.ERR_FAILED);
                }
                networkQueriedCallback(this, zigbeeNodeListEventArgs);
                // Cleared so the callback runs at most once and later responses are ignored.
                networkQueriedCallback = null;
            }

            // Releases the connection handle only after the callback has run.
            base.OnCleanup();
        }

        /// <summary>
        /// Callback initiated by the <see cref="QueryNetworkOperation.MgmtLqiReq"/>  obtains the info.
        /// </summary>
        private void MgmtLqiRsp(object sender, MgmtLqiResponseEventArgs e)
        {
            if (networkQueriedCallback == null)
            {
                return;
            }

            // destAddress still holds the target of the request this response answers.
            NeighborObject neighbor = FindNeighbor(destAddress);
            if (e.Errorcode == Error.ERR_OK)
            {
                if (e.neighborTableListCount > 0)
                {
                    AddToNeigborTable(e.neighborTableFragment);
                }

                if (neighbor != null)
                {
                    neighbor.Retried = false;
                    // Paging example: with 5 entries, start index 0 and 3 listed, 5 > 3, so the
                    // next request starts at 3. The next page, start 3 and 2 listed, gives 5 > 5
                    // false, and the node is finished.
                    if (e.neighborTableEntries > e.startIndex + e.neighborTableListCount)
                    {
                        neighbor.Index = (byte)(neighbor.Index + e.neighborTableListCount);
                        MgmtLqiReq(neighbor.Index, destAddress);
                        return;
                    }
                    else
                    {
                        // The node's table is complete.
                        neighbor.Index = 0xFF;
                    }
                }
            }
            else // Retry the fetch node info
            {
                if (neighbor != null)
                {
                    if (!neighbor.Retried)
                    {
                        // One retry with the same start index and destination.
                        neighbor.Retried = true;
                        MgmtLqiReq(neighbor.Index, destAddress);
                        return;
                    }
                    else
                    {
                        // A second failure abandons this node's table.
                        neighbor.Index = 0xFF;
                    }
                }
            }

            // IsAllIeeeAddressesResolved itself sends the next IEEE request and returns false when
            // one is needed, so CheckAllDone runs only once none are pending.
            if (IsAllIeeeAddressesResolved())
                CheckAllDone();
        }

        /// <summary>
        /// Called by <see cref="MgmtLqiRsp"/>  checks to see if the operation completed successfully.
        /// </summary>
        private void CheckAllDone()
        {
            // Check if we have any more nodes to check for.
            foreach (NeighborObject neighborNodeData in neighborObjects.Where(neighbor => neighbor.Index != 0xFF))
            {
                // Only the first unfinished node is queried, by its short network address, and the
                // return waits for its response.
                MgmtLqiReq(neighborNodeData.Index, Address.Short(neighborNodeData.ZigBeeNode.NetworkAddress));
                return;
            }
            {
                // We are done. Assemble all neighbors in a list without our own node.
                var nodeList = new List<ZigBeeNode>();
                // Leaves out the dongle and any entry whose IEEE address stayed unresolved.
                foreach (NeighborObject neighbor in neighborObjects.Where(neighbor => neighbor.ZigBeeNode.IeeeAddress != dongleAddress && neighbor.ZigBeeNode.IeeeAddress != 0xFFFFFFFFFFFFFFFF))
                {
                    nodeList.Add(new ZigBeeNode(neighbor.ZigBeeNode.IeeeAddress, neighbor.ZigBeeNode.ExtendedPanId, neighbor.ZigBeeNode.Devicetype));
                }

                {
                    // An empty list is reported as ERR_BAD_STATE rather than success.
                    var error = nodeList.Count > 0 ? Error.ERR_OK : Error.ERR_BAD_STATE;
                    zigbeeNodeListEventArgs = new ZigbeeNodeListEventArgs(nodeList, error);
                    // Records completion and raises the event, and the stored list reaches the
                    // callback during cleanup.
                    ConcludeOperation(OperationEventType.OperationCompleted);
                }
            }
        }

        /// <summary>
        /// Callback for IeeeAddress.
        /// </summary>
        private void IeeeAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            if (networkQueriedCallback == null)
            {
                return;
            }

            // Matched by the network address the request asked about, not by where it was sent.
            NeighborObject neighborObject = FindNeighbor(Address.Short(nwkAddrOfInterest));
            if (e.Errorcode == Error.ERR_OK)
            {
                if (neighborObject != null)
                {
                    neighborObject.Retried = false;
                    // Fills in the real IEEE address, so the entry stops counting as unresolved.
                    neighborObject.ZigBeeNode.IeeeAddress = e.IeeeAddressRemoteDevice;
                }
            }
            else // Retry the IeeeAddress
            {
                if (neighborObject != null)
                {
                    if (!neighborObject.Retried)
                    {
                        neighborObject.Retried = true;
                        // The retry goes to the same destination as the failed request.
                        IeeeAddressReq(destAddress, neighborObject.ZigBeeNode.NetworkAddress);
                        return;
                    }
                    else
                    {
                        // Retried stays true, so the entry is not asked again, and its unresolved
                        // address keeps it out of the result.
                        neighborObject.Index = 0xFF;
                    }
                }
            }

            if (IsAllIeeeAddressesResolved())
                CheckAllDone();
        }


        /// <summary>
        /// Adds the node's found on a dongle to a neighborTable
        /// </summary>
        /// <param name="nodeList"></param>
        private void AddToNeigborTable(IEnumerable<NeighborTableEntry> nodeList)
        {
            foreach (NeighborTableEntry node in nodeList)
            {
                // Entries from other networks are skipped.
                if ((extendedPanId != node.ExtendedPanId))
                    continue;

                // Duplicate when the network address matches, or when a known (not all ones) IEEE
                // address matches.
                bool addNode =
                    !neighborObjects.Any(
                        n =>
                            node.NetworkAddress == n.ZigBeeNode.NetworkAddress ||
                            (node.IeeeAddress == n.ZigBeeNode.IeeeAddress && node.IeeeAddress != 0xFFFFFFFFFFFFFFFF));

                if (addNode)
                {
                    byte index = 0;
                    if (node.Devicetype == ZigBeeNode.DeviceType.DEVICETYPE_ENDDEVICE)
                    {
                        // End devices start at 0xFF, so their neighbor tables are never requested.
                        index = 0xFF;
                    }
                    neighborObjects.Add(new NeighborObject(node, index));
                    Console.WriteLine("neighborObjects.Add(" + node.NetworkAddress); ;
                }               
            }
        }

        private bool IsAllIeeeAddressesResolved()
        {
            // Candidates have an unknown IEEE address, a real network address and no retry used.
            // The request goes to the node itself.
            foreach (NeighborObject nodeData in neighborObjects.Where(neighbor => neighbor.ZigBeeNode.IeeeAddress == 0xFFFFFFFFFFFFFFFF && neighbor.ZigBeeNode.NetworkAddress != 0xFFFF && !neighbor.Retried))
            {
                IeeeAddressReq(Address.Short(nodeData.ZigBeeNode.NetworkAddress), nodeData.ZigBeeNode.NetworkAddress);
                // Only one request is sent per call.
                return false;
            }
            return true;
        }

        private NeighborObject FindNeighbor(Address address)
        {
            // All-ones long addresses are not searched, since every unresolved entry shares that
            // value.
            if (address.AddressingMode == AddressingMode.Long && address.Target != 0xFFFFFFFFFFFFFFFF)
            {
                foreach (NeighborObject neighbor in neighborObjects.Where(o => o.ZigBeeNode.IeeeAddress == address.Target))
                {
                    return neighbor;
                }
            }

            if (address.AddressingMode == AddressingMode.Short)
            {
                foreach (NeighborObject neighbor in neighborObjects.Where(o => o.ZigBeeNode.NetworkAddress == address.Target))
                {
                    return neighbor;
                }
            }

            // A response for an address with no entry changes no entry.
            return null;
        }

        private void IeeeAddressReq(Address destAddr, ushort addrOfInterest)
        {
            // Stored so IeeeAddressRsp can find the entry and reuse the destination on retry.
            destAddress = destAddr;
            nwkAddrOfInterest = addrOfInterest;

            ConnectionHandle.Dongle.Zdp.IeeeAddrReq(destAddress, nwkAddrOfInterest, ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(IeeeAddressRsp));
        }

        private void MgmtLqiReq(byte startIndex, Address destAddr)
        {
            destAddress = destAddr;
            // Records the destination for MgmtLqiRsp and for retries.
            ConnectionHandle.Dongle.Zdp.MgmtLqiReq(destAddress, startIndex, ActionRunner.EventActionDelegate<MgmtLqiResponseEventArgs>(MgmtLqiRsp));
        }

        private void ConcludeOperation(OperationEventType eventType)
        {
            // After cleanup has cleared the callback, no event is raised.
            if (networkQueriedCallback != null)
            {
                operationEventType = eventType;
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
