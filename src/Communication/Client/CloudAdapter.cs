/*
 * Keeps a TCP connection from a device adapter to a server and carries the adapter's side of the
 * protocol: a hello, optional mutual password authentication, then symbols, tag definitions, tag
 * values, logged values, proxied HTTP traffic, file operations, time sync and parameter lists.
 * Start arms an offline timer and calls Connect. Every failure or interruption goes through
 * OnConnectionInterupt, which schedules Connect again after five seconds while the adapter is
 * running. OnMessageReceived dispatches incoming messages. Every sent or received message pushes
 * back a 60-second idle timer whose expiry forces a reconnect. A background thread sends dirty tag
 * values once per second, and subclasses supply device identity, symbols, tag writes and
 * parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using Awesome.Communication.Messages;
using Awesome.Communication.Data;
using Awesome.Data;
using System.IO;
using System.Net;

namespace Awesome.Communication.Client
{
    /// <summary>
    /// Connects to an AnyViz.Server and implements the Cloud Adapter Protocol
    /// </summary>
    public abstract class CloudAdapter : CommunicatorBase, IChannelBase
    {
        /// <summary>
        /// Serves both as the one-shot delay before offline work starts and as the period of the
        /// idle timer that forces a reconnect.
        /// </summary>
        private const int MAX_IDLE_TIME = 60000; // submit no data for 60 seconds => check states

        /// <summary>
        /// Passed with every authentication request, password transfer and rejection, so both sides
        /// agree on the hash.
        /// </summary>
        private const string AuthAlgorithm = "SHA1";

        /// <summary>
        /// Stop clears it, which ends the cyclic sender loop and stops OnConnectionInterupt from
        /// scheduling reconnects.
        /// </summary>
        private volatile bool _isRunning; // must be marked volatile, because it is changed from another thread
        /// <summary>
        /// Created by SetTagConfig only when it is null or has ended, so at most one sender loop
        /// runs at a time.
        /// </summary>
        private Thread _sendChangedValueThread;

        public bool Connected { get; private set; }
        public int? ProjectId { get; private set; }
        public string CustomerPortalId { get; private set; }
        /// <summary>
        /// True at connect time when no password is configured. Otherwise it turns true only after
        /// the server's password matches, and until then non-authentication messages just trigger a
        /// new request.
        /// </summary>
        public bool Authentificated { get; private set; }

        /// <summary>
        /// A null password turns authentication off entirely: Connect treats the connection as
        /// authenticated and ready at once.
        /// </summary>
        private readonly byte[] _password;
        /// <summary>
        /// When null, SendHello derives the MAC address from the socket's local endpoint instead.
        /// </summary>
        private readonly byte[] _macAddress;

        protected abstract string VendorName { get; }
        protected abstract string DeviceName { get; }
        protected abstract string ProjectName { get; }
        protected abstract ConnectorType ConnectorType { get; }
        protected abstract string[] LocalVisuUris { get; }
        protected abstract IEnumerable<ConnectorSymbol> GetSymbols();
        protected abstract void OnRegisterTags(IEnumerable<TagDefinition> tagDefinitions);
        protected abstract void WriteTagValue(TagDefinition tagDefinition, byte[] rawValue);
        protected abstract IEnumerable<Parameter> OnParamsRequested(string name);


        /// <summary>
        /// Set by SwitchServer. While non-null, GetEndPoint connects to its address and port
        /// instead of resolving the host name, and OnConnectionInterupt drops it after more than
        /// five failed attempts.
        /// </summary>
        protected SwitchServerMessage _switchMessage;
        /// <summary>
        /// Set once a SymbolsMessage has finished sending; ConfigExchangeRequired sends symbols
        /// again while it is false.
        /// </summary>
        protected bool _symbolsSent;

        private Reconnector _reconnector = new Reconnector();
        /// <summary>
        /// Schedules a single delayed call of a reconnect method; IsActive is true exactly while
        /// one is pending.
        /// </summary>
        private class Reconnector : IDisposable
        {
            private Timer _reconnectTimer;

            public void Start(ReconnectMethod targetMethod)
            {
                if (IsActive)
                    return;

                // Fires once after 5000 ms; Timeout.Infinite as the period keeps it from
                // repeating.
                _reconnectTimer = new Timer(OnReconnect, targetMethod, 5000, Timeout.Infinite);
            }

            private void OnReconnect(object state)
            {
                try
                {
                    // The timer is cleared before the target runs because a failing Connect calls
                    // OnConnectionInterupt, which skips scheduling while IsActive is still true;
                    // with the order reversed, no further attempt would ever be made.
                    _reconnectTimer.Dispose();
                    _reconnectTimer = null;
                    ReconnectMethod targetMethod = state as ReconnectMethod;
                    targetMethod();
                }
                catch (Exception ex)
                {
                    Log.Error("Error handing reconnect", ex);
                }
            }

            public bool IsActive
            {
                get { return _reconnectTimer != null; }
            }

            #region IDisposable Members

            public void Dispose()
            {
                if (_reconnectTimer != null)
                    _reconnectTimer.Dispose();
                _reconnectTimer = null;
            }

            #endregion

            public delegate void ReconnectMethod();
        }

        /// <summary>
        /// Encrypts the plain-text password with Connector.EncryptPassword and forwards it to the
        /// byte-array constructor.
        /// </summary>
        public CloudAdapter(int? projectId, string customerPortalId, string password, byte[] macAddress)
            : this(projectId, customerPortalId, Connector.EncryptPassword(password), macAddress)
        {
        }

        public CloudAdapter(int? projectId, string customerPortalId, byte[] password, byte[] macAddress)
        {
            this.ProjectId = projectId;
            this.CustomerPortalId = customerPortalId;
            _password = password;
            _macAddress = macAddress;
        }

        /// <summary>
        /// Keyed by each definition's SymbolOrFormula. Registration, value notification, marking
        /// dirty and the cyclic sender all lock the dictionary itself.
        /// </summary>
        private Dictionary<string, RegisteredTag> _registeredTags = new Dictionary<string, RegisteredTag>();
        public int NumberOfTags { get { return _registeredTags.Count; } }

        public DateTime? ConnectedSince
        {
            // Returns null while disconnected, so a caller never sees a stale connection time.
            get { return Connected ? (DateTime?)_connectedSince : null; }
        }

        protected IEnumerable<TagDefinition> TagDefinitions
        {
            get
            {
                // The lock is held across the yield, so the dictionary stays locked until the
                // caller finishes or disposes the enumeration.
                lock (_registeredTags)
                {
                    foreach (var item in _registeredTags.Values)
                    {
                        yield return item.TagDefinition;
                    }
                }
            }
        }

        public virtual void Start()
        {
            _isRunning = true;
            if (_workOfflineTimer == null)
            {
                // If the server sends no tag definitions within 60 seconds, StartOfflineWork loads
                // the backed-up configuration. It is created only once; HandleTagDefinitionMessage
                // cancels it.
                _workOfflineTimer = new Timer(StartOfflineWork, null, MAX_IDLE_TIME, Timeout.Infinite);
            }
            Connect();
        }

        public virtual void Stop()
        {
            try
            {
                // Cleared first so that the interruption raised by closing the socket does not
                // schedule a reconnect, and so the sender thread leaves its loop.
                _isRunning = false;
                if (_reconnector != null)
                    _reconnector.Dispose();
                if (Connected)
                    _socket.Close();
                CancelWorkOfflineTimer();
                StopIdleTimer();
                Log.Info("Disconnected from server");
            }
            catch (Exception ex)
            {
                Log.Warn("Error disconnecting from server", ex);
            }
        }

        /// <summary>
        /// Values for symbols that are not registered are dropped. The dictionary lock is released
        /// before the tag lock is taken, and the per-tag lock serializes the update with
        /// SendChangedValues, which reads and cleans the tag under the same lock.
        /// </summary>
        public void NotifyValueChanged(string symbolName, object value)
        {
            RegisteredTag tag;
            lock (_registeredTags)
            {
                if (!_registeredTags.TryGetValue(symbolName, out tag))
                    return; // not registered
            }

            lock (tag)
            {
                tag.UpdateValueIfNew(value);
            }
        }

        /// <summary>
        /// Reports the subclass's symbols and records their number in SymbolCount. An empty list
        /// sends a ClearSymbolsMessage instead of an empty SymbolsMessage.
        /// </summary>
        public void SendSymbols()
        {
            SymbolsMessage message = new SymbolsMessage();
            message.Symbols = new List<ConnectorSymbol>(GetSymbols());
            this.SymbolCount = message.Symbols.Count;
            if (message.Symbols.Count == 0)
            {
              Send(new ClearSymbolsMessage());
              return;
            }
            Send(message);
        }

        public int SymbolCount;


        [DllImport("coredll.dll", SetLastError = true)]
        static extern bool SetSystemTime(ref SYSTEMTIME lpSystemTime);
    
        /// <summary>
        /// Loads logfile content
        /// </summary>
        /// <returns>log content. null, if no log file exists</returns>
        protected virtual string LoadLogFile()
        {
            // The default reports no log file, so a log request is answered with a message whose
            // text is null.
            return null;
        }

        /// <summary>
        /// Marks the connection lost, stops the idle timer and, while running, schedules one
        /// reconnect. It also starts logging values locally and counts failed attempts.
        /// </summary>
        protected override void OnConnectionInterupt()
        {
            if (Connected)
            {
                // The time is recorded only on the change from connected, so repeated failed
                // attempts keep the first interruption time that ConfigExchangeRequired measures
                // against.
                _connectionInterrupedSince = DateTime.Now;
                Connected = false;
            }
            StopIdleTimer();

            // no reconnect, when we are stopped
            if (!_isRunning)
                return;

            // The lock makes sure concurrent interruptions, from a socket error and an idle
            // timeout for example, leave at most one pending reconnect.
            lock (_reconnector)
            {
                if (_reconnector.IsActive)
                    return;

                _reconnector.Start(Connect);
            }

            // Values are persisted locally while disconnected; a successful Connect stops this,
            // and OnConnectionReady uploads what was stored.
            LoggedValuePersistor.Start();
            ++_numberOfConnectionAttempts;

            // The counter is reset on each successful connect. On the sixth consecutive failure
            // the switch target is dropped, so the next attempt resolves the host name again.
            if (_numberOfConnectionAttempts > 5 && _switchMessage != null)
            {
                _switchMessage = null; // fallback to Original Hostname. Maybe IP has changed
            }
        }

        private DateTime _connectionInterrupedSince;

        protected override void OnSendComplete(Message message)
        {
            base.OnSendComplete(message);
            if (message is SymbolsMessage) _symbolsSent = true;
            // Each completed send also pushes back the idle timeout.
            StartIdleTimer();
        }

        #region Offline Work
        private Timer _workOfflineTimer;
        /// <summary>
        /// Runs once on a timer thread. When a backup exists, its tags are registered, which also
        /// starts the sender thread, and local logging begins without a server.
        /// </summary>
        private void StartOfflineWork(object state)
        {
            try
            {
                var tagDefinitions = TagConfigBackUp.Read();
                if (tagDefinitions != null)
                {
                    SetTagConfig(tagDefinitions);
                    LoggedValuePersistor.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error starting offline work", ex);
            }
        }
        #endregion

        int _numberOfConnectionAttempts = 0;
        private Timer _idleTimer;

        /// <summary>
        /// Order matters: open the socket, secure it, mark connected, stop local logging, decide
        /// authentication, then say hello. Any exception closes the socket and goes through
        /// OnConnectionInterupt, which schedules the next try.
        /// </summary>
        private void Connect()
        {
            try
            {
                _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ep = GetEndPoint();
                try
                {
                    // Only a SocketException on the standard port triggers one retry on the same
                    // address with the alternative port; failures from that retry reach the outer
                    // handler.
                    _socket.Connect(ep);
                }
                catch (SocketException)
                {
                    // switch port. maybe we are behind a firewall
                    _socket.Connect(new IPEndPoint(ep.Address, Constants.CommunicationPortAlt));
                    Log.Info("Switched to alternative port, because standard port seems to be blocked");
                }
                StartSecureCommunication();
                Connected = true;
                _numberOfConnectionAttempts = 0;
                LoggedValuePersistor.Stop();
                Log.Info("Successfully connected to server");
                // Set before Hello: the server's answer may be handled before SendHello returns.
                Authentificated = _password == null;
                SendHello();
                // Without a password the session is ready at once. With one, the adapter asks the
                // server to authenticate, and the server's ReadyMessage later leads to
                // OnConnectionReady.
                if (_password == null)
                {
                    OnConnectionReady();
                }
                else
                {
                    AuthentificationMessage.SendRequest(this, AuthAlgorithm);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Connection to server could not be establised", ex);
                if (_socket != null)
                    _socket.Close();
                OnConnectionInterupt();
            }
        }

        /// <summary>
        /// Sends symbols only when ConfigExchangeRequired says so. It marks every tag dirty so the
        /// next cyclic pass resends all current values, then uploads values logged while offline.
        /// </summary>
        protected virtual void OnConnectionReady()
        {
            if (ConfigExchangeRequired())
                SendSymbols();
            MarkAllValuesDirty();
            SendLoggedValues();
        }

        private void MarkAllValuesDirty()
        {
            lock (_registeredTags)
            {
                foreach (var tag in _registeredTags.Values)
                {
                    tag.MarkDirty();
                }
            }
        }

        /// <summary>
        /// Returns true after an interruption longer than 30 seconds, with no tags registered, or
        /// with symbols not yet sent. Example: a 10-second drop with tags registered and symbols
        /// sent returns false; at 31 seconds it returns true. On the first connect the interruption
        /// time is still DateTime.MinValue, so the first check already returns true.
        /// </summary>
        private bool ConfigExchangeRequired()
        {
            // only, if we are not inside a simple reconnect. Otherwise template will available
            if (DateTime.Now.Subtract(_connectionInterrupedSince).TotalSeconds > 30)
                return true;
            
            // or if we have no tags or symbols, registered (can be everything OnConnect, when we don't write state on reconnect)
            if (_registeredTags.Count == 0)
                return true;
            // or if we have not sent symbols, yet
            if (!_symbolsSent)
                return true;
            return false;
        }

        /// <summary>
        /// A pending switch message wins. Otherwise the first IPv4 address of the resolved host is
        /// used with the standard port, and a host with no IPv4 address throws, which Connect
        /// handles as a failed attempt.
        /// </summary>
        protected virtual IPEndPoint GetEndPoint()
        {
            IPAddress hostIpAddress;
            if (_switchMessage != null)
            {
                hostIpAddress = new IPAddress(_switchMessage.NewAddress);
                return new IPEndPoint(hostIpAddress, _switchMessage.NewPort);
            }


            IPHostEntry hostEntry = GetServerHostEntry();
            foreach (IPAddress address in hostEntry.AddressList)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    return new IPEndPoint(address, Constants.CommunicationPort);
            }
            throw new Exception("No valid IPv4 Adress found. Hostname could not be resolved: " + hostEntry.HostName);
        }

        private IPHostEntry GetServerHostEntry()
        {
            // Without a customer portal id the default server host is resolved; otherwise a host
            // name built from the id is resolved.
            if (String.IsNullOrEmpty(CustomerPortalId))
                return Dns.GetHostEntry(Constants.AnyVizServerHost);

            string servername = CustomerPortalId + ".adapter-portal.example";
            return Dns.GetHostEntry(servername);
        }

        /// <summary>
        /// Sends all changed values to the server once per second.
        /// </summary>
        private void CyclicSendChangedValues()
        {
            // The flag is checked once per second, so after Stop the thread ends within about one
            // sleep interval.
            while (_isRunning)
            {
                Thread.Sleep(1000);
                // The dictionary lock is held for the whole pass, so tag registration cannot
                // replace the set while values are being collected.
                lock (_registeredTags)
                {
                    SendChangedValues();
                }
            }
        }

        /// <summary>
        /// Collects every dirty tag into one TagValueMessage, converting each value to raw bytes
        /// for its data type and marking it clean under the tag's lock. Nothing is sent while
        /// disconnected or when no tag is dirty, and errors are logged.
        /// </summary>
        private void SendChangedValues()
        {
            if (!Connected) return;
            try
            {
              TagValueMessage message = new TagValueMessage();
              foreach (var item in _registeredTags.Values)
              {
                  if (item.IsDirty)
                  {
                      lock (item)
                      {
                          TagRawValue value = new TagRawValue();
                          value.Id = item.TagDefinition.Id;
                          value.Data = DataHelper.ConvertValueToRaw(item.Value, item.TagDefinition.DataType);
                          message.Values.Add(value);
                          item.MarkClean();
                      }
                  }
              }
              if (message.Values.Count == 0)
                  return;
              Send(message);
            }
            catch (Exception ex)
            {
                Log.Error("Error sending changed values", ex);
            }
        }

        protected override void OnMessageReceived(object sender, MessageEventArgs e)
        {
            // Authentication messages are always handled. Before authentication, every other
            // message is dropped and answered with a new authentication request.
            if (e.Message is AuthentificationMessage)
            {
                HandleAuthentificationMessage(e.Message as AuthentificationMessage);
            }
            else if (!Authentificated)
            {
                AuthentificationMessage.SendRequest(this, AuthAlgorithm);
            }
            else if (e.Message is ReadyMessage)
            {
                OnConnectionReady();
            }
            else if (e.Message is TagDefinitionMessage)
            {
                HandleTagDefinitionMessage(e.Message as TagDefinitionMessage);
            }
            else if (e.Message is ClearLoggersMessage)
            {
                LoggedValuePersistor.ClearLogs();
            }
            else if (e.Message is SwitchServerMessage)
            {
                SwitchServer(e.Message as SwitchServerMessage);
            }
            else if (e.Message is TagValueMessage)
            {
                HandleTagValues(e.Message as TagValueMessage);
            }
            else if (e.Message is TimeSyncMessage)
            {
                HandleTimeSync(e.Message as TimeSyncMessage);
            }
            else if (e.Message is Messages.HttpMessage)
            {
                HandleHttpMessage(e.Message as HttpMessage);
            }
            else if(e.Message is FileRequestMessage)
            {
                HandleFileRequest(e.Message as FileRequestMessage);
            }
            else if (e.Message is FileTransferMessage)
            {
                FileTransfer.HandleFileTransfer(e.Message as FileTransferMessage);
            }
            else if (e.Message is ParamRequestMessage)
            {
                HandleParamRequestMessage(e.Message as ParamRequestMessage);
            }
            else if (e.Message is LogFileMessage)
            {
                SendLogFileToServer();
            }
            // Any received message, whether handled or not, pushes back the idle timeout.
            StartIdleTimer();
        }

      /// <summary>
      /// Sends the subclass's log file content in reply to the server's request.
      /// </summary>
      private void SendLogFileToServer()
      {
          LogFileMessage message = new LogFileMessage();
          message.Text = LoadLogFile();
          Send(message);
      }

      /// <summary>
      /// A password request is answered with the adapter's password. A password transfer is checked
      /// against the adapter's own password; on a mismatch a rejection is sent and the adapter
      /// stays unauthenticated.
      /// </summary>
      private void HandleAuthentificationMessage(AuthentificationMessage message)
      {
          if (message.IsPasswordRequest)
          {
              AuthentificationMessage.SendPassword(this, _password, AuthAlgorithm);
              return;
          }
          if (message.IsPasswordTransfer)
          {
              if (!message.MatchPassword(this, _password))
              {
                  Log.Warn("Password supplied by server is incorrect");
                  AuthentificationMessage.SendIncorrect(this, AuthAlgorithm);
                  return;
              }
              Log.Info("Server has authenticated successfully");
              Authentificated = true;
          }
      }

      /// <summary>
      /// Server-supplied definitions cancel offline work, replace the registered tags and are
      /// backed up, so a later start without a server can register the same tags.
      /// </summary>
      private void HandleTagDefinitionMessage(TagDefinitionMessage message)
      {
          CancelWorkOfflineTimer();
          SetTagConfig(message.TagDefinitions);
          TagConfigBackUp.Write(message.TagDefinitions);
      }

      /// <summary>
      /// Halts the timer before disposing it and clears the field, so repeated calls and a later
      /// Start are harmless.
      /// </summary>
      private void CancelWorkOfflineTimer()
      {
          if (_workOfflineTimer == null)
              return;
          _workOfflineTimer.Change(Timeout.Infinite, Timeout.Infinite);
          _workOfflineTimer.Dispose();
          _workOfflineTimer = null;
      }

      /// <summary>
      /// Replaces the whole tag set under the dictionary lock. A duplicate SymbolOrFormula makes
      /// Dictionary.Add throw ArgumentException before the subclass hears about the new tags.
      /// </summary>
      private void SetTagConfig(IEnumerable<TagDefinition> tagDefinitions)
      {
          lock (_registeredTags)
          {
              _registeredTags.Clear();
              foreach (var item in tagDefinitions)
              {
                  _registeredTags.Add(item.SymbolOrFormula, new RegisteredTag(item));
              }
          }
          // The subclass callback runs outside the dictionary lock.
          OnRegisterTags(tagDefinitions);

          // After Stop and Start the old thread has ended, so a new one is started.
          if (_sendChangedValueThread == null || !_sendChangedValueThread.IsAlive)
          {
              _sendChangedValueThread = new Thread(CyclicSendChangedValues);
              _sendChangedValueThread.Start();
          }

      }

      /// <summary>
      /// Stores the new target and then drops the connection; the reconnect that follows uses the
      /// stored address through GetEndPoint.
      /// </summary>
      private void SwitchServer(SwitchServerMessage switchServerMessage)
      {
          _switchMessage = switchServerMessage;
          Reconnect();
      }

      /// <summary>
      /// The finally block makes sure the interruption handling, and with it the reconnect, runs
      /// even if closing the socket throws.
      /// </summary>
      private void Reconnect()
      {
          try
          {
              lock (_socket)
              {
                  _socket.Close();
              }
          }
          finally
          {
              OnConnectionInterupt();
          }
      }
        /// <summary>
        /// Forwards each value from the server to the tag with the same id.
        /// </summary>
        private void HandleTagValues(TagValueMessage message)
        {
            foreach (var item in message.Values)
            {
                WriteTagValue(item);
            }
        }

      /// <summary>
      /// Searches the registered tags for the first with a matching id and hands its definition and
      /// raw bytes to the subclass. Ids with no registered tag are ignored.
      /// </summary>
      private void WriteTagValue(TagRawValue item)
      {
          foreach (RegisteredTag tag in _registeredTags.Values)
          {
              if (tag.TagDefinition.Id != item.Id)
                  continue;

              WriteTagValue(tag.TagDefinition, item.Data);
              return;
          }
      }

      /// <summary>
      /// Sets the system clock from the server's time through the native SetSystemTime call; its
      /// result is not checked.
      /// </summary>
      private void HandleTimeSync(TimeSyncMessage timeSyncMessage)
      {
          SYSTEMTIME st = timeSyncMessage.ToSystemTime();
          SetSystemTime(ref st);
      }

      internal struct PendingHttpRequest
      {
          public uint MessageNumber;
      }

      /// <summary>
      /// ProxyIndex selects one of the local visualization URIs. An index out of range, or an
      /// exception while starting the proxy, is answered with an error that carries the request's
      /// message number so the server can match it. HttpProxy later calls back SendHttpResponse or
      /// SendHttpError.
      /// </summary>
      private void HandleHttpMessage(Messages.HttpMessage httpMessage)
      {
          PendingHttpRequest state;
          state = new PendingHttpRequest();
          state.MessageNumber = httpMessage.MessageNumber;
          try
          {
              if (httpMessage.ProxyIndex >= LocalVisuUris.Length)
              {
                  Log.Warn("Invalid proxy index {0} for http message. Local visu URLs({1}): {2}", 
                      httpMessage.ProxyIndex, LocalVisuUris.Length, String.Join(", ", LocalVisuUris));
                  SendHttpError(state, null);
                  return;
              }
              HttpProxy.Start(LocalVisuUris[httpMessage.ProxyIndex], httpMessage, this);
          }
          catch (Exception ex)
          {
              Log.Warn("Error sending HttpRequest", ex);
              SendHttpError(state, ex);
          }
      }

      /// <summary>
      /// Nothing is sent while disconnected, and errors while sending the error reply are only
      /// logged.
      /// </summary>
      internal void SendHttpError(PendingHttpRequest state, Exception responseEx)
      {
          try
          {
              if (!Connected)
                  return;
              HttpMessage responseMessage = HttpMessage.CreateErrorMessage(state.MessageNumber);
              Send(responseMessage);
          }
          catch (Exception ex)
          {
              Log.Warn("Error sending HttpResponse error message", ex);
          }
      }

      /// <summary>
      /// The first part holds the status line, the headers and a blank line, flagged StartMessage.
      /// If ContentLength is 0 it is also flagged EndMessage and no body is read. Otherwise the
      /// body follows in parts of up to 2048 bytes, and the final zero-byte read sends an empty
      /// part flagged EndMessage. An unknown length of -1 also takes the body path.
      /// </summary>
      internal void SendHttpResponse(HttpWebResponse response, PendingHttpRequest state)
      {
          try
          {
              if (!Connected)
                  return;

              byte[] buffer;

              using (MemoryStream responseMessageStream = new MemoryStream())
              {
                  using (TextWriter output = new StreamWriter(responseMessageStream))
                  {
                      output.WriteLine("HTTP/{0} {1} {2}", response.ProtocolVersion, (int)response.StatusCode, response.StatusDescription);
                      foreach (string key in response.Headers.AllKeys)
                      {
                          output.WriteLine("{0}: {1}", key, response.Headers[key]);
                      }
                      output.WriteLine();
                      output.Flush();
                      buffer = responseMessageStream.ToArray();
                      SendHttpResponsePart(state.MessageNumber, true, response.ContentLength == 0, buffer, buffer.Length);
                  }
              }


              if (response.ContentLength != 0)
              {
                using (Stream responseStream = response.GetResponseStream())
                {
                    buffer = new byte[2048];
                    // Streaming stops early if the connection drops in the middle of a response.
                    while(Connected)
                    {
                        int bytesRead = responseStream.Read(buffer, 0, buffer.Length);
                        SendHttpResponsePart(state.MessageNumber, false, bytesRead == 0, buffer, bytesRead);
                        if (bytesRead == 0)
                            break;
                    }
                }
              }

          }
          catch (Exception ex)
          {
              Log.Warn("Error sending HttpResponse", ex);
          }
      }

      /// <summary>
      /// Wraps the first length bytes of data as one response part and sets the start and end flags
      /// as requested; a part can carry both.
      /// </summary>
      private void SendHttpResponsePart(uint number, bool isStart, bool isEnd, byte[] data, int length)
      {
          Awesome.Communication.Messages.HttpMessagePart responseMessage = new HttpMessagePart();
          responseMessage.MessageNumber = number;
          responseMessage.Data = new ArraySegment<byte>(data, 0, length);
          if (isStart)
              responseMessage.Flags |= HttpPartFlags.StartMessage;
          if (isEnd)
              responseMessage.Flags |= HttpPartFlags.EndMessage;

          Send(responseMessage);
      }

      protected virtual string ConnectorVersion
      {
          // GetType resolves to the concrete subclass, so the version is taken from the subclass's
          // assembly.
          get { return GetType().Assembly.GetName().Version.ToString(); }
      }

      #region File Transfer
      /// <summary>
      /// Null or empty turns file access off, and HandleFileRequest then ignores requests without
      /// replying.
      /// </summary>
      protected virtual string BrowserPath { get { return null; } }

      private void HandleFileRequest(FileRequestMessage message)
      {
          if (String.IsNullOrEmpty(BrowserPath))
              return;

          try
          {
              // The request path is resolved under BrowserPath before any operation. An illegal
              // path throws and is reported through the catch block below.
              message.Path = CombinePath(message.Path);
              if (message.Type == FileRequestType.Browse)
              {
                  FileBrowseMessage response = new FileBrowseMessage();
                  response.RequestIndex = message.RequestIndex;
                  response.Files = new List<AdapterFileInfo>(FileTransfer.BrowseFiles(message.Path));

                  Send(response);
              }
              else if (message.Type == FileRequestType.Upload)
              {
                  FileTransfer.StartUpload(message, this);
              }
              else if (message.Type == FileRequestType.CancelUpload)
              {
                  FileTransfer.CancelUpload(message);
              }
              else if (message.Type == FileRequestType.Rename)
              {
                  if (File.Exists(message.Path))
                  {
                      // The target name of a rename goes through the same path checks as the
                      // source.
                      File.Move(message.Path, CombinePath(message.NewPath));
                  }
                  else if (Directory.Exists(message.Path))
                  {
                      Directory.Move(message.Path, CombinePath(message.NewPath));
                  }
              }
              else if (message.Type == FileRequestType.Delete)
              {
                  if (File.Exists(message.Path))
                  {
                      File.Delete(message.Path);
                  }
                  else if (Directory.Exists(message.Path))
                  {
                      // Directory.Delete without the recursive flag throws on a non-empty folder,
                      // and that error is reported back to the server.
                      Directory.Delete(message.Path);
                  }
              }
              else if (message.Type == FileRequestType.CreateFolder)
              {
                  Directory.CreateDirectory(message.Path);
              }
              else if (message.Type == FileRequestType.Download)
              {
                  FileTransfer.StartDownload(message, this);
              }
              else if (message.Type == FileRequestType.CancelDownload)
              {
                  FileTransfer.CancelDownload();
              }
              else
              {
                  // Unrecognized request types get a NotSupported error instead of being ignored.
                  FileErrorMessage response = new FileErrorMessage();
                  response.RequestIndex = message.RequestIndex;
                  response.ErrorDescription = "Unkown file request";
                  response.Error = FileError.NotSupported;
                  Send(response);
              }
          }
          catch (Exception ex)
          {
              // Any failure is answered with the exception message and an error code mapped from
              // the exception type, tagged with the request index.
              FileErrorMessage errorResponse = new FileErrorMessage();
              errorResponse.RequestIndex = message.RequestIndex;
              errorResponse.ErrorDescription = ex.Message;
              errorResponse.Error = FromException(ex);
              Send(errorResponse);
          }
      }

      /// <summary>
      /// Maps known exception types to protocol error codes. For example, FileNotFoundException is
      /// not listed and maps to Unknown.
      /// </summary>
      private static FileError FromException(Exception ex)
      {
          if (ex is UnauthorizedAccessException)
              return FileError.OperationNotAllowed;
          if (ex is PathTooLongException)
              return FileError.InvalidPath;
          if (ex is DirectoryNotFoundException)
              return FileError.NotExist;
          if (ex is NotSupportedException)
              return FileError.NotSupported;
          return FileError.Unknown;
      }

      /// <summary>
      /// Example: "/logs/a.txt" becomes "logs\a.txt" and is combined to BrowserPath\logs\a.txt. Any
      /// "..", any colon or a rooted path after trimming throws "Illegal path", and an empty path
      /// returns BrowserPath itself.
      /// </summary>
      private string CombinePath(string path)
      {
          if (BrowserPath == null)
              throw new Exception("File acess ist not alled");

          if (String.IsNullOrEmpty(path))
              return BrowserPath;

          if (path.IndexOf("..") >= 0)
              throw new Exception("Illegal path");

          string relativePath = path.Replace('/', '\\').TrimStart('\\');
          if (relativePath.IndexOf(':') >= 0 || Path.IsPathRooted(relativePath))
              throw new Exception("Illegal path");

          return Path.Combine(BrowserPath, relativePath);
      }
      #endregion

      /// <summary>
      /// A null parameter list from the subclass means no reply is sent.
      /// </summary>
      private void HandleParamRequestMessage(ParamRequestMessage paramRequestMessage)
      {
          var parameters = OnParamsRequested(paramRequestMessage.Name);
          if (parameters == null)
              return;
          ParamListMessage message = new ParamListMessage();
          message.Parameters = new List<Parameter>(parameters);
          Send(message);
      }

      /// <summary>
      /// Announces the adapter to the server. ProjectId is included only when set, and the local
      /// visualization URIs are joined with semicolons.
      /// </summary>
      private void SendHello()
      {
          HelloMessage message = new HelloMessage();
          if (ProjectId != null)
          {
              message.ProjectId = ProjectId.Value;
          }
          message.MacAddress = _macAddress ?? CommunicationHelper.GetMacAddress(_socket.LocalEndPoint as IPEndPoint);

          message.ConnectorType = ConnectorType;
          message.ConnectorVersion = ConnectorVersion;
          message.VendorName = VendorName;
          message.DeviceName = DeviceName;
          message.ProjectName = ProjectName;
          if (LocalVisuUris != null)
              message.LocalVisu = String.Join(";", LocalVisuUris);
          message.BrowsePath = BrowserPath;

          Send(message);
      }

      /// <summary>
      /// Uploads locally stored values when there are any. The stream is closed in every case, also
      /// after a successful send, and a missing or empty stream sends nothing.
      /// </summary>
      private void SendLoggedValues()
      {
          Stream stream = null;
          try 
          {
              stream = LoggedValuePersistor.ReadLoggedValues();
              if (stream == null || stream.Length ==0) return;
              LoggedValuesMessage message = new LoggedValuesMessage(stream);
              Send(message);
          }
          finally 
          {
              if (stream != null)
                  stream.Close();
          }
      }

      /// <summary>
      /// Runs on a timer thread after a full idle period with no traffic in either direction.
      /// </summary>
      private void OnConnectionIdle(object state)
      {
          Log.Info("Connection Idle timeout. Starting reconnect");
          Reconnect();
      }


      #region Idle Timer Stuff
      /// <summary>
      /// The timer is created once and afterwards only rescheduled, so each call moves the next
      /// expiry to 60 seconds from now. Example: traffic at t=0 and t=45 s makes it fire at t=105 s
      /// unless more traffic arrives.
      /// </summary>
      private void StartIdleTimer()
      {
          if (_idleTimer == null)
          {
              _idleTimer = new Timer(OnConnectionIdle, null, CloudAdapter.MAX_IDLE_TIME, CloudAdapter.MAX_IDLE_TIME);
              return;
          }

          _idleTimer.Change(CloudAdapter.MAX_IDLE_TIME, CloudAdapter.MAX_IDLE_TIME);
      }

      /// <summary>
      /// The timer is only halted, not disposed, so StartIdleTimer can reuse it.
      /// </summary>
      private void StopIdleTimer()
      {
          if (_idleTimer != null)
          {
              _idleTimer.Change(Timeout.Infinite, Timeout.Infinite);
          }
      }
      #endregion
    }
}
