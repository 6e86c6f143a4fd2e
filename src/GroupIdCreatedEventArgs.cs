/*
 * Event arguments that carry an error code and a list of group ids. The list passed in is copied,
 * and the error-only constructor gives an empty list rather than null.
 */
using System.Collections.Generic;

namespace ZigbeeIoLib
{
    internal class GroupIdCreatedEventArgs : ResultEventArgs
    {
        public List<ushort> groupIdList;

        public GroupIdCreatedEventArgs(Error error)
            :this(new List<ushort>(), error)
        {
        }

        public GroupIdCreatedEventArgs(List<ushort> groupIdList, Error error)
            :base(error)
        {
            this.groupIdList = new List<ushort>(groupIdList);
        }
    }
}
