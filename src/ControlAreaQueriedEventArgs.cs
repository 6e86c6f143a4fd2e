/*
 * Carries the control area nodes found by a query together with its error code; the error-only
 * constructor leaves the node list null.
 */
using System.Collections.Generic;

namespace ZigbeeIoLib
{
    public class ControlAreaQueriedEventArgs : ResultEventArgs
    {
        public List<ControlAreaNode> controlAreaNodeList;

        public ControlAreaQueriedEventArgs(Error error)
            : base(error)
        {
        }

        public ControlAreaQueriedEventArgs(List<ControlAreaNode> value, Error error)
            : base(error)
        {
            // use a clone of the list
            controlAreaNodeList = new List<ControlAreaNode>(value);
        }
    }
}
