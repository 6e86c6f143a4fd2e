/*
 * Asks the dongle to identify one node over inter-PAN and reports the outcome through a
 * caller-supplied handler. The constructor scales the optional timeout, and OnStart takes the
 * connection handle for network 0 and sends the request. The reply records its error code and
 * signals completion, after which OnCleanup releases the handle and invokes the handler once.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.Proxies;
using ZigBee;

namespace ZigbeeIoLib.Operations
{
    internal class InterpanIdentifyOperation : Operation
    {
        EventHandler<ResultEventArgs> identifiedCallback;
        ResultEventArgs resultEventArgs;
        ConnectionHandle connectionHandle;

        UInt16? identifyTimeout = null;
        ZigBeeNode target;

        public InterpanIdentifyOperation(IActionRunner actionRunner, IConnectionController connectionController, ZigBeeNode target, UInt16? identifyTimeout, EventHandler<ResultEventArgs> callback)
            : base(actionRunner, connectionController)
        {
            this.target = target;

            // A null timeout is passed through unchanged. Otherwise it is scaled by ten and capped
            // at 65535: 100 becomes 1000, while 7000 would give 70000 and is clamped to 65535.
            if (identifyTimeout != null)
            {
                if (Convert.ToInt32(identifyTimeout * 10) > 65535)
                {
                    this.identifyTimeout = 65535;
                }
                else
                {
                    this.identifyTimeout = (UInt16)Convert.ToInt32(identifyTimeout * 10);
                }
            }
            else
            {
                this.identifyTimeout = identifyTimeout;
            }

            identifiedCallback = callback;
        }

        protected override void OnStart()
        {
            connectionHandle = ConnectionController.GetConnectionHandleNetwork(0);
            connectionHandle.Dongle.Commissioning.InterpanIdentify(target, identifyTimeout, ActionRunner.EventActionDelegate<ResultEventArgs>(InterpanIdentifyCallback));
        }

        protected override void OnCleanup()
        {
            ConnectionController.Release(connectionHandle);
            connectionHandle = null;
            identifiedCallback(this, resultEventArgs);
            identifiedCallback = null;
        }

        protected override void OnInterrupt()
        {
        }

        /// <summary>
        /// Once OnCleanup has cleared the handler, a reply is ignored. Otherwise only the error
        /// code is kept, and the result is delivered from OnCleanup rather than here.
        /// </summary>
        private void InterpanIdentifyCallback(object sender, ResultEventArgs e)
        {
            if (identifiedCallback != null)
            {
                resultEventArgs = new ResultEventArgs(e.Errorcode);
                OnOperationEvent(OperationEventArgs.OperationCompleted);
            }
        }
    }
}
