/*
 * Agrees on a per-connection crypto key by running one blocking key exchange on a socket that is
 * already connected. It fills a KeyExchangeResult with both public keys and the derived key, and
 * calls BuildInitializationVector only after all three are set. ToBytes and ToInteger convert
 * between the fixed wire form and BigInteger's signed little-endian byte order. Receive reads an
 * exact byte count and is internal, so other code in the assembly can read fixed-length blocks
 * with it.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;

namespace Awesome.Communication.Security
{
    /// <summary>
    /// Diffie-Hellman key agreement over the 2048-bit MODP group 14 of RFC 3526. Both ends run the
    /// same steps: send their public key, read the partner's, and hash the shared secret into the
    /// 16-byte crypto key. Public keys travel as 256 bytes, big-endian.
    /// </summary>
    public static class DefaultKeyExchange
    {
        /// <summary>
        /// 256 bytes is 2048 bits, the width of the prime. Every public key and the shared secret
        /// are padded to this length.
        /// </summary>
        private const int KeyLength = 256;

        private static readonly BigInteger Generator = 2;
        /// <summary>
        /// The leading "00" keeps BigInteger.Parse with HexNumber from reading the top bit of the
        /// first digit as a sign, which would make the prime negative.
        /// </summary>
        private static readonly BigInteger Prime = BigInteger.Parse("00" +
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74" +
            "020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F1437" +
            "4FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF05" +
            "98DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB" +
            "9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF695581718" +
            "3995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", NumberStyles.HexNumber);

        public static KeyExchangeResult Perform(Socket socket)
        {
            // The private exponent is 256 random bits, made positive by ToInteger. It exists only
            // within this call.
            var privateBytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(privateBytes);
            }
            BigInteger privateKey = ToInteger(privateBytes);

            var result = new KeyExchangeResult();
            result.MyPublicKey = ToBytes(BigInteger.ModPow(Generator, privateKey, Prime));
            // Both ends send first and read second. This works because a 256-byte send does not
            // wait for the partner to read.
            socket.Send(result.MyPublicKey);
            result.PartnersPublicKey = Receive(socket, KeyLength);

            // Each end raises the partner's public key to its own private exponent and gets the
            // same number. ToBytes writes it as 256 big-endian bytes so both sides hash identical
            // input.
            byte[] secret = ToBytes(BigInteger.ModPow(ToInteger(result.PartnersPublicKey), privateKey, Prime));
            result.CryptoKey = new byte[16];
            using (var hasher = SHA256.Create())
            {
                // Only the first 16 of the 32 SHA-256 bytes become the key.
                Array.Copy(hasher.ComputeHash(secret), result.CryptoKey, result.CryptoKey.Length);
            }
            result.BuildInitializationVector();
            return result;
        }

        internal static byte[] Receive(Socket socket, int length)
        {
            var buffer = new byte[length];
            int received = 0;
            while (received < length)
            {
                // Socket.Receive may return fewer bytes than asked for, so the loop keeps reading
                // until the buffer is full.
                int read = socket.Receive(buffer, received, length - received, SocketFlags.None);
                // A read of 0 means the partner closed the connection. It is reported as
                // ConnectionReset rather than returning a partly filled buffer.
                if (read == 0)
                    throw new SocketException((int)SocketError.ConnectionReset);
                received += read;
            }
            return buffer;
        }

        /// <summary>
        /// Reads big-endian bytes as a positive number.
        /// </summary>
        private static BigInteger ToInteger(byte[] bigEndian)
        {
            // The extra zero byte ends up as the most significant byte of the little-endian form,
            // so the value is always positive. For example, [0x80] becomes [0x80, 0x00], which
            // reads as 128 rather than -128.
            var littleEndian = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++)
                littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
            return new BigInteger(littleEndian);
        }

        /// <summary>
        /// Writes a number below the prime as KeyLength big-endian bytes.
        /// </summary>
        private static byte[] ToBytes(BigInteger value)
        {
            // ToByteArray adds a zero sign byte when the top bit is set, giving 257 bytes for a
            // full-width value. The loop stops at KeyLength and drops it. Shorter values are
            // left-padded with zeros, so 5 becomes 255 zero bytes followed by 0x05.
            byte[] littleEndian = value.ToByteArray();
            var bigEndian = new byte[KeyLength];
            for (int i = 0; i < KeyLength && i < littleEndian.Length; i++)
                bigEndian[KeyLength - 1 - i] = littleEndian[i];
            return bigEndian;
        }
    }
}
