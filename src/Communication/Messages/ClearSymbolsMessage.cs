/*
 * Message of type ClearSymbolList with an empty payload: parsing and writing its body read and
 * write nothing.
 */
namespace Awesome.Communication.Messages
{
	public class ClearSymbolsMessage : Message
	{
		protected internal override MessageType MessageType
		{
			get { return MessageType.ClearSymbolList; }
		}

		protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
		{
		}

		protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
		{
		}
	}
}
