// Stand-in for the cloud visualization server, built on the adapter's own CommunicatorBase,
// messages and DefaultKeyExchange. It listens on 127.0.0.1, runs the handshake (key exchange, the
// server's password proof, then the adapter's, then Ready), prints each message it receives as
// one line, pings every 30 s, and sends a message for each command given to Execute.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Awesome;
using Awesome.Communication;
using Awesome.Communication.Data;
using Awesome.Communication.Messages;
using Awesome.Communication.Security;
using Awesome.Data;

namespace CloudServer
{
    /// <summary>
    /// Keeps one adapter at a time: each accepted socket replaces _connection, and the ping timer
    /// and Execute copy that field to a local before they test and use it. The tags command numbers
    /// its definitions from 1 in the order given and keeps them in _tags. Both write and the
    /// printing of received tag values look up _tags, so values print by symbol only after a tags
    /// command in the same run, and otherwise as id and hex bytes. A failing command, such as write
    /// of a symbol not in _tags, is caught and printed with the usage text.
    /// </summary>
    public class Server
    {
        private const string AuthAlgorithm = "SHA1";
        public const int PingInterval = 30000;

        private readonly byte[] _passwordHash;
        private readonly bool _askPassword;
        private readonly TcpListener _listener;
        private readonly TextWriter _output;
        private readonly int _pingInterval;
        private Timer _pingTimer;
        private Connection _connection;
        private uint _nextHttpNumber = 1;
        private List<TagDefinition> _tags = new List<TagDefinition>();

        /// <param name="password">The adapter's password; empty asks for none.</param>
        /// <param name="pingInterval">Milliseconds between pings; Timeout.Infinite sends none.</param>
        public Server(string password, int port, TextWriter output, int pingInterval = PingInterval)
        {
            _pingInterval = pingInterval;
            _askPassword = !string.IsNullOrEmpty(password);
            _passwordHash = Connector.EncryptPassword(password);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _output = output;
        }

        public void Start()
        {
            _listener.Start();
            _listener.BeginAcceptSocket(OnAccept, null);
            _pingTimer = new Timer(Ping, null, _pingInterval, _pingInterval);
            Print("Listening on {0}", _listener.LocalEndpoint);
        }

        public void Stop()
        {
            _pingTimer.Dispose();
            _listener.Stop();
            if (_connection != null)
                _connection.Close();
        }

        private void OnAccept(IAsyncResult result)
        {
            try
            {
                var socket = _listener.EndAcceptSocket(result);
                Print("Adapter connected from {0}", socket.RemoteEndPoint);
                var connection = new Connection(this, socket);
                _connection = connection;
                connection.Start();
                _listener.BeginAcceptSocket(OnAccept, null);
            }
            catch (ObjectDisposedException)
            {
                // stopped
            }
            catch (Exception ex)
            {
                Print("Accept failed: {0}", ex.Message);
                _listener.BeginAcceptSocket(OnAccept, null);
            }
        }

        private void Ping(object state)
        {
            var connection = _connection;
            if (connection != null && !connection.Closed)
                PingMessage.Send(connection);
        }

        internal void Print(string format, params object[] args)
        {
            lock (_output)
            {
                _output.WriteLine(args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args));
                _output.Flush();
            }
        }

        #region Received messages
        internal void Handle(Connection connection, Message message)
        {
            if (message is HelloMessage)
            {
                var hello = (HelloMessage)message;
                Print("Hello: project {0}, MAC {1}, connector {2} {3}, vendor {4}, device {5}, project name {6}, local visu {7}",
                    hello.ProjectId, BitConverter.ToString(hello.MacAddress), hello.ConnectorType, hello.ConnectorVersion,
                    hello.VendorName, hello.DeviceName, hello.ProjectName, hello.LocalVisu);
                if (!_askPassword)
                    ReadyMessage.Send(connection);
            }
            else if (message is AuthentificationMessage)
            {
                HandleAuthentification(connection, (AuthentificationMessage)message);
            }
            else if (message is SymbolsMessage)
            {
                var symbols = ((SymbolsMessage)message).Symbols;
                Print("Symbols ({0}): {1}", symbols.Count, string.Join(", ",
                    symbols.Select(s => string.Format("{0} {1}[{2}]", s.Name, s.DataType, s.Length)).ToArray()));
            }
            else if (message is ClearSymbolsMessage)
            {
                Print("ClearSymbols");
            }
            else if (message is TagValueMessage)
            {
                Print("TagValues: {0}", string.Join(", ", ((TagValueMessage)message).Values.Select(Decode).ToArray()));
            }
            else if (message is LoggedValuesMessage || message is LogFileMessage)
            {
                Print("{0}: {1}", message.GetType().Name.Replace("Message", ""), Text(((BlobMessage)message).Stream));
            }
            else if (message is HttpMessagePart)
            {
                var part = (HttpMessagePart)message;
                Print("HttpPart #{0} [{1}]: {2}", part.MessageNumber, part.Flags,
                    Text(new MemoryStream(part.Data.Array, part.Data.Offset, part.Data.Count)));
            }
            else if (message is HttpMessage)
            {
                var http = (HttpMessage)message;
                Print("Http #{0}: {1}", http.MessageNumber, Text(http.Stream));
            }
            else if (message is FileBrowseMessage)
            {
                var browse = (FileBrowseMessage)message;
                Print("FileBrowse #{0}: {1}", browse.RequestIndex, string.Join(", ", browse.Files.Select(f =>
                    f.IsFolder ? string.Format("{0}/ ({1})", f.Name, f.ChildrenCount) : string.Format("{0} ({1} bytes)", f.Name, f.Size)).ToArray()));
            }
            else if (message is FileTransferMessage)
            {
                var transfer = (FileTransferMessage)message;
                Print("FileTransfer #{0} [{1}]: {2}", transfer.RequestIndex, transfer.Flags, Text(new MemoryStream(transfer.Data)));
            }
            else if (message is FileErrorMessage)
            {
                var error = (FileErrorMessage)message;
                Print("FileError #{0}: {1} {2}", error.RequestIndex, error.Error, error.ErrorDescription);
            }
            else
            {
                Print("{0}", message.GetType().Name);
            }
        }

        private void HandleAuthentification(Connection connection, AuthentificationMessage message)
        {
            if (message.IsPasswordRequest)
            {
                // The server's proof goes first, so the adapter is authenticated before Ready.
                Print("Authentification: adapter asks for the server's proof");
                AuthentificationMessage.SendPassword(connection, _passwordHash, AuthAlgorithm);
                if (_askPassword)
                    AuthentificationMessage.SendRequest(connection, AuthAlgorithm);
            }
            else if (message.IsPasswordIncorrect)
            {
                Print("Authentification: adapter says the server's proof is incorrect");
            }
            else if (message.MatchPassword(connection, _passwordHash))
            {
                Print("Authentification: adapter's proof is correct");
                ReadyMessage.Send(connection);
            }
            else
            {
                Print("Authentification: adapter's proof is incorrect");
                AuthentificationMessage.SendIncorrect(connection, AuthAlgorithm);
            }
        }

        private string Decode(TagRawValue value)
        {
            var tag = _tags.FirstOrDefault(t => t.Id == value.Id);
            if (tag == null)
                return string.Format("{0}={1}", value.Id, BitConverter.ToString(value.Data));
            return string.Format(CultureInfo.InvariantCulture, "{0}={1}", tag.SymbolOrFormula, DataHelper.ConvertValueFromRaw(value.Data, tag.DataType));
        }

        private static string Text(Stream stream)
        {
            stream.Position = 0;
            return new StreamReader(stream, Encoding.Default).ReadToEnd().Replace("\r", "").TrimEnd('\n').Replace("\n", " | ");
        }
        #endregion

        #region Commands
        public const string Usage = "Commands: tags <symbol>:<DataType>[:<LogType>[:<LogValue>]] ... | write <symbol> <value> | " +
            "time [<UTC yyyy-MM-ddTHH:mm:ss>] | switch <IPv4> <port> | clearlog | logfile | http <proxy index> <path> | " +
            "params [<name>] | file <FileRequestType> [<path> [<new path or upload text>]] | ready | quit";

        /// <summary>
        /// Sends the message one command line stands for.
        /// </summary>
        public void Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var connection = _connection;
            if (words.Length == 0)
                return;
            if (connection == null || connection.Closed)
            {
                Print("No adapter connected");
                return;
            }

            try
            {
                switch (words[0])
                {
                    case "tags": SendTags(connection, words.Skip(1)); break;
                    case "write": SendWrite(connection, words[1], string.Join(" ", words.Skip(2).ToArray())); break;
                    case "time":
                        var time = words.Length > 1 ? DateTime.Parse(words[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal) : DateTime.UtcNow;
                        connection.Send(new TimeSyncMessage { TimeUtc = time });
                        break;
                    case "switch":
                        connection.Send(new SwitchServerMessage { NewAddress = IPAddress.Parse(words[1]).GetAddressBytes(), NewPort = ushort.Parse(words[2]) });
                        break;
                    case "clearlog": connection.Send(new ClearLoggersMessage()); break;
                    case "logfile": connection.Send(new LogFileMessage()); break;
                    case "http": SendHttp(connection, byte.Parse(words[1]), words[2]); break;
                    case "params": ParamRequestMessage.Send(connection, words.Length > 1 ? words[1] : null); break;
                    case "file": SendFileRequest(connection, words); break;
                    case "ready": ReadyMessage.Send(connection); break;
                    default: Print(Usage); return;
                }
                Print("Sent {0}", line);
            }
            catch (Exception ex)
            {
                Print("{0} failed: {1}. {2}", words[0], ex.Message, Usage);
            }
        }

        private void SendTags(Connection connection, IEnumerable<string> definitions)
        {
            var message = new TagDefinitionMessage();
            foreach (var definition in definitions)
            {
                var parts = definition.Split(':');
                message.TagDefinitions.Add(new TagDefinition
                {
                    Id = message.TagDefinitions.Count + 1,
                    SymbolOrFormula = parts[0],
                    DataType = (DataType)Enum.Parse(typeof(DataType), parts[1], true),
                    LogType = parts.Length > 2 ? (LogType)Enum.Parse(typeof(LogType), parts[2], true) : LogType.NoLogging,
                    LogValue = parts.Length > 3 ? float.Parse(parts[3], CultureInfo.InvariantCulture) : -1
                });
            }
            _tags = message.TagDefinitions;
            connection.Send(message);
        }

        private void SendWrite(Connection connection, string symbol, string value)
        {
            var tag = _tags.First(t => t.SymbolOrFormula == symbol);
            var message = new TagValueMessage();
            message.Values.Add(new TagRawValue { Id = tag.Id, Data = DataHelper.ConvertValueToRaw(value, tag.DataType) });
            connection.Send(message);
        }

        private void SendHttp(Connection connection, byte proxyIndex, string path)
        {
            var message = new HttpMessage(_nextHttpNumber++) { ProxyIndex = proxyIndex };
            var request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nAccept: */*\r\n\r\n");
            message.Stream.Write(request, 0, request.Length);
            connection.Send(message);
        }

        private static void SendFileRequest(Connection connection, string[] words)
        {
            var type = (FileRequestType)Enum.Parse(typeof(FileRequestType), words[1], true);
            string path = words.Length > 2 ? words[2] : null;
            string third = words.Length > 3 ? string.Join(" ", words.Skip(3).ToArray()) : null;
            var request = new FileRequestMessage(type, path, type == FileRequestType.Upload ? null : third);
            connection.Send(request);
            if (type == FileRequestType.Upload)
            {
                connection.Send(new FileTransferMessage
                {
                    RequestIndex = request.RequestIndex,
                    Flags = FileTransferFlags.StartMessage | FileTransferFlags.EndMessage,
                    Data = Encoding.UTF8.GetBytes(third ?? string.Empty)
                });
            }
        }
        #endregion
    }

    /// <summary>
    /// One adapter's connection: the server's end of the same channel the adapter runs.
    /// </summary>
    internal class Connection : CommunicatorBase
    {
        private readonly Server _server;

        public Connection(Server server, Socket socket)
        {
            _server = server;
            _socket = socket;
        }

        public bool Closed { get; private set; }

        public void Start()
        {
            StartSecureCommunication();
        }

        public void Close()
        {
            _socket.Close();
        }

        /// <summary>
        /// The adapter sends a 4-byte version before the key exchange.
        /// </summary>
        protected override KeyExchangeResult PerformKeyExchange()
        {
            DefaultKeyExchange.Receive(_socket, 4);
            return DefaultKeyExchange.Perform(_socket);
        }

        protected override void OnMessageReceived(object sender, MessageEventArgs e)
        {
            _server.Handle(this, e.Message);
        }

        protected override void OnConnectionInterupt()
        {
            if (Closed)
                return;
            Closed = true;
            _server.Print("Adapter disconnected");
        }
    }
}
