/*
 * Reads a node's software version through ZCL once the base class has connected to the node's PAN.
 * The node is known only by IEEE address. A broadcast NWK address request finds its short address,
 * a Match Descriptor request for the Basic cluster finds an endpoint, and a Read Attributes for
 * the software version attribute is sent there. The state field gates each response handler, so
 * late or out-of-phase answers are dropped. The ZCL read gets one retry on timeout. OnCleanup
 * hands swVersion and error to the caller, whatever the outcome.
 */
using System;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.Foundation;
using ZigBee.Zcl.BasicCluster;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib.Operations
{
    //@startuml(id=GetSwVersionDeviceOperation)
    //left to right direction
    //[*] --> GetSwVersionDeviceOperation: OnStart
    //state GetSwVersionDeviceOperation: Start Timer
    //GetSwVersionDeviceOperation --> ResolveNetworkAddress: OnConnectSuccess
    //If [^errorCode != OK] then (yes)
    //ResolveNetworkAddress --> GetSwVersionDeviceOperation: OnInterrupt, OperationFailed
    //else (no)
    //ResolveNetworkAddress --> FindEndpoint
    //If [^matchList == 0] then (yes)
    //FindEndpoint --> GetSwVersionDeviceOperation: OnInterrupt, OperationFailed
    //Else (no)
    //FindEndpoint --> GetSwVersion
    //note top of GetSwVersion: OnSuccess, OperationCompleted
    //GetSwVersion --> GetSwVersionDeviceOperation: OnInterrupt, Timeout, OperationFailed
    //endif
    //endif
    //@enduml
    //@startuml(id=ComponentsGetSwVersionDeviceOperation)
    //allow_mixing
    //component resolveNetworkAddrReq
    //component matchDescReq
    //component GetSwVersion
    //component NwkAddrRsp
    //component MatchDescRsp
    //component ZclCommand
    //component ZclResult
    //resolveNetworkAddrReq -[hidden]-> NwkAddrRsp
    //matchDescReq -[hidden]-> MatchDescRsp
    //Box GetSwVersionDeviceOperation
    //resolveNetworkAddrReq --> GetSwVersion
    //NwkAddrRsp --> GetSwVersion
    //matchDescReq --> GetSwVersion
    //MatchDescRsp --> GetSwVersion
    //GetSwVersion --> ZclCommand
    //ZclResult --> GetSwVersion
    //End Box
    //@enduml
    internal class GetSwVersionDeviceOperation : NetworkOperation
    {
        public GetSwVersionDeviceOperation(IActionRunner actionRunner, IConnectionController connectionController, ZigBeeNode zigBeeNode, EventHandler<StringEventArgs> callback)
            : base(actionRunner, connectionController, zigBeeNode.ExtendedPanId)
        {
            this.zigBeeNode = zigBeeNode;
            getSwVersionCallback = callback;
        }

        protected override void OnInterrupt()
        {
        }

        /// <summary>
        /// Subscribes before any request goes out so no ZCL reply is missed; OnCleanup removes the
        /// same handler.
        /// </summary>
        protected override void OnConnectSuccess()
        {
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += this.HandleZclCommandReceived;

            // Broadcast to devices whose receivers stay on when idle, since only the IEEE address
            // is known at this point.
            this.NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle), zigBeeNode.IeeeAddress);
            state = State.ResolveNetworkAddress;
        }

        protected override void OnConnectFailure()
        {
        }

        protected override void OnCleanup()
        {
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= this.HandleZclCommandReceived;
            // Runs on every outcome: swVersion is null and error is ERR_FAILED unless a matching
            // response set them, and error is ERR_TIMEOUT after both reads timed out.
            getSwVersionCallback(this, new StringEventArgs(swVersion, error));
            getSwVersionCallback = null;
            base.OnCleanup();
        }

        void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            // Discard the event if we are not waiting for it.
            if (state != State.ResolveNetworkAddress)
            {
                return;
            }

            if (e.Errorcode == Error.ERR_OK)
            {
                deviceNetworkAddress = e.NetworkAddressRemoteDevice;
                // The Match Descriptor request goes to the device itself and asks about its own
                // short address.
                this.MatchDescReq(Address.Short(deviceNetworkAddress), deviceNetworkAddress, ProfileidClsnpro, (ushort)ZclClusterId.Basic);
                state = State.FindEndpoint;
            }
            else
            {
                this.ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            if (state == State.FindEndpoint)
            {
                if ((e.Errorcode == Error.ERR_OK) && (e.MatchList.Count >= 1))
                {
                    // Only the first matching endpoint is used; an empty list or an error fails
                    // the run.
                    targetBasicEndpoint = e.MatchList[0];
                    GetSwVersion();
                    // Arms a single retry for the read just sent; HandleZclTimeout consumes it.
                    retry = true;
                    state = State.GetSwVersion;
                }
                else
                {
                    this.ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        /// <summary>
        /// A successful send status concludes nothing; the run waits for the Read Attributes
        /// response or the timer.
        /// </summary>
        void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            // Discard the delegate if we are not waiting for it.
            if (state == State.GetSwVersion && e.zclStatus != ZclStatus.Success)
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            if (state != State.GetSwVersion)
            {
                return;
            }

            // Converted before the checks; commands of another kind and responses to other requests
            // are dropped by them.
            ReadAttributesResponse readAttributesResponse = ZclCommand.As<ReadAttributesResponse>(e.zclCommand);
            // The sequence number ties the reply to the newest request. If read 7 times out and
            // retry 8 is sent, a late reply numbered 7 is dropped. A null callback means cleanup
            // has already run.
            if (!((readAttributesResponse != null) && (getSwVersionCallback != null) && (e.zclCommand.SequenceNumber == sequenceNumber)))
            {
                return;
            }

            // Stopped before parsing, so neither a retry nor a timeout follows this reply.
            Timer.Stop(this.HandleZclTimeout);
            foreach (ZclAttribute attribute in readAttributesResponse.Attributes)
            {
                // Only a non-null value of the software version attribute counts. A response
                // without it still completes the run but leaves error at ERR_FAILED.
                if (attribute.Value != null && attribute.ClusterId == SoftwareVersionAttribute.ClusterId)
                {
                    switch (attribute.AttributeId)
                    {
                        case SoftwareVersionAttribute.AttributeId:
                            swVersion = attribute.Value.ToString();
                            error = Error.ERR_OK;
                            break;
                    }
                }
            }

            ConcludeOperation(OperationEventType.OperationCompleted);
        }

        void HandleZclTimeout()
        {
            if (state != State.GetSwVersion)
            {
                return;
            }

            // The first timeout resends with a fresh sequence number, and the second fails the run
            // with ERR_TIMEOUT, so at most two reads are sent.
            if (retry)
            {
                this.GetSwVersion();
                retry = false;
            }
            else
            {
                error = Error.ERR_TIMEOUT;
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        void NwkAddressReq(Address destAddr, ulong ieeeAddrOfInterest)
        {
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest, this.ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(this.NwkAddressRsp));
        }

        void MatchDescReq(Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, this.ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(this.MatchDescRsp));
        }

        void GetSwVersion()
        {
            // A new sequence number for each attempt is what lets HandleZclCommandReceived match
            // the reply.
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ZclCommand zclCommand = new ZigBee.Zcl.Foundation.ReadAttributes(sequenceNumber, new SoftwareVersionAttribute());

            SendZclCommand(Address.Short(deviceNetworkAddress, targetBasicEndpoint), zclCommand);
            // The timer starts after the send; its expiry leads to HandleZclTimeout.
            Timer.Start(this.HandleZclTimeout, ZclTimeout);
        }

        void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            // The send status arrives on ZclResultCallback through the runner's wrapper, while the
            // response itself comes as a received ZCL command.
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand, this.ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(this.ZclResultCallback));
        }

        void ConcludeOperation(OperationEventType eventType)
        {
            // One-shot: only the first conclusion raises the operation event, and later ones find
            // state Idle.
            if (state != State.Idle)
            {
                state = State.Idle;
                OnOperationEvent(new OperationEventArgs(eventType));
            }
        }

        enum State
        {
            Idle,
            ResolveNetworkAddress,
            FindEndpoint,
            GetSwVersion
        };

        readonly ZigBeeNode zigBeeNode;
        EventHandler<StringEventArgs> getSwVersionCallback;
        State state = State.Idle;
        byte sequenceNumber = 0;
        ushort deviceNetworkAddress = 0;
        byte targetBasicEndpoint = 0;
        string swVersion;
        /// <summary>
        /// Starts as a failure; only a found version attribute turns it into ERR_OK.
        /// </summary>
        Error error = Error.ERR_FAILED;
        bool retry = false;
    }
}
