using System.Collections.Generic;

namespace ZigbeeIoLib.Proxies
{
    /// <summary>
    /// Arguments for MgmtLqiResponse() to support call of Anonymous delegate
    /// </summary>
    internal class MgmtLqiResponseEventArgs : ResultEventArgs
    {
        public List<NeighborTableEntry> neighborTableFragment;
        public byte neighborTableEntries;
        public byte startIndex;
        public byte neighborTableListCount;

        /// <summary>
        /// entries is the total size of the neighbor table, while the fragment holds listCount
        /// entries starting at startIndex.
        /// </summary>
        public MgmtLqiResponseEventArgs(List<NeighborTableEntry> neighborTableFragment,
            byte entries, byte startIndex, byte listCount, Error error)
            : base(error)
        {
            // use a clone of the list
            this.neighborTableFragment = new List<NeighborTableEntry>(neighborTableFragment);
            this.neighborTableEntries = entries;
            this.startIndex = startIndex;
            this.neighborTableListCount = listCount;
        }
    }
}
