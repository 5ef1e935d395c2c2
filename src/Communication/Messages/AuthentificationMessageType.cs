/*
 * Packs an authentication step into the low four bits of a byte and a hashing algorithm into the
 * high four bits.
 */
using System;

namespace Awesome.Communication.Messages
{
    [Flags]
    public enum AuthentificationMessageType: Byte
    {
        PasswordRequired = (byte)1,
        SendPassword = (byte)2,
        PasswordIncorrect = (byte)3,

        SHA256 = (byte)16,
        PasswordRequired2 = (byte)17,
        SendPassword2 = (byte)18,
        PasswordIncorrect2 = (byte)19,

        /// <summary>
        /// For example, 18 &amp; 0x0f gives 2 (SendPassword), and 18 &amp; 0xf0 gives 16 (SHA256).
        /// </summary>
        FlagMessageType = 0x0f,
        FlagAlgorithm = 0xf0,
    }
}
