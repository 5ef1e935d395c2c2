/*
 * Carries the password handshake: a request for a password, the hashed password itself, or a
 * rejection. One type byte holds both the kind of message and the hash algorithm. The sender
 * hashes a 20-byte password hash together with 16 bytes of its own public key. The receiver
 * recomputes the hash with the partner's public key from its channel and compares the two, so the
 * check succeeds only when both sides share the key exchange and the password hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Awesome.Communication.Messages
{
    public class AuthentificationMessage : Message
    {
        protected internal override MessageType MessageType { get { return MessageType.Authentification; } }

        public const String Algorithm_SHA1 = "SHA1";
        public const int Algorithm_SHA1_Length = 20;
        public const String Algorithm_SHA256 = "SHA256";
        public const int Algorithm_SHA256_Length = 32;        


        private AuthentificationMessageType Type;
        private byte[] Password;

        public Boolean IsPasswordRequest
        {
            // FlagMessageType masks out the algorithm bits, so the kind is compared regardless of
            // the algorithm flag.
            get { return (Type & AuthentificationMessageType.FlagMessageType) == AuthentificationMessageType.PasswordRequired; }
        }

        public Boolean IsPasswordTransfer
        {
            get { return (Type & AuthentificationMessageType.FlagMessageType) == AuthentificationMessageType.SendPassword; }
        }

        public Boolean IsPasswordIncorrect
        {
            get { return (Type & AuthentificationMessageType.FlagMessageType) == AuthentificationMessageType.PasswordIncorrect; }
        }

        public String Algorithm
        {
            get
            {
                // Any algorithm bits other than exactly SHA256 fall back to SHA1.
                if ((Type & AuthentificationMessageType.FlagAlgorithm) != AuthentificationMessageType.SHA256)
                    return Algorithm_SHA1;

                return Algorithm_SHA256;                
            }
        }

        public Int32 KeyLength
        {
            get
            {
                if ((Type & AuthentificationMessageType.FlagAlgorithm) != AuthentificationMessageType.SHA256)
                    return Algorithm_SHA1_Length;

                return Algorithm_SHA256_Length;
            }
        }

        public static void SendRequest(IChannelBase channel, String algorithm)
        {
            var msg = new AuthentificationMessage { Type = AuthentificationMessageType.PasswordRequired };
            // Only the exact string "SHA256" sets the flag; any other value, null included,
            // announces SHA1.
            if (algorithm == Algorithm_SHA256)
                msg.Type |= AuthentificationMessageType.SHA256;
            
            channel.Send(msg);
        }

        public static void SendIncorrect(IChannelBase channel, String algorithm)
        {
            var msg = new AuthentificationMessage { Type = AuthentificationMessageType.PasswordIncorrect };
            if (algorithm == Algorithm_SHA256)
                msg.Type |= AuthentificationMessageType.SHA256;
            
            channel.Send(msg);
        }

        public static void SendPassword(IChannelBase channel, byte[] passwordHash, String algorithm)
        {
            var msg = new AuthentificationMessage { Type = AuthentificationMessageType.SendPassword };
            if (algorithm == Algorithm_SHA256)
                msg.Type |= AuthentificationMessageType.SHA256;

            // The buffer holds exactly 36 bytes: the first 20 bytes of the password hash, as
            // returned by Connector.EncryptPassword, followed by the first 16 bytes of this side's
            // public key. Shorter arrays make Write throw.
            using (var stream = new MemoryStream(Algorithm_SHA1_Length + 16))
            using (var hasher = HashAlgorithm.Create(algorithm))
            {
                stream.Write(passwordHash, 0, Algorithm_SHA1_Length);
                stream.Write(channel.MyPublicKey, 0, 16);

                // ComputeHash covers exactly those 36 bytes and not the rest of the stream's
                // internal array.
                msg.Password = hasher.ComputeHash(stream.GetBuffer(), 0, (Algorithm_SHA1_Length + 16));

                channel.Send(msg);
            }
        }

        public bool MatchPassword(IChannelBase channel, byte[] passwordHash)
        {
           using (var stream = new MemoryStream(Algorithm_SHA1_Length + 16))
           using (var hasher = HashAlgorithm.Create(this.Algorithm))
            {
                stream.Write(passwordHash, 0, Algorithm_SHA1_Length);
                // The partner's public key used here must equal the key the sender mixed in as its
                // own; that is what makes the two hashes comparable.
                stream.Write(channel.PartnersPublicKey, 0, 16);

                var hash = hasher.ComputeHash(stream.GetBuffer(), 0, (Algorithm_SHA1_Length + 16));
                // Compares over the computed hash's length, 20 or 32 bytes, which matches the
                // Password length ParsePayLoad read for the same algorithm. The first differing
                // byte returns false.
                for (int i = 0; i < hash.Length; i++)
                {
                    if (hash[i] != this.Password[i])
                        return false;
                }
            }

            return true;
        }

        protected override void ParsePayLoad(BinaryReader reader, MessageHeader header)
        {
            // KeyLength depends on this byte, so it must be read before the password.
            Type = (AuthentificationMessageType)reader.ReadByte();

            if (IsPasswordTransfer)
            {
                Password = reader.ReadBytes(this.KeyLength);
            }
        }

        protected override void WritePayLoad(BinaryWriter writer, int part)
        {
            writer.Write((Byte)Type);
            if (IsPasswordTransfer)
            {
                // Without a password, zero bytes of the algorithm's length are written, so the
                // frame keeps the size the reader expects.
                writer.Write(Password ?? new byte[this.KeyLength]);
            }
        }
    }
}
