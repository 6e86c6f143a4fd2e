/*
 * Exposes a System.Diagnostics.Stopwatch through the IStopwatch interface. Each method forwards to
 * the one inner stopwatch created in the constructor.
 */
namespace ZigbeeIoLib.ConnectionController
{
    class Stopwatch : IStopwatch
    {
        private System.Diagnostics.Stopwatch internalStopWatch;

        public Stopwatch()
        {
            internalStopWatch = new System.Diagnostics.Stopwatch();
        }
        public long GetElapsedMilliseconds()
        {
            return internalStopWatch.ElapsedMilliseconds;
        }

        public bool IsRunning()
        {
            return internalStopWatch.IsRunning;
        }

        public void Start()
        {
            internalStopWatch.Start();
        }

        public void Stop()
        {
            internalStopWatch.Stop();
        }

        public void Restart()
        {
            // Reset stops the watch and zeroes the elapsed time, so Start has to follow for timing
            // to begin again from zero.
            internalStopWatch.Reset();
            internalStopWatch.Start();
        }
    }
}
