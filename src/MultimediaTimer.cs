using System.Diagnostics;
using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// Periodic tick on a thread of its own. Each tick is due at a whole number of Intervals from
    /// the start, so late ticks are caught up and the rate keeps to Interval on average.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class MultimediaTimer
    {
        /// <summary>Milliseconds between ticks.</summary>
        public int Interval { get; set; }

        /// <summary>Longest sleep, in milliseconds, between checks of the clock.</summary>
        public int Resolution { get; set; }

        public event EventHandler? Elapsed;

        public void Start()
        {
            new Thread(Run) { IsBackground = true, Priority = ThreadPriority.Highest, Name = "MultimediaTimer" }.Start();
        }

        private void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            long ticks = 0;
            while (true)
            {
                long wait = (ticks + 1) * Interval - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)Math.Min(wait, Math.Max(Resolution, 1)));
                }
                else
                {
                    ticks++;
                    Elapsed?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
