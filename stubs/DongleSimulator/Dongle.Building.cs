// Part of the dongle stand-in: the commissioning jobs of IBuilding: the inter-PAN scan, forming
// and joining a network, linking a node by its IEEE address or by its link button, and resetting a
// node.
using System.Collections.Generic;
using System.Linq;
using Philips.FlexUnit;
using ZigBee;

namespace DongleSimulator
{
    public partial class Dongle
    {
        /// <summary>Milliseconds between two looks for a pressed link button while a button link runs.</summary>
        const int ButtonLinkPoll = 200;

        /// <summary>The nodes the last scan found, by index.</summary>
        List<Node> scanned = new List<Node>();
        /// <summary>The button link start request still waiting for a node; null when none runs.</summary>
        Command buttonLink;

        partial void RegisterBuilding()
        {
            Handle("Commissioning", "ScanArea", ScanArea);
            Handle("Commissioning", "ScanData", ScanData);
            Handle("Commissioning", "StartNetwork", StartNetwork);
            Handle("Commissioning", "LinkDevice", LinkDevice);
            Handle("Commissioning", "BeginClassicJoin", BeginClassicJoin);
            Handle("Commissioning", "ButtonLink", ButtonLink);
            Handle("Commissioning", "ResetDevice", ResetDevice);
        }

        /// <summary>
        /// [Commissioning,ScanArea,REQ,s,max]: finds up to max nodes in range that are in no
        /// network; the reply carries their count.
        /// </summary>
        void ScanArea(Command request)
        {
            int max = int.Parse(request.Arguments[2]);
            scanned = Network.Nodes.Where(n => n.InRange && n.Pan == 0).Take(max).ToList();
            Reply(request, ErrOk, scanned.Count);
        }

        /// <summary>
        /// [Commissioning,ScanData,REQ,s,index]: the IEEE address and extended PAN id (0, as the
        /// node is in none) of a node the last scan found.
        /// </summary>
        void ScanData(Command request)
        {
            int index = int.Parse(request.Arguments[2]);
            if (index >= scanned.Count)
            {
                Reply(request, ErrFailed);
                return;
            }
            Reply(request, ErrOk, index, Hex(scanned[index].Ieee), Hex(scanned[index].Pan));
        }

        /// <summary>
        /// [Commissioning,StartNetwork,REQ,s]: forms a new network, whose extended PAN id is the
        /// dongle's IEEE address (or the next one not in the air), and remembers it.
        /// </summary>
        void StartNetwork(Command request)
        {
            ulong pan = Ieee;
            while (Known(pan))
            {
                pan++;
            }
            Network.Networks[pan] = (ushort)pan;
            Pan = pan;
            FactoryNew = false;
            Reply(request, ErrOk, Hex(pan));
        }

        /// <summary>
        /// [Commissioning,LinkDevice,REQ,s,Long(ieee)]: takes a node in range into the dongle's
        /// network; the reply carries its network address.
        /// </summary>
        void LinkDevice(Command request)
        {
            Node node = Network.Find(Address.Parse(request.Arguments[2]).Target);
            if (node == null || !node.InRange || Pan == 0)
            {
                Reply(request, ErrFailed);
                return;
            }
            Join(node);
            Reply(request, ErrOk, node.Nwk);
        }

        void Join(Node node)
        {
            node.Pan = Pan;
            node.Parent = 0;
        }

        /// <summary>
        /// [Commissioning,BeginClassicJoin,REQ,s]: joins the first network in the air; the reply
        /// "[Commissioning,BeginClassicJoin,RSP,err,0xextPan,0xdongleIeee,panId]" has no sequence number.
        /// </summary>
        void BeginClassicJoin(Command request)
        {
            if (Network.Networks.Count == 0)
            {
                Send(new Command("Commissioning", "BeginClassicJoin", "RSP", ErrFailed));
                return;
            }
            KeyValuePair<ulong, ushort> joined = Network.Networks.First();
            Pan = joined.Key;
            FactoryNew = false;
            Send(new Command("Commissioning", "BeginClassicJoin", "RSP", ErrOk, Hex(joined.Key), Hex(Ieee), joined.Value));
        }

        /// <summary>
        /// [Commissioning,ButtonLink,REQ,s,1]: waits until a node in range whose link button is
        /// pressed links, takes it into the dongle's network and replies with its IEEE and network
        /// address. [..,0] stops waiting and replies with the stop's own number and all-ones addresses.
        /// </summary>
        void ButtonLink(Command request)
        {
            if (request.Arguments[2] == "0")
            {
                buttonLink = null;
                Reply(request, ErrOk, Hex(ulong.MaxValue), ushort.MaxValue);
                return;
            }
            if (Pan == 0)
            {
                Reply(request, ErrFailed);
                return;
            }
            buttonLink = request;
            Network network = Network;
            After(ButtonLinkPoll, () => LinkPressed(request, network));
        }

        void LinkPressed(Command request, Network network)
        {
            if (buttonLink != request || Network != network)
            {
                return;
            }
            Node node = Network.Nodes.FirstOrDefault(n => n.Button && n.InRange && n.Pan != Pan);
            if (node == null)
            {
                After(ButtonLinkPoll, () => LinkPressed(request, network));
                return;
            }
            buttonLink = null;
            Join(node);
            Reply(request, ErrOk, Hex(node.Ieee), node.Nwk);
        }

        /// <summary>
        /// [Commissioning,ResetDevice,REQ,s,Long(ieee)]: a node in range leaves its network.
        /// </summary>
        void ResetDevice(Command request)
        {
            Node node = Network.Find(Address.Parse(request.Arguments[2]).Target);
            if (node == null || !node.InRange)
            {
                Reply(request, ErrFailed);
                return;
            }
            node.Pan = 0;
            node.Parent = 0;
            Reply(request, ErrOk);
        }
    }
}
