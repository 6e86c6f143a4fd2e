/*
 * Queries a control area in two phases over a connection. First, a QueryDeviceList is sent to the
 * profile's configuration group, and replies are collected for a fixed window. Then a
 * GetQueryDeviceInfo is sent for each network address of the longest list received, one at a time,
 * to the node that sent that list. ZCL replies arrive through HandleZclCommandReceived and
 * timeouts through HandleZclTimeout, and both dispatch on the state field. ConcludeOperation
 * raises the operation event once, and OnCleanup reports the collected nodes and error to the
 * caller's callback and detaches the ZCL handler.
 */
using System;
using System.Collections.Generic;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;
using ZigBee.Zcl.ControlAreaInformationCluster;
using Control_Area_Information_Cluster = ZigBee.Zcl.ControlAreaInformationCluster;
using Tunneling_Cluster = ZigBee.Zcl.TunnelCluster;
using ZigBee.Zcl;

namespace ZigbeeIoLib.Operations
{
    class QueryControlAreaOperation : NetworkOperation
    {
        // timeout for sending both query device list and query device info commands
        internal const int QUERY_TIMEOUT = 4000;

        private enum State
        {
            Idle = 0,                   // Idle

            QueryDeviceList,     // send querying of device list
            GetQueryDeviceInfo,  // get querying of device info

            Completed
        }

        EventHandler<ControlAreaQueriedEventArgs> controlAreaQueriedCallback;
        private ControlAreaProfile controlAreaProfile;
        private uint capabilities;

        /// <summary>
        /// ZCL sequence number of the latest request. Replies with any other number are ignored, so
        /// a reply to a request sent before a resend is discarded.
        /// </summary>
        byte sequenceNumber;
        private State state;
        /// <summary>
        /// Allows one resend per device-info request: it is set to true when each request begins
        /// and cleared after the single timeout-driven resend.
        /// </summary>
        private bool retry;

        List<ControlAreaNode> controlAreaNodes;
        /// <summary>
        /// Starts as ERR_FAILED and becomes ERR_OK only on a completed run, so an interrupted or
        /// failed run reports failure together with whatever nodes were collected.
        /// </summary>
        Error error;
        List<ushort> nwkAddressList;
        Address responderAddress;
        /// <summary>
        /// Position in nwkAddressList of the device being queried; it advances only on a matching
        /// reply.
        /// </summary>
        int nwkAddressListIndex;

        public QueryControlAreaOperation(IActionRunner actionRunner, IConnectionController connectionController,
            ulong extendedPanId, ControlAreaProfile controlAreaProfile, uint capabilities, EventHandler<ControlAreaQueriedEventArgs> callback)
            : base(actionRunner, connectionController, extendedPanId)
        {
            this.controlAreaProfile = controlAreaProfile;
            this.capabilities = capabilities;
            this.controlAreaQueriedCallback = callback;

            controlAreaNodes = new List<ControlAreaNode>();
            error = Error.ERR_FAILED;
            state = State.Idle;
        }

        protected override void OnConnectSuccess()
        {
            retry = true;
            nwkAddressList = new List<ushort>();
            nwkAddressListIndex = 0;
            state = State.QueryDeviceList;
            // The handler is attached before the first request is sent, so no reply is missed;
            // OnCleanup detaches it.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;
            QueryDeviceList();
        }

        protected override void OnConnectFailure()
        {
        }

        protected override void OnInterrupt ()
        {
        }

        protected override void OnCleanup ()
        {
            state = State.Idle;
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;
            // The callback fires here in every case; controlAreaNodes may be partly filled when
            // error is ERR_FAILED.
            controlAreaQueriedCallback(this, new ControlAreaQueriedEventArgs(controlAreaNodes, error));
            controlAreaQueriedCallback = null;
            
            base.OnCleanup();
        }

        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            // Send failures in either request phase end the operation as failed; results reported
            // after it has gone Idle are ignored.
            if (state == State.QueryDeviceList ||
                state == State.GetQueryDeviceInfo)
            {
                if (e.zclStatus != ZclStatus.Success)
                {
                    ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        private void receiveQueryDeviceListRsp(List<ushort> addresses, ZclCommandReceivedEventArgs e)
        {
            //take all responses
            var rsp = ZclCommand.As<QueryDeviceListResponse>(e.zclCommand);
            if (rsp != null)
            {
                // Of all replies with the current sequence number, the longest list wins. A reply
                // with 3 addresses is kept, a later one with 2 is ignored, and one with 5 replaces
                // it together with responderAddress.
                if (e.zclCommand.SequenceNumber == sequenceNumber && rsp.ListCount > nwkAddressList.Count)
                {
                    nwkAddressList = new List<ushort>(rsp.NwkAddressList);
                    responderAddress = e.sourceAddress;
                }
            }
        }

        private void HandleZclCommandReceived (object sender, ZclCommandReceivedEventArgs e)
        {
            switch (state)
            {
                case State.QueryDeviceList:                    
                    receiveQueryDeviceListRsp(nwkAddressList, e);
                    break;
                case State.GetQueryDeviceInfo:
                    var rsp = ZclCommand.As<GetQueryDeviceInfoResponse>(e.zclCommand);
                    if(rsp != null)
                    {
                        if(e.zclCommand.SequenceNumber == sequenceNumber)
                        {
                            // Only command id 3 counts as the device-info answer; other commands
                            // with the same sequence number do not advance the query.
                            if(e.zclCommand.CommandId == 3)
                            {
                                // Devices answering with zero capabilities are skipped, but they
                                // still advance the index, so the query moves on to the next
                                // address.
                                if(rsp.Capabilities != 0) //only add if required capabilities met
                                {
                                    ZigBeeNode.DeviceType type;
                                    // Only end device and router are distinguished; every other
                                    // reported type becomes DEVICETYPE_NONE.
                                    switch (rsp.DeviceType)
                                    {
                                        case (GetQueryDeviceInfoResponse.DeviceType_t.EndDevice):
                                        {
                                            type = ZigBeeNode.DeviceType.DEVICETYPE_ENDDEVICE;
                                            break;
                                        }
                                        case (GetQueryDeviceInfoResponse.DeviceType_t.Router):
                                        {
                                            type = ZigBeeNode.DeviceType.DEVICETYPE_ROUTER;
                                            break;
                                        }
                                        default:
                                        {
                                            type = ZigBeeNode.DeviceType.DEVICETYPE_NONE;
                                            break;
                                        }
                                    }
                                    controlAreaNodes.Add(new ControlAreaNode(new ZigBeeNode(rsp.IeeeAddress, ExtendedPanId, type), controlAreaProfile));
                                    
                                }
                            
                                nwkAddressListIndex++;
                                if (nwkAddressListIndex < nwkAddressList.Count)
                                {
                                    GetQueryDeviceInfo();
                                    // Each new address gets its own single resend.
                                    retry = true;
                                }
                                else
                                {
                                    //done;
                                    error = Error.ERR_OK;
                                    ConcludeOperation(OperationEventType.OperationCompleted);
                                }
                            }
                        }
                    }
                    break;
            }
        }

        private void HandleZclTimeout ()
        {
            switch (state)
            {
                case State.QueryDeviceList:
                    // When the collection window closes with no list, the run completes
                    // successfully with an empty result. Otherwise the detail phase starts at the
                    // first address.
                    if (nwkAddressList.Count == 0)
                    {
                        error = Error.ERR_OK;
                        ConcludeOperation(OperationEventType.OperationCompleted);
                    }
                    else
                    {
                        nwkAddressListIndex = 0;
                        state = State.GetQueryDeviceInfo;
                        retry = true;
                        GetQueryDeviceInfo();
                    }
                    break;
                case State.GetQueryDeviceInfo:
                    // A device-info request that times out is resent once; a second timeout fails
                    // the whole operation, and the remaining addresses are dropped.
                    if (retry)
                    {
                        retry = false;
                        GetQueryDeviceInfo();
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void QueryDeviceList()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ZclCommand zclCMD = new Control_Area_Information_Cluster.QueryDeviceList(sequenceNumber, capabilities);
            // Sent to the control area's configuration group, carrying the requested capabilities,
            // so that every member can answer.
            SendZclCommand(Address.Group(controlAreaProfile.ConfigurationGroupId), zclCMD);

            // Unlike the device-info requests, which use ZclTimeout, the list phase waits
            // QUERY_TIMEOUT (4000 ms), because it gathers replies from several nodes until this
            // timer fires.
            Timer.Start(HandleZclTimeout, QUERY_TIMEOUT);
        }

        private void GetQueryDeviceInfo()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ZclCommand zclCMD = new Control_Area_Information_Cluster.GetQueryDeviceInfo(sequenceNumber, nwkAddressList[nwkAddressListIndex]);
            // Device info is requested from the node that supplied the list, not from each listed
            // device.
            SendZclCommand(responderAddress, zclCMD);

            Timer.Start(HandleZclTimeout, ZclTimeout );
        }

        private void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand,
                                                        ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }

        private void ConcludeOperation(OperationEventType eventType)
        {
            // Guards against double completion. The first caller moves the state to Idle and
            // raises the event; later calls from stray timeouts or results do nothing.
            if (state != State.Idle)
            {
                state = State.Idle;
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
