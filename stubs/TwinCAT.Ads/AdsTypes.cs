// Stand-in for Beckhoff's TwinCAT.Ads library (not served here): the types that the adapter's
// Adapter.cs uses, written from its calls. TcAdsClient runs them over a simulated PLC.
using System;
using System.Collections.ObjectModel;

namespace TwinCAT.Ads
{
    public enum AdsDatatypeId
    {
        ADST_BIGTYPE,
        ADST_BIT,
        ADST_INT8,
        ADST_UINT8,
        ADST_INT16,
        ADST_UINT16,
        ADST_INT32,
        ADST_UINT32,
        ADST_INT64,
        ADST_UINT64,
        ADST_REAL32,
        ADST_REAL64,
        ADST_STRING,
        ADST_WSTRING
    }

    public enum AdsState { Invalid, Config, Stop, Run }

    public enum AmsRouterState { Stop, Start }

    public enum AdsTransMode { OnChange }

    public enum AdsErrorCode { NoError, ClientPortNotOpen, ClientRemoveHash, DeviceSymbolNotFound }

    public struct AdsVersion
    {
        public int Version;
        public int Revision;
        public int Build;
    }

    public struct DeviceInfo
    {
        public string Name;
        public AdsVersion Version;
    }

    public struct StateInfo
    {
        public AdsState AdsState;
        public short DeviceState;
    }

    /// <summary>
    /// A target: an empty NetId means the local system.
    /// </summary>
    public class AmsAddress
    {
        public AmsAddress(int port) : this(string.Empty, port) { }

        public AmsAddress(string netId, int port)
        {
            NetId = netId;
            Port = port;
        }

        public string NetId { get; private set; }
        public int Port { get; private set; }
    }

    public class TcAdsSymbolInfo
    {
        public string Name { get; internal set; }
        public string Comment { get; internal set; }
        public string TypeName { get; internal set; }
        public int Size { get; internal set; }
        public AdsDatatypeId DataTypeId { get; internal set; }
        public TcAdsSymbolInfoCollection SubSymbols { get; internal set; }

        public TcAdsSymbolInfo FirstSubSymbol
        {
            get { return SubSymbols.Count > 0 ? SubSymbols[0] : null; }
        }

        /// <summary>The value as the PLC file gives it, to see which values a new file changes.</summary>
        internal string FileValue;
        /// <summary>The current value; null for structures and arrays.</summary>
        internal object Value;
    }

    public class TcAdsSymbolInfoCollection : Collection<TcAdsSymbolInfo> { }

    public class TcAdsSymbolInfoLoader
    {
        private readonly TcAdsClient _client;

        internal TcAdsSymbolInfoLoader(TcAdsClient client)
        {
            _client = client;
        }

        /// <summary>The PLC's symbols as they are now.</summary>
        public TcAdsSymbolInfoCollection GetSymbols(bool forceReload)
        {
            return _client.ReadSymbols();
        }
    }

    public class AdsErrorException : Exception
    {
        public AdsErrorException(string message, AdsErrorCode errorCode) : base(message + " (" + errorCode + ")")
        {
            ErrorCode = errorCode;
        }

        public AdsErrorCode ErrorCode { get; private set; }
    }

    /// <summary>Tells that a notification's symbol is gone from the PLC.</summary>
    public class AdsInvalidNotificationException : Exception
    {
        public AdsInvalidNotificationException(int handle) : base("Notification " + handle + " is no longer valid")
        {
            Handle = handle;
        }

        public int Handle { get; private set; }
    }

    public class AdsNotificationExEventArgs : EventArgs
    {
        public object UserData { get; internal set; }
        public object Value { get; internal set; }
    }

    public class AdsNotificationErrorEventArgs : EventArgs
    {
        public Exception Exception { get; internal set; }
    }

    public class AmsRouterNotificationEventArgs : EventArgs
    {
        public AmsRouterState State { get; internal set; }
    }

    public class AdsStateChangedEventArgs : EventArgs
    {
        public StateInfo State { get; internal set; }
    }
}
