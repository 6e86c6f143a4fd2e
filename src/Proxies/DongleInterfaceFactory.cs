/*
 * Keeps the action runner given at construction, and for each command handler builds a new
 * DongleInterface whose proxies come from a ProxyFactory holding both.
 */
namespace ZigbeeIoLib.Proxies
{
    internal class DongleInterfaceFactory : IDongleInterfaceFactory
    {
        private Actions.IActionRunner actionRunner;

        public DongleInterfaceFactory(Actions.IActionRunner actionRunner)
        {
            this.actionRunner = actionRunner;
        }

        public DongleInterface MakeDongleInterface(DongleCommandHandler.IDongleCmdHandler dongleCmdHandler)
        {
            return new DongleInterface(new ProxyFactory(dongleCmdHandler, this.actionRunner));
        }
    }
}
