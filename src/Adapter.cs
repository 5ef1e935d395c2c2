using Awesome.Data;
using Awesome.Communication.Client;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using TwinCAT.Ads;
using System.Threading;
using System.IO;
using System.Diagnostics;

namespace Awesome
{
    /// <summary>
    /// AnyViz cloud adapter for Beckhoff TwinCAT software
    /// </summary>
    public class Adapter : CloudAdapter
    {
        private const int TC_IDLE_TIMEOUT = 60 * 1000;
        private const int TC_MONITOR_INTERVAL = 10 * 1000;

        /// <summary>
        /// The TwincAt connector type. Beckhoff
        /// </summary>
        protected override ConnectorType ConnectorType
        {
            get { return Data.ConnectorType.Beckhoff; }
        }
        /// <summary>
        /// Returns Beckhoff as the vendor name
        /// </summary>
        protected override string VendorName
        {
            get { return "Beckhoff"; }
        }
        /// <summary>
        /// Returns the name of the Twincat device
        /// </summary>
        protected override string DeviceName
        {
            get { return TryReadDeviceName(); }
        }
        /// <summary>
        /// Returns the name of the current project
        /// </summary>
        protected override string ProjectName
        {
            get { return TryReadProjectName(); }
        }
        /// <summary>
        /// Returns the local visu uris
        /// </summary>
        protected override string[] LocalVisuUris
        {
            get {
                if (AdapterSettings.Instance.LocalVisu == null)
                    return new string[0];
                // The setting holds several URIs separated by ';'. An unset value gives an empty
                // array.
                return AdapterSettings.Instance.LocalVisu.Split(';');
            }
        }
        /// <summary>
        /// Indicates if the adapter succesfully connected to the twincat system
        /// </summary>
        public bool ConnectedToTwinCat
        {
            // Being connected alone is not enough; the local router must also be in the Start
            // state.
            get { return TcClient != null && TcClient.IsConnected && TcClient.RouterState == AmsRouterState.Start; }
        }

        /// <summary>
        /// Returns the current number of registration for variables
        /// </summary>
        public int RegisteredTagCount
        {
            get { return TcRegistrations.Count; }
        }
        /// <summary>
        /// Indicates if the send symbols should be filtered
        /// true: filter means only AnyViz comments will be sent
        /// false: no filter aka disabled
        /// </summary>
        public bool FilterSymbols
        {
            get { return filterSymbols; }
            set { filterSymbols = value; }
        }

        private TcAdsSymbolInfoLoader SymbolLoader;
        private Dictionary<string, int> TcRegistrations = new Dictionary<string, int>();
        private TcAdsClient TcClient = new TcAdsClient();
        private DeviceInfo? DeviceInfo;
        private Timer TcIdleTimer;
        private Timer TcMonitorTimer;
        private static Timer LogTimer;
        static readonly Regex ArrayRegex = new Regex( @"\[(\d+)\.\.(\d+)\]" );
        static readonly Regex MultiDimArrayRegex = new Regex( @"\[(\d+)\.\.(\d+)\," );
        /// <summary>
        /// A symbol is kept by the filter when its comment contains "~AnyViz", in any case, with an
        /// optional space after it.
        /// </summary>
        static readonly Regex FilterRegex = new Regex( @"~AnyViz( )?", RegexOptions.IgnoreCase );
        static readonly List<string> lastError = new List<string>();
        private volatile bool TagsRegistered = false;
        private bool filterSymbols = false;
        private SynchronizationContext SyncContext = new SynchronizationContext();
        private volatile bool ignoreSymbolUpdate = true;

        /// <summary>
        /// Logs Errors
        /// </summary>
        static Adapter()
        {
            // The hook is static, so log entries from every instance go into the same error list
            // and the same file.
            Awesome.Log.OnLog += Log_OnLog;
        }

        /// <summary>
        /// Initiazes a new instance of the adapter
        /// </summary>
        /// <param name="projectId">The project id</param>
        /// <param name="customerPortalId">The customer portal id</param>
        /// <param name="password">The un-encrypted password</param>
        /// <param name="netId">The twincat net id of the local system</param>
        /// <param name="port">The ams port of the local twincat system</param>
        public Adapter(int? projectId, String customerPortalId, String password, String netId, int port)
            : this(projectId, customerPortalId, Communication.Connector.EncryptPassword(password), netId, port)
        {

        }
        /// <summary>
        /// Initiazes a new instance of the adapter
        /// </summary>
        /// <param name="projectId">The project id</param>
        /// <param name="customerPortalId">The customer portal id</param>
        /// <param name="password">The encryped password</param>
        /// <param name="netId">The twincat net id of the local system</param>
        /// <param name="port">The ams port of the local twincat system</param>
        public Adapter(int? projectId, String customerPortalId, byte[] password, String netId, int port)
            : base(projectId, customerPortalId, password, null)
        {
            //Setup event listeners
            TcClient.AdsNotificationEx += TcClient_AdsNotificationEx;
            TcClient.AdsSymbolVersionChanged += TcClient_AdsSymbolVersionChanged;
            TcClient.AdsNotificationError += TcClient_AdsNotificationError;
            TcClient.AmsRouterNotification += TcClient_AmsRouterNotification;
            TcClient.AdsStateChanged += TcClient_AdsStateChanged;

            //Set AMS Address details
            var targetAddress = string.IsNullOrEmpty(netId) ? new AmsAddress(port) : new AmsAddress(netId, port);
            // The connection can fail here. The timers in finally are created either way, so the
            // monitor keeps trying to reconnect.
            try
            {
                //Connect TcClient Object
                TcClient.Synchronize = SyncContext.Required;
                TcClient.Connect(targetAddress.NetId, targetAddress.Port);

                //Setup Symbol loader
                SymbolLoader = TcClient.CreateSymbolInfoLoader();

                if (TcClient.IsConnected)
                {
                    Log.Info("Successfully connected to TwinCat system with ams net id {0} and port {1}", TcClient.Address.NetId, TcClient.Address.Port);
                }
                else
                {
                    Log.Error("Connection to TwinCat system was not successfully");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error connecting to TwinCAT", ex);
            }
            finally
            {
                //The TcClient MUST BE used from the thread it was created on.
                //But we also want to try to reconnect if it's connection fails so we
                //create a timer with the target address and try to connect again in intervals
                TcMonitorTimer = new Timer(MonitorTcConnection, targetAddress, TC_MONITOR_INTERVAL, Timeout.Infinite);

                //Idle timeout To ensure that network resources are permanently freed up (as per the documentation)
                if (!TcClient.IsLocal)
                    TcIdleTimer = new Timer(OnTwinCatTimeout, null, TC_IDLE_TIMEOUT, TC_IDLE_TIMEOUT);
            }
        }
        /// <summary>
        /// Stops communication
        /// </summary>
        public override void Stop()
        {
            if( TcMonitorTimer != null )
            {
                // The monitor timer is stopped first so that it cannot reconnect while the client
                // is being shut down and disposed.
                TcMonitorTimer.Change(Timeout.Infinite,Timeout.Infinite);
                TcMonitorTimer.Dispose();
            }
            base.Stop();
            if (!TcClient.Disposed)
                StopTwinCatCommunication();
        }
        /// <summary>
        /// Stops the twincat communication
        /// </summary>
        private void StopTwinCatCommunication()
        {
            //If we're stopping, then we need to remove all device notifications
            SyncContext.Send(CreateDeviceNotifications, new List<TagDefinition>());
            //Remove all event listeners
            TcClient.AdsNotificationEx -= TcClient_AdsNotificationEx;
            TcClient.AdsSymbolVersionChanged -= TcClient_AdsSymbolVersionChanged;
            TcClient.AdsNotificationError -= TcClient_AdsNotificationError;
            TcClient.AmsRouterNotification -= TcClient_AmsRouterNotification;
            TcClient.AdsStateChanged -= TcClient_AdsStateChanged;
            // This sends the object-taking overload of StopTwinCatCommunication, which disposes
            // TcClient. It runs after the handlers have been detached and after the notifications
            // were removed by the first Send.
            SyncContext.Send(new SynchronizationContext.SyncDelegate(StopTwinCatCommunication), null);
            if (TcIdleTimer != null)
            {
                TcIdleTimer.Change(Timeout.Infinite, Timeout.Infinite);
                TcIdleTimer.Dispose();
            }
        }

        #region TcClient things
        /// <summary>
        /// Updates the CE.UI value if the symbol had a notification event
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event args containing the symbol and the new value</param>
        void TcClient_AdsNotificationEx(object sender, AdsNotificationExEventArgs e)
        {
            var tagDefinition = (TagDefinition)e.UserData;
            NotifyValueChanged(tagDefinition.SymbolOrFormula, e.Value);
        }
        /// <summary>
        /// Resends the symbols if the AdsSymbolVersion changed from code of the PLC
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event args</param>
        void TcClient_AdsSymbolVersionChanged(object sender, EventArgs e)
        {
            // ignoreSymbolUpdate starts out true and is cleared only after the first GetSymbols
            // run finishes. Version changes that arrive before then, or while the symbols are
            // being loaded, do not cause a resend.
            if (ignoreSymbolUpdate)
                return;

            _symbolsSent = false;
            Log.Info("AdsSymbolVersion changed");

            if (Connected && Authentificated)
                SendSymbols();

        }
        /// <summary>
        /// Logs anyerrors and resends all active notification request if the error was an invalid one
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The error event args</param>
        void TcClient_AdsNotificationError(object sender, AdsNotificationErrorEventArgs e)
        {
            if (e.Exception is AdsInvalidNotificationException)
            {
                SyncContext.Send(OnDeviceNotificationError, e.Exception);
            }
            else
            {
                Log.Error("ADS Error occured", e.Exception);
            }
        }
        /// <summary>
        /// Logs the state change and if shutting down close symbol registrations 
        /// if started again the registration is done automatically
        /// </summary>
        /// <param name="sender">The sender object</param>
        /// <param name="e">The event args</param>
        void TcClient_AmsRouterNotification(object sender, AmsRouterNotificationEventArgs e)
        {
            Log.Info("Router state changed to {0}", e.State);

            //Shutting down
            if( e.State == AmsRouterState.Stop && TcRegistrations.Count > 0)
            {
                Log.Info("Remove Device notifications while router is in stoped state");
                SyncContext.Send(CreateDeviceNotifications, new List<TagDefinition>()); //Send empty list removes all notifications
            }

        }
        /// <summary>
        /// Logs state changes and in case the target went from Config mode to Run mode it will re add the device notifications
        /// if that's the case that can happen if the user switches mode while this adapter is running
        /// </summary>
        /// <param name="sender">The sender</param>
        /// <param name="e">The event args</param>
        void TcClient_AdsStateChanged(object sender, AdsStateChangedEventArgs e)
        {
            Log.Info("State changed. ADS state: {0} - device state {1}", e.State.AdsState, e.State.DeviceState);
            //Device notifications are removed by twincat then the 
            if (e.State.AdsState == AdsState.Run && TagsRegistered && TcRegistrations.Count < NumberOfTags)
            {
                Log.Info("Add previous removed device notifications because device is in run mode again");
                SyncContext.Send(CreateDeviceNotifications, TagDefinitions);
            }
        }
        /// <summary>
        /// Releases all TCAdsClient resources because the adapter was idle too long
        /// </summary>
        /// <param name="state">The timer state</param>
        void OnTwinCatTimeout(object state)
        {
            try
            {
                //Remove device notifications
                SyncContext.Send(CreateDeviceNotifications, new List<TagDefinition>());
                //Add device notifications again
                SyncContext.Send(CreateDeviceNotifications, TagDefinitions);
            }
            catch (Exception ex)
            {
                Log.Error("Error handing TwinCAT idle timeout", ex);
            }
        }
        /// <summary>
        /// Monitors the connection to the twincat system
        /// </summary>
        /// <param name="state">The state</param>
        void MonitorTcConnection(object state)
        {
            try
            {
                if (TcClient.IsConnected)
                    return;

                var address = state as AmsAddress;
                TcClient.Connect(address.NetId, address.Port);
                if (TcClient.IsConnected)
                {
                    Log.Info("Connection to TwinCAT established. Sending symbols now");
                    //Setup Symbol loader
                    SymbolLoader = TcClient.CreateSymbolInfoLoader();
                    // After a reconnect the symbol list is marked as not sent, and the idle timer
                    // restarts its 60 s count.
                    _symbolsSent = false;
                    if (TcIdleTimer != null)
                        TcIdleTimer.Change(TC_IDLE_TIMEOUT, TC_IDLE_TIMEOUT);
                    if (Connected && Authentificated)
                        SendSymbols();
                    if (NumberOfTags > 0)
                    {
                        //Remove any dangling device notifications
                        SyncContext.Send(CreateDeviceNotifications, new List<TagDefinition>());
                        //Register device notifications again
                        SyncContext.Send(CreateDeviceNotifications, TagDefinitions);
                    }
                }
            }
            catch (AdsErrorException) { }
            catch (Exception ex)
            {
                Log.Error("Error handing MonitorTcConnection", ex);
            }
            finally
            {
                // The timer is a one-shot that gets re-armed in finally, even after an error. This
                // way two checks never run at the same time. It starts TC_MONITOR_INTERVAL, 10 s,
                // after the constructor. Stop may have disposed it while this check ran.
                try
                {
                    TcMonitorTimer.Change(TC_MONITOR_INTERVAL, Timeout.Infinite);
                }
                catch (ObjectDisposedException) { }
            }
        }
        #endregion

        /// <summary>
        /// Gets the symbols from the AdsSymbolInfoLoader
        /// </summary>
        /// <returns>All symbols and their current values</returns>
        protected override IEnumerable<ConnectorSymbol> GetSymbols()
        {
            // The symbol loading itself can raise AdsSymbolVersionChanged. The flag stops that
            // from starting another resend in the middle of this one.
            ignoreSymbolUpdate = true;
            try
            {
                //Read all symbols
                if (SymbolLoader == null)
                {
                    Log.Warn("Unable to send symbols without SymbolLoader");
                    return new List<ConnectorSymbol>();
                }

                var symbols = SymbolLoader.GetSymbols(true);
                Log.Info("Sending Symbols from TcAdsSymbolInfoCollection with {0} symbols", symbols.Count);
                return new List<ConnectorSymbol>(GetSymbols(symbols, FilterSymbols));
            }
            catch (Exception ex)
            {
                Log.Error("Error gettings symbols from TcClient", ex);
                return new List<ConnectorSymbol>();
            }
            finally
            {
                ignoreSymbolUpdate = false;
            }
        }
        protected IEnumerable<ConnectorSymbol> GetSymbols( TcAdsSymbolInfoCollection symbols, bool checkFilter)
        {
            foreach (var item in symbols)
            {
                // With checkFilter false every leaf matches. A child list is walked with
                // checkFilter set to !matchesFilter, so once a parent comment matches the filter,
                // all of its children are listed without a check of their own comments.
                var matchesFilter = !checkFilter || FilterRegex.IsMatch(item.Comment);

                // Arrays whose type name holds a comma are multi-dimensional and are skipped
                // whole, with none of their elements listed; this check must come before the
                // single-range array check, because ArrayRegex also matches the first range of a
                // multi-dimensional type.
                if (item.SubSymbols.Count > 0 && MultiDimArrayRegex.IsMatch(item.TypeName))
                {
                    //We can't handle multi dim arrays !
                    continue;
                }
                else if (item.SubSymbols.Count > 0 && ArrayRegex.IsMatch(item.TypeName))
                {
                    foreach( var subItem in GetArraySymbols(item, !matchesFilter))
                        yield return subItem;
                    //Go on with the foreach loop
                    continue;
                }
                else if (item.SubSymbols.Count > 0)
                {
                    foreach (var subItem in GetSymbols(item.SubSymbols, !matchesFilter))
                        yield return subItem;
                    //Go on with the foreach loop
                    continue;
                }
                else
                {
                    DataType type;
                    if (matchesFilter && TryConvertDataType(item, out type))
                    {
                        var symbol = new ConnectorSymbol();
                        symbol.Name = item.Name;
                        symbol.Comment = item.Comment;
                        symbol.Length = item.Size;
                        symbol.DataType = type;

                        yield return symbol;
                    }
                }
            }

        }
        protected IEnumerable<ConnectorSymbol> GetArraySymbols( TcAdsSymbolInfo arrayItem, bool checkFilter)
        {
            var name = arrayItem.FirstSubSymbol.Name;
            // The element name is cut at its last '[', so "Main.arr[0]" gives "Main.arr". The
            // array is then reported under a single name holding its declared range, for example
            // "Main.arr[0..9]".
            var subName = name.Substring(0, name.LastIndexOf('['));

            var sizeMatch = ArrayRegex.Match(arrayItem.TypeName);
            var arrayName = String.Format("{0}[{1}..{2}]", subName, sizeMatch.Groups[1].Value, sizeMatch.Groups[2].Value);

            DataType type;
            // An array of a simple type becomes one symbol whose length is the size of the first
            // element. Arrays of structures fall through to the else branch, where each member of
            // the first element is listed instead.
            if (TryConvertDataType(arrayItem.SubSymbols[0], out type))
            {
                //If we're not checking the filter because of array group OR checking the filter and the filter matches
                if (!checkFilter || FilterRegex.IsMatch(arrayItem.Comment))
                {
                    var symbolArray = new ConnectorSymbol();
                    symbolArray.Name = arrayName;
                    symbolArray.Comment = arrayItem.FirstSubSymbol.Comment;
                    symbolArray.Length = arrayItem.FirstSubSymbol.Size;
                    symbolArray.DataType = type;

                    yield return symbolArray;
                }
            }
            else
            {
                //Select all arrays sub elements and send them
                foreach (var item in GetSymbols(arrayItem.FirstSubSymbol.SubSymbols, checkFilter))
                {
                    // The members are read from the first element, so their names start with the
                    // first element's name. Replacing that prefix with the range name turns
                    // "Main.arr[0].x" into "Main.arr[0..9].x".
                    item.Name = item.Name.Replace(name, arrayName);
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Registers the selected tag for value changed notification from the iot core system
        /// </summary>
        /// <param name="tagDefinitions">The task definition message</param>
        protected override void OnRegisterTags(IEnumerable<TagDefinition> tagDefinitions)
        {
            SyncContext.Send(CreateDeviceNotifications, tagDefinitions);
            TagsRegistered = true;
        }
        /// <summary>
        /// Writes the selected tag value to the Beckhoff PLC
        /// </summary>
        /// <param name="tagDefinition">The tag definition info</param>
        /// <param name="rawValue">The value to write to the plc</param>
        protected override void WriteTagValue(TagDefinition tagDefinition, byte[] rawValue)
        {
            try
            {
                object value = DataHelper.ConvertValueFromRaw(rawValue, tagDefinition.DataType);

                TcClient.WriteSymbol(tagDefinition.SymbolOrFormula, value, false);
            }
            catch (Exception ex)
            {
                // WriteTagValue dereferences tagDefinition first, so a null one fails there and is
                // not logged.
                if (tagDefinition != null)
                    Log.Error("Error writing following symbol: " + tagDefinition.SymbolOrFormula, ex);
            }
        }

        #region TwinCat System methods
        /// <summary>
        /// Close the communication
        /// </summary>
        /// <param name="state">The state from the sync context</param>
        private void StopTwinCatCommunication(object state)
        { 
            try
            {
                //Dispose the twincat connection
                if (!TcClient.Disposed)
                    TcClient.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Error disposing TwinCat connection", ex);
            }
        }
        /// <summary>
        /// Creates the device notifications for the new values
        /// </summary>
        private void CreateDeviceNotifications(object state)
        {
            try
            {
                // A null state makes the foreach below throw; the exception is logged and no
                // registration changes. An empty list removes every registration, and the callers
                // use that to clear all notifications.
                var tagDefinitions = state as IEnumerable<TagDefinition>;

                lock (TcRegistrations)
                {
                    //Select all registrations that shoudlnt be there anymore
                    var removeReg = new List<string>(TcRegistrations.Keys);
                    foreach (TagDefinition tagRegistration in tagDefinitions)
                    {
                        if (TcRegistrations.ContainsKey(tagRegistration.SymbolOrFormula))
                        {
                            //While this reg is in the list and the new list we do not remove it from the tcclient
                            removeReg.Remove(tagRegistration.SymbolOrFormula);
                        }
                        else
                        {
                            //Register this one
                            RegisterTag(tagRegistration);
                        }
                    }
                    //Remove all remaining
                    foreach (string symbolName in removeReg)
                    {
                        // If deleting a handle throws anything other than ClientRemoveHash, the
                        // exception leaves this loop. The remaining entries then stay in
                        // TcRegistrations.
                        SafeDeleteDeviceNotification(TcRegistrations[symbolName]);
                        TcRegistrations.Remove(symbolName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error registering symbol for update", ex);
            }
        }
        /// <summary>
        /// Removes the device notification
        /// </summary>
        /// <param name="notificationHandle">The nofication handle to delete</param>
        private void SafeDeleteDeviceNotification(int notificationHandle)
        {
            try
            {
                TcClient.DeleteDeviceNotification(notificationHandle);
            }
            catch (AdsErrorException ex)
            {
                //Because only a single common notification address is used, only one notification is active at any one time. If a 2. notification is registered, a first notification is deleted. 
                //If the first notification is deleted, a corresponding message is displayed in the ADS spooler.
                //Therefore this exception can occur if notification A is first registered and then notification B. When deleting notification B belonging to address A it might not be active any more.
                if (ex.ErrorCode != AdsErrorCode.ClientRemoveHash)
                    throw;
            }
        }

        /// <summary>
        /// Removes the registration whose device notification got invalid
        /// </summary>
        /// <param name="state">The state from the sync context</param>
        private void OnDeviceNotificationError(object state)
        {
            try
            {
                // The state is always the AdsInvalidNotificationException passed on from
                // TcClient_AdsNotificationError.
                var invalidNotification = state as AdsInvalidNotificationException;
                lock (TcRegistrations)
                {
                    //Select all registrations that shoudlnt be there anymore
                    foreach (var kv in TcRegistrations)
                    {
                        if (kv.Value == invalidNotification.Handle)
                        {
                            Log.Warn("Registration for {0} got invalid and must be removed", kv.Key);
                            //Remove device registration
                            TcClient.DeleteDeviceNotification(invalidNotification.Handle);
                            TcRegistrations.Remove(kv.Key);
                            // The loop breaks right after the Remove call, because changing a
                            // Dictionary while enumerating it throws on the next MoveNext.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error removing device notification after notification error", ex);
            }
        }
        /// <summary>
        /// Registers one tag for updates
        /// </summary>
        /// <param name="tag"></param>
        private void RegisterTag(TagDefinition tag)
        {
            try
            {
                if( TcClient.Disposed) return;

                var symbol = TcClient.ReadSymbolInfo(tag.SymbolOrFormula);
                int[] rank = null;

                //Special case for strings because they are length 1 arrays in twincat (with zero indexing size = length-1)
                if( tag.DataType == Data.DataType.String)
                {
                    // The string size from the symbol info is passed as the rank, so the
                    // notification reads the whole string and not just one element.
                    rank = new int[] { symbol.Size };
                }

                object value = TcClient.ReadSymbol(symbol);

                //Register for value changed
                int notificationId = TcClient.AddDeviceNotificationEx(tag.SymbolOrFormula, AdsTransMode.OnChange, 500, 500, tag, value.GetType(), rank);
                // This Add throws if the symbol is already registered. CreateDeviceNotifications
                // only calls RegisterTag for symbols that are not in the dictionary yet, which
                // prevents that.
                TcRegistrations.Add(tag.SymbolOrFormula, notificationId);

                //Report current value
                NotifyValueChanged(tag.SymbolOrFormula, value);
            }
            catch (Exception ex)
            {
                Log.Error("Error regisering the following tag: " + (tag.SymbolOrFormula ?? "not defined"), ex);
            }
        }


        /// <summary>
        /// Converts the twincat data type to a anyviz datatype
        /// </summary>
        /// <param name="item">The symbol to convert for</param>
        /// <param name="type">The anyviz data type equivalent</param>
        /// <returns>True if the conversion could be done, otherwise fasle</returns>
        private bool TryConvertDataType(TcAdsSymbolInfo item, out DataType type)
        {
            //Special AnyViz and Codesys Datatypes
            switch (item.TypeName)
            {
                case "TIME":
                    type = DataType.Time32; break;
                case "DT":
                case "DATE_AND_TIME":
                    type = DataType.DateTimeSec32; break;
                case "DATE":
                    type = DataType.Date; break;
                default:
                    {
                        switch (item.DataTypeId)
                        {
                            case AdsDatatypeId.ADST_BIT: type = DataType.Bool; break;
                            case AdsDatatypeId.ADST_INT16: type = DataType.Int16; break;
                            case AdsDatatypeId.ADST_INT32: type = DataType.Int32; break;
                            case AdsDatatypeId.ADST_INT64: type = DataType.Int64; break;
                            case AdsDatatypeId.ADST_INT8: type = DataType.SByte; break;
                            case AdsDatatypeId.ADST_REAL32: type = DataType.Float; break;
                            case AdsDatatypeId.ADST_REAL64: type = DataType.Double; break;
                            case AdsDatatypeId.ADST_STRING:
                            case AdsDatatypeId.ADST_WSTRING: type = DataType.String; break;
                            case AdsDatatypeId.ADST_UINT16: type = DataType.UInt16; break;
                            case AdsDatatypeId.ADST_UINT32: type = DataType.UInt32; break;
                            case AdsDatatypeId.ADST_UINT64: type = DataType.UInt64; break;
                            case AdsDatatypeId.ADST_UINT8: type = DataType.Byte; break;
                            default:
                                type = DataType.Unknown;
                                return false;
                        }
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Returns the target device name
        /// </summary>
        /// <returns>The name of the attached twincat device</returns>
        private string TryReadDeviceName()
        {
            try
            {
                if (!TcClient.IsConnected)
                    return String.Empty;

                DeviceInfo info;
                if (!TryGetDeviceInfo(out info)) return String.Empty;

                return info.Name;
            }
            catch (Exception ex)
            {
                Log.Error("Error reading device info", ex);
                // This fixed text is returned instead of the name when reading the device info
                // fails.
                return "Unknown - ERROR";
            }
        }
        /// <summary>
        /// Returns the project name currently loaded to the device
        /// </summary>
        /// <returns>The name of the project</returns>
        private string TryReadProjectName()
        {
            try
            {
                if (!TcClient.IsConnected)
                    return String.Empty;

                DeviceInfo info;
                if (!TryGetDeviceInfo(out info)) return String.Empty;

                //Try to read installed TwinCAT version to select correct project name variable
                //TC 3.0 has .SystemInfo.projectName
                //TC 3.1 has TwinCAT_SystemInfoVarList._AppInfo.ProjectName
                if (info.Version.Version < 3)
                    return TcClient.ReadSymbol(".SystemInfo.projectName", typeof(string), false) as string;
                else
                    return TcClient.ReadSymbol("TwinCAT_SystemInfoVarList._AppInfo.ProjectName", typeof(string), false) as string;
            }
            catch (Exception ex)
            {
                Log.Error("Error reading project name", ex);
                return String.Empty;
            }
        }

        /// <summary>
        /// Tries to read the device info
        /// </summary>
        /// <param name="info">The device info object</param>
        /// <returns>True if the device info was read</returns>
        private bool TryGetDeviceInfo(out DeviceInfo info)
        {
            if (DeviceInfo.HasValue)
            {
                //Grab available device infos
                info = DeviceInfo.Value;
                return true;
            }

            //If this is not known yet we try it now
            try
            {
                StateInfo stateInfo;
                AdsErrorCode error = TcClient.TryReadState(out stateInfo);
                // The device info is cached only once a read succeeds in Run state. Until then
                // every call reads the state again and returns false.
                if (error == AdsErrorCode.NoError && stateInfo.AdsState == AdsState.Run)
                { //Only gather project info if twincat is in run mode!
                    DeviceInfo = info = TcClient.ReadDeviceInfo();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Error reading device info", ex);
            }

            info = new DeviceInfo();
            return false;
        }
        #endregion

        private static void Log_OnLog(object sender, LogEventArgs e)
        {
            try
            {

                if (e.Type == TraceEventType.Information)
                    return;

                lock (lastError)
                {
                    // Only the newest 20 non-information entries are kept; the oldest one is
                    // dropped first.
                    if (lastError.Count >= 20)
                        lastError.RemoveAt(0);

                    lastError.Add(e.ToString());

                    // The first entry starts a one-shot 5 s timer. Entries that arrive before it
                    // fires are written together, because the timer is only created when none is
                    // pending.
                    if (LogTimer == null)
                        LogTimer = new Timer(LogDelayed, null, 5000, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                // This call re-enters Log_OnLog. A warning is not an information entry, so it is
                // queued as well.
                Log.Warn("Error handling error log", ex);
            }
        }

        private static void LogDelayed(object state)
        {
            try
            {
                lock (lastError)
                {
                    // The file is overwritten with the current list, so it holds the same last 20
                    // entries and nothing more.
                    using (var writer = new StreamWriter(AdapterSettings.ErrorLogPath, false))
                    {
                        foreach (var item in lastError)
                            writer.WriteLine(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error writing log", ex);
            }
            finally
            {
                lock (lastError)
                {
                    if (LogTimer != null)
                    {
                        LogTimer.Dispose();
                        // The timer is cleared while the lock is held, also after a failed write,
                        // so the next log entry starts a new delayed write.
                        LogTimer = null;
                    }
                }
            }
        }

        protected override string LoadLogFile()
        {
            var sb = new StringBuilder();
            lock (lastError)
            {
                foreach (var item in lastError)
                {
                    sb.Append(item);
                    sb.Append("\r\n");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Provides the parameters used for an adapter.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns>Returns an array of parameters.</returns>
        protected override IEnumerable<Data.Parameter> OnParamsRequested( string name )
        {
            return null;
        }
    }
}
