/*
 * ZDP proxy that adds ClearCache to drop its cached data.
 */
namespace ZigbeeIoLib.Proxies
{
    internal interface ICachedZdp : IZdp
    {
        void ClearCache();
    }
}
