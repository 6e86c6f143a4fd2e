/*
 * Gathers device information for one ZigBeeNode as a state machine driven by dongle replies and
 * timer timeouts. First it broadcasts GetDeviceCount and keeps the responder reporting the most
 * devices. It then resolves the node's network address, finds a ControlAreaInformation endpoint if
 * no responder was kept, queries capabilities, probes for a DataTransfer endpoint and reads model
 * and software build from the Basic cluster. Each request sets the state naming the reply it
 * expects, and each handler acts only in its own states, so stray or late replies are ignored.
 * Results go to the callback once, in OnCleanup.
 */
using System;
using System.Linq;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.Foundation;
using ControlAreaInformationCluster = ZigBee.Zcl.ControlAreaInformationCluster;
using BasicCluster = ZigBee.Zcl.BasicCluster;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.DongleCommandHandler;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib.Operations
{
    internal class GetDeviceInfoOperation : NetworkOperation
    {
        /// <summary>
        /// Each value names the reply being awaited. Idle means not started or already concluded.
        /// </summary>
        private enum State
        {
            Idle,
            GetHighestDeviceCount,
            ResolveNetworkAddress,
            ResolveNetworkAddressActiLumeRf,
            GetQueryDeviceInfo,
            FindControlAreaInfoEndpoint,
            FindDataTransferEndpoint,
            FindBasicEndpoint,
            ReadBasicAttributes,
        }

        private readonly DeviceInfoData deviceInfoData;
        private readonly ZigBeeNode zigBeeNode;

        /// <summary>
        /// Stays ERR_FAILED for every failure except exhausted retries, which set ERR_TIMEOUT. Only
        /// a parsed Basic attribute reply sets ERR_OK.
        /// </summary>
        private Error error = Error.ERR_FAILED;
        private EventHandler<DeviceInfoEventArgs> getDeviceInfoCallback;
        private State state = State.Idle;
        /// <summary>
        /// Holds the number of the latest ZCL request only. Replies are matched against it, so
        /// after a resend a late reply to the first attempt is dropped.
        /// </summary>
        private byte sequenceNumber = 0;
        private ushort networkAddressDeviceOfInterest;
        /// <summary>
        /// Allows one resend per ZCL stage. It is set after the first send and cleared when the
        /// timeout resends.
        /// </summary>
        private bool retry;
        /// <summary>
        /// Starts at 0, so a GetDeviceCount reply reporting zero devices is never selected.
        /// </summary>
        private byte highestDeviceCountKnown;
        /// <summary>
        /// Target of the ZCL requests. If it is still null after the device-count stage, the
        /// ActiLumeRf resolution path is taken.
        /// </summary>
        private Address remoteDeviceAddress;

        public GetDeviceInfoOperation(IActionRunner actionRunner, IConnectionController connectionController, ZigBeeNode zigBeeNode, EventHandler<DeviceInfoEventArgs> callback)
            : base(actionRunner, connectionController, zigBeeNode.ExtendedPanId)
        {
            this.zigBeeNode = zigBeeNode;
            getDeviceInfoCallback = callback;

            deviceInfoData = new DeviceInfoData();
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnConnectSuccess()
        {
            // ZCL replies arrive through this event, not through a per-request callback. The
            // subscription is removed in OnCleanup.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived += HandleZclCommandReceived;

            GetDeviceCount();
            state = State.GetHighestDeviceCount;
        }

        protected override void OnConnectFailure()
        {
        }

        protected override void OnCleanup()
        {
            // Reports whatever was gathered even after a failure, so the caller may get partly
            // filled DeviceInfoData with a non-OK error. Nulling the field then drops the
            // reference to the caller's handler.
            ConnectionHandle.Dongle.Zcl.ZclCommandReceived -= HandleZclCommandReceived;

            // Call callback with result
            getDeviceInfoCallback(this, new DeviceInfoEventArgs(deviceInfoData, error));
            getDeviceInfoCallback = null;

            base.OnCleanup();
        }

        /// <summary>
        /// Handles the three endpoint searches. Where a match is required, the first matching
        /// endpoint combined with the resolved network address becomes the new ZCL target.
        /// </summary>
        private void MatchDescRsp(object sender, ZdpMatchDescriptorResponseCallbackEventArgs e)
        {
            switch (state)
            {
                case State.FindControlAreaInfoEndpoint:
                    if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                    {
                        remoteDeviceAddress = Address.Short(networkAddressDeviceOfInterest, e.MatchList[0]);
                        GetQueryDeviceInfo();
                        retry = true;
                        state = State.GetQueryDeviceInfo;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;

                case State.FindDataTransferEndpoint:
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        // An empty match list is not a failure here. It only records that no
                        // DataTransfer endpoint exists, and the Basic search follows either way.
                        deviceInfoData.DeviceSupportsMemoryBanks = !(e.MatchList.Count < 1);
                        FindEndpoint(ZclClusterId.Basic);
                        state = State.FindBasicEndpoint;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;

                case State.FindBasicEndpoint:
                    if (e.Errorcode == Error.ERR_OK && e.MatchList.Count >= 1)
                    {
                        remoteDeviceAddress = Address.Short(networkAddressDeviceOfInterest, e.MatchList[0]);
                        ReadBasicAttributes();
                        retry = true;
                        state = State.ReadBasicAttributes;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        /// <summary>
        /// Both branches store the resolved address. They differ in whether the ZCL target is
        /// already known from the device-count stage or must first be found by a
        /// ControlAreaInformation endpoint search.
        /// </summary>
        private void NwkAddressRsp(object sender, ZdpAddressResponseCallbackEventArgs e)
        {
            switch (state)
            {
                case State.ResolveNetworkAddressActiLumeRf:
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        networkAddressDeviceOfInterest = e.NetworkAddressRemoteDevice;
                        FindEndpoint(ZclClusterId.ControlAreaInformation);
                        state = State.FindControlAreaInfoEndpoint;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;

                case State.ResolveNetworkAddress:
                    if (e.Errorcode == Error.ERR_OK)
                    {
                        networkAddressDeviceOfInterest = e.NetworkAddressRemoteDevice;
                        // remoteDeviceAddress here is still the source of the best GetDeviceCount
                        // reply.
                        GetQueryDeviceInfo();
                        retry = true;
                        state = State.GetQueryDeviceInfo;
                    }
                    else
                    {
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles the dongle's send status. A non-success status fails the operation only in the
        /// two ControlAreaInformation states; a failed ReadAttributes send is left to the timeout.
        /// </summary>
        private void ZclResultCallback(object sender, ZclResultCallbackEventArgs e)
        {
            if (state == State.GetQueryDeviceInfo || state == State.GetHighestDeviceCount)
            {
                if (e.zclStatus != ZclStatus.Success)
                {
                    ConcludeOperation(OperationEventType.OperationFailed);
                }
            }
        }

        private void HandleZclCommandReceived(object sender, ZclCommandReceivedEventArgs e)
        {
            switch (state)
            {
                case State.GetHighestDeviceCount:
                    var getDeviceCountResponse = ZclCommand.As<ControlAreaInformationCluster.GetDeviceCountResponse>(e.zclCommand);

                    if (getDeviceCountResponse != null && e.zclCommand.SequenceNumber == sequenceNumber)
                    {
                        // Every reply within the timeout window is compared, and the source with
                        // the strictly largest DeviceCount is kept. Replies of 3, 5 and 5 select
                        // the first sender of 5. This stage ends only on timeout.
                        if (getDeviceCountResponse.DeviceCount > highestDeviceCountKnown)
                        {
                            remoteDeviceAddress = e.sourceAddress;
                            highestDeviceCountKnown = getDeviceCountResponse.DeviceCount;
                        }
                    }
                    break;

                case State.GetQueryDeviceInfo:
                    var queryDeviceInfoResponse = ZclCommand.As<ControlAreaInformationCluster.GetQueryDeviceInfoResponse>(e.zclCommand);

                    if (queryDeviceInfoResponse != null && e.zclCommand.SequenceNumber == sequenceNumber)
                    {
                        deviceInfoData.Capabilities = queryDeviceInfoResponse.Capabilities;

                        FindEndpoint(ZclClusterId.DataTransfer);
                        state = State.FindDataTransferEndpoint;
                    }
                    break;

                case State.ReadBasicAttributes:
                    if (e.zclCommand.SequenceNumber == sequenceNumber)
                    {
                        var readAttributesResponse = ZclCommand.As<ReadAttributesResponse>(e.zclCommand);
                        if (readAttributesResponse == null)
                        {
                            ConcludeOperation(OperationEventType.OperationFailed);
                            return;
                        }

                        // Only Basic-cluster attributes are used. An absent attribute leaves that
                        // field as DeviceInfoData had it, and a null string value becomes empty.
                        foreach (var zclAttribute in readAttributesResponse.Attributes.Where(attribute =>
                                attribute.ClusterId == ZclClusterId.Basic))
                        {
                            switch (zclAttribute.AttributeId)
                            {
                                case (ushort) BasicCluster.AttributeId.ModelIdentifier:
                                    deviceInfoData.ModelIdentifier = zclAttribute.GetValueString() ?? string.Empty;
                                    break;

                                case (ushort) BasicCluster.AttributeId.SWBuildId:
                                    deviceInfoData.SoftwareVersion = zclAttribute.GetValueString() ?? string.Empty;
                                    break;
                            }
                        }
                        // Success is declared even if neither attribute was present in the reply.
                        error = Error.ERR_OK;
                        ConcludeOperation(OperationEventType.OperationCompleted);
                    }
                    break;
            }
        }

        /// <summary>
        /// A timeout moves the device-count stage forward and gives the two request/reply ZCL
        /// stages one resend each. In any other state, including one a reply has already moved on
        /// from, it does nothing.
        /// </summary>
        private void HandleZclTimeout()
        {
            switch (state)
            {
                case State.GetHighestDeviceCount:
                    // The node's IEEE address is resolved by broadcast whether or not a responder
                    // was found. The state set here decides what NwkAddressRsp does with the
                    // answer.
                    NwkAddressReq(Address.Broadcast(BroadcastMode.RxOnWhenIdle, 0), zigBeeNode.IeeeAddress);
                    state = (remoteDeviceAddress != null) ? State.ResolveNetworkAddress : State.ResolveNetworkAddressActiLumeRf;
                    break;

                case State.GetQueryDeviceInfo:
                    // The first timeout resends with a fresh sequence number. The second gives up
                    // with ERR_TIMEOUT.
                    if (retry)
                    {
                        GetQueryDeviceInfo();
                        retry = false;
                    }
                    else
                    {
                        error = Error.ERR_TIMEOUT;
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;

                case State.ReadBasicAttributes:
                    if (retry)
                    {
                        ReadBasicAttributes();
                        retry = false;
                    }
                    else
                    {
                        error = Error.ERR_TIMEOUT;
                        ConcludeOperation(OperationEventType.OperationFailed);
                    }
                    break;
            }
        }

        private void FindEndpoint(ZclClusterId zclClusterId)
        {
            // Asks the node itself, at its resolved network address, for endpoints that support
            // the cluster under ProfileidClsnpro.
            MatchDescReq(Address.Short(networkAddressDeviceOfInterest), networkAddressDeviceOfInterest, ProfileidClsnpro, (ushort)zclClusterId);
        }

        private void MatchDescReq(Address destAddr, ushort nwkAddrOfInterest, ushort profileId, ushort clusterId)
        {
            ConnectionHandle.Dongle.Zdp.MatchDescReq(destAddr, nwkAddrOfInterest, profileId, clusterId, ActionRunner.EventActionDelegate<ZdpMatchDescriptorResponseCallbackEventArgs>(MatchDescRsp));
        }

        private void NwkAddressReq(Address destAddr, ulong ieeeAddrOfInterest)
        {
            ConnectionHandle.Dongle.Zdp.NwkAddrReq(destAddr, ieeeAddrOfInterest, ActionRunner.EventActionDelegate<ZdpAddressResponseCallbackEventArgs>(NwkAddressRsp));
        }

        /// <summary>
        /// Sends to remoteDeviceAddress, so that must already be set. The resolved
        /// networkAddressDeviceOfInterest is named as the device being queried.
        /// </summary>
        private void GetQueryDeviceInfo()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ControlAreaInformationCluster.GetQueryDeviceInfo zclCommand = new ControlAreaInformationCluster.GetQueryDeviceInfo(sequenceNumber, networkAddressDeviceOfInterest);
            SendZclCommand(remoteDeviceAddress, zclCommand);
            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void GetDeviceCount()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            ControlAreaInformationCluster.GetDeviceCount zclCommand = new ControlAreaInformationCluster.GetDeviceCount(sequenceNumber);
            // Because this is a broadcast, any number of replies may arrive before the timeout
            // ends the stage.
            SendZclCommand(Address.Broadcast(BroadcastMode.RxOnWhenIdle, 255), zclCommand);
            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void ReadBasicAttributes()
        {
            sequenceNumber = ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber();
            var zclCommand = new ReadAttributes(sequenceNumber,
                new BasicCluster.SoftwareVersionAttribute(),
                new BasicCluster.ModelIdentifierAttribute());
            SendZclCommand(remoteDeviceAddress, zclCommand);
            Timer.Start(HandleZclTimeout, ZclTimeout);
        }

        private void SendZclCommand(Address destAddr, ZclCommand zclCommand)
        {
            // Every ZCL command goes out from ZclEndpointUserControlMultione, and the send status
            // comes back to ZclResultCallback.
            ConnectionHandle.Dongle.Zcl.SendZclCommand(destAddr, ZclEndpointUserControlMultione, zclCommand, ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(ZclResultCallback));
        }

        /// <summary>
        /// The Idle guard makes the conclusion happen once. A later failure, reply or timeout after
        /// it has no effect.
        /// </summary>
        private void ConcludeOperation(OperationEventType eventType)
        {
            if (state == State.Idle)
            {
                return;
            }
            state = State.Idle;
            OnOperationEvent(new OperationEventArgs(eventType));
        }
    }
}
