/*
 * Message of type SwitchServer whose payload is a four-byte address followed by the port as a
 * UInt16, which BinaryWriter writes little-endian. Writing always takes the first four bytes of
 * NewAddress.
 */
namespace Awesome.Communication.Messages
{
	public class SwitchServerMessage : Message
	{
		public byte[] NewAddress = new byte[4];
		public ushort NewPort;

		protected internal override MessageType MessageType
		{
			get { return MessageType.SwitchServer; }
		}

		protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
		{
			NewAddress = reader.ReadBytes(4);
			NewPort = reader.ReadUInt16();
		}

		protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
		{
			writer.Write(NewAddress, 0, 4);
			writer.Write(NewPort);
		}
	}
}
