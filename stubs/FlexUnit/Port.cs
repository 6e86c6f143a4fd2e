// Part of the stand-in for the FlexUnit library: Port, a named line to a device.

using System;

namespace Philips.FlexUnit
{
    /// <summary>
    /// A named port that sends command lines and reports the lines it receives.
    /// </summary>
    public abstract class Port
    {
        protected Port(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Raised on the reader thread, once per received line, in arrival order.
        /// </summary>
        public event EventHandler<CommandEventArgs> CommandReceived;

        /// <summary>
        /// Writes text to the device; throws IOException when the port is closed or broken.
        /// </summary>
        internal abstract void Write(string text);

        /// <summary>
        /// Stops reading lines; the port is not used afterwards.
        /// </summary>
        internal virtual void StopReading()
        {
        }

        /// <summary>
        /// Records a received command, then hands it to every handler.
        /// </summary>
        internal void Receive(Command command)
        {
            Flex.Received(this, command);
            EventHandler<CommandEventArgs> handlers = CommandReceived;
            if (handlers == null)
            {
                return;
            }
            var args = new CommandEventArgs(command);
            foreach (EventHandler<CommandEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, args);
                }
                catch (Exception)
                {
                    // A failing handler must not stop the reader or the other handlers.
                }
            }
        }
    }
}
