using System;

namespace ZigbeeIoLib
{
    /// <summary>
    /// This class can be used to associate a ControlAreaProfile  with it's ZigbeeNode
    /// </summary>
    [Serializable]
    public class ControlAreaNode
    {
        /// <summary>
        /// Value-equal to any other ControlAreaNode built from equal ZigBeeNode and
        /// ControlAreaProfile values.
        /// </summary>
        public ControlAreaNode(ZigBeeNode zigBeeNode, ControlAreaProfile controlAreaProfile)
        {
            this.ZigBeeNode = zigBeeNode;
            this.ControlAreaProfile = controlAreaProfile;
        }

        public ZigBeeNode ZigBeeNode { get; private set; }
        

        public ControlAreaProfile ControlAreaProfile { get; private set; }
        



        /// <summary>
        /// Goes through Object.Equals, which handles null on either side before the override is
        /// reached.
        /// </summary>
        public static bool operator ==(ControlAreaNode left, ControlAreaNode right)
        {
            return Object.Equals(left, right);
        }

        public static bool operator !=(ControlAreaNode left, ControlAreaNode right)
        {
            return !object.Equals(left, right);
        }
        

        #region Overrides of Object

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        /// <param name="obj">The object to compare with the current object. </param>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }
            return Equals((ControlAreaNode) obj);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. 
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // A null part contributes 0. unchecked lets the multiply by 397 wrap on overflow.
                // This must stay in step with Equals.
                return ((ZigBeeNode != null ? ZigBeeNode.GetHashCode() : 0) * 397) ^ (ControlAreaProfile != null ? ControlAreaProfile.GetHashCode() : 0);
            }
        }

        #endregion

        #region Private Methods

        private bool Equals(ControlAreaNode other)
        {
            return Object.Equals(ZigBeeNode, other.ZigBeeNode) && Object.Equals(ControlAreaProfile, other.ControlAreaProfile);
        }

        #endregion
    }
}
