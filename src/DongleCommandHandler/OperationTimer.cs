/*
 * Wraps a System.Timers.Timer behind IOperationTimer: Start sets the interval in milliseconds and
 * starts the timer, and Elapsed handlers attach directly to the underlying timer.
 */
using System.Timers;
namespace ZigbeeIoLib.DongleCommandHandler
{
	internal class OperationTimer : IOperationTimer
	{
		private System.Timers.Timer timer = new System.Timers.Timer();
		
		#region IOperationTimer Members
		public void Start(uint interval)
		{
			this.timer.Interval = interval;
			this.timer.Start();
		}
		
		public void Stop()
		{
			this.timer.Stop();
		}
		
		public event ElapsedEventHandler Elapsed
		{
			add { this.timer.Elapsed += value; }
			remove { this.timer.Elapsed -= value; }
		}
		#endregion
	}
}
