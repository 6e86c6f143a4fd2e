/*
 * Sends commissioning requests to a dongle through the command handler. Each public request
 * increments SequenceNr, subscribes a parser and reply handler for its message type, stores the
 * caller's callback in a per-request field, and sends the message. Most requests then start a
 * timer, and whichever runs first, the reply handler or the timer expiry, hands the result to a
 * Send*Callback helper. That helper clears the stored callback before invoking it, so a request
 * reports at most once. A new call of the same kind overwrites its callback field, so only one
 * outstanding request per kind is tracked. Classic join and button link run without a timer.
 */
using System;
using System.Linq;

using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Proxies
{
    internal class CommissioningProxy : ProxyBase, ICommissioning
    {
        /// <summary>
        /// The wait passed to Timer.Start before the matching *TimerExpired handler reports
        /// ERR_TIMEOUT; joining waits longest and scan data shortest.
        /// </summary>
        private const int ScanAreaTimerTimeout = 3000;
        private const int ScanDataTimerTimeout = 500;
        private const int InterpanIdentifyTimerTimeout = 2000;
        private const int StartNetworkTimerTimeout = 3000;
        private const int JoinNetworkTimerTimeout = 7000;
        private const int LinkDeviceTimerTimeout = 5000;
        private const int ResetDeviceTimerTimeout = 2000;

        public delegate void AreaScannedDelegate(Byte numberOfDevicesFound, Error error);
        public delegate void MessageReceived(Object o);

        /// <summary>
        /// One stored caller callback per request kind; each is set back to null just before it is
        /// invoked, so a second result for the same request finds null and is dropped.
        /// </summary>
        private EventHandler<NetworkStartedEventArgs> startNetworkCallback;
        private EventHandler<DevicesInAreaCountedEventArgs> scanAreaCallback;
        private EventHandler<DeviceDataEventArgs> scanDataCallback;
        private EventHandler<ResultEventArgs> interpanIdentifyCallback;
        private EventHandler<NetworkJoinedEventArgs> joinNetworkCallback;
        private EventHandler<DeviceLinkedEventArgs> linkDeviceCallback;
        private EventHandler<DeviceButtonLinkedExtEventArgs> buttonLinkDeviceCallback;
        private EventHandler<ResultEventArgs> resetDeviceCallback;
        private EventHandler<AddToNetworkEventArgs> ClassicJoinEventCallBack;

        /// <summary>
        /// Handle given to JoinNetwork, kept so the reply or the timeout can update its node before
        /// the handle is passed back to the caller.
        /// </summary>
        private ConnectionHandle connectionHandle;

        /// <summary>
        /// Lets repeated ButtonLinkDevice calls subscribe the reply handler only once, and lets the
        /// reply handler skip unsubscribing when the failure path already did.
        /// </summary>
        private bool buttonLinkSubscribed = false;

        public CommissioningProxy(IDongleCmdHandler dongleCmdHandler, IActionRunner actionRunner)
            : base(dongleCmdHandler, actionRunner, "Commissioning")
        {            
        }

        /// <summary>
        /// A false result from SendRequest starts the wait timer. A true result is handled as a
        /// send failure and runs ScanAreaTimerExpired at once, so the callback fires synchronously
        /// with a count of 0 and ERR_TIMEOUT. The subscription and callback are set before sending
        /// so a reply arriving quickly finds both in place.
        /// </summary>
        public void ScanArea(byte maxNrOfDevices, EventHandler<DevicesInAreaCountedEventArgs>  callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(ScanAreaMessage.Type, ScanAreaMessage.Parse, ScanAreaCallback);
            this.scanAreaCallback = callback;
            if (!DongleCmdHandler.SendRequest(ScanAreaMessage.SendMessage(SequenceNr, maxNrOfDevices), ShortTimeout))
            {
                Timer.Start(ScanAreaTimerExpired, ScanAreaTimerTimeout);
            }
            else
            {
                ScanAreaTimerExpired();
            }
        }

        /// <summary>
        /// Follows the ScanArea pattern with its own timer; index is passed into the request
        /// unchanged.
        /// </summary>
        public void ScanData(byte index, EventHandler<DeviceDataEventArgs> callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(ScanDataMessage.Type, ScanDataMessage.Parse, ScanDataCallback);
            this.scanDataCallback = callback;
            if (!DongleCmdHandler.SendRequest(ScanDataMessage.SendMessage(SequenceNr, index), ShortTimeout))
            {
                Timer.Start(ScanDataTimerExpired, ScanDataTimerTimeout);
            }
            else
            {
                ScanDataTimerExpired();
            }
        }

        /// <summary>
        /// identifyPeriod may be null and is passed to the message as is; only the node's IEEE
        /// address is used.
        /// </summary>
        public void InterpanIdentify(ZigBeeNode node, ushort? identifyPeriod, EventHandler<ResultEventArgs> callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(InterpanIdentifyMessage.Type, InterpanIdentifyMessage.Parse, InterpanIdentifyCallback);
            this.interpanIdentifyCallback = callback;
            if (!DongleCmdHandler.SendRequest(InterpanIdentifyMessage.SendMessage(SequenceNr, node.IeeeAddress, identifyPeriod), ShortTimeout))
            {
                Timer.Start(InterpanIdentifyTimerExpired, InterpanIdentifyTimerTimeout);
            }
            else
            {
                InterpanIdentifyTimerExpired();
            }
        }

        /// <summary>
        /// On timeout or send failure the callback gets extended PAN id 0 with ERR_TIMEOUT; on a
        /// reply it gets the PAN id carried by the message.
        /// </summary>
        public void StartNetwork(EventHandler<NetworkStartedEventArgs> callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(StartNetworkMessage.Type, StartNetworkMessage.Parse, StartNetworkCallback);
            this.startNetworkCallback = callback;
            if (!DongleCmdHandler.SendRequest(StartNetworkMessage.SendMessage(SequenceNr), ShortTimeout))
            {
                Timer.Start(StartNetworkTimerExpired, StartNetworkTimerTimeout);
            }
            else
            {
                StartNetworkTimerExpired();
            }
        }

        /// <summary>
        /// handle and handle.Node must be non-null, since the node's ExtendedPanId is read here and
        /// the node is changed in place on both outcomes. Unlike the other requests, the join
        /// subscription is removed inside SendJoinNetworkCallback rather than in the timer or reply
        /// handler.
        /// </summary>
        public void JoinNetwork(ConnectionHandle handle, EventHandler<NetworkJoinedEventArgs> callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(JoinNetworkMessage.Type, JoinNetworkMessage.Parse, JoinNetworkCallback);
            this.joinNetworkCallback = callback;
            this.connectionHandle = handle;
            if (!DongleCmdHandler.SendRequest(JoinNetworkMessage.SendMessage(SequenceNr, handle.Node.ExtendedPanId), ShortTimeout))
            {
                Timer.Start(JoinNetworkTimerExpired, JoinNetworkTimerTimeout);
            }
            else
            {
                JoinNetworkTimerExpired();
            }
        }

        /// <summary>
        /// A reply yields the linked device's network address, while a timeout or send failure
        /// yields 0 with ERR_TIMEOUT.
        /// </summary>
        public void LinkDevice(ulong deviceIeeeAddress, EventHandler<DeviceLinkedEventArgs> callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(LinkDeviceMessage.Type, LinkDeviceMessage.Parse, LinkDeviceCallback);
            this.linkDeviceCallback = callback;
            if (!DongleCmdHandler.SendRequest(LinkDeviceMessage.SendMessage(SequenceNr, deviceIeeeAddress), ShortTimeout))
            {
                Timer.Start(LinkDeviceTimerExpired, LinkDeviceTimerTimeout);
            }
            else
            {
                LinkDeviceTimerExpired();
            }
        }

        /// <summary>
        /// No timer guards this request and the SendRequest result is ignored, so the callback
        /// fires only when a ClassicJoinMessage arrives; a second call before then replaces the
        /// stored callback.
        /// </summary>
        public void BeginClassicJoin(EventHandler<AddToNetworkEventArgs> callback)
        {
            ++SequenceNr;
            this.ClassicJoinEventCallBack = callback;
            DongleCmdHandler.DoSubscribe(ClassicJoinMessage.Type, ClassicJoinMessage.Parse, FinishedClassicJoinCallback);
            DongleCmdHandler.SendRequest(ClassicJoinMessage.SendMessage(SequenceNr), ShortTimeout);

        }
        //Overload to handle a message
        private void FinishedClassicJoinCallback(DeviceMessage message)
        {
            // Messages of another type are ignored and the subscription stays in place; the reply
            // handlers below follow the same rule.
            ClassicJoinMessage m = message as ClassicJoinMessage;
            if (m != null)
            {
                DongleCmdHandler.UnSubscribe(ClassicJoinMessage.Type, FinishedClassicJoinCallback);
                FinishedClassicJoinCallback(new AddToNetworkEventArgs(m.ExtPandID, m.ErrorResult));
            }
        }

        //Overload to pass completion information from the EventAction
        private void FinishedClassicJoinCallback(AddToNetworkEventArgs args)
        {
            if (ClassicJoinEventCallBack != null)
            {
                // Clearing the field before invoking lets the callback start a new classic join
                // without its new callback being wiped, and makes a repeated delivery a no-op.
                EventHandler<AddToNetworkEventArgs> temp = ClassicJoinEventCallBack;
                ClassicJoinEventCallBack = null;
                temp(this, args);
            }
        }

        /// <summary>
        /// Button linking has no timer, so the subscription lasts across calls until a reply
        /// arrives or a send fails.
        /// </summary>
        public void ButtonLinkDevice(bool startButtonLink, EventHandler<DeviceButtonLinkedExtEventArgs> callback)
        {
            ++SequenceNr;
            
            if (!buttonLinkSubscribed)
            {
                DongleCmdHandler.DoSubscribe(ButtonLinkDeviceMessage.Type, ButtonLinkDeviceMessage.Parse, ButtonLinkDeviceCallback);
                buttonLinkSubscribed = true;
            }

            this.buttonLinkDeviceCallback = callback;
            // A true result is handled as a send failure: the subscription is dropped and the
            // callback gets zero addresses, false and ERR_FAILED.
            if (DongleCmdHandler.SendRequest(ButtonLinkDeviceMessage.SendMessage(SequenceNr, startButtonLink), ShortTimeout))
            {
                DongleCmdHandler.UnSubscribe(ButtonLinkDeviceMessage.Type, ButtonLinkDeviceCallback);
                buttonLinkSubscribed = false;
                SendButtonLinkDeviceCallback(new DeviceButtonLinkedExtEventArgs(0, 0, false, Error.ERR_FAILED));
            }
        }

        /// <summary>
        /// Follows the ScanArea pattern; the callback receives only an error result, either from
        /// the reply or ERR_TIMEOUT.
        /// </summary>
        public void ResetDevice(ulong deviceIeeeAddress, EventHandler<ResultEventArgs> callback)
        {
            ++SequenceNr;
            DongleCmdHandler.DoSubscribe(ResetDeviceMessage.Type, ResetDeviceMessage.Parse, ResetDeviceCallback);
            this.resetDeviceCallback = callback;
            if (!DongleCmdHandler.SendRequest(ResetDeviceMessage.SendMessage(SequenceNr, deviceIeeeAddress), ShortTimeout))
            {
                Timer.Start(ResetDeviceTimerExpired, ResetDeviceTimerTimeout);
            }
            else
            {
                ResetDeviceTimerExpired();
            }
        }

        private void SendScanAreaCallback(DevicesInAreaCountedEventArgs args)
        {
            if (scanAreaCallback != null)
            {
                EventHandler<DevicesInAreaCountedEventArgs> temp = scanAreaCallback;
                scanAreaCallback = null;
                temp(this, args);
            }
        }

        private void ScanAreaTimerExpired()
        {
            // This runs on timer expiry or at once after a failed send; unsubscribing first keeps
            // a late reply from reaching the handler.
            DongleCmdHandler.UnSubscribe(ScanAreaMessage.Type, ScanAreaCallback);
            SendScanAreaCallback(new DevicesInAreaCountedEventArgs(0, Error.ERR_TIMEOUT));
        }                

        private void ScanAreaCallback(DeviceMessage message)
        {
            ScanAreaMessage m = message as ScanAreaMessage;
            if (m != null)
            {
                // Stopping the timer keeps the expiry handler from running after the reply has
                // already been delivered.
                Timer.Stop(ScanAreaTimerExpired);
                DongleCmdHandler.UnSubscribe(ScanAreaMessage.Type, ScanAreaCallback);
                SendScanAreaCallback(new DevicesInAreaCountedEventArgs(m.NumberOfDevicesFound, m.ErrorResult));
            }
        }

        private void SendScanDataCallback(DeviceDataEventArgs args)
        {
            if (scanDataCallback != null)
            {
                EventHandler<DeviceDataEventArgs> temp = scanDataCallback;
                scanDataCallback = null;
                temp(this, args);
            }
        }

        private void ScanDataTimerExpired()
        {
            DongleCmdHandler.UnSubscribe(ScanDataMessage.Type, ScanDataCallback);
            // The timeout result carries a node with zero IEEE address and PAN id and
            // DEVICETYPE_NONE.
            SendScanDataCallback(new DeviceDataEventArgs(new ZigBeeNode(0, 0, ZigBeeNode.DeviceType.DEVICETYPE_NONE), Error.ERR_TIMEOUT));
        }

        private void ScanDataCallback(DeviceMessage message)
        {
            ScanDataMessage m = message as ScanDataMessage;
            if (m != null)
            {
                Timer.Stop(ScanDataTimerExpired);
                DongleCmdHandler.UnSubscribe(ScanDataMessage.Type, ScanDataCallback);
                // The node is built from the reply's IEEE address and extended PAN id; its device
                // type stays DEVICETYPE_NONE.
                SendScanDataCallback(new DeviceDataEventArgs(new ZigBeeNode(m.IeeeAddress, m.ExtPanId, ZigBeeNode.DeviceType.DEVICETYPE_NONE, true), m.ErrorResult));
            }
        }

        private void SendInterpanIdentifyCallback(ResultEventArgs args)
        {
            if (interpanIdentifyCallback != null)
            {
                EventHandler<ResultEventArgs> temp = interpanIdentifyCallback;
                interpanIdentifyCallback = null;
                temp(this, args);
            }
        }

        private void InterpanIdentifyTimerExpired()
        {
            DongleCmdHandler.UnSubscribe(InterpanIdentifyMessage.Type, InterpanIdentifyCallback);
            SendInterpanIdentifyCallback(new ResultEventArgs(Error.ERR_TIMEOUT));
        }

        private void InterpanIdentifyCallback(DeviceMessage message)
        {
            InterpanIdentifyMessage m = message as InterpanIdentifyMessage;
            if (m != null)
            {
                Timer.Stop(InterpanIdentifyTimerExpired);
                DongleCmdHandler.UnSubscribe(InterpanIdentifyMessage.Type, InterpanIdentifyCallback);
                SendInterpanIdentifyCallback(new ResultEventArgs(m.ErrorResult));
            }
        }

        private void SendStartNetworkCallback(NetworkStartedEventArgs args)
        {
            if (startNetworkCallback != null)
            {
                EventHandler<NetworkStartedEventArgs> temp = startNetworkCallback;
                startNetworkCallback = null;
                temp(this, args);
            }
        }

        private void StartNetworkTimerExpired()
        {
            DongleCmdHandler.UnSubscribe(StartNetworkMessage.Type, StartNetworkCallback);
            SendStartNetworkCallback(new NetworkStartedEventArgs(0, Error.ERR_TIMEOUT));
        }

        private void StartNetworkCallback(DeviceMessage message)
        {
            StartNetworkMessage m = message as StartNetworkMessage;
            if (m != null)
            {
                Timer.Stop(StartNetworkTimerExpired);
                DongleCmdHandler.UnSubscribe(StartNetworkMessage.Type, StartNetworkCallback);
                SendStartNetworkCallback(new NetworkStartedEventArgs(m.ExtPanId, m.ErrorResult));
            }
        }

        private void SendJoinNetworkCallback(NetworkJoinedEventArgs  args)
        {
            if (joinNetworkCallback != null)
            {
                // This is the only place the join subscription is removed, for both the timeout
                // and the reply path, and only while a callback is still pending.
                DongleCmdHandler.UnSubscribe(JoinNetworkMessage.Type, JoinNetworkCallback);
                EventHandler<NetworkJoinedEventArgs> temp = joinNetworkCallback;
                joinNetworkCallback = null;
                temp(this, args);
            }
        }

        private void JoinNetworkTimerExpired()
        {
            // A timeout or failed send resets the node's extended PAN id to 0 on the caller's
            // handle before it is returned with ERR_TIMEOUT.
            connectionHandle.Node.ExtendedPanId = 0;
            SendJoinNetworkCallback(new NetworkJoinedEventArgs(connectionHandle, Error.ERR_TIMEOUT));
        }

        private void JoinNetworkCallback(DeviceMessage message)
        {
            JoinNetworkMessage m = message as JoinNetworkMessage;
            if (m != null)
            {
                Timer.Stop(JoinNetworkTimerExpired);
                // The reply's IEEE address is written into the handle's node whatever the reply's
                // error result, and the callback receives that same handle.
                connectionHandle.Node.IeeeAddress = m.IeeeAddress;
                SendJoinNetworkCallback(new NetworkJoinedEventArgs(connectionHandle, m.ErrorResult));
            }
        }

        private void SendLinkDeviceCallback(DeviceLinkedEventArgs  args)
        {
            if (linkDeviceCallback != null)
            {
                EventHandler<DeviceLinkedEventArgs> temp = linkDeviceCallback;
                linkDeviceCallback = null;
                temp(this, args);
            }
        }

        private void LinkDeviceTimerExpired()
        {
            DongleCmdHandler.UnSubscribe(LinkDeviceMessage.Type, LinkDeviceCallback);
            SendLinkDeviceCallback(new DeviceLinkedEventArgs(0, Error.ERR_TIMEOUT));
        }

        private void LinkDeviceCallback(DeviceMessage message)
        {
            LinkDeviceMessage m = message as LinkDeviceMessage;
            if (m != null)
            {
                Timer.Stop(LinkDeviceTimerExpired);
                DongleCmdHandler.UnSubscribe(LinkDeviceMessage.Type, LinkDeviceCallback);
                SendLinkDeviceCallback(new DeviceLinkedEventArgs(m.NetworkAddress, m.ErrorResult));
            }
        }

        private void SendButtonLinkDeviceCallback(DeviceButtonLinkedExtEventArgs args)
        {
            if (buttonLinkDeviceCallback != null)
            {
                EventHandler<DeviceButtonLinkedExtEventArgs> temp = buttonLinkDeviceCallback;
                buttonLinkDeviceCallback = null;
                temp(this, args);
            }
        }

        private void ButtonLinkDeviceCallback(DeviceMessage message)
        {
            ButtonLinkDeviceMessage m = message as ButtonLinkDeviceMessage;
            if (m != null)
            {
                // The subscription may already have been removed by the failure path in
                // ButtonLinkDevice, so it is removed only while still marked subscribed.
                if (buttonLinkSubscribed)
                {
                    DongleCmdHandler.UnSubscribe(ButtonLinkDeviceMessage.Type, ButtonLinkDeviceCallback);
                    buttonLinkSubscribed = false;
                }
                
                // The numbers are formatted with the invariant culture, so the console line does
                // not depend on the current culture.
                Console.WriteLine("BLDC " + m.ErrorResult + " " + m.IEEEAddress.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + m.NetworkAddress.ToString(System.Globalization.CultureInfo.InvariantCulture));
                
                // If either address has all bits set (IEEE UInt64.MaxValue or network
                // UInt16.MaxValue), the third argument is true; otherwise it is false. For
                // example, network address 0xFFFF with any IEEE address gives true.
                if (m.IEEEAddress != UInt64.MaxValue && m.NetworkAddress != UInt16.MaxValue)
                {
                    SendButtonLinkDeviceCallback(new DeviceButtonLinkedExtEventArgs(m.IEEEAddress, m.NetworkAddress, false, m.ErrorResult));
                }
                else
                {
                    SendButtonLinkDeviceCallback(new DeviceButtonLinkedExtEventArgs(m.IEEEAddress, m.NetworkAddress, true, m.ErrorResult));
                }
            }
        }

        private void SendResetDeviceCallback(ResultEventArgs args)
        {
            if (resetDeviceCallback != null)
            {
                EventHandler<ResultEventArgs> temp = resetDeviceCallback;
                resetDeviceCallback = null;
                temp(this, args);
            }
        }

        private void ResetDeviceTimerExpired()
        {
            DongleCmdHandler.UnSubscribe(ResetDeviceMessage.Type, ResetDeviceCallback);
            SendResetDeviceCallback(new ResultEventArgs(Error.ERR_TIMEOUT));
        }

        private void ResetDeviceCallback(DeviceMessage message)
        {
            ResetDeviceMessage m = message as ResetDeviceMessage;
            if (m != null)
            {
                Timer.Stop(ResetDeviceTimerExpired);
                DongleCmdHandler.UnSubscribe(ResetDeviceMessage.Type, ResetDeviceCallback);
                SendResetDeviceCallback(new ResultEventArgs(m.ErrorResult));
            }
        }
    }

    /// <summary>
    /// Join result carrying the caller's connection handle, whose node JoinNetworkCallback or
    /// JoinNetworkTimerExpired has already updated, along with the error result.
    /// </summary>
    internal class NetworkJoinedEventArgs : ResultEventArgs
    {
        public ConnectionHandle handle;

        public NetworkJoinedEventArgs(ConnectionHandle handle, Error error) : base(error) { this.handle = handle; }
    }
}
