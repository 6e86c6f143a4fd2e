// Part of the dongle stand-in: what the grouping jobs ask of the nodes besides attributes and
// restarts: group membership, area assignment and the monitors' additional area lists.
using System.Linq;
using ZigBee.Zcl;
using ZigBee.Zcl.AreaAssignmentCluster;
using ZigBee.Zcl.GroupsCluster;
using ZigBee.Zcl.MonitorConfigurationCluster;

namespace DongleSimulator
{
    public partial class Dongle
    {
        /// <summary>Group capacity "unknown" of a Get Group Membership Response.</summary>
        const byte UnknownCapacity = 0xFF;

        partial void RegisterGrouping()
        {
            OnZcl(GetGroupMembership);
            OnZcl(GetAreaAssignment);
            OnZcl(GetAdditionalAreaList);
            OnZcl(SetAdditionalAreaList);
        }

        /// <summary>
        /// Lists which of the asked groups the node is in; a node in none of them answers only a
        /// request sent to it alone.
        /// </summary>
        void GetGroupMembership(Node node, ZclCommand frame, bool unicast)
        {
            var request = ZclCommand.As<GetGroupMembership>(frame);
            if (request == null)
            {
                return;
            }
            ushort[] member = request.GroupList.Where(id => InGroup(node, id)).Distinct().ToArray();
            if (member.Length > 0 || unicast)
            {
                ReplyZcl(node, frame, new GetGroupMembershipResponse(frame.SequenceNumber, UnknownCapacity, member), unicast);
            }
        }

        /// <summary>A node whose control zone is the asked area says it is assigned to it.</summary>
        void GetAreaAssignment(Node node, ZclCommand frame, bool unicast)
        {
            var request = ZclCommand.As<GetAreaAssignment>(frame);
            if (request != null && node.ControlZone == request.Area)
            {
                ReplyZcl(node, frame, new GetAreaAssignmentResponse(frame.SequenceNumber, node.ControlZone), unicast);
            }
        }

        /// <summary>A monitor (a node with additional areas) tells its control area and its areas.</summary>
        void GetAdditionalAreaList(Node node, ZclCommand frame, bool unicast)
        {
            if (node.AreaList.Count > 0 && ZclCommand.As<GetAdditionalAreaList>(frame) != null)
            {
                ReplyZcl(node, frame, new GetAdditionalAreaListResponse(frame.SequenceNumber, node.ControlArea, node.AreaList.ToArray()), unicast);
            }
        }

        /// <summary>A monitor of the given control area takes the new list; no answer.</summary>
        void SetAdditionalAreaList(Node node, ZclCommand frame, bool unicast)
        {
            var request = ZclCommand.As<SetAdditionalAreaList>(frame);
            if (request != null && node.AreaList.Count > 0 && node.ControlArea == request.AssignedArea)
            {
                node.AreaList = request.AreaList.ToList();
            }
        }
    }
}
