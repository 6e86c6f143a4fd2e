/*
 * Result event arguments that carry a string payload; the err property exposes the base error code
 * under another name.
 */
namespace ZigbeeIoLib
{
    public class StringEventArgs : ResultEventArgs
    {
        /// <summary>
        /// Public field; stays null when the error-only constructor is used.
        /// </summary>
        public string str;
        /// <summary>
        /// Reads and writes the base Errorcode, so both names always see the same value.
        /// </summary>
        public Error err
        {
            get { return base.Errorcode; }
            set { base.Errorcode = value; }
        }

        public StringEventArgs(Error error) : base(error)
		{
        }

        public StringEventArgs(string value, Error error) : base(error)
        {
        	this.str = value;
        }
    }
}
