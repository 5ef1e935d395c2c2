/*
 * Sends tag configuration as a multi-part message with one TagDefinition per part. Each part holds
 * the id, the symbol or formula, the data type and the log type. A single-precision log value
 * follows only for periodic and delta logging. The header payload holds the definition count,
 * which the parser reads and discards.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace Awesome.Communication.Messages
{
	// Inside the namespace, so that Data names Awesome.Data and not Awesome.Communication.Data.
	using Data = Awesome.Data;

	public class TagDefinitionMessage : Message
	{
		public List<Data.TagDefinition> TagDefinitions = new List<Data.TagDefinition>();

		protected internal override MessageType MessageType
		{
			get { return MessageType.SendTagConfig; }
		}

		protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
		{
			var tagInfo = new Data.TagDefinition();
			tagInfo.Id = reader.ReadInt32();
			tagInfo.SymbolOrFormula = reader.ReadString();
			tagInfo.DataType = (Data.DataType)reader.ReadByte();
			tagInfo.LogType = (Data.LogType)reader.ReadByte();
			// This must match the writer's periodic and delta cases, or the reader would lose its
			// place in the following bytes.
			if (tagInfo.LogType == Data.LogType.DeltaLogging
				|| tagInfo.LogType == Data.LogType.PeriodicLogging)
			{
				tagInfo.LogValue = reader.ReadSingle();
			}

			TagDefinitions.Add(tagInfo);
		}

		protected override void WritePayLoad(BinaryWriter writer, int part)
		{
			Data.TagDefinition tag = TagDefinitions[part];
			writer.Write(tag.Id);
			writer.Write(tag.SymbolOrFormula ?? "");
			writer.Write((byte)tag.DataType);
			writer.Write((byte)tag.LogType);
			if (tag.LogType == Data.LogType.PeriodicLogging)
			{
				// A missing LogValue is written as 0, so the fixed layout the reader expects still
				// holds.
				writer.Write(tag.LogValue ?? 0);
			}
			else if (tag.LogType == Data.LogType.DeltaLogging)
			{
				writer.Write(GetLogValueConverted(tag) ?? 0);
			}
		}

		/// <summary>
		/// Non-delta tags get LogValue unchanged; delta tags get it converted through double to
		/// single precision, and null stays null.
		/// </summary>
		private float? GetLogValueConverted(Data.TagDefinition tag)
		{
			if (tag.LogType != Data.LogType.DeltaLogging)
			{
				return tag.LogValue;
			}

			var delta = (double?)tag.LogValue;
			return delta == null ? (float?)null : (float)delta.Value;
		}

		protected override int GetMessagePartsCount()
		{
			return TagDefinitions.Count;
		}

		protected override void ParseHeaderPayLoad(System.IO.BinaryReader reader)
		{
			// The count is read only to move past it; the list grows from the parts themselves.
			reader.ReadInt32();
		}

		protected override void WriteHeaderPayLoad(System.IO.BinaryWriter writer)
		{
			writer.Write(TagDefinitions.Count);
		}
	}
}
