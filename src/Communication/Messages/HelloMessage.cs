/*
 * Carries a connector's identity: project id, a 6-byte MAC field, connector type and up to six
 * strings. The fixed 11 bytes come first, and the strings follow in a fixed order, each truncated
 * and then written length-prefixed by BinaryWriter.
 */
using System;
using System.IO;

namespace Awesome.Communication.Messages
{
    public class HelloMessage : Message
    {
        public int ProjectId = -1;
        public byte[] MacAddress = new byte[6];

        public Awesome.Data.ConnectorType ConnectorType;
        public string ConnectorVersion;
        public string VendorName;
        public string DeviceName;
        public string ProjectName;
        public string LocalVisu;

        public string BrowsePath;

        protected internal override MessageType MessageType
        {
            get { return MessageType.Hello; }
        }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            ProjectId = reader.ReadInt32();
            MacAddress = reader.ReadBytes(6);
            ConnectorType = (Awesome.Data.ConnectorType)reader.ReadByte();


            // Each string is read only while bytes remain, so a shorter payload leaves the later
            // fields null.
            if (BytesLeft > 0)
            {
                ConnectorVersion = reader.ReadString();
            }
            if (BytesLeft > 0)
            {
                VendorName = reader.ReadString();
            }
            if (BytesLeft > 0)
            {
                DeviceName = reader.ReadString();
            }
            if (BytesLeft > 0)
            {
                ProjectName = reader.ReadString();
            }
            if (BytesLeft > 0)
            {
                LocalVisu = reader.ReadString();
            }
            if (BytesLeft > 0)
            {
                BrowsePath = reader.ReadString();
            }
        }

        /// <summary>
        /// Null strings are written as empty, so after a round trip they come back as "" rather
        /// than null. ConnectorVersion is cut to 10 characters, BrowsePath to 50 and the others to
        /// 200.
        /// </summary>
        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            writer.Write(ProjectId);
            writer.Write(MacAddress);
            writer.Write((byte)ConnectorType);
            writer.Write(CutString(ConnectorVersion, 10));
            writer.Write(CutString(VendorName));
            writer.Write(CutString(DeviceName));
            writer.Write(CutString(ProjectName));
            writer.Write(CutString(LocalVisu));
            writer.Write(CutString(BrowsePath, 50));
        }

        string CutString(string value)
        {
            return CutString(value, 200);
        }

        /// <summary>
        /// The limit counts characters, not encoded bytes; e.g. a 230-character name keeps its
        /// first 200.
        /// </summary>
        string CutString(string value, int maxLength)
        {
            if (value == null)
            {
                return String.Empty;
            }

            if (value.Length > maxLength)
            {
                return value.Substring(0, maxLength);
            }

            return value;
        }
    }
}
