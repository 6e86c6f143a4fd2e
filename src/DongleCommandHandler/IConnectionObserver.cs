/*
 * Receives connection opened and closed notifications in the usual sender and args shape.
 */
namespace ZigbeeIoLib.DongleCommandHandler
{
    internal interface IConnectionObserver
    {
        void HandleConnectionEvent(object sender, ConnectionEventArgs args);
    }
}
