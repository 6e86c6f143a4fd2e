// Part of the stand-in for the FlexUnit library: the configuration passed to Flex.SetUp.

namespace Philips.FlexUnit.Configuration
{
    /// <summary>
    /// Settings for Flex.
    /// </summary>
    public class TestConfiguration
    {
        public LoggerTypes Loggers { get; set; }

        /// <summary>
        /// Default command timeout in ms; kept but not used.
        /// </summary>
        public int Timeout { get; set; }
    }
}
