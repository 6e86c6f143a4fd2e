// Part of the stand-in for the FlexUnit library: the event data for a received command.

using System;

namespace Philips.FlexUnit
{
    /// <summary>
    /// Carries one received command.
    /// </summary>
    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(Command command)
        {
            Command = command;
        }

        public Command Command { get; }
    }
}
