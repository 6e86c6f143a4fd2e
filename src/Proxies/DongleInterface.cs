/*
 * Bundles the commissioning, upload, cached ZDP and ZCL proxies for one dongle, each created once
 * from the given factory; the private setters keep them fixed afterwards.
 */
namespace ZigbeeIoLib.Proxies
{
    internal class DongleInterface
    {
        public DongleInterface(IProxyFactory factory)
        {
            Commissioning = factory.MakeCommissioningProxy();
            Upload = factory.MakeUploadProxy();
            Zdp = factory.MakeCachedZdpProxy();
            Zcl = factory.MakeZclProxy();
        }

        internal IUpload Upload { get; private set; }

        internal ICommissioning Commissioning { get; private set; }

        internal ICachedZdp Zdp { get; private set; }
        internal IZcl Zcl { get; private set; }
    }
}
