// Part of the stand-in for the FlexUnit library: the logger choice of a test configuration.

using System;

namespace Philips.FlexUnit.Configuration
{
    /// <summary>
    /// Where Flex logs the lines it sends and receives.
    /// </summary>
    [Flags]
    public enum LoggerTypes
    {
        None = 0,
        Console = 1
    }
}
