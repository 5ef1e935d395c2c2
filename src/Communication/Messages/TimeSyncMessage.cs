/*
 * Exchanges a UTC timestamp as 6 bytes: whole seconds since the Unix epoch as a uint, then the
 * millisecond part as a ushort. It can also turn that time into a SYSTEMTIME.
 */
using System;
using System.IO;

namespace Awesome.Communication.Messages
{
    public class TimeSyncMessage : Message
    {
        public DateTime TimeUtc = DateTime.UtcNow;

        protected internal override MessageType MessageType
        {
            get { return MessageType.TimeSync; }
        }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            // A payload shorter than 6 bytes keeps the value set at construction, the current UTC
            // time.
            if (BytesLeft >= 6)
            {
                TimeUtc = Constants.UnixBirthday
                .AddSeconds(reader.ReadUInt32())
                .AddMilliseconds(reader.ReadUInt16());
            }
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            TimeSpan span = TimeUtc.Subtract(Constants.UnixBirthday);
            // The fraction is dropped here and sent on its own: 1.5 s after the epoch is written
            // as 1 and 500.
            uint unixTime = (uint)span.TotalSeconds;
            ushort unixTimeMs = (ushort)span.Milliseconds;
            writer.Write(unixTime);
            writer.Write(unixTimeMs);
        }

        public SYSTEMTIME ToSystemTime()
        {
            var systemTime = new SYSTEMTIME();
            systemTime.wYear = (short)TimeUtc.Year;
            systemTime.wMonth = (short)TimeUtc.Month;
            // Fields are copied from UTC with no time zone shift, and DayOfWeek maps Sunday to 0.
            systemTime.wDayOfWeek = (short)TimeUtc.DayOfWeek;
            systemTime.wDay = (short)TimeUtc.Day;
            systemTime.wHour = (short)TimeUtc.Hour;
            systemTime.wMinute = (short)TimeUtc.Minute;
            systemTime.wSecond = (short)TimeUtc.Second;
            systemTime.wMilliseconds = (short)TimeUtc.Millisecond;
            return systemTime;
        }
    }
}
