/*
 * Holds the outcome of a key exchange: the key, both parties' public keys and an IV. The IV is not
 * set on its own; BuildInitializationVector derives it, and only after both public keys are
 * assigned.
 */
namespace Awesome.Communication.Security
{
    /// <summary>
    /// Sichert den Schlüsseltausch zwischen dem Client und dem Server ab.
    /// </summary>
    public struct KeyExchangeResult
    {
        /// <summary>
        /// Der Kryptographische Schlüssel.
        /// </summary>
        public byte[] CryptoKey;

        /// <summary>
        /// Der Initialisierungsvektor.
        /// </summary>
        public byte[] IV;

        /// <summary>
        /// Der Eigene öffentliche Schlüssel.
        /// </summary>
        public byte[] MyPublicKey;

        /// <summary>
        /// Der öffentliche Schlüssel des Kommunikationspartners.
        /// </summary>
        public byte[] PartnersPublicKey;

        /// <summary>
        /// Erstellt den Initialisierungsvektor aus den öffentlichen Schlüsseln.
        /// </summary>
        public void BuildInitializationVector()
        {
            // The IV is always 16 bytes. Both public keys must be at least that long, or the loop
            // throws IndexOutOfRangeException.
            IV = new byte[16];
            for (int i = 0; i < IV.Length; i++)
            {
                // XOR is symmetric, so both sides get the same IV whichever key each calls its
                // own. For example, 0x0F ^ 0xF0 gives 0xFF.
                IV[i] = (byte)(MyPublicKey[i] ^ PartnersPublicKey[i]);
            }
        }
    }
}
