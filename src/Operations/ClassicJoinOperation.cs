/*
 * Joins the dongle to a network in classic mode. OnStart takes a connection handle for PAN id 0
 * and resets the dongle to factory new. A successful reset starts a 3000 timeout and begins the
 * join, and the join result stops that timer. The state field gates every callback, so a reset or
 * join answer that arrives after expiry or in the wrong phase is dropped. OnCleanup reports the
 * node's PAN id with ERR_OK or ERR_FAILED to the caller once, then releases the handle.
 */
using System;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;

namespace ZigbeeIoLib.Operations
{
    //@startuml(id=ClassicJoinOperation)
    //[*] --> ClassicJoinOperation: OnStart
    //ClassicJoinOperation --> ResetToFactoryNew: new Connection
    //state ClassicJoinOperation: Start Timer
    //ResetToFactoryNew --> ResetToFactoryNewCallback: event
    //If [^success]
    //state ResetToFactoryNewCallback: Dongle ClassicJoin
    //ResetToFactoryNewCallback --> ClassicJoin: ^success
    //state ClassicJoin: queryNetwork event
    //ClassicJoin --> ClassicJoinDone: event
    //state ClassicJoinDone: Stop Timer
    //If [^success]
    //ClassicJoinDone --> OperationComplete
    //Else
    //ClassicJoinDone --> OperationFailed
    //EndIf
    //EndIf
    //@enduml
    internal class ClassicJoinOperation : Operation
    {
        public ClassicJoinOperation(IActionRunner actionRunner, IConnectionController connectionController, EventHandler<AddToNetworkEventArgs> callback)
            : base(actionRunner, connectionController)
        {
            classicJoinedCallback = callback;
        }

        protected override void OnInterrupt()
        {
        }

        protected override void OnStart()
        {
            connectionHandle = this.ConnectionController.GetConnectionHandleNetwork(0);
            connectionHandle.Dongle.Upload.ResetToFactoryNew(this.ActionRunner.EventActionDelegate<StringEventArgs>(this.ResetToFactoryNewCallback));
            state = State.ResetToFactoryNew;
        }

        protected override void OnCleanup()
        {
            if (this.classicJoinedCallback != null)
            {
                // Only a recorded OperationCompleted maps to ERR_OK; the initial OperationFailed
                // value, a failure and a timeout all report ERR_FAILED.
                Error error = (operationEventType == OperationEventType.OperationCompleted) ? Error.ERR_OK : Error.ERR_FAILED;
                classicJoinedCallback(this, new AddToNetworkEventArgs(connectionHandle.Node.ExtendedPanId, error));
                this.classicJoinedCallback = null;
            }
            this.ConnectionController.Release(connectionHandle);
            connectionHandle = null;
            this.state = State.Idle;
        }

        void ConnectedTimerExpired()
        {
            // Expiry while the join is pending fails the run, and a later join answer then finds
            // state Idle and is ignored.
            ConcludeOperation(OperationEventType.OperationFailed);
        }

        void ResetToFactoryNewCallback(object sender, StringEventArgs e)
        {
            if (state != State.ResetToFactoryNew)
            {
                return;
            }

            if (e.Errorcode == Error.ERR_OK)
            {
                // The timer only starts once the reset has succeeded, and it bounds the wait for
                // the join result.
                this.Timer.Start(this.ConnectedTimerExpired, 3000);
                this.connectionHandle.Dongle.Commissioning.BeginClassicJoin(this.ActionRunner.EventActionDelegate<AddToNetworkEventArgs>(this.ClassicJoinedEventedCallback));
                state = State.StartClassicJoin;
            }
            else
            {
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        void ClassicJoinedEventedCallback(object sender, AddToNetworkEventArgs args)
        {
            if (state != State.StartClassicJoin)
            {
                return;
            }

            // Stopped before the result is checked, so no expiry fires after the answer has
            // arrived.
            Timer.Stop(this.ConnectedTimerExpired);

            if (args.Errorcode == Error.ERR_OK)
            {
                // The joined PAN id is stored on the node so OnCleanup reports it, and the ZDP
                // cache is emptied because the network changed.
                this.connectionHandle.Node.ExtendedPanId = args.ExtendedPanId;
                this.connectionHandle.Dongle.Zdp.ClearCache();
                ConcludeOperation(OperationEventType.OperationCompleted);
            }
            else
            {
                //Join did not succeed
                ConcludeOperation(OperationEventType.OperationFailed);
            }
        }

        void ConcludeOperation(OperationEventType eventType)
        {
            // Concludes once per run: after the first call state is Idle, and later calls return
            // early.
            if (state == State.Idle)
            {
                return;
            }
            state = State.Idle;
            OnOperationEvent(new OperationEventArgs(eventType));
            operationEventType = eventType;
        }

        enum State
        {
            Idle,
            ResetToFactoryNew,
            StartClassicJoin
        }

        State state = State.Idle;
        EventHandler<AddToNetworkEventArgs> classicJoinedCallback;
        ConnectionHandle connectionHandle;
        /// <summary>
        /// Starts as OperationFailed, so a cleanup without a conclusion reports ERR_FAILED.
        /// </summary>
        OperationEventType operationEventType = OperationEventType.OperationFailed;
    }
}
