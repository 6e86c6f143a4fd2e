/*
 * Timer contract with a uint interval that raises the System.Timers Elapsed event.
 */
using System.Timers;

namespace ZigbeeIoLib.DongleCommandHandler
{
    internal interface IOperationTimer
    {
        void Start(uint interval);

        void Stop();

        event ElapsedEventHandler Elapsed;
    }
}
