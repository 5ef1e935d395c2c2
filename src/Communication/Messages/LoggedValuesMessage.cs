/*
 * Carries logged tag values from a stream as a blob, split into parts of at most 1000 bytes.
 */
using System.IO;

namespace Awesome.Communication.Messages
{
    public class LoggedValuesMessage : BlobMessage
    {
        private const int BytesPerMessage = 1000;

        public bool HasError { get; private set; }

        public LoggedValuesMessage()
        {
            this.Stream = new MemoryStream();
        }

        public LoggedValuesMessage(Stream stream)
        {
            this.Stream = stream;
        }

        protected internal override MessageType MessageType
        {
            get { return MessageType.SendLoggedValues; }
        }

        protected override int GetMessagePartsCount()
        {
            // Rounds up: for example, a 2500-byte stream gives (2500 + 999) / 1000 = 3 parts, and
            // an empty stream gives 0.
            return ((int)Stream.Length + LoggedValuesMessage.BytesPerMessage - 1) / LoggedValuesMessage.BytesPerMessage;
        }

    }
}
