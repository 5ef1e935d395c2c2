/*
 * Reads a network adapter's hardware address by calling the Win32 GetAdaptersInfo function and
 * taking the length-prefixed address bytes out of the returned buffer. Any failed call yields
 * null.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;


namespace Awesome.Communication
{
    public static class CommunicationHelper
    {
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern int GetAdaptersInfo( byte[] info,ref uint size);

        public static Byte[] GetMacAddress()
        {
            uint outBufLen = 0;

            // Determining the size of the returned structure 
            GetAdaptersInfo(null, ref outBufLen);

            // Allocating byte array
            var adapterInfoBytes = new byte[outBufLen];

            // Calling the function second time to get the needed _macBytes  
            var result = GetAdaptersInfo(adapterInfoBytes, ref outBufLen);
            // Only a zero return counts as success; any other code, including a buffer too small
            // for the data, leads to null.
            if (result == 0)
            {
                // The structure starts with a pointer, so in a 64-bit process the length and the
                // address lie 4 bytes further on.
                int offset = 400 + IntPtr.Size - 4;
                // The address length is a 4-byte integer at offset, and the address bytes follow
                // it directly, so the copy starts at offset + 4. In a 32-bit process offset is
                // 400; in a 64-bit one it is 404.
                int length = BitConverter.ToInt32(adapterInfoBytes, offset);

                var macBytes = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    macBytes[i] = adapterInfoBytes[i + offset + 4];
                }
                return macBytes;
            }

            return null;
        }

        public static Byte[] GetMacAddress(IPEndPoint endPoint)
        {
            return GetMacAddress();
        }
    }
}
