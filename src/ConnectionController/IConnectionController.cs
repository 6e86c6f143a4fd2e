/*
 * Hands out connection handles per extended PAN id, takes them back through Release, and makes
 * stopwatches.
 */
namespace ZigbeeIoLib.ConnectionController
{
    internal interface IConnectionController
    {
        ConnectionHandle GetConnectionHandleNetwork(ulong extendedPanId);

        void Release(ConnectionHandle handle);

        IStopwatch CreateStopwatch();
    }
}
