/*
 * Carries a directory listing as one message part per entry, with the request index in the header.
 * When sending, GetMessagePartsCount and WritePayLoad walk Files by part index. When receiving,
 * each ParsePayLoad call appends one entry, so Files keeps the order in which the parts arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Awesome.Communication.Messages
{
    /// <summary>
    /// The answer to a browse request: the request index in the header, then one part per file or
    /// folder. A time of 0 stands for none, and only files carry a size.
    /// </summary>
    public class FileBrowseMessage : FileMessage
    {
        public List<AdapterFileInfo> Files = new List<AdapterFileInfo>();

        protected internal override MessageType MessageType
        {
            get { return MessageType.FileBrowse; }
        }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            var file = new AdapterFileInfo();
            file.Name = reader.ReadString();
            file.IsFolder = reader.ReadBoolean();
            file.ChildrenCount = reader.ReadInt32();
            long ticks = reader.ReadInt64();
            // Zero ticks maps back to no time, which mirrors the write below. A real
            // DateTime.MinValue therefore arrives as null.
            if (ticks != 0) { file.LastWriteTime = new DateTime(ticks); }
            ulong size = reader.ReadUInt64();
            // The size is always read so the reader stays in step with the part layout. Folders
            // drop it, so a folder's Size is null after parsing even if a nonzero value was sent.
            if (!file.IsFolder) { file.Size = size; }
            Files.Add(file);
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            AdapterFileInfo file = Files[part];
            // BinaryWriter throws on a null string, so a missing name goes out as empty and comes
            // back as an empty string, not as null.
            writer.Write(file.Name ?? string.Empty);
            writer.Write(file.IsFolder);
            writer.Write(file.ChildrenCount);
            writer.Write(file.LastWriteTime.HasValue ? file.LastWriteTime.Value.Ticks : 0);
            writer.Write(file.Size ?? 0);
        }

        protected override int GetMessagePartsCount()
        {
            return Files.Count;
        }

        protected override void ParseHeaderPayLoad(BinaryReader reader)
        {
            RequestIndex = reader.ReadUInt16();
        }

        protected override void WriteHeaderPayLoad(BinaryWriter writer)
        {
            writer.Write(RequestIndex);
        }
    }
}
