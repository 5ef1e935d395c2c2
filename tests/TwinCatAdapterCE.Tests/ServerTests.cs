/*
 * Drives CloudAdapter against the server that Rig starts. Tests send commands through
 * Server.Execute and then either wait for the lines the server prints into rig.Output or poll the
 * adapter with Rig.WaitUntil. They cover the hello and reconnects, authentication, tag
 * configuration and its backup, offline value logging, time sync, server switching, the log file,
 * and HTTP and file requests. Several tests stop and restart the server on
 * Constants.CommunicationPort to force reconnects, and some sleep for almost a minute to cross the
 * adapter's timing limits. FileAdapter is a minimal CloudAdapter subclass that gives file requests
 * a folder, and standard output is captured through libc's dup and dup2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Awesome;
using Awesome.Communication.Client;
using Awesome.Data;
using Xunit;

namespace TwinCatAdapterCE.Tests
{
    /// <summary>
    /// The server side: CloudAdapter against the server stand-in.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void HelloCarriesTheAdapterAndItReconnectsWhenTheServerIsBackOrSilentForAMinute()
        {
            using (var rig = new Rig(withServer: false))
            {
                // The test starts its own server here so that it can pass Timeout.Infinite as the
                // last argument, which the other tests leave out.
                rig.Server = Rig.StartServer("secret", Constants.CommunicationPort, rig.Output, Timeout.Infinite);
                // LocalVisu is set before the adapter starts, and the hello must carry it
                // unchanged.
                AdapterSettings.Instance.LocalVisu = "localhost:8080;127.0.0.1:8081/visu";
                rig.StartAdapter(Rig.PasswordHash);
                // The MAC must be six upper-case hex pairs joined by '-', and the rest of the
                // hello is matched as literal text.
                Assert.Matches("^Hello: project 123, MAC ([0-9A-F]{2}-){5}[0-9A-F]{2}, connector Beckhoff 1.0.0.0, vendor Beckhoff, " +
                    "device CX-Simulated, project name SimulatedProject, local visu localhost:8080;127.0.0.1:8081/visu$", rig.Output.WaitFor("Hello:"));
                rig.Output.WaitFor("Symbols (");

                // Stopping the server must cost the adapter its connection, and a new server on
                // the same port must get a new hello and the symbols without the adapter being
                // restarted.
                rig.Server.Stop();
                Rig.WaitUntil(() => !rig.Adapter.Connected);
                rig.Server = Rig.StartServer("secret", Constants.CommunicationPort, rig.Output, Timeout.Infinite);
                rig.Output.WaitFor("Hello:");
                rig.Output.WaitFor("Symbols (");
                Assert.True(rig.Adapter.Connected && rig.Adapter.Authentificated);

                // No disconnect may appear during the first 55 seconds of the new connection, but
                // one must appear within the next 10, followed by another hello, so the adapter's
                // limit for a silent server lies between 55 and 65 seconds.
                Thread.Sleep(55000);
                Assert.DoesNotContain("Adapter disconnected", rig.Output.Rest());
                rig.Output.WaitFor("Adapter disconnected", 10);
                rig.Output.WaitFor("Hello:");
            }
        }

        [Fact]
        public void AWrongServerProofIsAnsweredIncorrectAndNoPasswordAsksNone()
        {
            // This rig's server works with "other" rather than with the password behind
            // Rig.PasswordHash, so the adapter must call the server's proof incorrect and stay
            // unauthenticated.
            using (var rig = new Rig("other"))
            {
                var adapter = rig.StartAdapter(Rig.PasswordHash);
                rig.Output.WaitFor("adapter asks for the server's proof");
                rig.Output.WaitFor("adapter says the server's proof is incorrect");
                Assert.False(adapter.Authentificated);
            }

            // With an empty server password and no hash on the adapter, the connection completes
            // without any authentication exchange; the output is passed as the failure message to
            // show what was printed.
            using (var rig = new Rig(""))
            {
                var adapter = rig.StartAdapter(null);
                rig.Output.WaitFor("Symbols (");
                Assert.True(adapter.Authentificated);
                Assert.False(rig.Output.ToString().Contains("Authentification"), rig.Output.ToString());
            }
        }

        [Fact]
        public void TagConfigurationReplacesTheTagsAndIsKeptInTheBackup()
        {
            using (var rig = new Rig())
            {
                var adapter = rig.Connect();
                // Each tag is given as symbol, data type, log type and an optional log value,
                // separated by ':'.
                rig.Server.Execute("tags MAIN.nLevel:Int16:ChangeLogging MAIN.fTemp:Float:DeltaLogging:0.5");
                var backupFile = Path.Combine(rig.DataDirectory, "TagConfigBackUp.xml");
                // Read shared for writing, so that the adapter's next backup write isn't refused while the test reads.
                Func<string> readBackup = () =>
                {
                    // A missing backup reads as empty text, so the polling below simply goes on
                    // until the file appears.
                    if (!File.Exists(backupFile)) return "";
                    using (var reader = new StreamReader(new FileStream(backupFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return reader.ReadToEnd();
                };
                // The closing tag shows that the backup has been written to its end, so the
                // contents are checked only after both tags are registered and the file is
                // complete.
                Rig.WaitUntil(() => adapter.RegisteredTagCount == 2 && readBackup().Contains("</TagConfigBackUp>"));
                var backup = readBackup();
                Assert.Contains("<SymbolOrFormula>MAIN.fTemp</SymbolOrFormula>", backup);
                Assert.Contains("<LogType>DeltaLogging</LogType>", backup);
                Assert.Contains("<LogValue>0.5</LogValue>", backup);

                // A new configuration replaces the old one instead of adding to it: one tag
                // remains, and MAIN.fTemp must disappear from the backup.
                rig.Server.Execute("tags MAIN.bPump:Bool");
                Rig.WaitUntil(() => adapter.RegisteredTagCount == 1 && adapter.NumberOfTags == 1);
                // The backup is polled on its own because it can still hold the old tags after the
                // counts have changed.
                Rig.WaitUntil(() => readBackup().Contains("MAIN.bPump</SymbolOrFormula>") && readBackup().Contains("</TagConfigBackUp>"));
                Assert.DoesNotContain("MAIN.fTemp", readBackup());
            }
        }

        [Fact]
        public void ValuesLoggedWhileTheServerIsAwayAreSentAfterReadyAndClearedOnRequest()
        {
            using (var rig = new Rig())
            {
                var dataFile = Path.Combine(rig.DataDirectory, "Data.txt");
                rig.Connect();
                rig.Server.Execute("tags MAIN.nLevel:Int16:ChangeLogging");
                // The first tag values show that logging runs before the server is stopped.
                rig.Output.WaitFor("TagValues:");
                rig.Server.Stop();
                Rig.WaitUntil(() => !rig.Adapter.Connected);

                // The PLC file starts at 42: value 43 replaces Value="42", and so on up to 54,
                // with a pause after each edit so that every change is picked up as its own value.
                for (int value = 43; value <= 54; value++)
                {
                    rig.EditPlc("Value=\"" + (value - 1) + "\"", "Value=\"" + value + "\"");
                    Thread.Sleep(400);
                }
                Assert.True(File.Exists(dataFile));

                // Once a server is back, the stored values arrive in one LoggedValues line whose
                // entries are joined by " | ", holding 42 for tag 1 somewhere before another entry
                // and ending with 54.
                rig.Server = Rig.StartServer("secret", Constants.CommunicationPort, rig.Output);
                var logged = rig.Output.WaitFor("LoggedValues:");
                Assert.Contains(";1;42 | ", logged);
                Assert.EndsWith(";1;54", logged);

                // A clearlog request must delete Data.txt.
                rig.Server.Execute("clearlog");
                Rig.WaitUntil(() => !File.Exists(dataFile));
            }
        }

        [Fact]
        public void ValuesAreLoggedWhileTheFileIsReadAndAStoppedLoggerSkipsItsPendingPeriod()
        {
            using (new Rig(withServer: false))
            {
                var tag = new TagDefinition { Id = 1, SymbolOrFormula = "MAIN.nLevel", DataType = DataType.Int16, LogType = LogType.PeriodicLogging, LogValue = 0.2f };
                var dataFile = Path.Combine(AdapterSettings.UsedDataDirectory, "Data.txt");
                // The file is emptied before the persistor restarts, so the later search for
                // ";1;10" can only match values logged in this test.
                File.WriteAllText(dataFile, "");
                LoggedValuePersistor.Stop();
                LoggedValuePersistor.Start();
                // The values are logged while ReadLoggedValues is still open, and they must reach
                // the file all the same.
                using (LoggedValuePersistor.ReadLoggedValues())
                {
                    for (int value = 1; value <= 10; value++)
                        LoggedValuePersistor.LogValue(tag, value, DateTime.UtcNow);
                }
                Assert.Contains(";1;10", File.ReadAllText(dataFile));

                // The period's timer call waits for the logger while it is stopped, and then logs nothing.
                var persisted = new List<object>();
                // Every value the logger persists is collected here, and none may arrive.
                var logger = TagLogger.Create(tag, (value, time) => persisted.Add(value));
                // The lock is held for 500 ms so that the 0.2 period passes while it is taken, and
                // StopLogging runs before the lock is released.
                lock (logger)
                {
                    // One value is handed in first so that the logger has something it could
                    // persist when the period ends.
                    logger.UpdateValue((short)1, DateTime.UtcNow, true);
                    Thread.Sleep(500);
                    logger.StopLogging();
                }
                // This pause gives the delayed timer call time to run before the list is checked.
                Thread.Sleep(500);
                Assert.Empty(persisted);
            }
        }

        [Fact]
        public void WithoutTagConfigurationTheBackupIsLoadedAfterAMinute()
        {
            using (var rig = new Rig(withServer: false))
            {
                // Only the backup holds a configuration, and no server is running that could send
                // one.
                TagConfigBackUp.Write(new List<TagDefinition>
                {
                    new TagDefinition { Id = 1, SymbolOrFormula = "MAIN.nLevel", DataType = DataType.Int16, LogType = LogType.ChangeLogging }
                });
                var adapter = rig.StartAdapter(Rig.PasswordHash);
                // The backup is not used during the first 55 seconds, so no tag may be present
                // yet.
                Thread.Sleep(55000);
                Assert.Equal(0, adapter.NumberOfTags);

                // Within the next 10, the backup's single tag must be loaded and registered, and
                // value logging switched on.
                Rig.WaitUntil(() => adapter.NumberOfTags == 1 && adapter.RegisteredTagCount == 1, 10);
                Assert.True(LoggedValuePersistor.EnableLogging);
            }
        }

        [DllImport("libc")]
        private static extern int dup(int fd);
        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [Fact]
        public void TimeSyncReachesSetSystemTime()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                var file = Path.Combine(rig.DataDirectory, "stdout.txt");
                using (var capture = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // dup keeps a copy of descriptor 1, standard output, so that it can be
                    // restored; dup2 then points descriptor 1 at the capture file, whose handle
                    // serves as its file descriptor here.
                    int saved = dup(1);
                    dup2((int)capture.SafeFileHandle.DangerousGetHandle(), 1);
                    try
                    {
                        rig.Server.Execute("time 2026-01-02T03:04:05");
                        Rig.WaitUntil(() => capture.Length > 0);
                    }
                    finally
                    {
                        // Standard output is restored in finally so that a failed wait can't leave
                        // later output going into the file.
                        dup2(saved, 1);
                    }
                    capture.Position = 0;
                    // The time request must end in one line written straight to standard output,
                    // giving the time in UTC to the millisecond.
                    Assert.Equal("SetSystemTime: 2026-01-02 03:04:05.000 UTC\n", new StreamReader(capture).ReadToEnd());
                }
            }
        }

        [Fact]
        public void SwitchServerMovesTheConnectionAndFallsBackToTheHostAfterFailures()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                // The second server prints into its own Lines, so its output stays apart from
                // rig.Output.
                var output = new Lines();
                var second = Rig.StartServer("secret", 9001, output);
                // The switch command names a host and a port, and the adapter must send the new
                // server its symbols within 15.
                rig.Server.Execute("switch 127.0.0.1 9001");
                output.WaitFor("Symbols (", 15);

                // Once the second server is gone, the adapter must come back to the rig's server
                // on the original port and say hello there within 60.
                second.Stop();
                rig.Output.WaitFor("Hello:", 60);
            }
        }

        [Fact]
        public void LogFileRequestIsAnsweredWithTheNewestErrors()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                // The adapter fails to register MAIN.gone and logs an error for it.
                rig.Server.Execute("tags MAIN.gone:Int32");
                Rig.WaitUntil(() => rig.Adapter.NumberOfTags == 1);
                rig.Server.Execute("logfile");
                // The log file answer must contain that registration error exactly as the adapter
                // writes it.
                Assert.Contains("ERROR Error regisering the following tag: MAIN.gone", rig.Output.WaitFor("LogFile:"));
            }
        }

        [Fact]
        public async Task HttpRequestIsAnsweredFromTheLocalVisuAndABadIndexWith502()
        {
            // Binding port 0 and then stopping gives a port that was free a moment ago, which the
            // HttpListener then takes.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var visu = new HttpListener();
            visu.Prefixes.Add("http://127.0.0.1:" + port + "/");
            visu.Start();
            // The listener answers exactly one request: it echoes the path in the body and adds an
            // X-Visu header.
            var served = Task.Run(() =>
            {
                var context = visu.GetContext();
                var body = Encoding.ASCII.GetBytes("visu page " + context.Request.Url.AbsolutePath);
                context.Response.AddHeader("X-Visu", "yes");
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            try
            {
                using (var rig = new Rig())
                {
                    // Two visu entries are set: the first on port 1 and the second on the
                    // listener's port.
                    AdapterSettings.Instance.LocalVisu = "localhost:1;127.0.0.1:" + port;
                    rig.Connect();
                    // Request 1 is answered through the listener in parts: a start part with the
                    // status line and headers, a part with the body, and an end part.
                    rig.Server.Execute("http 1 /page.html");
                    var head = rig.Output.WaitFor("HttpPart #1 ");
                    Assert.Contains("[StartMessage]: HTTP/1.1 200 OK | ", head);
                    Assert.Contains("X-Visu: yes", head);
                    Assert.EndsWith("visu page /page.html", rig.Output.WaitFor("HttpPart #1 "));
                    rig.Output.WaitFor("HttpPart #1 [EndMessage]");
                    // Awaiting the listener task makes any exception on its side fail the test.
                    await served;

                    // Request 2 never reaches the listener, and the adapter answers it with 502
                    // Bad Gateway.
                    rig.Server.Execute("http 2 /");
                    Assert.EndsWith("Http #2: HTTP/1.1 502 Bad Gateway", rig.Output.WaitFor("Http #2"));
                }
            }
            finally
            {
                visu.Stop();
            }
        }

        [Fact]
        public void ParameterAndFileRequestsGetNoAnswerFromThisAdapter()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                // Neither request may get an answer: after the server confirms that it sent the
                // browse request, two seconds must pass with no further output.
                rig.Server.Execute("params anything");
                rig.Server.Execute("file Browse");
                rig.Output.WaitFor("Sent file Browse");
                Thread.Sleep(2000);
                Assert.Equal("", rig.Output.Rest());
            }
        }

        /// <summary>A CloudAdapter that gives a folder to browse.</summary>
        private class FileAdapter : CloudAdapter
        {
            private readonly string _browserPath;

            /// <summary>
            /// The (byte[]) cast on null selects the base constructor overload whose third
            /// parameter is a byte array.
            /// </summary>
            public FileAdapter(string browserPath) : base(1, null, (byte[])null, new byte[6])
            {
                _browserPath = browserPath;
            }

            /// <summary>
            /// BrowserPath is the only value taken from the constructor; the other members return
            /// fixed names, no visu entries and no symbols, and do nothing for tag registration,
            /// writes or parameter requests.
            /// </summary>
            protected override string BrowserPath { get { return _browserPath; } }
            protected override string VendorName { get { return "Test"; } }
            protected override string DeviceName { get { return "Test"; } }
            protected override string ProjectName { get { return "Test"; } }
            protected override ConnectorType ConnectorType { get { return ConnectorType.TestConnector; } }
            protected override string[] LocalVisuUris { get { return new string[0]; } }
            protected override IEnumerable<ConnectorSymbol> GetSymbols() { return new ConnectorSymbol[0]; }
            protected override void OnRegisterTags(IEnumerable<TagDefinition> tagDefinitions) { }
            protected override void WriteTagValue(TagDefinition tagDefinition, byte[] rawValue) { }
            protected override IEnumerable<Parameter> OnParamsRequested(string name) { return null; }
        }

        [Fact]
        public void AnAdapterStoppedAndStartedAgainReconnectsAndSendsValues()
        {
            // The server runs with an empty password, and the adapter's own second argument is
            // null.
            using (var rig = new Rig(""))
            {
                var adapter = new FileAdapter(rig.DataDirectory);
                adapter.Start();
                try
                {
                    // With no symbols to send, the connection shows up as ClearSymbols in the
                    // server's output.
                    rig.Output.WaitFor("ClearSymbols");
                    rig.Server.Execute("tags MAIN.nLevel:Int16");
                    Rig.WaitUntil(() => adapter.NumberOfTags == 1);
                    // NotifyValueChanged sends the new value of a registered tag, which the server
                    // prints as TagValues.
                    adapter.NotifyValueChanged("MAIN.nLevel", (short)1);
                    rig.Output.WaitFor("TagValues: MAIN.nLevel=1");

                    // Stopped while a reconnect is pending, started when the value thread has ended and the server is still away.
                    rig.Server.Stop();
                    Rig.WaitUntil(() => !adapter.Connected);
                    Thread.Sleep(500);
                    adapter.Stop();
                    Thread.Sleep(1500);
                    // After the restart, the connection and value sending must resume: the new
                    // server gets a hello, a two-tag configuration and the next value within 3.
                    adapter.Start();
                    rig.Server = Rig.StartServer("", Constants.CommunicationPort, rig.Output);
                    rig.Output.WaitFor("Hello:");

                    rig.Server.Execute("tags MAIN.nLevel:Int16 MAIN.bPump:Bool");
                    Rig.WaitUntil(() => adapter.NumberOfTags == 2);
                    adapter.NotifyValueChanged("MAIN.nLevel", (short)2);
                    rig.Output.WaitFor("TagValues: MAIN.nLevel=2", 3);
                }
                finally
                {
                    // The adapter is stopped in finally because the rig did not create it.
                    adapter.Stop();
                }
            }
        }

        [Fact]
        public void FileRequestsWorkForAnAdapterWithABrowserPath()
        {
            using (var rig = new Rig(""))
            {
                // The root starts with the five-byte a.txt, so the browse below lists ../, then
                // logs/ once it exists, then a.txt (5 bytes).
                var root = Path.Combine(rig.DataDirectory, "files");
                Directory.CreateDirectory(root);
                File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
                var adapter = new FileAdapter(root);
                adapter.Start();
                try
                {
                    rig.Output.WaitFor("ClearSymbols");
                    rig.Server.Execute("file CreateFolder logs");
                    Rig.WaitUntil(() => Directory.Exists(Path.Combine(root, "logs")));
                    rig.Server.Execute("file Browse");
                    // Folders are listed with '/' and their child count in parentheses, and files
                    // with their length in bytes.
                    Assert.EndsWith(": ../ (0), logs/ (0), a.txt (5 bytes)", rig.Output.WaitFor("FileBrowse #"));

                    // b.txt is read only once it has the new length, so the test never holds it while an upload creates it.
                    var uploaded = Path.Combine(root, "b.txt");
                    // uploadedHolds returns false while the file is missing, has another length,
                    // differs in content or can't be read, so the wait tries again.
                    Func<string, bool> uploadedHolds = text => { try { return new FileInfo(uploaded).Length == text.Length && File.ReadAllText(uploaded) == text; } catch (IOException) { return false; } };
                    rig.Server.Execute("file Upload b.txt beta");
                    Rig.WaitUntil(() => uploadedHolds("beta"));
                    rig.Server.Execute("file Download a.txt");
                    // a.txt is small enough to come in one part that is marked as both start and
                    // end.
                    Assert.EndsWith("[StartMessage, EndMessage]: alpha", rig.Output.WaitFor("FileTransfer #"));
                    // The download sends its end before it closes a.txt, so the shorter upload goes to b.txt.
                    rig.Server.Execute("file Upload b.txt be");
                    Rig.WaitUntil(() => uploadedHolds("be"));

                    // A file that can't be opened gives one error, and the transfer part that follows finds no upload.
                    rig.Server.Execute("file Upload logs text");
                    // The one error is OperationNotAllowed, and the following second must bring no
                    // further FileError.
                    Assert.Contains(": OperationNotAllowed ", rig.Output.WaitFor("FileError #"));
                    Thread.Sleep(1000);
                    Assert.DoesNotContain("FileError", rig.Output.Rest());

                    // A second download replaces the first, and a cancel still reaches it after the first has ended.
                    File.WriteAllText(Path.Combine(root, "big.txt"), new string('x', 20000000));
                    rig.Server.Execute("file Download big.txt");
                    // The transfer number is read from the line: "FileTransfer #5 [...]" split at
                    // '#' and ' ' gives "FileTransfer", "", "5", so index 2 holds it, and the
                    // second download must get the next number.
                    int first = int.Parse(rig.Output.WaitFor("FileTransfer #").Split('#', ' ')[2]);
                    rig.Server.Execute("file Download big.txt");
                    rig.Output.WaitFor("FileTransfer #" + (first + 1) + " ");
                    lock (rig.Output)
                    {
                        // The server prints no more, so it reads no more, and the second download waits for it.
                        Thread.Sleep(500);
                        // The cancel is sent while output is blocked, and it must reach the
                        // waiting second download: no EndMessage may follow within five seconds.
                        rig.Server.Execute("file CancelDownload");
                    }
                    Thread.Sleep(5000);
                    Assert.DoesNotContain("EndMessage", rig.Output.Rest());
                    // Rename and Delete are checked on disk.
                    rig.Server.Execute("file Rename b.txt c.txt");
                    Rig.WaitUntil(() => File.Exists(Path.Combine(root, "c.txt")));
                    rig.Server.Execute("file Delete c.txt");
                    Rig.WaitUntil(() => !File.Exists(Path.Combine(root, "c.txt")));

                    // A path that leads above the root is refused with the Unknown kind and
                    // "Illegal path".
                    rig.Server.Execute("file Browse ../..");
                    Assert.EndsWith(": Unknown Illegal path", rig.Output.WaitFor("FileError #"));
                    // A missing file also gives an Unknown error.
                    rig.Server.Execute("file Download missing.txt");
                    Assert.Contains(": Unknown ", rig.Output.WaitFor("FileError #"));
                }
                finally
                {
                    adapter.Stop();
                }
            }
        }
    }
}
