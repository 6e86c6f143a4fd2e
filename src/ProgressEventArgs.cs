namespace ZigbeeIoLib
{
    using System;
    
    /// <summary>
    /// Provides data for a progress update event.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// The value is set once here; the setter is private.
        /// </summary>
        public ProgressEventArgs(byte progress)
        {
            this.Progress = progress;
        }

        /// <summary>
        /// Gets the progress precentage.
        /// </summary>
        /// <value>The progress precentage.</value>
        public byte Progress { get; private set; }
    }
}
