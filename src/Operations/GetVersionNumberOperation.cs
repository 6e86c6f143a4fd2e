/*
 * Asks the dongle on the connection for extended PAN id 0 for its version number, and hands the
 * result to the caller's callback. The reply from the dongle only stores a copy of the string and
 * error, then raises OperationCompleted. The caller's callback is invoked later, in OnCleanup,
 * after the connection handle has been released.
 */
using System;

using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;

namespace ZigbeeIoLib.Operations
{
    internal class GetVersionNumberOperation : Operation
    {
        private EventHandler<StringEventArgs> versionNumberCallback;
        private ConnectionHandle connectionHandle;
        private StringEventArgs args;

        public GetVersionNumberOperation(IActionRunner actionRunner, IConnectionController connectionController, EventHandler<StringEventArgs> callback) : base(actionRunner, connectionController)
        {
            this.versionNumberCallback = callback;
        }

        protected override void OnStart()
        {
            // The handle for extended PAN id 0 is requested; the handle is held until OnCleanup releases it.
            this.connectionHandle = this.ConnectionController.GetConnectionHandleNetwork(0);
            this.connectionHandle.Dongle.Upload.GetVersionNumber(ActionRunner.EventActionDelegate<StringEventArgs>(GetVersionNumberCallback));
        }

        protected override void OnCleanup()
        {
            this.ConnectionController.Release(this.connectionHandle);
            this.connectionHandle = null;
            // The caller sees the stored args here, so the result is delivered only after the
            // handle is released; args stays null if no reply arrived before cleanup.
            this.versionNumberCallback(this, args);
            this.versionNumberCallback = null;
        }

        protected override void OnInterrupt ()
        {
        }

        private void GetVersionNumberCallback(object sender, StringEventArgs e)
        {
	       // A null callback means cleanup has already run, so a late reply neither overwrites
	       // args nor raises a second completion event.
	       if (this.versionNumberCallback != null)
	       {
                this.args = new StringEventArgs(e.str, e.err);
                OnOperationEvent(OperationEventArgs.OperationCompleted);
	       }
        }
    }
}
