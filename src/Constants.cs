/*
 * Shared protocol settings: ports, the 4096-byte message cap that MessageHeader.Parse enforces,
 * the code page 1252 encoding used for String values, and the Unix epoch in UTC that
 * TimeSyncMessage counts from.
 */
using System;
using System.Text;

namespace Awesome
{
    public static class Constants
    {
        public const int MessageBlockSize = 16;
        public const int MaxMessageSize = 4096;
        public const int CommunicationPort = 9000;
        public const int CommunicationPortAlt = 587;
        public const int MaxDecimalDigits = 8;

        public static Encoding Encoding = Encoding.GetEncoding(1252);
        public static DateTime UnixBirthday = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static string AnyVizServerHost = "portal.visu-server.example";
        public static TimeSpan DateTimePrecision = TimeSpan.FromMilliseconds(10);
        public static DateTime PrivacyStatementDate = new DateTime(2018, 5, 22, 0, 0, 0, DateTimeKind.Utc);
    }
}
