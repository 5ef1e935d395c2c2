/*
 * Bit flags that mark an HTTP part as first, last or acknowledgement; they can be combined.
 */
using System;

namespace Awesome.Communication.Messages
{
    [Flags]
    public enum HttpPartFlags: byte
    {
        StartMessage = 0x01,
        EndMessage = 0x02,
        Acknowledge = 0x04
    }
}
