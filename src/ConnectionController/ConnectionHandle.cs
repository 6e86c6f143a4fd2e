/*
 * Pairs one ZigBee node with the dongle interface used to reach it, plus a map of named
 * stopwatches that starts empty for each handle.
 */
namespace ZigbeeIoLib.ConnectionController
{
    using System.Collections.Generic;

    using Proxies;

    internal class ConnectionHandle
    {
        public readonly ZigBeeNode Node;

        public ConnectionHandle(ZigBeeNode node, DongleInterface dongle)
        {
            Node = node;
            Dongle = dongle;

            Stopwatches = new Dictionary<string, IStopwatch>();
        }

        public DongleInterface Dongle { get; private set; }

        public IDictionary<string, IStopwatch> Stopwatches { get; private set; }
    }
}
