/*
 * Lifecycle an operation exposes: Start, Interrupt and Cleanup. Progress and results are raised as
 * OperationEvent, carrying one of the event types below.
 */
using System;
using ZigbeeIoLib.Actions;

namespace ZigbeeIoLib.Operations
{
    internal enum OperationEventType
    {
        OperationStarted,
        OperationCompleted,
        CleanupCompleted,
        OperationTimeout,
        OperationFailed
    }

    internal interface IOperation
    {
        void Start();

        void Cleanup();

        void Interrupt();

        event EventHandler<OperationEventArgs> OperationEvent;
    }
}
