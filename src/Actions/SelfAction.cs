namespace ZigbeeIoLib.Actions
{
    /// <summary>
    /// Defines activity and time to post to the event queue of whom's creator.
    /// </summary>
    internal class SelfAction : IAction
    {
        private SelfActionDelegate selfActionDelegate;

        public SelfAction(SelfActionDelegate d)
        {
            selfActionDelegate = d;
        }

        public void Execute()
        {
            // A null delegate makes the action a no-op.
            if (selfActionDelegate != null) selfActionDelegate();
        }
    }
}
