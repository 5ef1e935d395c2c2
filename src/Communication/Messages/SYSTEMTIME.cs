using System.Runtime.InteropServices;

namespace Awesome.Communication.Messages
{
    /// <summary>
    /// The system time as SetSystemTime in coredll.dll takes it: eight 16-bit fields in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }
}
