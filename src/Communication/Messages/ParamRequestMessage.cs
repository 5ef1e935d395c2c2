/*
 * Asks the other side for a named parameter list. The name is optional on the wire: it is written
 * only when non-null and read only when bytes remain, so a null name arrives as null.
 */
using System.IO;
namespace Awesome.Communication.Messages
{
    public class ParamRequestMessage: Message
    {
        public string Name { get; set;}

        protected internal override MessageType MessageType
        {
            get { return MessageType.RequestParamList; }
        }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            if (BytesLeft > 0)
                Name = reader.ReadString();
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            if (Name != null)
                writer.Write(Name);
        }

        /// <summary>
        /// Builds a request for the given name and sends it on the channel in one call.
        /// </summary>
        public static void Send(IChannelBase channel, string name)
        {
            channel.Send(new ParamRequestMessage() {Name = name});
        }

    }
}
