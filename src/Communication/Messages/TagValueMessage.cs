/*
 * Sends raw tag values under one timestamp, with one tag id and its raw bytes per part. The header
 * holds Unix seconds and, optionally, milliseconds. Parsing records in TimeDifference how far
 * local UTC is from the message time, and IsTimeInvalid flags gaps that are too large.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using Awesome.Communication.Data;

#endregion

namespace Awesome.Communication.Messages
{
	public class TagValueMessage : Message
	{
		public List<TagRawValue> Values = new List<TagRawValue>();
		public DateTime TimeUtc = DateTime.UtcNow;
		private TimeSpan _timeDifference;
		public TimeSpan TimeDifference { get { return _timeDifference; } private set { _timeDifference = value; } }

		public bool IsTimeInvalid
		{
			get
			{
				// TimeDifference is local time minus message time: a message more than 5 s in the
				// future or more than 1 min old is flagged.
				return TimeDifference.TotalSeconds < -5 || TimeDifference.TotalMinutes > 1;
			}
		}

		protected internal override MessageType MessageType
		{
			get { return MessageType.SendTagValues; }
		}

		protected override void ParsePayLoad(System.IO.BinaryReader reader, MessageHeader header)
		{
			var data = new TagRawValue();
			data.Id = reader.ReadInt32();
			// The size of the raw data comes from the header's MessageSize, not from any length
			// field in the body.
			data.Data = reader.ReadBytes(header.MessageSize - 8);
			Values.Add(data);
		}

		protected override void WritePayLoad(System.IO.BinaryWriter writer, int part)
		{
			TagRawValue data = Values[part];
			writer.Write(data.Id);
			writer.Write(data.Data);
		}

		protected override int GetMessagePartsCount()
		{
			return Values.Count;
		}

		protected override void ParseHeaderPayLoad(System.IO.BinaryReader reader)
		{
			uint seconds = reader.ReadUInt32();
			TimeUtc = Constants.UnixBirthday.AddSeconds(seconds);
			// Milliseconds are optional and are read only when two more bytes remain.
			if(BytesLeft >= 2)
			{
				ushort milliseconds = reader.ReadUInt16();
				TimeUtc = TimeUtc.AddMilliseconds(milliseconds);
			}
			TimeDifference = DateTime.UtcNow.Subtract(TimeUtc);
		}

		protected override void WriteHeaderPayLoad(System.IO.BinaryWriter writer)
		{
			// Only whole seconds are written, so a round trip drops any milliseconds; the cast to
			// uint also drops the fraction.
			uint unixTime = (uint)TimeUtc.Subtract(Constants.UnixBirthday).TotalSeconds;
			writer.Write(unixTime);
		}
	}
}
