using System.IO;
using Awesome.Communication.Messages;

namespace Awesome.Communication.Messages
{
    /// <summary>
    /// Die Bereit Nachricht, welche vom Server gesendet wird, wenn er zur Daten-Übertragung bereit ist.
    /// </summary>
    public class ReadyMessage : Message
    {
        /// <summary>
        /// Gibt den MessageType dieser Nachricht zurück.
        /// </summary>
        protected internal override MessageType MessageType
        {
            // This message carries no payload; only its type is sent and received, so both payload
            // methods are empty.
            get { return MessageType.Ready; }
        }

        /// <summary>
        /// Dummy-Parse-Methode.
        /// </summary>
        /// <param name="reader">Leser für den Nachrichteninhalt</param>
        /// <param name="header">Nachrichtenkopf</param>
        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {

        }

        /// <summary>
        /// Dummy-Write-Methode.
        /// </summary>
        /// <param name="part">nichts zu tun.</param>
        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            
        }

        /// <summary>
        /// Sendet eine Bereit Nachricht.
        /// </summary>
        public static void Send(IChannelBase channel)
        {
            // Sends a new empty instance each time; the type alone signals readiness.
            channel.Send(new ReadyMessage());
        }
    }
}
