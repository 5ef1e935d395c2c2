/*
 * Base for every wire message, with the framing they all share. A static constructor maps each
 * MessageType to its concrete class, so Parse can create the right object from a header and let it
 * read its own payload. Send writes a message as one or more frames, each made of a
 * transaction-type byte, a message-type byte, a two-byte length patched in afterwards and the
 * payload. Multi-part messages begin with a StartMessage frame that carries header data, and the
 * frames after it are fed to the same object through ParseMessagePart. Reader, Header and
 * BodyStartPos are set only while a frame is being parsed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace Awesome.Communication
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public abstract class Message
    {
        private static Dictionary<MessageType, Type> _messageTypeDict;

        static Message()
        {
            _messageTypeDict = new Dictionary<MessageType, Type>();

            // Every concrete subclass in this assembly is created once to read its MessageType, so
            // each needs a public parameterless constructor; abstract bases such as BlobMessage
            // are skipped. If two classes return the same type, Add throws, which fails the type
            // initializer and every later use of Message.
            var assembly = typeof(Message).Assembly;
            foreach (var type in assembly.GetTypes())
            {
                if (!type.IsAbstract && typeof(Message).IsAssignableFrom(type))
                {
                    var msg = Activator.CreateInstance(type) as Message;
                    _messageTypeDict.Add(msg.MessageType, type);
                }
            }
        }

        #region Parsing

        /// <summary>
        /// May contain more then the actual content. Use BytesLeft functionality to prevent reading to much.
        /// When in doubt, wrap into sub stream.
        /// </summary>
        private BinaryReader Reader;
        private MessageHeader Header;
        private long BodyStartPos;

        protected internal abstract MessageType MessageType { get; }

        protected abstract void ParsePayLoad(BinaryReader reader, MessageHeader header);

        protected abstract void WritePayLoad(BinaryWriter writer, int part);

        protected virtual int GetMessagePartsCount()
        {
            return 1;
        }

        protected virtual void ParseHeaderPayLoad(BinaryReader reader) { }
        protected virtual void WriteHeaderPayLoad(BinaryWriter writer) { }

        protected virtual void OnBeforeWrite() { }

        protected int BytesLeft
        {
            get
            {
                // -1 means no frame is being parsed. During a parse it is the body length minus
                // what has been read: a 10-byte body after 3 bytes were read leaves 7.
                if (Reader == null)
                    return -1;

                return Header.BodyLength - (int)(Reader.BaseStream.Position - BodyStartPos);
            }
        }

        public static bool IsKnown(MessageType type)
        {
            return _messageTypeDict.ContainsKey(type);
        }

        public static Message Parse(BinaryReader reader, MessageHeader header)
        {
            if (!IsKnown(header.MessageType))
            {
                // Unknown types are skipped by reading past their body, so the next header is read
                // from the right position.
                reader.ReadBytes(header.BodyLength);
                return null;
            }

            var msg = CreateMessage(header.MessageType);

            msg.Reader = reader;
            msg.Header = header;
            msg.BodyStartPos = reader.BaseStream.Position;

            // A StartMessage frame carries only header data; the part frames after it are read
            // with ParseMessagePart on the returned object.
            if (header.TransactionType == MessageTransactionType.StartMessage)
            {
                msg.ParseHeaderPayLoad(reader);
            }
            else if (header.BodyLength > 0)
            {
                msg.ParsePayLoad(reader, header);
            }

            msg.FinishParsing();
            return msg;
        }

        internal void ParseMessagePart(BinaryReader reader, MessageHeader header)
        {
            // Empty parts are ignored and leave the message's parse state untouched.
            if (header.BodyLength <= 0)
                return;

            this.Reader = reader;
            this.Header = header;
            this.BodyStartPos = reader.BaseStream.Position;

            this.ParsePayLoad(reader, header);

            FinishParsing();
        }

        internal void FinishParsing()
        {
            // Skips whatever the payload reader left unread, so a subclass that reads less than
            // the body never misaligns the stream. Clearing Reader then makes BytesLeft return -1.
            if (BytesLeft > 0)
                Reader.ReadBytes(BytesLeft);

            Reader = null;
        }

        private static Message CreateMessage(MessageType messageType)
        {
            Type type;

            if (!_messageTypeDict.TryGetValue(messageType, out type))
            {
                throw new Exception("No class for following message type found. Ensure you implemented a class and added the MessageAttribute correctly: " + messageType);
            }

            return (Message)Activator.CreateInstance(type);
        }
        #endregion

        #region Sending

        private bool HasHeaderPayload
        {
            // True only when the runtime class itself declares an override of WriteHeaderPayLoad;
            // DeclaredOnly ignores an override inherited from an intermediate base class.
            get { return (GetType().GetMethod("WriteHeaderPayLoad", BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Instance) != null); }
        }

        private bool IsSinglePartMessage
        {
            // A message counts as single-part only with exactly one part and no header payload.
            // Anything else is sent as a StartMessage frame followed by its parts.
            get { return GetMessagePartsCount() == 1 && !HasHeaderPayload; }
        }

        public virtual void Send(Stream stream)
        {
            OnBeforeWrite();


            // Zero parts writes nothing at all, not even the start frame, although OnBeforeWrite
            // has already run.
            int messageCount = GetMessagePartsCount();
            if (messageCount == 0)
                return;


            // The writer is flushed but not disposed, so the caller's stream stays open.
            // AfterWritePayload seeks backwards, so the stream must be seekable.
            var writer = new BinaryWriter(stream, Constants.Encoding);
            if (!IsSinglePartMessage)
            {
                writer.Write((byte)MessageTransactionType.StartMessage);
                writer.Write((byte)MessageType);
                // Placeholder for the length, overwritten once the payload size is known.
                writer.Write((ushort)0);

                var bodyStartPosition = stream.Position;
                WriteHeaderPayLoad(writer);

                AfterWritePayload(stream, writer, bodyStartPosition);
            }

            // The frame type follows the part index. A multi-part message with 3 parts is sent as
            // StartMessage, Part, Part, EndPart; one part plus a header payload is sent as
            // StartMessage, EndPart.
            for (int i = 0; i < messageCount; i++)
            {
                if (IsSinglePartMessage)
                {
                    writer.Write((byte)MessageTransactionType.SingleMessage);
                }
                else if (i == messageCount - 1)
                {
                    writer.Write((byte)MessageTransactionType.EndPart);
                }
                else
                {
                    writer.Write((byte)MessageTransactionType.Part);
                }

                writer.Write((byte)MessageType);
                writer.Write((ushort)0);

                var bodyStartPosition = stream.Position;
                WritePayLoad(writer, i);

                AfterWritePayload(stream, writer, bodyStartPosition);
            }

            writer.Flush();
        }

        protected void AfterWritePayload(Stream stream, BinaryWriter writer, long bodyStartPosition)
        {
            var bodyEndPosition = stream.Position;

            // The stored length includes MessageHeader.HeaderLength, so a 1000-byte payload is
            // recorded as 1000 plus that length. The cast to UInt16 keeps only the low 16 bits, so
            // totals above 65535 wrap.
            var messageLength = (UInt16)(bodyEndPosition - bodyStartPosition + MessageHeader.HeaderLength);

            // The length field is the two bytes just before the body. The position is restored
            // afterwards so the next frame follows this one.
            stream.Position = bodyStartPosition - 2;
            writer.Write(messageLength);

            stream.Position = bodyEndPosition;
        }
        #endregion

    }
}
