using System.Collections.Concurrent;
using System.Runtime.Versioning;

namespace Wintermute
{
    /// <summary>
    /// Software event timer which uses MIDI Time Code to report elapsed time
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WMTimer
    {
        /// <summary>
        /// One shared tick source for every timer; each timer's time is worked out from this tick
        /// counter rather than its own clock.
        /// </summary>
        internal static MultimediaTimer MasterClock;

        internal static long MasterClockCounter;

        /// <summary>
        /// Timers are only ever added, so every instance made stays ticked for the life of the
        /// process.
        /// </summary>
        internal static ConcurrentBag<WMTimer> AllTimers = new();

        internal readonly string Name;

        private long timeRef;
        private long pauseRef;
        private long offsetRef;
        private long timeoutRef;

        private MidiOutNode mtcPort;

        /// <summary>
        /// Create a new timer instance
        /// </summary>
        /// <param name="name">An identifier for the purpose of this instance</param>
        public WMTimer(string name)
        {
            Name = name;
            AllTimers.Add(this);
        }

        internal static void InitMasterClock(int resolution, int period)
        {
            MasterClock = new MultimediaTimer()
            {
                Interval = period,
                Resolution = resolution
            };
            MasterClock.Elapsed += new EventHandler(MasterClock_Tick);
            MasterClockCounter = 0;
            MasterClock.Start();
        }

        private static void MasterClock_Tick(object sender, EventArgs e)
        {
            foreach (WMTimer timer in AllTimers)
            {
                // MTC is sent only for running, unpaused timers that have a port attached.
                if (timer.Running && !timer.Paused && timer.MTCPort != null)
                {
                    timer.MTCPort.SendMTC(timer.GetMTC());
                }
            }
            ++MasterClockCounter;
        }

        internal MidiOutNode MTCPort
        {
            get
            {
                return mtcPort;
            }
            set
            {
                // A port that is not open is ignored and the old port stays attached; the previous
                // port's back-reference is cleared so a port is linked to at most one timer.
                if (value == null || value.IsOpen)
                {
                    if (mtcPort != null)
                    {
                        mtcPort.AtttachedTimer = null;
                    }
                    mtcPort = value;
                    if (mtcPort != null)
                    {
                        mtcPort.AtttachedTimer = this;
                    }
                }
            }
        }

        /// <summary>
        /// Start the timer from 00:00:00:00
        /// </summary>
        public void Start()
        {
            offsetRef = 0;
            timeoutRef = -1;
            timeRef = MasterClockCounter;
            Paused = false;
            Running = true;
        }

        /// <summary>
        /// Start the timer from an arbitrary offset
        /// </summary>
        public void StartAt(int hours, int minutes, int seconds, int frames)
        {
            offsetRef = new MTCTime(hours, minutes, seconds, frames).Ticks;
            timeoutRef = -1;
            timeRef = MasterClockCounter;
            Paused = false;
            Running = true;
        }

        /// <summary>
        /// Start the timer from a time of day, reporting late once the timeout time is reached
        /// </summary>
        public void StartAtWithTimeout(DateTime startTime, DateTime timeoutTime)
        {
            // Frames are dropped. The timeout is the start plus the span, so it counts on past midnight.
            offsetRef = new MTCTime(startTime.Hour, startTime.Minute, startTime.Second, 0).Ticks;
            timeoutRef = offsetRef + new MTCTime(0, 0, (int)(timeoutTime - startTime).TotalSeconds, 0).Ticks;
            timeRef = MasterClockCounter;
            Paused = false;
            Running = true;
        }

        /// <summary>
        /// Stop the event timer if it is running or paused
        /// </summary>
        public void Stop()
        {
            Running = false;
            Paused = false;
        }

        /// <summary>
        /// Pause the event timer if it is running and not already pausedd
        /// </summary>
        public void Pause()
        {
            if (Running && !Paused)
            {
                pauseRef = MasterClockCounter;
                Paused = true;
            }
        }

        /// <summary>
        /// Resume the event timer if it is running and currently paused
        /// </summary>
        public void Resume()
        {
            if (Running && Paused)
            {
                // Pushing the reference forward by the paused span removes the pause from the
                // elapsed time.
                timeRef += MasterClockCounter - pauseRef;
                Paused = false;
            }
        }

        /// <summary>
        /// Return a string of the timer in MTC format
        /// </summary>
        /// <returns>MTC-Formatted Timer Value</returns>
        public string GetTime()
        {
            if (Running)
            {
                if (Paused)
                {
                    return new MTCTime(offsetRef + pauseRef - timeRef).MTCString();
                }
                else
                {
                    long elapsed = offsetRef + MasterClockCounter - timeRef;
                    // A negative timeoutRef means no timeout; once late, the time stays fixed at
                    // the timeout's hours and minutes with "LA:TE" in place of seconds and frames.
                    if (timeoutRef >= 0 && elapsed >= timeoutRef)
                    {
                        return new MTCTime(timeoutRef).MTCString().Substring(0, 6) + "LA:TE";
                    }
                    return new MTCTime(offsetRef + MasterClockCounter - timeRef).MTCString();
                }
            }
            return "00:00:00:00";
        }

        internal MTCTime GetMTC()
        {
            // Has no running or paused check; the tick handler calls it only for running, unpaused
            // timers.
            return new MTCTime(offsetRef + MasterClockCounter - timeRef);
        }

        /// <summary>
        /// Determine whether the timer instance is set to running
        /// </summary>
        /// <returns>
        /// <list type="bullet">
        /// <item>
        /// <description><c>TRUE</c> if the timer is running (even if it is paused)</description>
        /// </item>
        /// <item>
        /// <description><c>FALSE</c> if the timer is stopped</description>
        /// </item>
        /// </list>
        /// </returns>
        public bool Running { get; private set; }

        public bool Paused { get; private set; }
    }
}
