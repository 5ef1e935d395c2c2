/*
 * Parses a raw HTTP message held in a stream and can turn a raw request into an HttpWebRequest.
 * Reads must follow the message layout: first the status or request line (ReadStatusCode and
 * ReadRequest rewind to position 0 for it), then ReadHeader until the blank line, then the body as
 * all remaining bytes. ReadStatusCode, ReadBody and ReadRequest need a seekable stream with a
 * known Length. GetSpecificHeader scans ahead for one header and puts the position back
 * afterwards. The reader owns the stream and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Awesome.Helper
{
    public class HttpReader : IDisposable
    {
        /// <summary>
        /// "HTTP/1.1 404 Not Found" yields the code 404.
        /// </summary>
        private static readonly Regex HttpStatusRegex = new Regex(@"HTTP\/\d+(\.\d+)?\s(?'code'\d+)", RegexOptions.IgnoreCase);
        /// <summary>
        /// The key is everything up to the first colon, and one optional space after the colon is
        /// skipped: "Content-Type: text/html" gives key "Content-Type" and value "text/html".
        /// </summary>
        private static readonly Regex HttpHeaderRegex = new Regex(@"(?'key'[^:]+):\s?(?'value'.+)");
        /// <summary>
        /// "GET /index.html HTTP/1.1" gives method "GET" and path "/index.html".
        /// </summary>
        private static readonly Regex HttpRequestRegex = new Regex(@"(?'method'\S+)\s(?'path'\S+)");

        /// <summary>
        /// The accepted date formats are RFC 1123, asctime with a two-digit or a space-padded day,
        /// and RFC 850 with a two-digit year.
        /// </summary>
        private static readonly string[] HttpDateTimeFormats = new[] 
        {
            CultureInfo.InvariantCulture.DateTimeFormat.RFC1123Pattern,
            @"ddd MMM dd HH:mm:ss yyyy",
            @"ddd MMM  d HH:mm:ss yyyy",
            @"dddd, dd-MMM-yy HH':'mm':'ss 'GMT'"
        };

        private const int CharReturn = '\r';
        private const int CharNewLine = '\n';

        private Stream Stream;

        public HttpReader(Stream stream)
        {
            this.Stream = stream;
        }

        public int ReadStatusCode()
        {
            Stream.Position = 0;
            string statusLine = this.ReadLine();
            Match m = HttpStatusRegex.Match(statusLine);
            if (m.Success)
            {
                int code = int.Parse(m.Groups["code"].Value);
                if (code > 0 && code < 999)
                {
                    return code;
                }
            }
            // Used when the line doesn't match or the code falls outside 1 to 998.
            return 200;
        }

        public bool ReadHeader(out KeyValuePair<string, string> header)
        {
            header = new KeyValuePair<string, string>();
            string line = this.ReadLine();
            // A blank line ends the headers, and so does the end of the stream. The position is
            // then just past the blank line, so ReadBody starts at the body.
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            Match m = HttpHeaderRegex.Match(line);
            if (m.Success)
            {
                header = new KeyValuePair<string, string>(m.Groups["key"].Value, m.Groups["value"].Value);
            }
            // A non-empty line that doesn't match still returns true, with the default pair, so
            // header loops keep reading.
            return true;
        }

        public string ReadLine()
        {
            List<byte> line = new List<byte>();
            int c;
            // Reading stops at LF or at the end of the stream. A CR is dropped wherever it
            // appears, so CRLF and bare LF both end a line.
            while ((c = this.Stream.ReadByte()) != -1 && c != CharNewLine)
            {
                if (c != CharReturn)
                {
                    line.Add((byte)c);
                }
            }
            // Decoding waits until the whole line is collected, so multi-byte UTF-8 characters are
            // never split.
            return Encoding.UTF8.GetString(line.ToArray(), 0, line.Count);
        }

        public string GetSpecificHeader(string key)
        {
            // -1 marks a stream that cannot seek; its headers stay consumed after the scan.
            long readerPosition = Stream.CanSeek ? Stream.Position : -1;
            try
            {
                KeyValuePair<string, string> header;
                // The scan starts at the current position, so call this after the first line. The
                // first case-insensitive match wins; null means none was found before the blank
                // line.
                while (this.ReadHeader(out header))
                {
                    if (string.Equals(header.Key, key, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return header.Value;
                    }
                }
            }
            finally
            {
                if (readerPosition >= 0)
                {
                    Stream.Position = readerPosition;
                }
            }
            return null;
        }

        /// <summary>
        /// Read may return fewer bytes than asked, so it loops. If the stream ends early, the array
        /// keeps its full length and its tail stays zero.
        /// </summary>
        public byte[] ReadBytes(int length)
        {
            byte[] value = new byte[length];
            int position = 0;
            while (position < length)
            {
                int read = Stream.Read(value, position, length - position);
                if (read <= 0)
                {
                    break;
                }
                position += read;
            }
            return value;
        }

        public byte[] ReadBody()
        {
            return ReadBytes((int)(Stream.Length - Stream.Position));
        }

        public HttpWebRequest ReadRequest(Uri baseUri)
        {
            // This setting is process-wide, so later requests also send their bodies without
            // waiting for 100 Continue.
            ServicePointManager.Expect100Continue = false;

            Stream.Position = 0;

            Match m = HttpRequestRegex.Match(ReadLine());

            string method = m.Groups["method"].Value;
            string path = m.Groups["path"].Value;

            Uri uri = new Uri(baseUri, path);
            HttpWebRequest request = WebRequest.Create(uri) as HttpWebRequest;
            // Redirects are not followed, so a 3xx response reaches the caller.
            request.AllowAutoRedirect = false;
            request.Method = method;

            KeyValuePair<string, string> header;
            // The headers must be set before GetRequestStream, because HttpWebRequest refuses
            // header changes after that.
            while (this.ReadHeader(out header))
            {
                SetRequestHeader(request, header);
            }

            byte[] body = this.ReadBody();
            // The request stream is also opened when Content-Length is positive but no body bytes
            // remain. Close completes the request body.
            if (request.ContentLength > 0 || body.Length > 0)
            {
                Stream s = request.GetRequestStream();
                if (body.Length > 0)
                {
                    s.Write(body, 0, body.Length);
                }
                s.Close();
            }

            return request;
        }

        private void SetRequestHeader(HttpWebRequest request, KeyValuePair<string, string> header)
        {
            // Header names are case-insensitive; the labels below are in their usual spelling.
            switch (CultureInfo.InvariantCulture.TextInfo.ToTitleCase(header.Key.ToLowerInvariant()))
            {
                // HttpWebRequest rejects restricted headers in Headers.Add, so each one goes to
                // its property or is dropped. The host comes from the uri.
                case "Accept":
                    request.Accept = header.Value;
                    break;
                case "Connection":
                    break;
                case "Content-Length":
                    request.ContentLength = long.Parse(header.Value);
                    break;
                case "Content-Type":
                    request.ContentType = header.Value;
                    break;
                case "Date":
                    break;
                case "Expect":
                    request.Expect = header.Value;
                    break;
                case "Host":
                    break;
                case "If-Modified-Since":
                    // A value matching none of the formats throws FormatException. A value without
                    // a zone is taken as UTC.
                    request.IfModifiedSince = DateTime.ParseExact(header.Value, HttpDateTimeFormats, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat, DateTimeStyles.AssumeUniversal);
                    break;
                case "Proxy-Connection":
                    // swallow proxy
                    break;
                case "Range":
                    break;
                case "Referer":
                    break;
                case "Transfer-Encoding":
                    // The body was read whole above, so "chunked" is not copied; any other value
                    // goes to TransferEncoding.
                    if (!string.Equals("chunked", header.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        request.TransferEncoding = header.Value;
                    }
                    break;
                case "User-Agent":
                    request.UserAgent = header.Value;
                    break;
                default:
                    // Every other header is copied as it stands.
                    request.Headers.Add(header.Key, header.Value);
                    break;
            }
        }

        public void Dispose()
        {
            Stream.Dispose();
            // After disposal, any further call, including a second Dispose, throws
            // NullReferenceException.
            this.Stream = null;
        }
    }
}
