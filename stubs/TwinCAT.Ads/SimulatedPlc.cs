// Stand-in part: the simulated PLC behind TcAdsClient, read from an XML file (see Plc.xml).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Parse reads the Plc attributes, falling back to defaults where one is missing, then
    /// ReadSymbol recurses depth first, so a member's full name and size exist before its parent
    /// sums them for structures and arrays. Only top-level symbols go into Symbols, while every
    /// level goes into ByName, where a repeated full name keeps the last one read. A value in the
    /// file is converted with the invariant culture to the type's .NET type. A missing value gives
    /// that type's default, or an empty string for STRING and WSTRING.
    /// </summary>
    internal class SimulatedPlc
    {
        private static readonly Regex StringType = new Regex(@"^(W?STRING)(\((\d+)\))?$");
        private static readonly Dictionary<string, Tuple<AdsDatatypeId, int, Type>> SimpleTypes = new Dictionary<string, Tuple<AdsDatatypeId, int, Type>>
        {
            { "BOOL", Tuple.Create(AdsDatatypeId.ADST_BIT, 1, typeof(bool)) },
            { "BYTE", Tuple.Create(AdsDatatypeId.ADST_UINT8, 1, typeof(byte)) },
            { "USINT", Tuple.Create(AdsDatatypeId.ADST_UINT8, 1, typeof(byte)) },
            { "SINT", Tuple.Create(AdsDatatypeId.ADST_INT8, 1, typeof(sbyte)) },
            { "WORD", Tuple.Create(AdsDatatypeId.ADST_UINT16, 2, typeof(ushort)) },
            { "UINT", Tuple.Create(AdsDatatypeId.ADST_UINT16, 2, typeof(ushort)) },
            { "INT", Tuple.Create(AdsDatatypeId.ADST_INT16, 2, typeof(short)) },
            { "DWORD", Tuple.Create(AdsDatatypeId.ADST_UINT32, 4, typeof(uint)) },
            { "UDINT", Tuple.Create(AdsDatatypeId.ADST_UINT32, 4, typeof(uint)) },
            { "DINT", Tuple.Create(AdsDatatypeId.ADST_INT32, 4, typeof(int)) },
            { "LWORD", Tuple.Create(AdsDatatypeId.ADST_UINT64, 8, typeof(ulong)) },
            { "ULINT", Tuple.Create(AdsDatatypeId.ADST_UINT64, 8, typeof(ulong)) },
            { "LINT", Tuple.Create(AdsDatatypeId.ADST_INT64, 8, typeof(long)) },
            { "REAL", Tuple.Create(AdsDatatypeId.ADST_REAL32, 4, typeof(float)) },
            { "LREAL", Tuple.Create(AdsDatatypeId.ADST_REAL64, 8, typeof(double)) },
            // Times and dates are 32-bit counts: TIME in milliseconds, DT and DATE in seconds since 1970.
            { "TIME", Tuple.Create(AdsDatatypeId.ADST_UINT32, 4, typeof(uint)) },
            { "DT", Tuple.Create(AdsDatatypeId.ADST_UINT32, 4, typeof(uint)) },
            { "DATE_AND_TIME", Tuple.Create(AdsDatatypeId.ADST_UINT32, 4, typeof(uint)) },
            { "DATE", Tuple.Create(AdsDatatypeId.ADST_UINT32, 4, typeof(uint)) }
        };

        public string NetId;
        public int Port;
        public string DeviceName;
        public AdsVersion Version;
        public AdsState AdsState;
        public short DeviceState;
        public AmsRouterState RouterState;
        public readonly TcAdsSymbolInfoCollection Symbols = new TcAdsSymbolInfoCollection();
        /// <summary>Every symbol, members and elements included, by full name.</summary>
        public readonly Dictionary<string, TcAdsSymbolInfo> ByName = new Dictionary<string, TcAdsSymbolInfo>();

        /// <summary>
        /// Root element Plc with NetId, Port, DeviceName, Version, AdsState, DeviceState and
        /// RouterState; Symbol elements with Name, Type, Comment and Value, nested for structure
        /// members and array elements (an element's Name starts with '[').
        /// </summary>
        public static SimulatedPlc Parse(string xml)
        {
            var root = XElement.Parse(xml);
            var plc = new SimulatedPlc();
            plc.NetId = (string)root.Attribute("NetId") ?? string.Empty;
            plc.Port = (int?)root.Attribute("Port") ?? 801;
            plc.DeviceName = (string)root.Attribute("DeviceName") ?? string.Empty;
            var version = new Version((string)root.Attribute("Version") ?? "3.1.0");
            plc.Version = new AdsVersion { Version = version.Major, Revision = version.Minor, Build = version.Build };
            plc.AdsState = (AdsState)Enum.Parse(typeof(AdsState), (string)root.Attribute("AdsState") ?? "Run");
            plc.DeviceState = (short?)root.Attribute("DeviceState") ?? 0;
            plc.RouterState = (AmsRouterState)Enum.Parse(typeof(AmsRouterState), (string)root.Attribute("RouterState") ?? "Start");
            foreach (var element in root.Elements("Symbol"))
                plc.Symbols.Add(plc.ReadSymbol(element, null));
            return plc;
        }

        private TcAdsSymbolInfo ReadSymbol(XElement element, string parentName)
        {
            var name = (string)element.Attribute("Name");
            var symbol = new TcAdsSymbolInfo();
            symbol.Name = parentName == null ? name : parentName + (name.StartsWith("[") ? "" : ".") + name;
            symbol.TypeName = (string)element.Attribute("Type");
            symbol.Comment = (string)element.Attribute("Comment") ?? string.Empty;
            symbol.FileValue = (string)element.Attribute("Value");
            symbol.SubSymbols = new TcAdsSymbolInfoCollection();
            foreach (var child in element.Elements("Symbol"))
                symbol.SubSymbols.Add(ReadSymbol(child, symbol.Name));

            Tuple<AdsDatatypeId, int, Type> simpleType;
            var stringMatch = StringType.Match(symbol.TypeName);
            if (stringMatch.Success)
            {
                int length = stringMatch.Groups[3].Success ? int.Parse(stringMatch.Groups[3].Value) : 80;
                bool wide = stringMatch.Groups[1].Value == "WSTRING";
                symbol.DataTypeId = wide ? AdsDatatypeId.ADST_WSTRING : AdsDatatypeId.ADST_STRING;
                symbol.Size = (length + 1) * (wide ? 2 : 1);
                symbol.Value = symbol.FileValue ?? string.Empty;
            }
            else if (SimpleTypes.TryGetValue(symbol.TypeName, out simpleType))
            {
                symbol.DataTypeId = simpleType.Item1;
                symbol.Size = simpleType.Item2;
                symbol.Value = symbol.FileValue == null
                    ? Activator.CreateInstance(simpleType.Item3)
                    : Convert.ChangeType(symbol.FileValue, simpleType.Item3, CultureInfo.InvariantCulture);
            }
            else
            {
                // Structures and arrays: the size of their members, no value of their own.
                symbol.DataTypeId = AdsDatatypeId.ADST_BIGTYPE;
                foreach (var member in symbol.SubSymbols)
                    symbol.Size += member.Size;
            }

            ByName[symbol.Name] = symbol;
            return symbol;
        }
    }
}
