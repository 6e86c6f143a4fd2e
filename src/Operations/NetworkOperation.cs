/*
 * Connects a derived operation to the network with the given extended PAN id before its own work
 * begins. OnStart gets a connection handle and takes one of three paths: it starts a join when the
 * handle's node has IEEE address 0, broadcasts a wake-up when no recent wake-up is recorded, or
 * reports success at once. A successful wake-up starts a timer, and OnConnectSuccess runs only
 * when that timer expires. Join or wake-up failures queue OnConnectFailure and raise
 * OperationFailed. OnCleanup releases the handle and sets it to null, which makes a late join
 * result be ignored.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.WakeUpCluster;

namespace ZigbeeIoLib.Operations
{
    /// <summary>
    /// Base class for all network operations.
    /// </summary>
    internal abstract class NetworkOperation : Operation
    {
        /// <summary>
        /// Key under which the connection handle's Stopwatches keeps the time of the last
        /// successful wake-up.
        /// </summary>
        internal const string WakeUpStopwatchKey = "WakeUp";

        /// <summary>
        /// Milliseconds compared with the wake-up stopwatch. At 45000 elapsed no wake-up is sent;
        /// at 61000 a new one is broadcast.
        /// </summary>
        internal const Int64 WakeUpHoldbackTime = 60000;
        internal const UInt16 ProfileidClsnpro = 0xC05F;
        internal const UInt16 ProfileIdZll = 0xC05E;
        /// <summary>
        /// Destination endpoint of the wake-up broadcast.
        /// </summary>
        internal const byte ZclEndpointUserControlMultione = 20;

        /// <summary>
        /// Milliseconds waited after a successful wake-up before OnConnectSuccess is queued.
        /// </summary>
        internal const int ConnectedTimeout = 1000;    
 
        protected const int ZclTimeout = 2500;
        protected const int BroadcastDelay = 1000;
        protected const int UnicastDelay = 250;

        internal ConnectionHandle ConnectionHandle { get; private set; }
        protected ulong ExtendedPanId { get; private set; }

        /// <summary>
        /// If connection succeeds this method is called through the <see cref="Operation.ActionRunner"/>.
        /// </summary>
        protected abstract void OnConnectSuccess();

        /// <summary>
        /// If connection fails, this method is called through the <see cref="Operation.ActionRunner"/>.
        /// </summary>
        protected abstract void OnConnectFailure();

        /// <summary>
        /// Constructs an operation.
        /// </summary>
        protected NetworkOperation(IActionRunner actionRunner, IConnectionController connectionController, UInt64 extendedPanId)
            : base(actionRunner, connectionController)
        {
            // Kept for OnStart, which looks up the connection handle by this id.
            ExtendedPanId = extendedPanId;
        }

        /// <summary>
        /// Called by <see cref="Operation.Start"/>. Joins the network if needed, otherwise wakes up the devices.
        /// Callback of the join is <see cref="NetworkJoinedCallback"/>.
        /// </summary>
        protected override void OnStart()
        {
            // The handle is held until OnCleanup releases it.
            ConnectionHandle = ConnectionController.GetConnectionHandleNetwork(ExtendedPanId);
            // A node IEEE address of 0 is treated as not joined, so a join starts before any
            // wake-up.
            if (ConnectionHandle.Node.IeeeAddress == 0)
            {
                ConnectionHandle.Dongle.Commissioning.JoinNetwork(ConnectionHandle, ActionRunner.EventActionDelegate<NetworkJoinedEventArgs>(NetworkJoinedCallback));
            }
            else if (ConnectionHandle.Stopwatches.ContainsKey(WakeUpStopwatchKey) == false || ConnectionHandle.Stopwatches[WakeUpStopwatchKey].GetElapsedMilliseconds() > WakeUpHoldbackTime)
            {
                // Either no wake-up was ever recorded on this handle, or the last one is older
                // than WakeUpHoldbackTime.
                SendWakeUpCommand();
            }
            else
            {
                // A wake-up was sent within the holdback time, so the wake-up is skipped and
                // success is queued directly.
                ActionRunner.SelfAction(OnConnectSuccess);
            }
        }

        /// <summary>
        /// Called by <see cref="Operation.Cleanup"/>. Releases the connection handle.
        /// </summary>
        protected override void OnCleanup()
        {
            ConnectionController.Release(ConnectionHandle);
            // The null lets NetworkJoinedCallback tell that the operation has already been cleaned
            // up.
            ConnectionHandle = null;
        }

        /// <summary>
        /// Callback of the network join started in <see cref="OnStart"/>. Starts the Network operation.
        /// </summary>
        private void NetworkJoinedCallback(object sender, NetworkJoinedEventArgs e)
        {
            // Ignore unsolicited networkjoined-callbacks.
            if (ConnectionHandle == null)
            {
                return;
            }
            // The handle carried by the join result replaces the one from OnStart.
            ConnectionHandle = e.handle;
            if (e.Errorcode == Error.ERR_OK)
            {
                ConnectionHandle = e.handle;
                SendWakeUpCommand();
            }
            else
            {
                // On a failed join the node's ExtendedPanId is cleared before failure is reported.
                ConnectionHandle.Node.ExtendedPanId = 0;
                ActionRunner.SelfAction(OnConnectFailure);
                OnOperationEvent(OperationEventArgs.OperationFailed);
            }
        }

        private void SendWakeUpCommand()
        {
            // Default responses are requested only on error, and the sequence number comes from
            // the dongle's ZCL layer.
            var wakeUp = new WakeUp(ZclDisableDefaultResponse.OnlyOnError, ConnectionHandle.Dongle.Zcl.GetNextSequenceNumber());
            ConnectionHandle.Dongle.Zcl.SendZclCommand(Address.Broadcast(), ZclEndpointUserControlMultione, wakeUp,ActionRunner.EventActionDelegate<ZclResultCallbackEventArgs>(WakeUpCallback));
        }

        private void WakeUpCallback(object sender, ZclResultCallbackEventArgs e)
        {
            if (e.zclStatus == ZclStatus.Success)
            {
                // Success is not reported yet. ConnectedTimerExpired fires after ConnectedTimeout.
                Timer.Start(ConnectedTimerExpired, ConnectedTimeout);
                // The stopwatch is created the first time and restarted on each success, so
                // OnStart measures the holdback from this moment.
                if (ConnectionHandle.Stopwatches.ContainsKey(WakeUpStopwatchKey) == false)
                {
                    ConnectionHandle.Stopwatches[WakeUpStopwatchKey] = ConnectionController.CreateStopwatch();
                }
                ConnectionHandle.Stopwatches[WakeUpStopwatchKey].Restart();

            }
            else
            {
                // Any ZCL status other than Success counts as a connect failure.
                ActionRunner.SelfAction(OnConnectFailure);
                OnOperationEvent(OperationEventArgs.OperationFailed);
            }
        }

        private void ConnectedTimerExpired()
        {
            // Queued through SelfAction rather than called directly from the timer callback.
            ActionRunner.SelfAction(OnConnectSuccess);
        }
    }
}
