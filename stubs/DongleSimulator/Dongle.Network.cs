// Part of the dongle stand-in: what every network job needs of the dongle: joining a network and
// the ZDP address and endpoint lookups.
using System.Linq;
using Philips.FlexUnit;
using ZigBee;
using ZigBee.Zcl;

namespace DongleSimulator
{
    public partial class Dongle
    {
        const ushort Profile = 0xC05F;

        static readonly ZclClusterId[] ServedClusters =
        {
            ZclClusterId.Basic, ZclClusterId.Identify, ZclClusterId.Groups, ZclClusterId.Commissioning, ZclClusterId.WakeUp,
            ZclClusterId.ControlAreaInformation, ZclClusterId.AreaAssignment, ZclClusterId.MonitorConfiguration
        };

        partial void RegisterBuilding();
        partial void RegisterDiscover();
        partial void RegisterGrouping();
        partial void RegisterDeviceInfo();
        partial void RegisterBootLoader();

        void RegisterNetwork()
        {
            Handle("Commissioning", "JoinNetwork", JoinNetwork);
            Handle("Zdp", "NwkAddrReq", NwkAddrReq);
            Handle("Zdp", "MatchDescr", MatchDescr);
            Handle("Zcl", "Send", ZclSend);
            RegisterAttributes();
            RegisterBuilding();
            RegisterDiscover();
            RegisterGrouping();
            RegisterDeviceInfo();
            RegisterBootLoader();
        }

        /// <summary>A node of the network the dongle is in, by network address.</summary>
        protected Node NodeAt(ushort nwk)
        {
            return Network.InNetwork(Pan).FirstOrDefault(n => n.Nwk == nwk);
        }

        /// <summary>A node of the network the dongle is in, by IEEE address.</summary>
        protected Node NodeWith(ulong ieee)
        {
            return Network.InNetwork(Pan).FirstOrDefault(n => n.Ieee == ieee);
        }

        /// <summary>Whether the network is in the air: formed by the dongle, listed, or some node's.</summary>
        protected bool Known(ulong pan)
        {
            return pan != 0 && (Network.Networks.ContainsKey(pan) || Network.Nodes.Any(n => n.Pan == pan));
        }

        /// <summary>
        /// [Commissioning,JoinNetwork,REQ,s,Long(pan)]: joins a network in the air; the reply
        /// carries the dongle's IEEE address and the extended PAN id.
        /// </summary>
        void JoinNetwork(Command request)
        {
            ulong pan = Address.Parse(request.Arguments[2]).Target;
            if (!Known(pan))
            {
                Reply(request, ErrFailed);
                return;
            }
            Pan = pan;
            FactoryNew = false;
            Reply(request, ErrOk, Hex(Ieee), Hex(pan));
        }

        /// <summary>
        /// [Zdp,NwkAddrReq,REQ,s,dest,Long(ieee)]: the network address of a node in the network.
        /// </summary>
        void NwkAddrReq(Command request)
        {
            ulong ieee = Address.Parse(request.Arguments[3]).Target;
            Node node = NodeWith(ieee);
            if (node == null)
            {
                Reply(request, ErrFailed);
                return;
            }
            Reply(request, ErrOk, Hex(node.Ieee), node.Nwk);
        }

        /// <summary>
        /// [Zdp,MatchDescr,REQ,s,nwk,profile,cluster,dest]: the node's endpoints (hex pairs) that
        /// serve the cluster in the profile; none when it does not.
        /// </summary>
        void MatchDescr(Command request)
        {
            ushort nwk = ushort.Parse(request.Arguments[2]);
            Node node = NodeAt(nwk);
            if (node == null)
            {
                Reply(request, ErrFailed);
                return;
            }
            var cluster = (ZclClusterId)ushort.Parse(request.Arguments[4]);
            bool serves = ushort.Parse(request.Arguments[3]) == Profile
                && (ServedClusters.Contains(cluster) || (cluster == ZclClusterId.DataTransfer && node.Memory != null));
            Reply(request, ErrOk, nwk, serves ? node.Endpoint.ToString("X2") : "");
        }
    }
}
