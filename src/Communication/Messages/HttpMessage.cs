/*
 * Carries HTTP traffic as a multi-part message. Because it declares WriteHeaderPayLoad,
 * Message.Send always writes a StartMessage frame with MessageNumber, ProxyIndex and, when
 * positive, WebSocketIndex. Body parts of up to 1000 bytes taken from Stream follow it, and on
 * receipt each part is appended to Stream.
 */
using System;
using System.IO;

namespace Awesome.Communication.Messages
{
    public class HttpMessage : Message
    {
        private const int BytesPerMessage = 1000;

        public uint MessageNumber;
        public MemoryStream Stream = new MemoryStream();
        public byte ProxyIndex;
        public short WebSocketIndex;

        public HttpMessage()
        {

        }


        public HttpMessage(uint number)
        {
            this.MessageNumber = number;
        }

        protected internal override MessageType MessageType { get { return MessageType.HttpData; } }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            var data = reader.ReadBytes(BytesLeft);
            Stream.Write(data, 0, data.Length);
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            // Each part reads its own window: part 2 covers bytes 2000 to 2999, or up to the end
            // of the stream.
            Stream.Position = BytesPerMessage * part;

            var bytesToRead = Math.Min(BytesPerMessage, Stream.Length - Stream.Position);
            var buffer = new byte[bytesToRead];

            Stream.Read(buffer, 0, buffer.Length);

            writer.Write(buffer);
        }

        protected override int GetMessagePartsCount()
        {
            // An empty Stream gives 0 parts, and Message.Send then writes no frames at all, not
            // even the header frame.
            return (int)(Stream.Length + HttpMessage.BytesPerMessage - 1) / HttpMessage.BytesPerMessage;
        }

        protected override void WriteHeaderPayLoad(BinaryWriter writer)
        {
            writer.Write(MessageNumber);
            writer.Write(ProxyIndex);

            // WebSocketIndex is left out when zero or negative; the reader then finds no bytes
            // left and keeps the default 0.
            if (WebSocketIndex > 0)
            {
                writer.Write(WebSocketIndex);    
            }
        }

        protected override void ParseHeaderPayLoad(BinaryReader reader)
        {
            MessageNumber = reader.ReadUInt32();
            
            // Optional trailing fields are read only while the header frame still has bytes, so a
            // header that holds just the message number leaves ProxyIndex and WebSocketIndex at 0.
            if (BytesLeft > 0)
            {
                ProxyIndex = reader.ReadByte();
            }

            if (BytesLeft > 0)
            {
                WebSocketIndex = reader.ReadInt16();
            }
        }


        internal static HttpMessage CreateErrorMessage(uint number)
        {
            var msg = new HttpMessage(number);

            // A StreamWriter on a stream writes UTF-8 without a byte order mark, so the content
            // starts directly with the status line.
            var writer = new StreamWriter(msg.Stream);

            writer.WriteLine("HTTP/1.1 502 Bad Gateway");
            writer.WriteLine();

            // Flush moves the buffered text into Stream; without it the message would have no
            // content. The writer is not disposed, because disposing it would close Stream.
            writer.Flush();

            return msg;
        }
    }
}
