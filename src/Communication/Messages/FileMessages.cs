/*
 * Encodes a file operation request on the wire as a ushort request index, a one-byte operation
 * type, and then an optional path and an optional new path. Requests built with the typed
 * constructors take their index from a shared static counter, and replies are matched to requests
 * through this index.
 */
using System;
using System.IO;
using Awesome.Communication.Messages;


namespace Awesome.Communication.Messages
{
    #region Request Message
    public class FileRequestMessage : FileMessage
    {
      private static ushort NextIndex;

        public FileRequestType Type;
        public string Path;
        public string NewPath;

        protected internal override MessageType MessageType
        {
            get { return MessageType.FileRequest; }
        }

        public FileRequestMessage()
        {

        }

        public FileRequestMessage(FileRequestType type, string path)
            : this(type, path, null)
        {
        }

        public FileRequestMessage(FileRequestType type, string path, string newPath)
        {
            // The ushort counter wraps from 65535 back to 0.
            RequestIndex = NextIndex++;
            this.Type = type;
            this.Path = path;
            this.NewPath = newPath;
        }

        /// <summary>
        /// Each string is read only if bytes remain, so a field that was not written parses as
        /// null.
        /// </summary>
        protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
        {          
            RequestIndex = reader.ReadUInt16();
            Type = (FileRequestType)reader.ReadByte();
            if (BytesLeft > 0)
            {
                Path = reader.ReadString();
            }
            if (BytesLeft > 0)
            {
                NewPath = reader.ReadString();
            }
        }

        /// <summary>
        /// Null strings are not written at all; the reader relies on the remaining byte count to
        /// notice they are absent.
        /// </summary>
        protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
        {
            writer.Write(RequestIndex);
            writer.Write((byte)Type);
            if (Path != null)
                writer.Write(Path);
            if (NewPath != null)
                writer.Write(NewPath);
        }

    }
    #endregion
}
