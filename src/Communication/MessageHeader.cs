/*
 * Reads the 4-byte header that precedes every message: a transaction type byte, a message type
 * byte and a 16-bit total size. Only an oversized message is rejected; a zero or undefined type is
 * logged and still returned.
 */
using System;
using System.IO;

namespace Awesome.Communication 
{
    public struct MessageHeader 
    {
        public const int HeaderLength = 4;

        public MessageTransactionType TransactionType;
        public MessageType MessageType;
        public ushort MessageSize;
        public int BodyLength 
        {
            get 
            {
                // MessageSize includes the header, so a size of 10 gives a 6-byte body, and any
                // size below 4 gives 0.
                return Math.Max(MessageSize - HeaderLength, 0);
            }
        }

        public static MessageHeader Parse(BinaryReader reader, string sender)
        {
            MessageHeader instance = new MessageHeader();
            instance.TransactionType = (MessageTransactionType)reader.ReadByte();
            instance.MessageType = (MessageType)reader.ReadByte();
            instance.MessageSize = reader.ReadUInt16();
            if (instance.MessageType == MessageType.None)
            {
                Log.Info("Got message with type 0 and length {0} from {1}. This may not happen!", instance.MessageSize, sender);
            }

            if (!System.Enum.IsDefined(typeof(MessageType), instance.MessageType))
            {
                Log.Info("Received invalid message type {0} from {1}", instance.MessageType, sender);
            }

            // Above Constants.MaxMessageSize (4096) the read throws; sender is used only in the
            // log and exception text.
            if (instance.MessageSize > Constants.MaxMessageSize)
            {
                throw new Exception(String.Format("Received huge message of type {0} with size of {1} bytes from {2}", instance.MessageType, instance.MessageSize, sender));
            }

            return instance;
        }
    }
}
