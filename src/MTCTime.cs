/*
 * Holds a timecode at 25 frames per second. It is built either from a running tick count at four
 * ticks per frame, or from hour, minute, second and frame. It can be read back as "hh:mm:ss:ff"
 * text, as the tick count, or as one of eight nibble-sized pieces chosen by the tick count.
 */
using System.Runtime.Versioning;

namespace Wintermute
{
    [SupportedOSPlatform("windows")]
    internal class MTCTime
    {
        private readonly long _ticks;
        private readonly byte _hour;
        private readonly byte _minute;
        private readonly byte _second;
        private readonly byte _frame;
        private readonly byte _piece;

        /// <summary>
        /// Peels the count apart from the smallest unit upward. For example, 360000 ticks gives
        /// piece 0, then 90000 frames, 3600 seconds, 60 minutes and hour 1, which is 01:00:00:00.
        /// </summary>
        public MTCTime(long ticks)
        {
            _ticks = ticks;
            _piece = (byte)(ticks % 8);
            ticks -= ticks % 4;
            ticks /= 4;
            _frame = (byte)(ticks % 25);
            ticks -= _frame;
            ticks /= 25;
            _second = (byte)(ticks % 60);
            ticks -= _second;
            ticks /= 60;
            _minute = (byte)(ticks % 60);
            ticks -= _minute;
            ticks /= 60;
            _hour = (byte)(ticks % 24);
        }

        public MTCTime(int hour, int minunte, int second, int frame)
        {
            _piece = 0;
            _frame = (byte)(frame % 25);
            _second = (byte)(second % 60);
            _minute = (byte)(minunte % 60);
            _hour = (byte)(hour % 24);
            long ticks = (_hour * 60) + minunte;
            ticks = (ticks * 60) + second;
            ticks = (ticks * 25) + frame;
            _ticks = ticks * 4;
        }
        public string MTCString()
        {
            return (_hour.ToString("00") + ":" + _minute.ToString("00") + ":" + _second.ToString("00") + ":" + _frame.ToString("00"));
        }

        public long Ticks => _ticks;

        public byte DataByte
        {
            get
            {
                // Each piece puts its index in the high nibble and one half of a field in the low
                // nibble, low half first, going from frames up to hours.
                return _piece switch
                {
                    0 => (byte)(_frame & 0xF),
                    1 => (byte)(_frame >> 4 | 0x10),
                    2 => (byte)(_second & 0xF | 0x20),
                    3 => (byte)(_second >> 4 | 0x30),
                    4 => (byte)(_minute & 0xF | 0x40),
                    5 => (byte)(_minute >> 4 | 0x50),
                    6 => (byte)(_hour & 0xF | 0x60),
                    7 => (byte)(_hour >> 4 | 0x72),
                    _ => (byte)0,
                };
            }
        }
    }
}
