/*
 * Turns a password into the 20-byte SHA-1 hash of its bytes in Constants.Encoding. This is the
 * length AuthentificationMessage.SendPassword reads from a password hash.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

using Awesome.Communication.Messages;
using Awesome.Communication.Security;
using Awesome.Data;
using System.Diagnostics.CodeAnalysis;

namespace Awesome.Communication
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class Connector
    {


        /// <summary>
        /// Password = visibility or control
        /// </summary>
        public static byte[] EncryptPassword(string password)
        {
            // A null or empty password yields 20 zero bytes, the length of a SHA-1 digest, so
            // callers always receive 20 bytes.
            if (String.IsNullOrEmpty(password))
            {
                return new byte[20];
            }

            var sha1Hasher = SHA1.Create();
            var passwordBytes = Constants.Encoding.GetBytes(password);

            return sha1Hasher.ComputeHash(passwordBytes);
        }
    }
}
