// Part of the dongle stand-in: ZCL frames. A "Zcl Send" request goes to the nodes it addresses;
// each node answers with "Zcl Rec" lines computed from its state. Attribute reads and writes and
// Restart Device, shared by several jobs, are handled here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Philips.FlexUnit;
using ZigBee;
using ZigBee.Zcl;
using ZigBee.Zcl.CommissioningCluster;
using ZigBee.Zcl.Foundation;

namespace DongleSimulator
{
    public partial class Dongle
    {
        const byte HostEndpoint = 20;

        /// <summary>Handlers of a ZCL frame that reached a node: node, frame, sent to it alone.</summary>
        readonly List<Action<Node, ZclCommand, bool>> zclHandlers = new List<Action<Node, ZclCommand, bool>>();

        protected void OnZcl(Action<Node, ZclCommand, bool> handler)
        {
            zclHandlers.Add(handler);
        }

        /// <summary>
        /// [Zcl,Send,REQ,s,dest,srcEp,cluster,cmdId,frameType,direction,ddr,mfr,z,len,payload]:
        /// rebuilds the frame and hands it to every addressed node of the dongle's network.
        /// </summary>
        void ZclSend(Command request)
        {
            IList<string> a = request.Arguments;
            var frame = new ZclCommand((ZclClusterId)ushort.Parse(a[4]), (ZclFrameType)int.Parse(a[6]), (ZclDirection)int.Parse(a[7]),
                (ZclDisableDefaultResponse)int.Parse(a[8]), (ZclManufacturerCode)ushort.Parse(a[9]), 0, byte.Parse(a[10]),
                new PayloadReader(new Payload(byte.Parse(a[5]).ToString("X2") + a[12])));
            Address destination = Address.Parse(a[2]);
            IEnumerable<Node> targets;
            switch (destination.AddressingMode)
            {
                case AddressingMode.Short:
                    targets = Network.InNetwork(Pan).Where(n => n.Nwk == destination.Target);
                    break;
                case AddressingMode.Group:
                    targets = Network.InNetwork(Pan).Where(n => InGroup(n, (ushort)destination.Target));
                    break;
                case AddressingMode.Broadcast:
                    targets = Network.InNetwork(Pan);
                    break;
                default:
                    targets = Enumerable.Empty<Node>();
                    break;
            }
            bool unicast = destination.AddressingMode == AddressingMode.Short;
            foreach (Node node in targets.ToList())
            {
                foreach (var handler in zclHandlers)
                {
                    handler(node, frame, unicast);
                }
            }
        }

        /// <summary>A node is in the groups of its control area profile and in its further groups.</summary>
        public static bool InGroup(Node node, ushort group)
        {
            return group != 0 && (node.Groups.Contains(group) || group == node.ControlArea || group == node.Heartbeat || group == node.Configuration);
        }

        /// <summary>
        /// Sends a node's answer to a request as "[Zcl,Rec,REQ,src,dstEp,unicast,frameType,
        /// direction,ddr,mfr,mfrSpecific,z,cluster,cmdId+payload]"; a silent node sends nothing.
        /// </summary>
        public void ReplyZcl(Node node, ZclCommand request, ZclCommand response, bool unicast)
        {
            if (node.Silent)
            {
                return;
            }
            var payload = new Payload();
            response.WriteToPayload(new PayloadWriter(payload));
            Send(new Command("Zcl", "Rec", "REQ", Address.Short(node.Nwk, node.Endpoint), HostEndpoint, unicast ? 1 : 0,
                (int)response.FrameType, (int)response.Direction, (int)response.DisableDefaultResponse, (int)response.ManufacturerCode, 0,
                request.SequenceNumber, (int)request.ClusterId, response.CommandId.ToString("X2") + payload));
        }

        void RegisterAttributes()
        {
            OnZcl(ReadAttributes);
            OnZcl(WriteAttributes);
            OnZcl(RestartDevice);
        }

        /// <summary>The node's attribute, or a failed record (null value) for one it lacks.</summary>
        static ZclAttribute Attribute(Node node, ZclClusterId cluster, ushort id)
        {
            if (cluster == ZclClusterId.Basic && (id == 0x0005 || id == 0x4000))
            {
                return new ZclAttribute(cluster, id, ZclDataType.CharString, id == 0x0005 ? node.Model : node.SwBuild);
            }
            ushort? value = null;
            if (cluster == ZclClusterId.Commissioning)
            {
                switch (id)
                {
                    case 0x4030: value = node.ControlArea; break;
                    case 0x4031: value = node.Heartbeat; break;
                    case 0x4032: value = node.Configuration; break;
                    case 0x4040: value = node.ControlZone; break;
                    case 0x4050: value = node.Multiway; break;
                }
            }
            return new ZclAttribute(cluster, id, ZclDataType.UInt16, value);
        }

        void ReadAttributes(Node node, ZclCommand frame, bool unicast)
        {
            var read = ZclCommand.As<ReadAttributes>(frame);
            if (read != null)
            {
                ZclAttribute[] records = read.AttributeIds.Select(id => Attribute(node, frame.ClusterId, id)).ToArray();
                ReplyZcl(node, frame, new ReadAttributesResponse(frame.ClusterId, frame.SequenceNumber, records), unicast);
            }
        }

        /// <summary>Writes the commissioning attributes; the response lists those it could not write.</summary>
        void WriteAttributes(Node node, ZclCommand frame, bool unicast)
        {
            var write = ZclCommand.As<WriteAttributes>(frame);
            if (write == null)
            {
                return;
            }
            var failed = new List<ZclAttribute>();
            foreach (ZclAttribute attribute in write.Attributes)
            {
                ushort value = ushort.Parse(attribute.Value.ToString(), CultureInfo.InvariantCulture);
                switch (frame.ClusterId == ZclClusterId.Commissioning ? attribute.AttributeId : 0)
                {
                    case 0x4030: node.ControlArea = value; break;
                    case 0x4031: node.Heartbeat = value; break;
                    case 0x4032: node.Configuration = value; break;
                    case 0x4040: node.ControlZone = value; break;
                    case 0x4050: node.Multiway = value; break;
                    default: failed.Add(attribute); break;
                }
            }
            ReplyZcl(node, frame, new WriteAttributesResponse(frame.ClusterId, frame.SequenceNumber, failed.ToArray()), unicast);
        }

        void RestartDevice(Node node, ZclCommand frame, bool unicast)
        {
            if (ZclCommand.As<RestartDevice>(frame) != null)
            {
                node.Restarts++;
                ReplyZcl(node, frame, new RestartDeviceResponse(frame.SequenceNumber, ZclStatus.Success), unicast);
            }
        }
    }
}
