// Part of the stand-in for the FlexUnit library: SerialPortFixer, run on a port before it is opened.

namespace Philips.FlexUnit.Ports
{
    /// <summary>
    /// Clears a stale port setting before a port is opened.
    /// </summary>
    public static class SerialPortFixer
    {
        public static void Execute(string portName)
        {
            // The fixer clears a Windows-only COM port flag; POSIX ports have no such flag, so
            // there is nothing to do here.
        }
    }
}
