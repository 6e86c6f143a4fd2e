// Part of the stand-in for the ZigBee library: the ZCL frame direction.

namespace ZigBee.Zcl
{
    /// <summary>
    /// The direction bit of the ZCL frame control field.
    /// </summary>
    public enum ZclDirection
    {
        /// <summary>
        /// From the client side of a cluster to its server side (requests).
        /// </summary>
        ClientToServer = 0,

        /// <summary>
        /// From the server side to the client side (responses).
        /// </summary>
        ServerToClient = 1
    }
}
