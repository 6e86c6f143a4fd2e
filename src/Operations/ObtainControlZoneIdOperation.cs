/*
 * Reads a zone id attribute from one node's Commissioning cluster, choosing the attribute by zone
 * kind, through a chain of requests. After connecting, a broadcast NwkAddrReq resolves the node's
 * network address from its IEEE address. The reply triggers a MatchDescReq for endpoints with the
 * Commissioning cluster, and the first match receives a ReadAttributes request. The state field
 * moves through ResolveNetworkAddress, FindEndpoint and ReadAttribute, and each callback acts only
 * in its own state, so stale replies are ignored. The read is retried once on timeout, and the
 * parsed id, or INVALID_GROUP_ID, goes to the callback in OnCleanup.
 */
using System;

namespace ZigbeeIoLib.Operations
{
    using Actions;
    using ConnectionController;
    using Proxies;
    using ZigBee;
    using ZigBee.Zcl;
    using ZigBee.Zcl.CommissioningCluster;
    using ZigBee.Zcl.Foundation;

    internal class ObtainControlZoneIdOperation : NetworkOperation
    {
        /// <summary>
        /// Initial value of controlZoneId, which the callback receives when no response is parsed.
        /// </summary>
        private const int INVALID_GROUP_ID = 0x0000;

        private EventHandler<ControlZoneIdEventArgs> obtainGroupIdCallback;
        private ControlAreaNode areaNode;
        private ControlZoneKind controlZoneKind;

        private enum State
        {
            /// <summary>
            /// Initial state of the operation.
            /// </summary>
            Idle,

            /// <summary>
            /// Wait for dongle to respond with the device's network address, requested by our NwkAddrReq
            /// </summary>
            ResolveNetworkAddress,

            /// <summary>
            /// Wait for dongle to respond with the devices first active endpoint, requested by our MatchDescReq
            /// </summary>
            FindEndpoint,

            /// <summary>
            /// Wait for dongle to respond with the devices' attribute response, requested by our ReadAttributes
            /// </summary>
            ReadAttribute,

            /// <summary>
            /// Operation was completed successfully.
            /// </summary>
            Completed
        }

        private State state;
        private OperationEventType operationEventType;
        /// <summary>
        /// Sequence number of the latest ReadAttributes; the retry takes a new one, so a late reply
        /// to the first read no longer matches.
        /// </summary>
        private byte sequenceNumber;
        private UInt16 deviceNetworkAddress;
        /// <summary>
        /// First endpoint listed in the match descriptor response; the attribute read is addressed
        /// to it.
        /// </summary>
        private byte targetCommissioningEndpoint;
        /// <summary>
        /// Allows one extra read after a timeout; set true once the first read is sent and cleared
        /// when the retry goes out.
        /// </summary>
        private bool retry;

        // Output results
        private UInt16 controlZoneId = INVALID_GROUP_ID;

        public ObtainControlZoneIdOperation(
            IActionRunner actionRunner,
            IConnectionController connectionController,
            ControlAreaNode controlAreaNode,
            ControlZoneKind controlZoneKind,
            EventHandler<ControlZoneIdEventArgs> callback
        )
            : base(actionRunner, connectionController, controlAreaNode.ZigBeeNode.ExtendedPanId)
        {
            this.areaNode = controlAreaNode;
            this.controlZoneKind = controlZoneKind;
            this.obtainGroupIdCallback = callback;
        }

        protected override void OnConnectSuccess()
        {
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;
            // The read needs the node's short address, so it is first looked up from the stored
            // IEEE address with a broadcast to RxOnWhenIdle devices.
            this.NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle, 0), areaNode.ZigBeeNode.IeeeAddress);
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
            this.state = State.Idle;

            // The handler is detached before the callback runs, so no further commands reach this
            // operation.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;

            // Invoked on every cleanup, with ERR_OK only when the operation completed; a null
            // callback throws here. On failure the id may still be INVALID_GROUP_ID.
            this.obtainGroupIdCallback(this, new ControlZoneIdEventArgs(controlZoneId,
                operationEventType == OperationEventType.OperationCompleted ? Error.ERR_OK : Error.ERR_FAILED));
            this.obtainGroupIdCallback = null;

            base.OnCleanup();
        }

        #region Event Handling
        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            switch (this.state)
            {
                case State.ResolveNetworkAddress:
                    // On success the address is kept for both the descriptor query and the final
                    // read; any other error code fails the operation.
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        this.deviceNetworkAddress = e.NetworkAddressRemoteDevice;
                        // Asks the node itself which of its endpoints in profile ProfileidClsnpro
                        // carry the Commissioning cluster.
                        this.MatchDescReq(Address.Short(deviceNetworkAddress), deviceNetworkAddress, ProfileidClsnpro, (ushort)ZclClusterId.Commissioning);
                        this.state = State.FindEndpoint;
                    }
                    else
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            switch (this.state)
            {
                case State.FindEndpoint:
                    // An empty match list means no endpoint offers the cluster, which fails the
                    // operation just as an error code does.
                    if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                    {
                        this.targetCommissioningEndpoint = e.MatchList[0];
                        this.ReadControlZoneIdAttribute();
                        retry = true;
                        this.state = State.ReadAttribute;
                    }
                    else
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            switch (this.state)
            {
                case State.ReadAttribute:
                    // Only a non-success send status fails here; after a success the operation
                    // waits for the response or the timer.
                    if (e.zclStatus != ZclStatus.Success)
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            switch (this.state)
            {
                case State.ReadAttribute:
                    var readAttributesResponse = ZclCommand.As<ReadAttributesResponse>(e.zclCommand);
                    // Only a ReadAttributesResponse with the current sequence number is handled;
                    // other commands pass by unchanged.
                    if (readAttributesResponse != null && e.zclCommand.SequenceNumber == sequenceNumber)
                    {
                        bool parsedIdSuccessfully = false;
                        // Exactly one attribute with a non-null value is accepted; anything else
                        // leaves parsedIdSuccessfully false and fails the operation.
                        if (readAttributesResponse.Attributes.Length == 1)
                        {
                            var attribute = readAttributesResponse.Attributes[0];
                            if (attribute.Value != null)
                            {
                                switch (this.controlZoneKind)
                                {
                                    case ControlZoneKind.MultiwayControlZone:
                                        // The attribute must come from the Commissioning cluster,
                                        // carry the id for this zone kind and be typed UInt16; an
                                        // attribute meant for the other kind counts as a bad
                                        // response.
                                        if( attribute.ClusterId == ZclClusterId.Commissioning &&
                                            attribute.AttributeId == 0x4050 &&
                                            attribute.Value.Type == ZclDataType.UInt16
                                        ) {
                                            // The value passes through its string form, e.g.
                                            // "1234" gives 1234; TryParse writes controlZoneId
                                            // directly and sets it to 0 when the text is not a
                                            // valid UInt16.
                                            parsedIdSuccessfully = UInt16.TryParse(attribute.Value.ToString(), out controlZoneId);
                                            break;
                                        }
                                        break;
                                    case ControlZoneKind.OccupancyControlZone:
                                        if(attribute.ClusterId == ZclClusterId.Commissioning && 
                                           attribute.AttributeId == 0x4040 && 
                                           attribute.Value.Type == ZclDataType.UInt16
                                        ) {
                                            parsedIdSuccessfully = UInt16.TryParse(attribute.Value.ToString(), out controlZoneId);
                                            break;
                                        }
                                        break;
                                }
                            }
                        }
                        if (parsedIdSuccessfully)
                        {
                            this.ConcludeOperation(OperationEventType.OperationCompleted);
                        }
                        else
                        {
                            // we expected to get a valid response, but something was wrong. just fail.
                            this.ConcludeOperation(OperationEventType.OperationFailed);
                        }
                    }
                    break;
            }
        }

        private void HandleZclTimeout()
        {
            switch (this.state)
            {
                case State.ReadAttribute:
                    // Example: the first read times out with retry true, so a second read goes out
                    // with a new sequence number and retry cleared; a second timeout fails the
                    // operation.
                    if (retry)
                    {
                        this.ReadControlZoneIdAttribute();
                        retry = false;
                    }
                    else
                    {
                        this.ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }
        #endregion

        #region ZDP APIs
        private void NwkAddressReq(Address destAddr, ulong ieeeAddrOfInterest)
        {
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(
                destAddr,
                ieeeAddrOfInterest,
                ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(NwkAddressRsp)
            );
        }

        private void MatchDescReq(Address destAddr, UInt16 nwkAddrOfInterest, UInt16 profileId, UInt16 clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(
                destAddr,
                nwkAddrOfInterest,
                profileId,
                clusterId,
                ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp)
            );
        }

        #endregion

        #region ZCL APIs

        private void ReadControlZoneIdAttribute()
        {
            this.sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ZclAttribute attribute = null;
            // The attribute requested here must match the id that HandleZclCommandReceived checks
            // for the same kind, or every response is rejected.
            switch (this.controlZoneKind)
            {
                case ControlZoneKind.MultiwayControlZone:
                    attribute = new MultiwayIdAttribute();
                    break;
                case ControlZoneKind.OccupancyControlZone:
                    attribute = new ControlZoneIdAttribute();
                    break;
            }
            ZclCommand reqCommand = new ReadAttributes(this.sequenceNumber, new ZclAttribute[] { attribute });
            // Addressed to the resolved short address and the endpoint from the match descriptor
            // response.
            SendZclCommand(Address.Short(deviceNetworkAddress, targetCommissioningEndpoint), reqCommand);

            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            ConnectionHandle.Dongle.Zcl.SendZclCommand(
                destAddr,
                ZclEndpointUserControlMultione,
                zclCommand,
                ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback)
            );
        }

        #endregion

        private void ConcludeOperation(OperationEventType eventType)
        {
            // Only the first conclusion counts: switching to Idle makes every handler ignore later
            // replies and timeouts, and the stored event type picks ERR_OK or ERR_FAILED in
            // OnCleanup.
            if (state != State.Idle)
            {
                this.state = State.Idle;
                this.operationEventType = eventType;
                this.OnOperationEvent(new OperationEventArgs(eventType));
            }
        }
    }
}
