/*
 * Reports a failed file request: a two-byte request index, a one-byte error code and an optional
 * description.
 */
using System;

namespace Awesome.Communication.Messages
{
    public class FileErrorMessage : FileMessage
    {
        public FileError Error;
        public String ErrorDescription = null;

        protected internal override MessageType MessageType
        {
            get { return MessageType.FileErrorMessage; }
        }

        protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
        {
            RequestIndex = reader.ReadUInt16();
            Error = (FileError)reader.ReadByte();
            // The description is written only when it is set, with BinaryWriter's length prefix. A
            // body that ends after the error byte leaves ErrorDescription null.
            if (BytesLeft > 0)
            {
                ErrorDescription = reader.ReadString();
            }
        }

        protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
        {
            writer.Write(RequestIndex);
            writer.Write((Byte)Error);
            if (ErrorDescription != null)
            {
                writer.Write(ErrorDescription);
            }
        }
    }
}
