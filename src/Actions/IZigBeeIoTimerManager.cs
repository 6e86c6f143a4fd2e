/*
 * Timers are keyed by callback: Stop takes the same delegate that was given to Start.
 */
namespace ZigbeeIoLib.Actions
{
    internal delegate void ZigBeeIoTimerCallback();

    internal interface IZigBeeIoTimerManager
    {
        void Start(ZigBeeIoTimerCallback callback, int timeout);

        void Stop(ZigBeeIoTimerCallback callback);
    }
}
