// Part of the dongle stand-in: what the discover jobs need: neighbour tables (ZDP Mgmt_Lqi), IEEE
// address lookups, inter-PAN identify, the Identify command and the control area information
// queries.
using System.Collections.Generic;
using System.Linq;
using Philips.FlexUnit;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.ControlAreaInformationCluster;
using ZigBee.Zcl.IdentifyCluster;

namespace DongleSimulator
{
    public partial class Dongle
    {
        /// <summary>Neighbour table entries in one Mgmt_Lqi reply; a longer table is paged.</summary>
        public const int LqiPageSize = 2;

        partial void RegisterDiscover()
        {
            Handle("Zdp", "MgmtLqi", MgmtLqi);
            Handle("Zdp", "IeeeAddrReq", IeeeAddrReq);
            Handle("Commissioning", "InterpanIdentify", InterpanIdentify);
            OnZcl(IdentifyNode);
            OnZcl(QueryDeviceList);
            OnZcl(GetQueryDeviceInfo);
        }

        /// <summary>
        /// [Zdp,MgmtLqi,REQ,s,start,dest]: a page of the neighbour table of the dongle (dest its
        /// IEEE address or nwk 0) or of a router: its parent, then the nodes that hang off it.
        /// Reply: total, start, count, then per entry extPan, ieee, nwk, flags (type | relation
        /// &lt;&lt; 4), permit join, depth, lqi.
        /// </summary>
        void MgmtLqi(Command request)
        {
            int start = int.Parse(request.Arguments[2]);
            Address dest = Address.Parse(request.Arguments[3]);
            bool dongle = dest.AddressingMode == AddressingMode.Long ? dest.Target == Ieee : dest.Target == 0;
            Node owner = dest.AddressingMode == AddressingMode.Long
                ? NodeWith(dest.Target)
                : NodeAt((ushort)dest.Target);
            if (!dongle && (owner == null || owner.Type != NodeType.Router))
            {
                Reply(request, ErrFailed);
                return;
            }
            ulong ieee = dongle ? 0 : owner.Ieee;
            var table = new List<object[]>();
            if (!dongle)
            {
                Node parent = NodeWith(owner.Parent);
                table.Add(parent == null
                    ? Entry(Ieee, 0, 0, 0, 0)
                    : Entry(parent.Ieee, parent.Nwk, NodeTypeFlag(parent), 0, Depth(parent)));
            }
            foreach (Node child in Network.InNetwork(Pan).Where(n => n.Parent == ieee))
            {
                table.Add(Entry(child.NoIeee ? ulong.MaxValue : child.Ieee, child.Nwk, NodeTypeFlag(child), 1, Depth(child)));
            }
            List<object[]> page = table.Skip(start).Take(LqiPageSize).ToList();
            var args = new List<object> { ErrOk, table.Count, start, page.Count };
            page.ForEach(args.AddRange);
            Reply(request, args.ToArray());
        }

        object[] Entry(ulong ieee, ushort nwk, int type, int relation, int depth)
        {
            return new object[] { Hex(Pan), Hex(ieee), nwk, type | relation << 4, 0, depth, 255 };
        }

        /// <summary>ZigBee device type: 1 router, 2 end device (0 is the coordinator, the dongle).</summary>
        static int NodeTypeFlag(Node node)
        {
            return node.Type == NodeType.Router ? 1 : 2;
        }

        /// <summary>Hops from the dongle.</summary>
        int Depth(Node node)
        {
            Node parent = NodeWith(node.Parent);
            return parent == null ? 1 : 1 + Depth(parent);
        }

        /// <summary>
        /// [Zdp,IeeeAddrReq,REQ,s,dest,nwk]: the IEEE address of the node with that network address.
        /// </summary>
        void IeeeAddrReq(Command request)
        {
            Node node = NodeAt(ushort.Parse(request.Arguments[3]));
            if (node == null)
            {
                Reply(request, ErrFailed);
                return;
            }
            Reply(request, ErrOk, Hex(node.Ieee), node.Nwk);
        }

        /// <summary>
        /// [Commissioning,InterpanIdentify,REQ,s,Long(ieee)[,period]]: a node the dongle can hear,
        /// in any network, identifies; the period is in tenths of a second, 0xFFFF seconds when left out.
        /// </summary>
        void InterpanIdentify(Command request)
        {
            Node node = Network.Find(Address.Parse(request.Arguments[2]).Target);
            if (node == null || !node.InRange)
            {
                Reply(request, ErrFailed);
                return;
            }
            node.IdentifyTime = request.Arguments.Count > 3 ? (ushort)(ushort.Parse(request.Arguments[3]) / 10) : (ushort)0xFFFF;
            Reply(request, ErrOk);
        }

        /// <summary>Identify: the node identifies for the time asked; no answer.</summary>
        void IdentifyNode(Node node, ZclCommand frame, bool unicast)
        {
            var identify = ZclCommand.As<Identify>(frame);
            if (identify != null)
            {
                node.IdentifyTime = identify.IdentifyTime;
            }
        }

        /// <summary>
        /// Query Device List: a node answers with the network addresses of the nodes of its control
        /// area that have all the capabilities asked for.
        /// </summary>
        void QueryDeviceList(Node node, ZclCommand frame, bool unicast)
        {
            var query = ZclCommand.As<QueryDeviceList>(frame);
            if (query == null)
            {
                return;
            }
            ushort[] list = Network.InNetwork(Pan)
                .Where(n => n.ControlArea == node.ControlArea && (n.Capabilities & query.Capabilities) == query.Capabilities)
                .Select(n => n.Nwk).ToArray();
            ReplyZcl(node, frame, new QueryDeviceListResponse(frame.SequenceNumber, (byte)list.Length, list), unicast);
        }

        /// <summary>Get Query Device Info: capabilities, IEEE address and type of a node of the control area.</summary>
        void GetQueryDeviceInfo(Node node, ZclCommand frame, bool unicast)
        {
            var query = ZclCommand.As<GetQueryDeviceInfo>(frame);
            Node target = query == null ? null : NodeAt(query.NwkAddress);
            if (target == null || target.ControlArea != node.ControlArea)
            {
                return;
            }
            var type = target.Type == NodeType.Router ? GetQueryDeviceInfoResponse.DeviceType_t.Router : GetQueryDeviceInfoResponse.DeviceType_t.EndDevice;
            ReplyZcl(node, frame, new GetQueryDeviceInfoResponse(frame.SequenceNumber, target.Capabilities, target.Ieee, type), unicast);
        }
    }
}
