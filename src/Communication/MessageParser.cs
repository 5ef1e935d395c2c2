/*
 * Splits a receive buffer into framed messages and raises MessageReceived for each completed one.
 * Parse keeps reading headers while a whole header fits within length. It stops at the first
 * message whose declared size goes past length and returns the offset it consumed up to.
 * CopyUnProcessedToBeginning then moves the unconsumed tail to the front of the buffer. Multi-part
 * messages carry state across calls in a per-type table of open transactions: a start part is
 * stored, later parts are parsed into it, and the end part raises the event and removes it.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;

#endregion

namespace Awesome.Communication
{
	public class MessageParser
	{
		/// <summary>
		/// At most one open transaction is kept per MessageType; a new start message of the same
		/// type replaces the earlier one.
		/// </summary>
		private Dictionary<MessageType, Message> _openTransactions = new Dictionary<MessageType, Message>();
		/// <summary>
		/// The warning about orphaned parts is logged once, then stays off until the next start
		/// message turns it back on.
		/// </summary>
		private bool _logTransactionErrors = true;

		public event EventHandler<MessageEventArgs> MessageReceived;

		public int Parse(byte[] buffer, int length, string sender)
		{
			var stream = new MemoryStream(buffer);
			var reader = new BinaryReader(stream, Constants.Encoding);
			while (stream.Position + MessageHeader.HeaderLength <= length)
			{
				MessageHeader header = MessageHeader.Parse(reader, sender);
				// The header has already been read, so its length is subtracted to find where the
				// message began; adding MessageSize gives where it ends.
				int newPosition = Convert.ToInt32(stream.Position - MessageHeader.HeaderLength + header.MessageSize);
				// Returns the offset of this message's header, so the whole message, header
				// included, is parsed again once more bytes have arrived.
				if (newPosition > length) { return (int)(stream.Position - MessageHeader.HeaderLength); } // incomplete message

				Message message;
				bool isStartMessage = header.TransactionType == MessageTransactionType.SingleMessage
					|| header.TransactionType == MessageTransactionType.StartMessage;
				if (isStartMessage) { message = Message.Parse(reader, header); }
				else if (_openTransactions.TryGetValue(header.MessageType, out message))
				{
					message.ParseMessagePart(reader, header);
				}
				else
				{
					if (_logTransactionErrors)
					{
						Log.Warn("A transactional message part from {0} was send without having the start message. Type: {1}", sender, header.MessageType);
					}

					// The body of an orphaned part is skipped so the loop can carry on at the next
					// header.
					stream.Position += header.BodyLength;
					_logTransactionErrors = false;
					continue;
				}

				HandleMessage(message, header);
				if (header.TransactionType == MessageTransactionType.EndPart || header.TransactionType == MessageTransactionType.SingleMessage)
				{
					// adding padding to next message start
					stream.Position += (length - stream.Position) % Constants.MessageBlockSize; 
				}
			}
			return (int)stream.Position;
		}

		private void HandleMessage(Message message, MessageHeader header)
		{
			// A null message is dropped without raising any event or changing the open
			// transactions.
			if (message == null) { return; }

			if (header.TransactionType == MessageTransactionType.SingleMessage || header.TransactionType == MessageTransactionType.EndPart)
			{
				RaiseMessageEvent(message);
				if (header.TransactionType == MessageTransactionType.EndPart)
				{
					_openTransactions.Remove(header.MessageType);
				}
			}
			else if (header.TransactionType == MessageTransactionType.StartMessage)
			{
				_openTransactions[header.MessageType] = message;
				_logTransactionErrors = true;
			}
		}

		private void RaiseMessageEvent(Message message)
		{
			try
			{
				// Exceptions from subscribers are logged and swallowed, so one failing handler
				// does not abort parsing of the rest of the buffer.
				if (MessageReceived != null) { MessageReceived(this, new MessageEventArgs { Message = message }); }
			}
			catch (Exception exc) { Log.Error("Error handling message of type: " + message.GetType().Name, exc); }
		}

		/// <summary>
		/// Copies the remaining messages from the buffer to the beginning of it to make room for new messages.
		/// </summary>
		public static int CopyUnProcessedToBeginning(byte[] buffer, int bytesProcessed, int bytesInBuffer)
		{
			// If everything was consumed, nothing remains. If nothing was consumed, the data is
			// already at the front. For example, 100 bytes with 60 processed copies 40 bytes to
			// index 0 and returns 40.
			if (bytesProcessed >= bytesInBuffer) { return 0; }
			if (bytesProcessed == 0) { return bytesInBuffer; }
			int bytesUnprocessed = bytesInBuffer - bytesProcessed;
			Array.Copy(buffer, bytesProcessed, buffer, 0, bytesUnprocessed);
			return bytesUnprocessed;
		}
	}
}
