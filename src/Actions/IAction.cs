/*
 * Declares a single parameterless Execute step, a runnable unit of work.
 */
namespace ZigbeeIoLib.Actions
{
    internal interface IAction
    {
        void Execute();
    }
}
