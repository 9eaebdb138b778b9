using System;
using System.Threading;
using System.Threading.Tasks;

namespace CYTATOR
{
	/// <summary>
	/// Timer class
	/// </summary>
	public class Timer : IDisposable
	{
        /// <summary>
        /// Remaining milliseconds until the next elapse; counted down in place and refilled from
        /// Reload.
        /// </summary>
        public int Interval { get; set; }
        public int Reload { get; set; }
        public bool IsRunning { get; set; }
        int runs;

        /// <summary>
        /// Event is fired every time the Interval is elapsed
        /// </summary>
        public event System.EventHandler Elapsed;

		/// <summary>
		/// OnTimerElapsed fires when Elapsed time has been reached
		/// </summary>
		protected virtual void OnTimerElapsed()
		{
            Elapsed?.Invoke(this, new EventArgs());
		}

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="interval"></param>
        /// <param name="reload"></param>
        public Timer(int interval, int reload)
		{
			Interval = interval;
            Reload = reload;
        }

		/// <summary>
		/// Disposes the object
		/// </summary>
		public void Dispose()
		{
			IsRunning = false;
		}

		/// <summary>
		/// Start this instance.
		/// </summary>
		public async Task Start()
		{
			// Calling Start while running returns at once; it does not start a second loop.
			if (!IsRunning)
			{
				IsRunning = true;
				// A loop still waiting from before a Stop() ends once a later Start() has begun
				// its own, so only one loop counts down.
				int run = ++runs;
				while (IsRunning)
				{
					// 250 ms resolution: an Interval of 600 fires on the third tick, at 750 ms.
					await Task.Delay(250);
					if (run != runs) break;

					Interval -= 250;
					if (Interval <= 0)
					{
						Interval = Reload;
						OnTimerElapsed();
                        // A Reload of 0 makes the timer fire once and stop.
                        if (Interval == 0)
                        {
                            IsRunning = false; // one time elapse only
                            break;
                        }
                    }
				}
			}
		}

        /// <summary>
        /// Takes effect on the next tick of a running loop; it neither starts nor restarts the
        /// timer.
        /// </summary>
        public void Change(int interval, int reload)
        {
            Interval = interval;
            Reload = reload;
        }

		public void Stop() => IsRunning = false;
	}
}
