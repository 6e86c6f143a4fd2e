/*
 * The two connection event kinds carried by ConnectionEventArgs.
 */
namespace ZigbeeIoLib.DongleCommandHandler
{
    internal enum ConnectionEventType
    {
        Opened,
        Closed
    }
}
