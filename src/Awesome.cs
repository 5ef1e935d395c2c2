/*
 * Defines ordered log severities and a callback that stores a value together with its UTC time.
 */
using Awesome.Communication;
using Awesome.Communication.Messages;
using System;

namespace Awesome
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3
    }

    public delegate void PersistValueMethod(Object value, DateTime timeUtc);
}
