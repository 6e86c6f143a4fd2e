using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.ConnectionController;

namespace ZigbeeIoLib.Operations
{
    /// <summary>
    /// Base class for all ZigBee operations.
    /// </summary>
    internal abstract class Operation : IOperation
    {
        #region Events

        public event EventHandler<OperationEventArgs> OperationEvent;

        #endregion

        internal IActionRunner ActionRunner { get; private set; }

        internal IConnectionController ConnectionController { get; private set; }

        internal IZigBeeIoTimerManager Timer { get; private set; }

        /// <summary>
        /// Called when the Start-method is called (in dongle context).
        /// </summary>
        protected abstract void OnStart();

        /// <summary>
        /// Called when the Cleanup-method is called (in dongle context).
        /// </summary>
        protected abstract void OnCleanup();

        /// <summary>
        /// Called when the Interrupt-method is called (in dongle context).
        /// </summary>
        protected abstract void OnInterrupt();

        /// <summary>
        /// Constructs an Operation.
        /// </summary>
        /// <param name="actionRunner">Reference to the dongle request queue, this to ensure that the execution order is respected</param>
        /// <param name="connectionController">Reference to the connectionController needed to support multifunctional dongles</param>
        protected Operation(IActionRunner actionRunner, IConnectionController connectionController)
        {
            ActionRunner = actionRunner;
            ConnectionController = connectionController;
            // Each operation gets its own timer manager from the runner, so timers started by one
            // operation are separate from those of another.
            Timer = actionRunner.NewZigBeeIoTimerManager();
        }

        /// <summary>
        /// Adds the Start-method call to the requestQueue of dongleController so other dongle request are finished before this triggers.
        /// The request is added in the <see cref="ActionRunner"/>'s request queue.
        /// </summary>
        public void Start()
        {
            // The body runs inside the runner's queue, so OnStart sees every earlier queued dongle
            // request already finished; OperationStarted is raised only after OnStart returns.
            ActionRunner.SelfAction(() =>
                                    {
                                        OnStart();
                                        OnOperationEvent(OperationEventArgs.OperationStarted);
                                    });
        }

        /// <summary>
        /// Adds the Cleanup-method call to the requestQueue of dongleController so other dongle request are finished before this triggers.
        /// The request is added in the <see cref="ActionRunner"/>'s request queue.
        /// </summary>
        public void Cleanup()
        {
            // OperationEvent is raised after OnCleanup, so subscribers see CleanupCompleted only
            // once the subclass has released its resources.
            ActionRunner.SelfAction(() =>
                                    {
                                        OnCleanup();
                                        OnOperationEvent(OperationEventArgs.CleanupCompleted);
                                    });
        }

        /// <summary>
        /// Adds the Interrupt-method call to the <see cref="ActionRunner"/>.
        /// </summary>
        public void Interrupt()
        {
            // Unlike Start and Cleanup, no operation event is raised here; any notification is
            // left to OnInterrupt.
            ActionRunner.SelfAction(OnInterrupt);
        }

        protected void OnOperationEvent(OperationEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a null invocation.
            var operationEvent = OperationEvent;
            
            if (operationEvent != null)
                operationEvent(this, e);
        }
    }
}
