/*
 * Sends a symbol list as a multi-part message with one part per ConnectorSymbol, so
 * GetMessagePartsCount returns the list size. Each part holds the name, comment, data type, access
 * and length, and then optionally the ID and attributes. The header payload may carry a filter
 * string. Parsing appends one symbol for each received part.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using Awesome.Data;

#endregion

namespace Awesome.Communication.Messages
{
	public class SymbolsMessage : Message
	{
		public List<ConnectorSymbol> Symbols = new List<ConnectorSymbol>();
		public static readonly SymbolsMessage Empty = new SymbolsMessage();
		public string Filter;

		protected internal override MessageType MessageType
		{
			get { return MessageType.SendSymbolList; }
		}

		protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
		{
			ConnectorSymbol symbol = new ConnectorSymbol();
			symbol.Name = reader.ReadString();
			symbol.Comment = reader.ReadString();
			symbol.DataType = (DataType)reader.ReadByte();
			symbol.Access = (SymbolAccess)reader.ReadByte();
			symbol.Length = reader.ReadUInt16();
			// ID and attributes are read only while body bytes remain, so parts that lack them
			// still parse; empty strings become null.
			if (BytesLeft > 0) { symbol.ID = NullIfEmpty(reader.ReadString()); }
			if (BytesLeft > 0) { symbol.Attributes = NullIfEmpty(reader.ReadString()); }
			Symbols.Add(symbol);
		}

		private string NullIfEmpty(string value)
		{
			return value == string.Empty ? null : value;
		}

		protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
		{
			ConnectorSymbol symbol = Symbols[part];
			if(symbol.Comment != null && symbol.Comment.Length > 1024)
			{
				// A comment over 1024 characters is cut to 1020 plus "..." (1023 in total), and
				// the symbol in the list itself keeps the shortened text.
				symbol.Comment = symbol.Comment.Substring(0, 1020) + "...";
			}
			writer.Write(symbol.Name ?? string.Empty);
			writer.Write(symbol.Comment ?? string.Empty);
			writer.Write((byte)symbol.DataType);
			writer.Write((byte)symbol.Access);
			// The length is cast to ushort, so values above 65535 wrap.
			writer.Write((ushort)symbol.Length);
			writer.Write(symbol.ID ?? string.Empty);
			writer.Write(symbol.Attributes ?? string.Empty);
		}

		protected override void ParseHeaderPayLoad(System.IO.BinaryReader reader)
		{
			if (BytesLeft > 0) { Filter = NullIfEmpty(reader.ReadString()); }
		}

		protected override void WriteHeaderPayLoad(System.IO.BinaryWriter writer)
		{
			// An empty filter is left out entirely, which the parser's BytesLeft check expects.
			if (!String.IsNullOrEmpty(Filter)) { writer.Write(Filter); }
		}

		protected override int GetMessagePartsCount()
		{
			return Symbols == null ? 0 : Symbols.Count;
		}
	}
}
