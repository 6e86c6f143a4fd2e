/*
 * Result arguments for joining a network. The error-only constructor leaves the extended PAN ID at
 * zero and the profile null; the other sets both.
 */
namespace ZigbeeIoLib
{
    public class AddToNetworkEventArgs : ResultEventArgs
    {
        public AddToNetworkEventArgs(Error error)
            : base(error)
        {
        }

            
        public AddToNetworkEventArgs(ulong extpanId, Error error)
            : base(error)
        {
            this.ExtendedPanId = extpanId;
            this.ControlAreaProfile = new ControlAreaProfile();
        }

        public ulong ExtendedPanId { get; set; }

        public ControlAreaProfile ControlAreaProfile { get; set; }

    }

}
