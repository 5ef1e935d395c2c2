// Stand-in for Beckhoff's TcAdsClient: the members Adapter.cs calls, over a simulated PLC read from
// an XML file. The file is the one the environment variable TWINCAT_PLC names, or else Plc.xml
// beside this assembly. It is read again when it changes, and the events tell what changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace TwinCAT.Ads
{
    public class TcAdsClient : IDisposable
    {
        private const int PollInterval = 250;

        private class Notification
        {
            public string Name;
            public object UserData;
            public Type Type;
            public bool Invalid;
        }

        private readonly object _sync = new object();
        private readonly Dictionary<int, Notification> _notifications = new Dictionary<int, Notification>();
        private int _nextHandle = 1;
        private string _path;
        private string _fileText;
        private SimulatedPlc _plc;
        private AmsAddress _target;
        private Timer _pollTimer;

        public event EventHandler<AdsNotificationExEventArgs> AdsNotificationEx;
        public event EventHandler AdsSymbolVersionChanged;
        public event EventHandler<AdsNotificationErrorEventArgs> AdsNotificationError;
        public event EventHandler<AmsRouterNotificationEventArgs> AmsRouterNotification;
        public event EventHandler<AdsStateChangedEventArgs> AdsStateChanged;

        /// <summary>
        /// Kept for the caller; the events of this stand-in come from its own timer thread.
        /// </summary>
        public bool Synchronize { get; set; }

        public bool IsConnected { get; private set; }

        public bool Disposed { get; private set; }

        public AmsAddress Address { get; private set; }

        public bool IsLocal
        {
            get { return _target == null || string.IsNullOrEmpty(_target.NetId); }
        }

        public AmsRouterState RouterState
        {
            get { lock (_sync) { return _plc == null ? AmsRouterState.Stop : _plc.RouterState; } }
        }

        /// <summary>
        /// Succeeds when the PLC file exists and has this NetId (or the NetId is empty, for the
        /// local system) and this port; otherwise IsConnected stays false.
        /// </summary>
        public void Connect(string netId, int port)
        {
            if (Disposed)
                throw new ObjectDisposedException("TcAdsClient");

            _target = new AmsAddress(netId, port);
            _path = Environment.GetEnvironmentVariable("TWINCAT_PLC")
                ?? Path.Combine(Path.GetDirectoryName(typeof(TcAdsClient).Assembly.Location), "Plc.xml");
            Reload();
            lock (_sync)
            {
                IsConnected = Matches(_plc);
                if (IsConnected)
                    Address = new AmsAddress(_plc.NetId, port);
            }
            if (_pollTimer == null)
                _pollTimer = new Timer(Poll, null, PollInterval, Timeout.Infinite);
        }

        public TcAdsSymbolInfoLoader CreateSymbolInfoLoader()
        {
            return new TcAdsSymbolInfoLoader(this);
        }

        internal TcAdsSymbolInfoCollection ReadSymbols()
        {
            lock (_sync)
            {
                return Connected().Symbols;
            }
        }

        public TcAdsSymbolInfo ReadSymbolInfo(string name)
        {
            lock (_sync)
            {
                return Find(name);
            }
        }

        public object ReadSymbol(TcAdsSymbolInfo symbol)
        {
            lock (_sync)
            {
                return ValueOf(Find(symbol.Name));
            }
        }

        public object ReadSymbol(string name, Type type, bool reloadSymbolInfo)
        {
            lock (_sync)
            {
                // reloadSymbolInfo is ignored here. The real client re-reads the symbol
                // information from the device when it is true, whereas this stub always uses
                // whatever the last file poll loaded.
                return Convert.ChangeType(ValueOf(Find(name)), type, CultureInfo.InvariantCulture);
            }
        }

        public void WriteSymbol(string name, object value, bool reloadSymbolInfo)
        {
            lock (_sync)
            {
                var symbol = Find(name);
                symbol.Value = Convert.ChangeType(value, ValueOf(symbol).GetType(), CultureInfo.InvariantCulture);
            }
            // Unlike the real client, whose notifications arrive asynchronously from the device,
            // this stub raises AdsNotificationEx for the written symbol on the calling thread
            // before WriteSymbol returns.
            RaiseValueChanged(new List<string> { name });
        }

        /// <summary>
        /// transMode, cycleTime, maxDelay and args are ignored. In this stub a notification fires
        /// only when a value changes in the file or through WriteSymbol, while the real client
        /// sends notifications according to the transmission mode and cycle time.
        /// </summary>
        public int AddDeviceNotificationEx(string name, AdsTransMode transMode, int cycleTime, int maxDelay, object userData, Type type, int[] args)
        {
            lock (_sync)
            {
                Find(name);
                int handle = _nextHandle++;
                _notifications.Add(handle, new Notification { Name = name, UserData = userData, Type = type });
                return handle;
            }
        }

        public void DeleteDeviceNotification(int handle)
        {
            lock (_sync)
            {
                if (!_notifications.Remove(handle))
                    throw new AdsErrorException("Unknown notification handle " + handle, AdsErrorCode.ClientRemoveHash);
            }
        }

        public AdsErrorCode TryReadState(out StateInfo stateInfo)
        {
            stateInfo = new StateInfo();
            lock (_sync)
            {
                if (!IsConnected)
                    return AdsErrorCode.ClientPortNotOpen;
                stateInfo.AdsState = _plc.AdsState;
                stateInfo.DeviceState = _plc.DeviceState;
                return AdsErrorCode.NoError;
            }
        }

        public DeviceInfo ReadDeviceInfo()
        {
            lock (_sync)
            {
                var plc = Connected();
                return new DeviceInfo { Name = plc.DeviceName, Version = plc.Version };
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                Disposed = true;
                IsConnected = false;
                if (_pollTimer != null)
                    _pollTimer.Dispose();
            }
        }

        private bool Matches(SimulatedPlc plc)
        {
            return plc != null && plc.Port == _target.Port
                && (string.IsNullOrEmpty(_target.NetId) || _target.NetId == plc.NetId);
        }

        private SimulatedPlc Connected()
        {
            if (!IsConnected)
                throw new AdsErrorException("Not connected", AdsErrorCode.ClientPortNotOpen);
            return _plc;
        }

        private TcAdsSymbolInfo Find(string name)
        {
            TcAdsSymbolInfo symbol;
            if (!Connected().ByName.TryGetValue(name, out symbol))
                throw new AdsErrorException("Symbol " + name + " not found", AdsErrorCode.DeviceSymbolNotFound);
            return symbol;
        }

        private static object ValueOf(TcAdsSymbolInfo symbol)
        {
            if (symbol.Value == null)
                throw new NotSupportedException(symbol.Name + " of type " + symbol.TypeName + " has no simple value");
            return symbol.Value;
        }

        private void Poll(object state)
        {
            try
            {
                Reload();
            }
            finally
            {
                lock (_sync)
                {
                    if (!Disposed)
                        _pollTimer.Change(PollInterval, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Reads the PLC file when its text has changed and raises an event for each change: router
        /// state, ADS state, the symbols (names, types, comments), notifications on symbols that are
        /// gone, and values.
        /// A file that can't be read or parsed is tried again at the next poll.
        /// </summary>
        private void Reload()
        {
            SimulatedPlc old, plc;
            var changedValues = new List<string>();
            var invalid = new List<int>();
            bool symbolsChanged = false;
            lock (_sync)
            {
                string text = null;
                try
                {
                    if (File.Exists(_path))
                        text = File.ReadAllText(_path);
                    if (text == _fileText)
                        return;
                    plc = text == null ? null : SimulatedPlc.Parse(text);
                }
                catch (Exception)
                {
                    return;
                }
                _fileText = text;
                old = _plc;
                _plc = plc;
                if (!Matches(plc))
                    IsConnected = false;
                if (old == null || plc == null)
                    return;

                foreach (var symbol in plc.ByName.Values)
                {
                    TcAdsSymbolInfo before;
                    if (!old.ByName.TryGetValue(symbol.Name, out before) || before.TypeName != symbol.TypeName || before.Comment != symbol.Comment)
                        symbolsChanged = true;
                    else if (before.FileValue == symbol.FileValue)
                        symbol.Value = before.Value;
                    else
                        changedValues.Add(symbol.Name);
                }
                symbolsChanged |= old.ByName.Count != plc.ByName.Count;

                foreach (var item in _notifications)
                {
                    if (!item.Value.Invalid && !plc.ByName.ContainsKey(item.Value.Name))
                    {
                        item.Value.Invalid = true;
                        invalid.Add(item.Key);
                    }
                }
                if (!IsConnected)
                    return;
            }

            if (old.RouterState != plc.RouterState && AmsRouterNotification != null)
                AmsRouterNotification(this, new AmsRouterNotificationEventArgs { State = plc.RouterState });
            if ((old.AdsState != plc.AdsState || old.DeviceState != plc.DeviceState) && AdsStateChanged != null)
                AdsStateChanged(this, new AdsStateChangedEventArgs { State = new StateInfo { AdsState = plc.AdsState, DeviceState = plc.DeviceState } });
            if (symbolsChanged && AdsSymbolVersionChanged != null)
                AdsSymbolVersionChanged(this, EventArgs.Empty);
            foreach (int handle in invalid)
            {
                if (AdsNotificationError != null)
                    AdsNotificationError(this, new AdsNotificationErrorEventArgs { Exception = new AdsInvalidNotificationException(handle) });
            }
            RaiseValueChanged(changedValues);
        }

        private void RaiseValueChanged(List<string> names)
        {
            var events = new List<AdsNotificationExEventArgs>();
            lock (_sync)
            {
                foreach (var notification in _notifications.Values)
                {
                    if (!notification.Invalid && names.Contains(notification.Name))
                    {
                        var value = Convert.ChangeType(_plc.ByName[notification.Name].Value, notification.Type, CultureInfo.InvariantCulture);
                        events.Add(new AdsNotificationExEventArgs { UserData = notification.UserData, Value = value });
                    }
                }
            }
            foreach (var e in events)
            {
                if (AdsNotificationEx != null)
                    AdsNotificationEx(this, e);
            }
        }
    }
}
