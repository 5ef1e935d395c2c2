// ReSharper disable InconsistentNaming

namespace Awesome.Data
{
    /// <summary>
    /// Stored or sent as a byte, so existing numbers must not change. Device and gateway connectors
    /// run from 1 to 14. CloudToCloud 32, NoelleNordhorn 64 and the generic clients at 128-131 sit
    /// in separate ranges, so new device connectors can go up to 31 without clashing.
    /// </summary>
    public enum ConnectorType : byte
    {
        /// <summary>
        /// Kein Connector ausgewählt
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Test Connector - der Wert wird rückwärts zurück geliefert
        /// </summary>
        TestConnector = 1,
        /// <summary>
        /// Connector für Codesys V2.x mit Symboltabelle
        /// </summary>
        CoDeSys_V2 = 2,
        /// <summary>
        /// Connector für Codesys V3.x mit direktem Zugriff auf die Symbole (globale Variablen) der Steuerung
        /// </summary>
        CoDeSys_V3 = 3,
        /// <summary>
        /// Connector für Beckhoff PLCs mit der ADS Technologie
        /// </summary>
        Beckhoff = 4,

        /// <summary>
        /// Connector für BR PLCs mit B&R Hilfsdll (BR AutomationRuntime startet SPS Programm im selben Prozess)
        /// </summary>
        BandR = 5,
        /// <summary>
        /// Connector für Universal Compact Access von Windows PC aus
        /// </summary>
        UCA_Windows = 6,
        /// <summary>
        /// Connector für Universal Compact Access von Linux aus
        /// </summary>
        UCA_Linux = 7,
        /// <summary>
        /// Connector für das BoschIoT Gateway
        /// </summary>
        BoschIoT = 8,
        /// <summary>
        /// Connector für HeiTPM Gateway
        /// </summary>
        HeiTPM = 9,

        /// <summary>
        /// Connector für Welotec Geräte mit WiT Script
        /// </summary>
        WelotecWiT = 10,
        /// <summary>
        /// Connector für Teltonika Geräte
        /// </summary>
        Teltonika = 11,
        /// <summary>
        /// Connector für Pigeon IoT Gateway
        /// </summary>
        Pigeon = 12,
        /// <summary>
        /// Connector für ioTmaxx Gateway
        /// </summary>
        IoTmaxx = 13,
        /// <summary>
        /// Connector für Metz Gateway
        /// </summary>
        Metz = 14,
        /// <summary>
        /// Cloud to Cloud Anbindung als MQTT Client
        /// </summary>
        CloudToCloud = 32,
        /// <summary>
        /// Connector für Noelle OPC Server
        /// </summary>
        NoelleNordhorn = 64,
        /// <summary>
        /// genericer MQTT Client
        /// </summary>
        MQTT = 128,
        /// <summary>
        /// generischer API Client
        /// </summary>
        Api = 129,
        /// <summary>
        /// generischer FTP Client
        /// </summary>
        FTP = 130,
        /// <summary>
        /// The Things Stack MQTT Client
        /// </summary>
        TheThingsStack = 131
    }
}
