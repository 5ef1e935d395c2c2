/*
 * Carries one chunk of a file transfer: the request index, a flags byte and the rest of the body
 * as data. IsStart and IsEnd each set or clear one bit in Flags and leave the other bits as they
 * are, so a single chunk can be both first and last.
 */
using System;

using Awesome;

namespace Awesome.Communication.Messages
{
    public class FileTransferMessage : FileMessage
    {

        public FileTransferFlags Flags;

        public Byte[] Data;

        public Boolean IsStart
        {
            get
            {
                return (Flags & FileTransferFlags.StartMessage) == FileTransferFlags.StartMessage;
            }
            set
            {
                if (value)
                    Flags |= FileTransferFlags.StartMessage;
                else
                    Flags &= (~FileTransferFlags.StartMessage);
            }
        }

        public Boolean IsEnd
        {
            get
            {
               return (Flags & FileTransferFlags.EndMessage) == FileTransferFlags.EndMessage; 
            }
            set
            {
                if (value)
                    Flags |= FileTransferFlags.EndMessage;
                else
                    Flags &= (~FileTransferFlags.EndMessage);
            }
        }

        protected internal override MessageType MessageType
        {
            get { return MessageType.FileTransfer; }
        }

        protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
        {
            RequestIndex = reader.ReadUInt16();
            Flags = (FileTransferFlags)reader.ReadByte();

            // Takes every remaining body byte as data. An empty remainder gives an empty array,
            // which is what a sender with null Data produces.
            this.Data = reader.ReadBytes(BytesLeft);
        }

        protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
        {
            writer.Write(RequestIndex);
            writer.Write((Byte)Flags);
            if (Data != null)
            {
                writer.Write(Data);
            }
            
        }
    }
}
