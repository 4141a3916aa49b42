/*
 * Stores a captured packet's lengths and converts the native seconds-and-microseconds timestamp
 * into a local DateTime once, at construction.
 */
using System;

namespace Winpcap
{
    internal class PacketHeader : IPacketHeader
    {
        #region Private members

        private Int32 capLength;
        private Int32 length;
        private DateTime timeStamp;

        #endregion

        #region Constructors

        internal PacketHeader(timeval time, Int32 caplen, Int32 len)
        {
            // Builds UTC epoch plus seconds plus whole milliseconds, e.g. tv_sec 60, tv_usec
            // 250999 adds 60 s and 250 ms (integer division drops 999 µs), then converts to local
            // time.
            timeStamp = new DateTime(new DateTime(1970, 1, 1).Ticks, DateTimeKind.Utc);
            timeStamp = timeStamp.AddSeconds(time.tv_sec);
            timeStamp = timeStamp.AddMilliseconds(time.tv_usec / 1000);
            timeStamp = timeStamp.ToLocalTime();
            capLength = caplen;
            length = len;
        }

        #endregion

        #region Public properties

        public Int32 CapLength
        {
            get { return capLength; }
        }

        public Int32 Length
        {
            get { return length; }
        }

        public DateTime TimeStamp
        {
            get { return timeStamp; }
        }

        #endregion
    }
}
