/*
 * Converts tag values between .NET objects and raw byte arrays for each DataType. Numbers go
 * through BitConverter, so they use the machine's byte order, and text uses code page 1252, UTF-8
 * or UTF-16 depending on the type. Writing an integer or float type first clamps the value to that
 * type's range through BoxValue, while reading never checks ranges.
 */
using System;
using System.Text;
using Awesome.Data;
using System.Globalization;

namespace Awesome
{
    public static class DataHelper
    {
        public static readonly int MillisecondsPerDay = 24 * 60 * 60 * 1000; // 86 400 000
        public static readonly byte[] StringEmptyBytes = new byte[0];
        static readonly string[] TrueValues = new[] { "true", "on" };



        public static object ConvertValueFromRaw(byte[] rawValue, DataType dataType)
        {
            // For a type ordered before ParamList (see IsValueType), empty input means no value
            // and gives null.
            if (rawValue.Length == 0 && IsValueType(dataType))
            {
                return null;
            }

            // Each case reads from offset 0 and ignores extra bytes: an 8-byte array read as
            // UInt16 uses only the first two.
            switch (dataType)
            {
                case DataType.Bool:
                    return BitConverter.ToBoolean(rawValue, 0);
                case DataType.Byte:
                    return rawValue[0];
                case DataType.SByte:
                    return (sbyte)rawValue[0];
                case DataType.UInt16:
                    return BitConverter.ToUInt16(rawValue, 0);
                case DataType.Int16:
                    return BitConverter.ToInt16(rawValue, 0);
                case DataType.UInt32:
                case DataType.DateTimeSec32: // uint vs. DateTime is basically a noop, even a no cast
                case DataType.DateTimeSec32_Local:
                case DataType.Time32:
                case DataType.Date:
                    return BitConverter.ToUInt32(rawValue, 0);
                case DataType.Int32:
                    return BitConverter.ToInt32(rawValue, 0);
                case DataType.Float:
                    return BitConverter.ToSingle(rawValue, 0);
                case DataType.UInt64:
                    return BitConverter.ToUInt64(rawValue, 0);
                case DataType.Int64:
                // The 64-bit date and time types come back as a raw long, just as the 32-bit ones
                // come back as a uint.
                case DataType.DateTimeMs64:
                case DataType.DateTimeMs64_Local:
                case DataType.Time64:
                    return BitConverter.ToInt64(rawValue, 0);
                case DataType.Double:
                    return BitConverter.ToDouble(rawValue, 0);
                case DataType.String:
                    return Constants.Encoding.GetString(rawValue, 0, rawValue.Length);
                case DataType.UTF8_String:
                    return Encoding.UTF8.GetString(rawValue, 0, rawValue.Length);
                case DataType.UTF16_String:
                    return Encoding.Unicode.GetString(rawValue, 0, rawValue.Length);
            }
            // Types with no case here, such as the Json and FromString ones, decode to null.
            return null;
        }

        static bool IsValueType(DataType dataType)
        {
            // Relies on the enum's declaration order, so reordering DataType changes which types
            // count as value types.
            return dataType < DataType.ParamList;
        }

        /// <summary>
        /// Example: 300 as Byte clamps to 255 and -5 as UInt16 clamps to 0, while 2.5 as Byte
        /// becomes 2 because Convert rounds halves to even.
        /// </summary>
        public static byte[] ConvertValueToRaw(object value, DataType dataType)
        {
            switch (dataType)
            {
                case DataType.Bool:
                    return BitConverter.GetBytes(Convert.ToBoolean(value));
                case DataType.Byte:
                    value = BoxValue(value, 0, byte.MaxValue);
                    return new[] { Convert.ToByte(value) };
                case DataType.SByte:
                    value = BoxValue(value, sbyte.MinValue, sbyte.MaxValue);
                    return new[] { (byte)Convert.ToSByte(value) };
                case DataType.UInt16:
                    value = BoxValue(value, ushort.MinValue, ushort.MaxValue);
                    return BitConverter.GetBytes(Convert.ToUInt16(value));
                case DataType.Int16:
                    value = BoxValue(value, short.MinValue, short.MaxValue);
                    return BitConverter.GetBytes(Convert.ToInt16(value));
                case DataType.UInt32:
                    value = BoxValue(value, uint.MinValue, uint.MaxValue);
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case DataType.Int32:
                    value = BoxValue(value, int.MinValue, int.MaxValue);
                    return BitConverter.GetBytes(Convert.ToInt32(value));

                case DataType.Float:
                    // Clamping keeps a double such as 1e40 at float.MaxValue instead of letting it
                    // turn into infinity.
                    value = BoxValue(value, float.MinValue, float.MaxValue);
                    return BitConverter.GetBytes(Convert.ToSingle(value));

                case DataType.UInt64:
                    value = BoxValue(value, ulong.MinValue, ulong.MaxValue);
                    return BitConverter.GetBytes(Convert.ToUInt64(value));
                case DataType.Int64:
                    value = BoxValue(value, long.MinValue, long.MaxValue);
                    return BitConverter.GetBytes(Convert.ToInt64(value));
                case DataType.Double:
                    return BitConverter.GetBytes(Convert.ToDouble(value));

                // Date and time counts are not clamped, so an out-of-range value makes the Convert
                // call throw OverflowException.
                case DataType.DateTimeSec32:
                case DataType.DateTimeSec32_Local:
                case DataType.Time32:
                case DataType.Date:
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case DataType.DateTimeMs64:
                case DataType.DateTimeMs64_Local:
                case DataType.Time64:
                    return BitConverter.GetBytes(Convert.ToInt64(value));


                // direct conversion
                case DataType.String:
                    // Invariant culture keeps 1.5 as "1.5" whatever the machine's locale.
                    return Constants.Encoding.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                case DataType.NumberFromString:
                    // Going through double normalizes the text: the int 7 and the string "7.0"
                    // both become "7".
                    var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    string numberString = number.ToString(CultureInfo.InvariantCulture);
                    return Constants.Encoding.GetBytes(numberString);
                case DataType.BoolFromString:
                    var boolean = Convert.ToBoolean(value);
                    // bool.ToString yields "True" or "False".
                    string booleanString = boolean.ToString();
                    return Constants.Encoding.GetBytes(booleanString);
                case DataType.UTF8_String:
                    return Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                case DataType.UTF16_String:
                    return Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));


                case DataType.JsonNum:
                    // A null number or boolean gives the shared empty array instead of throwing.
                    if (value == null) return StringEmptyBytes;
                    string jsonNumber = Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    return Encoding.UTF8.GetBytes(jsonNumber);
                case DataType.JsonString:
                    // Only a string value is encoded; any other value, or null, gives empty bytes.
                    return Encoding.UTF8.GetBytes(value as string ?? "");
                case DataType.JsonBool:
                    if (value == null) return StringEmptyBytes;
                    var jsonBoolean = Convert.ToBoolean(value).ToString();
                    return Encoding.UTF8.GetBytes(jsonBoolean);
            }
            // Reached by any type without a case, e.g. ParamList.
            throw new Exception("Unknown DataType");
        }

        /// <summary>
        /// Clamps the value to the type's range. The bounds come back in their own type and a 64-bit
        /// integer in range comes back as it is, since a double can't hold every one of them, and
        /// one that rounds up to the upper bound is compared exactly.
        /// </summary>
        static object BoxValue(object value, object minValue, object maxValue)
        {
            double doubleValue = Convert.ToDouble(value);
            // Tested before the decimal comparison, so Convert.ToDecimal only ever sees 64-bit
            // integers; float bounds would overflow decimal.
            bool is64BitInteger = value is long || value is ulong;
            if (doubleValue < Convert.ToDouble(minValue))
            {
                return minValue;
            }
            else if (doubleValue >= Convert.ToDouble(maxValue))
            {
                // Example: long.MaxValue - 1 rounds to 2^63 as a double and so reaches the bound,
                // but the decimal check finds it below long.MaxValue and returns it unchanged.
                return is64BitInteger && Convert.ToDecimal(value) < Convert.ToDecimal(maxValue) ? value : maxValue;
            }
            // Other in-range values come back as a double, so an int 5 returns as 5.0 and the
            // caller's Convert call does any rounding.
            return is64BitInteger ? value : doubleValue;
        }
    }
}
