/*
 * Creates dongle proxies that all share the command handler and action runner given at
 * construction. Each call returns a new instance, and nothing is cached here.
 */
using ZigbeeIoLib.DongleCommandHandler;
using ZigbeeIoLib.Actions;

namespace ZigbeeIoLib.Proxies
{
    internal class ProxyFactory : IProxyFactory
    {
        public ProxyFactory(IDongleCmdHandler dongleCmdHandler, IActionRunner actionRunner)
        {
            this.dongleCmdHandler = dongleCmdHandler;
            this.actionRunner = actionRunner;
        }

        public IUpload MakeUploadProxy()
        {
            return new UploadProxy(dongleCmdHandler, actionRunner);
        }

        public ICommissioning MakeCommissioningProxy()
        {
            return new CommissioningProxy(dongleCmdHandler, actionRunner);
        }

        public IZdp MakeZdpProxy()
        {
            return new ZdpProxy(dongleCmdHandler, actionRunner);
        }

        public IZcl MakeZclProxy()
        {
            return new ZclProxy(dongleCmdHandler, actionRunner);
        }

        /// <summary>
        /// The cached ZDP wrapper gets its own new ZdpProxy, separate from any proxy returned by
        /// MakeZdpProxy.
        /// </summary>
        public ICachedZdp MakeCachedZdpProxy()
        {
            return new CachedZdp(actionRunner,new ZdpProxy(dongleCmdHandler, actionRunner));
        }

        private readonly IDongleCmdHandler dongleCmdHandler;
        private readonly IActionRunner actionRunner;
    }
}
