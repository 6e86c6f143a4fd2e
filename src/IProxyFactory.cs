/*
 * Two factories: one wraps a dongle command handler in a DongleInterface, and the other makes
 * commissioning, upload, ZDP, ZCL and cached ZDP proxies.
 */
using ZigbeeIoLib.Actions;
using ZigbeeIoLib.DongleCommandHandler;

namespace ZigbeeIoLib
{
    namespace Proxies
    {
        internal interface IDongleInterfaceFactory
        {
            DongleInterface MakeDongleInterface(IDongleCmdHandler dongleCmdHandler);
        }

        internal interface IProxyFactory
        {
            ICommissioning MakeCommissioningProxy();
          
            IUpload MakeUploadProxy();

            IZdp MakeZdpProxy();

            IZcl MakeZclProxy();

            ICachedZdp MakeCachedZdpProxy();
        }
    }
}
