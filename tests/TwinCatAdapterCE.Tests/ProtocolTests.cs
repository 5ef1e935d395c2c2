/*
 * Checks the wire format and helpers behind the server connection. Messages written with Send must
 * parse back unchanged, JSON numbers must keep '.' under a comma culture, and HTTP header names
 * must be matched in any case. The key exchange must give both ends the same key and IV, and log
 * lines must reach OnLog listeners as single formatted lines. Each test builds its own stream,
 * socket or listener, and the culture and log tests restore what they change in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Awesome;
using Awesome.Communication;
using Awesome.Communication.Messages;
using Awesome.Communication.Security;
using Awesome.Data;
using Awesome.Helper;
using Xunit;

namespace TwinCatAdapterCE.Tests
{
    public class ProtocolTests
    {
        /// <summary>Writes the message as the channel does and parses it back as the receiver does.</summary>
        private static T RoundTrip<T>(T message) where T : Message
        {
            var stream = new MemoryStream();
            message.Send(stream);
            var parsed = new List<Message>();
            var parser = new MessageParser();
            parser.MessageReceived += (sender, e) => parsed.Add(e.Message);
            // The whole stream goes to the parser in one call, and the returned count must equal
            // its length, so a message written by Send must be consumed to its last byte.
            Assert.Equal((int)stream.Length, parser.Parse(stream.ToArray(), (int)stream.Length, "test"));
            // Exactly one message must be raised, and it must have the type that was sent; it is
            // returned for the caller's checks.
            return Assert.IsType<T>(Assert.Single(parsed));
        }

        [Fact]
        public void HttpMessagePartComesBackWithNumberFlagsAndData()
        {
            var data = new byte[] { 0, 1, 2, 3, 4, 5 };
            // Only the segment is sent: {0,1,2,3,4,5} with offset 2 and count 3 comes back as
            // {2,3,4}.
            var part = RoundTrip(new HttpMessagePart
            {
                MessageNumber = 7,
                Flags = HttpPartFlags.StartMessage | HttpPartFlags.EndMessage,
                Data = new ArraySegment<byte>(data, 2, 3)
            });

            // MessageNumber is unsigned, hence the 7u.
            Assert.Equal(7u, part.MessageNumber);
            Assert.Equal(HttpPartFlags.StartMessage | HttpPartFlags.EndMessage, part.Flags);
            Assert.Equal(new byte[] { 2, 3, 4 }, part.Data);
        }

        [Fact]
        public void FileBrowseMessageComesBackWithEachFile()
        {
            var time = new DateTime(2026, 12, 14, 10, 0, 0);
            // The three entries cover a folder with a child count and a time but no size, a file
            // of size zero, and a size above the 32-bit unsigned range.
            var browse = RoundTrip(new FileBrowseMessage
            {
                RequestIndex = 9,
                Files = new List<AdapterFileInfo>
                {
                    new AdapterFileInfo { Name = "logs", IsFolder = true, ChildrenCount = 3, LastWriteTime = time },
                    new AdapterFileInfo { Name = "a.txt", Size = 0 },
                    new AdapterFileInfo { Name = "b.bin", Size = 5000000000 }
                }
            });

            Assert.Equal(9, browse.RequestIndex);
            Assert.Equal(new[] { "logs", "a.txt", "b.bin" }, browse.Files.ConvertAll(f => f.Name));
            Assert.True(browse.Files[0].IsFolder);
            Assert.Equal(3, browse.Files[0].ChildrenCount);
            Assert.Equal(time, browse.Files[0].LastWriteTime);
            // A size or time that was never set comes back as null, while a size of zero must come
            // back as 0.
            Assert.Null(browse.Files[0].Size);
            Assert.Null(browse.Files[1].LastWriteTime);
            Assert.Equal(0ul, browse.Files[1].Size);
            // 5000000000 is larger than 4294967295, so the size must travel in 64 bits to come
            // back whole.
            Assert.Equal(5000000000ul, browse.Files[2].Size);
        }

        [Fact]
        public void AJsonNumberKeepsItsDecimalPointInACommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // German culture writes decimals with a comma, so a culture-dependent conversion would
            // give "1,5" instead of "1.5".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("1.5", Encoding.UTF8.GetString(DataHelper.ConvertValueToRaw("1.5", DataType.JsonNum)));
            }
            finally
            {
                // The previous culture is restored even when the assertion fails, because the same
                // thread may run other tests afterwards.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void HttpRequestHeadersAreTakenInAnyCase()
        {
            // The header name is all lower case, and ContentType must still be filled from it.
            var stream = new MemoryStream(Encoding.ASCII.GetBytes("GET /page.html HTTP/1.1\r\ncontent-type: text/plain\r\n\r\n"));
            var request = new HttpReader(stream).ReadRequest(new Uri("http://127.0.0.1:8080/"));
            Assert.Equal("text/plain", request.ContentType);
        }

        [Fact]
        public async Task BothEndsOfTheKeyExchangeAgreeOnKeyAndIv()
        {
            // Port 0 lets the system choose a free port, which the client reads back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                // AcceptSocket returns at once because the client has already connected.
                using (var server = listener.AcceptSocket())
                {
                    // Each end's exchange needs data from the other, so both must run at the same
                    // time: the server side runs on a pool thread while the client side runs here.
                    var serverSide = Task.Run(() => DefaultKeyExchange.Perform(server));
                    var clientResult = DefaultKeyExchange.Perform(client);
                    var serverResult = await serverSide;

                    // Both ends hold the same 16-byte key and IV, each side's own public key is
                    // the other side's partner key, and the two own keys must differ.
                    Assert.Equal(16, clientResult.CryptoKey.Length);
                    Assert.Equal(clientResult.CryptoKey, serverResult.CryptoKey);
                    Assert.Equal(clientResult.IV, serverResult.IV);
                    Assert.Equal(clientResult.MyPublicKey, serverResult.PartnersPublicKey);
                    Assert.Equal(serverResult.MyPublicKey, clientResult.PartnersPublicKey);
                    Assert.NotEqual(clientResult.MyPublicKey, serverResult.MyPublicKey);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void LogLinesReachListenersAsOneReadableLine()
        {
            var lines = new List<LogEventArgs>();
            EventHandler<LogEventArgs> listener = (sender, e) => lines.Add(e);
            // The handler is removed in finally so that later log calls from other tests don't add
            // to this list.
            Log.OnLog += listener;
            try
            {
                // A debug line is reported with the Information event type, as the first type
                // check below expects.
                Log.Debug("debug {0}", 1);
                // With no arguments the text is not formatted, so "{0}" stays in the line as
                // written.
                Log.Warn("no {0} here");
                // The exception message spans two lines and is joined with a space so that the
                // entry stays one line: "line one", newline, "line two" becomes "line one line
                // two".
                Log.Error("failed at {0}", new InvalidOperationException("line one" + Environment.NewLine + "line two"), "step 2");
            }
            finally
            {
                Log.OnLog -= listener;
            }

            Assert.Equal(3, lines.Count);
            Assert.Equal(System.Diagnostics.TraceEventType.Information, lines[0].Type);
            Assert.Equal(System.Diagnostics.TraceEventType.Warning, lines[1].Type);
            Assert.Equal(System.Diagnostics.TraceEventType.Error, lines[2].Type);
            // ToString begins with a timestamp to the millisecond, followed by the level padded to
            // five characters and then the text.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} DEBUG debug 1$", lines[0].ToString());
            Assert.EndsWith("WARN  no {0} here", lines[1].ToString());
            Assert.EndsWith("ERROR failed at step 2 (InvalidOperationException: line one line two)", lines[2].ToString());
        }
    }
}
