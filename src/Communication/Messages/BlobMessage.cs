/*
 * Sends any stream in 1000-byte parts and rebuilds it on receipt by appending each part's body to
 * Stream in the order the parts arrive.
 */
using System;
using System.IO;

namespace Awesome.Communication.Messages
{
    public abstract class BlobMessage : Message
    {
        private const int BytesPerMessage = 1000;

        Stream _stream;
        public Stream Stream
        {
            get { return _stream; }
            set { _stream = value; }
        }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            if (Stream == null)
                Stream = new MemoryStream();

            var content = reader.ReadBytes(header.BodyLength);
            Stream.Write(content, 0, content.Length);
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            if (Stream == null)
                return;

            Stream.Position = BlobMessage.BytesPerMessage * part;

            // Each part reads its own 1000-byte window, and the last one may be shorter.
            var bytesToRead = Math.Min(BlobMessage.BytesPerMessage, Stream.Length - Stream.Position);
            var buffer = new byte[bytesToRead];

            Stream.Read(buffer, 0, buffer.Length);

            writer.Write(buffer);
        }

        protected override int GetMessagePartsCount()
        {
            if ((Stream == null))
            {
                return 1;
            }

            // Rounds up: a 2500-byte stream needs (2500 + 999) / 1000 = 3 parts of 1000, 1000 and
            // 500 bytes. An empty stream gives 0 parts, so Message.Send writes nothing, while a
            // null Stream gives one empty part.
            return (int)(Stream.Length + BlobMessage.BytesPerMessage - 1) / BlobMessage.BytesPerMessage;
        }
    }
}
