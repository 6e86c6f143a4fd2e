/*
 * Looks up the commissioning group ids of one ZigBee node through the dongle in three stages. It
 * first broadcasts a network address request for the node's IEEE address, then sends a match
 * descriptor request for the Commissioning cluster to find the node's endpoint, and finally reads
 * three attributes over ZCL. Each response handler acts only in its own State and then advances
 * the state, so late or stray callbacks are ignored. ConcludeOperation records the outcome once
 * and raises the operation event. OnCleanup then unsubscribes from ZCL traffic and passes the
 * profile with ERR_OK or ERR_FAILED to the caller's callback. After a timeout, the read is sent
 * once more before the run fails.
 */
using ZigBee.Zcl;
using ZigbeeIoLib.Proxies;
using ZigbeeIoLib.ConnectionController;
using System;
using ZigBee;
using ZigBee.Zcl.CommissioningCluster;
using ZigBee.Zcl.Foundation;
using ZigbeeIoLib.Actions;

namespace ZigbeeIoLib.Operations
{
    class ObtainControlAreaProfileOperation : NetworkOperation
    {
        /// <summary>
        /// Zero marks a group id that the device did not report.
        /// </summary>
        private const int INVALID_GROUP_ID = 0;
        private EventHandler<ControlAreaProfileEventArgs> obtainControlAreaProfileCallback;

        /// <summary>
        /// Completed is never assigned here; a concluded run returns to Idle.
        /// </summary>
        private enum State { Idle, ResolveNetworkAddress, FindEndpoint, ReadAttributes, Completed };

        private ObtainControlAreaProfileOperation.State state = State.Idle;

        ZigBeeNode zigBeeNode;
        /// <summary>
        /// Sequence number of the latest read request; only a response that carries it is accepted.
        /// </summary>
        byte sequenceNumber;

        // Save the network address of the device so we don't need to keep translating it
        private UInt16 deviceNetworkAddress;

        // Save the commissioning endpoint of the device so we don't need to keep finding it
        private byte targetCommissioningEndpoint;

        /// <summary>
        /// Set when the first read is sent and cleared on the first timeout, which allows exactly
        /// one re-send.
        /// </summary>
        private bool retry;

        private ControlAreaProfile controlAreaProfile;

        /// <summary>
        /// Outcome recorded by ConcludeOperation and read by OnCleanup to choose the error code.
        /// </summary>
        private OperationEventType operationEventType;


        /// <summary>
        /// The callback is stored and invoked once from OnCleanup with the result.
        /// </summary>
        public ObtainControlAreaProfileOperation(IActionRunner actionRunner, IConnectionController connectionController, ZigBeeNode zigBeeNode, EventHandler<ControlAreaProfileEventArgs> callback) :
            base(actionRunner, connectionController, zigBeeNode.ExtendedPanId)

        {
            this.zigBeeNode = zigBeeNode;
            obtainControlAreaProfileCallback = callback; 
        }

        protected override void OnConnectSuccess()
        {
            // The subscription must exist before the attribute read so that the response can reach
            // HandleZclCommandReceived; OnCleanup removes it.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += new EventHandler<ZclCommandReceivedEventArgs>(HandleZclCommandReceived);
            // Get device network address
            this.NwkAddressReq(ZigBee.Address.Broadcast(ZigBee.BroadcastMode.RxOnWhenIdle, 0), this.zigBeeNode.IeeeAddress);
            // NwkAddressRsp ignores any response that arrives while the state is anything else.
            this.state = State.ResolveNetworkAddress;
        }
        protected override void OnConnectFailure()
        {
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnCleanup()
        {
            state = State.Idle;
            // Removing a newly created delegate works because delegates to the same method on the
            // same instance compare equal.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= new EventHandler<ZclCommandReceivedEventArgs>(HandleZclCommandReceived);
            // ERR_OK only when the operation completed; a failed run passes ERR_FAILED with either
            // a null profile or one with missing ids left at INVALID_GROUP_ID.
            obtainControlAreaProfileCallback.Invoke(this, new ControlAreaProfileEventArgs(controlAreaProfile,
                operationEventType == OperationEventType.OperationCompleted ? Error.ERR_OK : Error.ERR_FAILED));
            // Cleared after the call so that the caller's handler is no longer referenced.
            obtainControlAreaProfileCallback = null;
            base.OnCleanup();
        }

        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            if (this.state == State.ResolveNetworkAddress)
            {
                if (e.Errorcode == Error.ERR_OK)
                {
                    this.deviceNetworkAddress = e.NetworkAddressRemoteDevice;
                    // The query is sent to the device itself and asks which of its endpoints
                    // support the Commissioning cluster on profile ProfileidClsnpro.
                    this.MatchDescReq(ZigBee.Address.Short(this.deviceNetworkAddress), deviceNetworkAddress, ProfileidClsnpro, (ushort)ZclClusterId.Commissioning);
                    this.state = State.FindEndpoint;
                }
                else
                {
                    this.ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (this.state == State.FindEndpoint)
            {
                // Only the first matching endpoint is used; an empty match list counts as a
                // failure.
                if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                {
                    this.targetCommissioningEndpoint = e.MatchList[0];
                    this.ReadControlAreaConfigurationAttributes();
                    retry = true;
                    // The read has already been sent; its timeout handler and response handler
                    // both require this state.
                    this.state = State.ReadAttributes;
                }
                else
                {
                    this.ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            if (this.state == State.ReadAttributes)
            {
                // A failed send of the read request ends the run; success needs no action here
                // because the data arrives through HandleZclCommandReceived.
                if (e.zclStatus != ZclStatus.Success)
                {
                    this.ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            switch (this.state)
            {
                case State.ReadAttributes:
                    // As returns null for ZCL commands that are not a read attributes response,
                    // and those are skipped.
                    ReadAttributesResponse readAttribResponse = ZclCommand.As<ReadAttributesResponse>(e.zclCommand);
                    if (readAttribResponse != null)
                    {
                        // Responses to an earlier request are ignored, such as the first read
                        // after a retry has issued a new sequence number.
                        if (e.zclCommand.SequenceNumber == this.sequenceNumber)
                        {
                            // Each id starts at INVALID_GROUP_ID so that any id that is missing
                            // stays marked invalid.
                            controlAreaProfile = new ControlAreaProfile(INVALID_GROUP_ID, INVALID_GROUP_ID, INVALID_GROUP_ID);
                            bool gotControlAreaGroup = false;
                            bool gotHeartbeatGroup = false;
                            bool gotConfigurationGroup = false;
                            foreach (ZclAttribute attribute in readAttribResponse.Attributes)
                            {
                                // Attributes with no value, or from another cluster, are skipped.
                                if (attribute.Value != null && attribute.ClusterId == ZclClusterId.Commissioning)
                                {
                                    UInt16 groupId;
                                    // The value's text must parse as 0 to 65535; otherwise the
                                    // attribute is ignored and its flag stays false.
                                    bool isValid = UInt16.TryParse(attribute.Value.ToString(), out groupId);
                                    if (isValid)
                                    {
                                        // Attribute ids 0x4030, 0x4031 and 0x4032 fill the control
                                        // area, heartbeat and configuration group ids; any other
                                        // id is ignored.
                                        switch (attribute.AttributeId)
                                        {
                                            case 0x4030:
                                                controlAreaProfile.ControlAreaGroupId = groupId;
                                                gotControlAreaGroup = true;
                                                break;
                                            case 0x4031:
                                                controlAreaProfile.HeartbeatGroupId = groupId;
                                                gotHeartbeatGroup = true;
                                                break;
                                            case 0x4032:
                                                controlAreaProfile.ConfigurationGroupId = groupId;
                                                gotConfigurationGroup = true;
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                            }
                            // All three ids must be present. For example, a response with only
                            // 0x4030 and 0x4031 fails and leaves ConfigurationGroupId at 0.
                            if (gotControlAreaGroup && gotHeartbeatGroup && gotConfigurationGroup)
                            {
                                this.ConcludeOperation(OperationEventType.OperationCompleted);
                            }
                            else
                            {
                                this.ConcludeOperation(OperationEventType.OperationFailed);
                            }
                        }
                    }
                    break;
                case State.Idle:
                case State.ResolveNetworkAddress:
                case State.FindEndpoint:
                case State.Completed:
                default:
                    break;
            }
        }

        private void HandleZclTimeout()
        {
            switch (this.state)
            {
                case State.ReadAttributes:
                    // The first timeout re-sends the read with a new sequence number and restarts
                    // the timer; a second timeout fails the run.
                    if (this.retry)
                    {
                        this.ReadControlAreaConfigurationAttributes();
                        this.retry = false;
                    }
                    else
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;

                case State.Idle:
                case State.ResolveNetworkAddress:
                case State.FindEndpoint:
                default:
                    break;
            }
        }    

        // Command request utilities
        private void NwkAddressReq(ZigBee.Address destAddr, UInt64 ieeeAddrOfInterest)
        {
            // The response reaches NwkAddressRsp through a delegate made by the action runner.
            this.ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest, this.ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(this.NwkAddressRsp));
        }

        private void MatchDescReq(ZigBee.Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            this.ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, this.ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(this.MatchDescRsp));
        }

        private void ReadControlAreaConfigurationAttributes()
        {
            this.sequenceNumber = this.ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();

            ZclCommand readAttributesRequest = new ReadAttributes(this.sequenceNumber, new ZclAttribute[] {   
                                                                    new ControlAreaIdAttribute(),
                                                                    new HeartbeatIdAttribute(),
                                                                    new ConfigurationIdAttribute()
                                                                  });
            // Addressed to the resolved network address and the commissioning endpoint found
            // earlier.
            this.SendZclCommand(ZigBee.Address.Short(this.deviceNetworkAddress, this.targetCommissioningEndpoint), readAttributesRequest);
            // When ZclTimeout expires, HandleZclTimeout runs; it does nothing unless the state is
            // still ReadAttributes.
            this.Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void SendZclCommand(ZigBee.Address destAddr, ZclCommand zclCommand)
        {
            // Sent from the local endpoint ZclEndpointUserControlMultione; the send result reaches
            // ZclResultCallback through the action runner.
            this.ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand, this.ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(this.ZclResultCallback));
        }

        private void ConcludeOperation(OperationEventType eventType)
        {
            // Only the first conclusion counts: it returns the state to Idle, so later responses,
            // timeouts or a second conclusion are ignored.
            if (this.state != State.Idle)
            {
                this.state = State.Idle;
                this.operationEventType = eventType;
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
