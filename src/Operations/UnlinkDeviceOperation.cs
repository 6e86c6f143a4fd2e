/*
 * Unlinks one device by asking the dongle, through network connection handle 0, to reset it by
 * IEEE address. The reset callback records the error code and completes the operation. Cleanup
 * then releases the handle and reports the result.
 */
using System;
using ZigbeeIoLib.Proxies;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib;
using ZigbeeIoLib.ConnectionController;

namespace ZigbeeIoLib.Operations
{
    internal class UnlinkDeviceOperation : Operation
    {
        private EventHandler<ResultEventArgs> deviceUnlinkedCallback;
        private ulong deviceIeeeAddress;
        private ConnectionHandle connectionHandle;
        private Error result;

        public UnlinkDeviceOperation(IActionRunner actionRunner, IConnectionController connectionController, ulong deviceIeeeAddress, EventHandler<ResultEventArgs> callback)
            : base( actionRunner, connectionController )
        {
            this.deviceIeeeAddress = deviceIeeeAddress;
            this.deviceUnlinkedCallback = callback;
            // Starts as ERR_FAILED, so cleanup reports failure unless the reset callback arrived
            // first.
            this.result = Error.ERR_FAILED;
        }

        protected override void OnStart()
        {

            connectionHandle = this.ConnectionController.GetConnectionHandleNetwork(0);

            connectionHandle.Dongle.Commissioning.ResetDevice(deviceIeeeAddress, 
                ActionRunner.EventActionDelegate<ResultEventArgs>(UnlinkDeviceCallback));
        }

        protected override void OnCleanup()
        {
            this.ConnectionController.Release(connectionHandle);
            connectionHandle = null;

            deviceUnlinkedCallback(this, new ResultEventArgs(result));
            deviceUnlinkedCallback = null;
        }

        protected override void OnInterrupt()
        {
        }

        private void UnlinkDeviceCallback(object sender, ResultEventArgs e)
        {
            // OnCleanup sets the callback to null, so a reset result that arrives after cleanup is
            // ignored.
            if (deviceUnlinkedCallback != null)
            {
                result = e.Errorcode;
                OnOperationEvent(OperationEventArgs.OperationCompleted);
            }
        }
    }
}
