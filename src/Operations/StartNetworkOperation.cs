/*
 * Starts a network on the dongle for network 0 and reports the result through a caller-supplied
 * handler. OnStart takes the connection handle and sends the request, and the reply decides
 * between completion and failure and prepares the result. OnCleanup releases the handle and
 * delivers that result once.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;

namespace ZigbeeIoLib.Operations
{
    internal class StartNetworkOperation : Operation
    {
        EventHandler<NetworkStartedEventArgs> networkStartedCallback;
        ConnectionHandle connectionHandle;
        NetworkStartedEventArgs args;

        public StartNetworkOperation(IActionRunner actionRunner, IConnectionController connectionController, EventHandler<NetworkStartedEventArgs> callback)
            : base(actionRunner, connectionController)
        {
            this.networkStartedCallback = callback;
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnStart()
        {
            connectionHandle = ConnectionController.GetConnectionHandleNetwork(0);
            connectionHandle.Dongle.Commissioning.StartNetwork(ActionRunner.EventActionDelegate<NetworkStartedEventArgs>(StartNetworkCallback));
        }

        protected override void OnCleanup()
        {
            ConnectionController.Release(connectionHandle);
            if (networkStartedCallback != null)
            {
                networkStartedCallback(this, args);
                networkStartedCallback = null;
            }
        }

        /// <summary>
        /// On success, the node's extended PAN id is updated and the ZDP cache is cleared before
        /// completion is signalled. Any non-OK error code reaches the caller as ERR_FAILED, still
        /// carrying the extended PAN id from the reply.
        /// </summary>
        private void StartNetworkCallback(object sender, NetworkStartedEventArgs e)
        {
            if (e.Errorcode == Error.ERR_OK)
            {
                connectionHandle.Node.ExtendedPanId = e.extendedPanId;
                connectionHandle.Dongle.Zdp.ClearCache();
                args = new NetworkStartedEventArgs( e.extendedPanId, Error.ERR_OK );
                OnOperationEvent(OperationEventArgs.OperationCompleted);
            }
            else
            {
                args = new NetworkStartedEventArgs( e.extendedPanId, Error.ERR_FAILED );
                OnOperationEvent(OperationEventArgs.OperationFailed);
            }
        }
    }
}
