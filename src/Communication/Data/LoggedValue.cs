/*
 * Holds one logged tag reading and formats a reading as a semicolon-separated line.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Awesome.Data;

namespace Awesome.Communication.Data
{
    public class LoggedValue
    {
        public int TagId { get; set; }
        public DateTime TimeUtc { get; set; }
        public string ValueString { get; set; }

       [SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.String.Format(System.IFormatProvider,System.String,System.Object[])")]
        public static string ToLoggerString(TagDefinition definition, object value, DateTime timeUtc)
        {
            // The output does not depend on culture. "s" renders the time as yyyy-MM-ddTHH:mm:ss
            // without fraction or zone, and tag 5 with value 3.5 ends in ";5;3.5" on any system
            // locale.
            return string.Format(CultureInfo.InvariantCulture, "{0:s};{1};{2}", timeUtc, definition.Id, value);
        }
    }
}
