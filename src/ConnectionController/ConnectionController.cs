/*
 * Hands out one cached ConnectionHandle per extended PAN ID. Every handle shares the single dongle
 * interface that the factory builds from the command handler at construction. Asking for a
 * different network replaces the cached handle. A Closed connection event clears it, so the next
 * request builds a fresh one.
 */
using System.Diagnostics;
using ZigbeeIoLib.DongleCommandHandler;
using ZigbeeIoLib.Proxies;

namespace ZigbeeIoLib.ConnectionController
{
    internal class ConnectionController : IConnectionController
    {
        private readonly DongleInterface dongleInterface;
        private ConnectionHandle connectionHandle;

        public ConnectionController(IDongleInterfaceFactory dongleInterfaceFactory,
            IDongleCmdHandler dongleCmdHandler)
        {
            dongleInterface = dongleInterfaceFactory.MakeDongleInterface(dongleCmdHandler);
        }

        public ConnectionHandle GetConnectionHandleNetwork(ulong extendedPanId)
        {
            // The cached handle is reused only while it targets the same network; e.g. a cached
            // handle for PAN 0x1 is discarded when PAN 0x2 is requested.
            if (connectionHandle == null || connectionHandle.Node.ExtendedPanId != extendedPanId)
            {
                // The node is modelled as a router with IEEE address 0 on the requested network.
                connectionHandle =
                    new ConnectionHandle(new ZigBeeNode(0, extendedPanId, ZigBeeNode.DeviceType.DEVICETYPE_ROUTER), dongleInterface);
            }

            return connectionHandle;
        }

        public void Release(ConnectionHandle handle)
        {
        }

        public void HandleConnectionEvent(object sender, ConnectionEventArgs args)
        {
            if (args.EventType == ConnectionEventType.Closed)
            {
                connectionHandle = null;
            }
        }

        public IStopwatch CreateStopwatch()
        {
            return new Stopwatch();
        }
    }
}
