/*
 * Resets the dongle on network handle 0 to factory-new state, then reports the outcome once to the
 * caller's callback. OnStart takes the handle and sends the reset through the dongle's Upload
 * interface, with the reply routed through ActionRunner. The reply callback stores the result
 * arguments and signals completion or failure. OnCleanup later releases the handle and hands the
 * stored arguments to the caller.
 */
using System;

using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;

namespace ZigbeeIoLib.Operations
{
    class ResetToFactoryNewOperation : Operation
    {
        EventHandler<StringEventArgs> resetToFactoryNewCommandExecuted;
        ConnectionHandle connectionHandle;
        StringEventArgs args;
        public ResetToFactoryNewOperation(IActionRunner actionRunner, IConnectionController connectionController,
            EventHandler<StringEventArgs> callback)
            : base(actionRunner, connectionController)
        {
            resetToFactoryNewCommandExecuted = callback;
        }

        protected override void OnInterrupt() { }
        protected override void OnStart()
        {
            // The handle is kept in a field because the reply callback and OnCleanup both use it,
            // and OnCleanup must release it.
            connectionHandle = ConnectionController.GetConnectionHandleNetwork(0);

            connectionHandle.Dongle.Upload.ResetToFactoryNew(ActionRunner.EventActionDelegate<StringEventArgs>(ResetToFactoryNewCallback));
        }
        protected override void OnCleanup()
        {
            ConnectionController.Release(connectionHandle);
            connectionHandle = null;
            if (resetToFactoryNewCommandExecuted != null)
            {
                resetToFactoryNewCommandExecuted(this, args);
                // The callback is cleared after use, so a repeated cleanup does not notify the
                // caller twice.
                resetToFactoryNewCommandExecuted = null;
            }
        }
        void ResetToFactoryNewCallback(object sender, StringEventArgs e)
        {
            if (e.err == Error.ERR_OK)
            {
                // On success the cached network identity and the ZDP cache are cleared to match
                // the dongle's factory-new state.
                connectionHandle.Node.ExtendedPanId = 0;
                connectionHandle.Dongle.Zdp.ClearCache();

                args = new StringEventArgs(e.str, Error.ERR_OK);
                OnOperationEvent(OperationEventArgs.OperationCompleted);
            }
            else
            {
                // Any non-OK code is reported as ERR_FAILED. The dongle's string is kept but its
                // specific error code is lost.
                args = new StringEventArgs(e.str, Error.ERR_FAILED);
                OnOperationEvent(OperationEventArgs.OperationFailed);
            }
        }
    }
}
