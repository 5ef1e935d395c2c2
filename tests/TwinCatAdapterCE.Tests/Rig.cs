using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Awesome;
using Awesome.Communication;
using CloudServer;
using Xunit;

// The adapter keeps static state (settings, logged values, the server host), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TwinCatAdapterCE.Tests
{
    /// <summary>
    /// The lines the server stand-in prints, read in order: each WaitFor starts after the last match.
    /// </summary>
    internal class Lines : TextWriter
    {
        private readonly List<string> _lines = new List<string>();
        private readonly StringBuilder _current = new StringBuilder();
        private int _next;

        public override Encoding Encoding { get { return Encoding.UTF8; } }

        public override void Write(char value)
        {
            lock (_lines)
            {
                if (value == '\n')
                {
                    _lines.Add(_current.ToString());
                    _current.Clear();
                    Monitor.PulseAll(_lines);
                }
                else if (value != '\r')
                {
                    _current.Append(value);
                }
            }
        }

        public string WaitFor(string text, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    for (; _next < _lines.Count; _next++)
                    {
                        if (_lines[_next].Contains(text))
                            return _lines[_next++];
                    }
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("No line with '" + text + "' in:\n" + string.Join("\n", _lines.ToArray()));
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>The lines since the last match.</summary>
        public string Rest()
        {
            lock (_lines)
            {
                return string.Join("\n", _lines.GetRange(_next, _lines.Count - _next).ToArray());
            }
        }

        public override string ToString()
        {
            lock (_lines)
            {
                return string.Join("\n", _lines.ToArray());
            }
        }
    }

    /// <summary>
    /// A thread with a message loop, where the program's controls live as on its UI thread.
    /// </summary>
    internal static class UiThread
    {
        private static readonly Control Control = Start();

        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        private static Control Start()
        {
            // A connection that is never closed: Xvfb resets, and refuses connections for a moment, whenever
            // its last client leaves, as the display lookup of System.Drawing does before WinForms opens it.
            Rig.WaitUntil(() => XOpenDisplay(IntPtr.Zero) != IntPtr.Zero);
            Control control = null;
            Exception error = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                try
                {
                    control = new Control();
                    var handle = control.Handle;
                }
                catch (Exception ex)
                {
                    // Handed to the waiting test, which would otherwise wait for ever.
                    error = ex;
                    return;
                }
                finally
                {
                    ready.Set();
                }
                Application.Run();
            });
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            if (error != null)
                throw new InvalidOperationException("The UI thread could not start", error);
            return control;
        }

        public static T Run<T>(Func<T> func)
        {
            return (T)Control.Invoke(func);
        }
    }

    /// <summary>
    /// The adapter as the program joins it, with the PLC stand-in (a copy of the example Plc.xml),
    /// a data directory of its own and the server stand-in on 127.0.0.1:9000.
    /// </summary>
    internal class Rig : IDisposable
    {
        public static readonly byte[] PasswordHash = Connector.EncryptPassword("secret");

        public readonly string DataDirectory = Path.Combine(Path.GetTempPath(), "adapter-test-" + Guid.NewGuid().ToString("N"));
        public readonly string PlcFile;
        public readonly Lines Output = new Lines();
        public Server Server;
        public Adapter Adapter;

        public Rig(string serverPassword = "secret", bool withServer = true)
        {
            Directory.CreateDirectory(DataDirectory);
            AdapterSettings.Instance.DataDirectory = DataDirectory;
            AdapterSettings.Instance.ServerHost = "127.0.0.1";
            AdapterSettings.Instance.LocalVisu = null;
            PlcFile = Path.Combine(DataDirectory, "Plc.xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plc.xml"), PlcFile);
            Environment.SetEnvironmentVariable("TWINCAT_PLC", PlcFile);
            if (withServer)
                Server = StartServer(serverPassword, Constants.CommunicationPort, Output);
        }

        public static Server StartServer(string password, int port, TextWriter output, int pingInterval = Server.PingInterval)
        {
            var server = new Server(password, port, output, pingInterval);
            server.Start();
            return server;
        }

        public Adapter StartAdapter(byte[] passwordHash, string netId = "5.12.34.56.1.1", int port = 801)
        {
            Adapter = UiThread.Run(() => new Adapter(123, null, passwordHash, netId, port));
            Adapter.Start();
            return Adapter;
        }

        /// <summary>Starts the adapter and waits for the symbols that follow a full handshake.</summary>
        public Adapter Connect()
        {
            StartAdapter(PasswordHash);
            Output.WaitFor("Symbols (");
            return Adapter;
        }

        public void EditPlc(string from, string to)
        {
            var text = File.ReadAllText(PlcFile);
            Assert.Contains(from, text);
            File.WriteAllText(PlcFile, text.Replace(from, to));
        }

        public static void WaitUntil(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            if (Adapter != null)
                Adapter.Stop();
            if (Server != null)
                Server.Stop();
            try
            {
                Directory.Delete(DataDirectory, true);
            }
            catch (IOException)
            {
                // a file still open; the folder stays in the temp directory
            }
        }
    }
}
