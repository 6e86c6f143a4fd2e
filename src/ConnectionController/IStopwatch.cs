/*
 * Stopwatch abstraction for starting, stopping, restarting and reading elapsed milliseconds.
 */
namespace ZigbeeIoLib.ConnectionController
{
    internal interface IStopwatch
    {
        long GetElapsedMilliseconds();

        bool IsRunning();

        void Start();

        void Stop();

        void Restart();
    }
}
