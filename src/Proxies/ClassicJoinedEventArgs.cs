/*
 * Result data for a classic join, built either around a ConnectionHandle or from network
 * identifiers, with the error passed to ResultEventArgs.
 */
using ZigbeeIoLib.ConnectionController;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib.Proxies
{
  class ClassicJoinedEventArgs : ResultEventArgs
  {
    public ulong ExtPanID
    {
      get { return extPanID; }
    }

    public ulong IeeeAddress
    {
      get { return ieeeAddress; }
    }

    public ushort PanId
    {
      get { return panid; }
    }

    /// <summary>
    /// This constructor leaves ExtPanID, IeeeAddress and PanId at zero, while the other constructor
    /// leaves handle null.
    /// </summary>
    public ClassicJoinedEventArgs(ConnectionHandle handle, Error error)
      : base(error)
    {
      this.handle = handle;
    }

    public ClassicJoinedEventArgs(ulong extPanId, ulong ieeeaddr, ushort panid, Error error)
      : base(error)
    {
      extPanID = extPanId;
      ieeeAddress = ieeeaddr;
      this.panid = panid;
    }

    public ConnectionHandle handle;

    ulong extPanID;
    ulong ieeeAddress;
    ushort panid;
  }
}
