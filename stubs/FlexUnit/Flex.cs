// Part of the stand-in for the FlexUnit library: Flex, the global set-up, the port registry and
// sending.

using System;
using System.Collections.Generic;
using Philips.FlexUnit.Configuration;

namespace Philips.FlexUnit
{
    /// <summary>
    /// Global state: configuration, registered ports and sending.
    /// </summary>
    public static class Flex
    {
        private static readonly object sync = new object();
        private static readonly List<Port> ports = new List<Port>();
        private static TestConfiguration configuration;

        /// <summary>
        /// Sets up with the given configuration; may be called again.
        /// </summary>
        public static void SetUp(TestConfiguration configuration, bool b)
        {
            lock (sync)
            {
                Flex.configuration = configuration;
            }
        }

        /// <summary>
        /// Drops all ports and recorders.
        /// </summary>
        public static void TearDown()
        {
            lock (sync)
            {
                configuration = null;
                ports.Clear();
            }
            CommandHistory.DropAll();
        }

        /// <summary>
        /// Registers a port; its received lines go to the recorders.
        /// </summary>
        public static void AddPort(Port port)
        {
            lock (sync)
            {
                if (!ports.Contains(port))
                {
                    ports.Add(port);
                }
            }
        }

        /// <summary>
        /// Unregisters a port and stops its reading, before its owner closes it.
        /// </summary>
        public static void RemovePort(Port port)
        {
            lock (sync)
            {
                ports.Remove(port);
            }
            port.StopReading();
        }

        /// <summary>
        /// Writes the command line to the port; throws IOException when the port is broken.
        /// </summary>
        public static void Send(Command command, Port port)
        {
            string line = command.ToString();
            port.Write(line + "\r");
            if (LogsToConsole())
            {
                Console.WriteLine("> " + line);
            }
        }

        /// <summary>
        /// Called by a port for each received command, before its handlers run.
        /// </summary>
        internal static void Received(Port port, Command command)
        {
            bool registered;
            lock (sync)
            {
                registered = ports.Contains(port);
            }
            if (LogsToConsole())
            {
                Console.WriteLine("< " + command);
            }
            if (registered)
            {
                CommandHistory.Record(command);
            }
        }

        private static bool LogsToConsole()
        {
            lock (sync)
            {
                return configuration != null && (configuration.Loggers & LoggerTypes.Console) != 0;
            }
        }
    }
}
