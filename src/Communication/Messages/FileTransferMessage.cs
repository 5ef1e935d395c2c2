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
                return (Flags & FileTransferFlags.IsStart) == FileTransferFlags.IsStart;
            }
            set
            {
                if (value)
                    Flags |= FileTransferFlags.IsStart;
                else
                    Flags &= (~FileTransferFlags.IsStart);
            }
        }

        public Boolean IsEnd
        {
            get
            {
               return (Flags & FileTransferFlags.IsEnd) == FileTransferFlags.IsEnd; 
            }
            set
            {
                if (value)
                    Flags |= FileTransferFlags.IsEnd;
                else
                    Flags &= (~FileTransferFlags.IsEnd);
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
