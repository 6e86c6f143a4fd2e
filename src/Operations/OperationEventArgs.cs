/*
 * Wraps an OperationEventType so operations can report their progress as event arguments. Static
 * shared instances exist for each event kind, so code such as GetVersionNumberOperation passes
 * OperationCompleted without allocating. ToString appends the event type in parentheses to the
 * type name, for example "ZigbeeIoLib.Operations.OperationEventArgs(OperationCompleted)".
 */
using System;


namespace ZigbeeIoLib.Operations
{
    internal class OperationEventArgs : EventArgs
    {
        public OperationEventType type;

        public OperationEventArgs(OperationEventType type)
        {
            this.type = type;
        }

        public static readonly OperationEventArgs OperationStarted = new OperationEventArgs(OperationEventType.OperationStarted);
        public static readonly OperationEventArgs OperationCompleted = new OperationEventArgs(OperationEventType.OperationCompleted);
        public static readonly OperationEventArgs CleanupCompleted = new OperationEventArgs(OperationEventType.CleanupCompleted);
        public static readonly OperationEventArgs OperationTimeout = new OperationEventArgs(OperationEventType.OperationTimeout);
        public static readonly OperationEventArgs OperationFailed = new OperationEventArgs(OperationEventType.OperationFailed);

        public override string ToString()
        {
            return String.Format("{0}({1})", base.ToString(), type.ToString());
        }
    }
}
