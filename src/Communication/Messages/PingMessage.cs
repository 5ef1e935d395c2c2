/*
 * A ping message with no payload: its type is Ping, and parsing and writing handle no payload
 * bytes.
 */
using System.IO;

namespace Awesome.Communication.Messages
{
    public class PingMessage : Message
    {
        protected internal override MessageType MessageType => MessageType.Ping;

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
        }
        
        /// <summary>
        /// Creates a new ping on each call and ignores the Boolean that the channel's Send returns.
        /// </summary>
        public static void Send(IChannelBase channel)
        {
            channel.Send(new PingMessage());
        }
    }
}
