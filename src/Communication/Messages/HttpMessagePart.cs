using System;
using System.IO;

namespace Awesome.Communication.Messages
{
    /// <summary>
    /// One part of an HTTP response: the request's number, the flags, then the data to the end of
    /// the message.
    /// </summary>
    public class HttpMessagePart : Message
    {
        public uint MessageNumber;
        public ArraySegment<byte> Data;
        public HttpPartFlags Flags;

        protected internal override MessageType MessageType { get { return MessageType.HttpPartialData; } }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            MessageNumber = reader.ReadUInt32();
            Flags = (HttpPartFlags)reader.ReadByte();
            Data = new ArraySegment<byte>(reader.ReadBytes(BytesLeft));
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            writer.Write(MessageNumber);
            writer.Write((byte)Flags);
            if (Data.Array != null)
            {
                writer.Write(Data.Array, Data.Offset, Data.Count);
            }
        }
    }
}
