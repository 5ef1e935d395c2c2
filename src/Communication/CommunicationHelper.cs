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
            var adapterInfoBytes = new byte[(int)outBufLen];

            // Calling the function second time to get the needed _macBytes  
            var result = GetAdaptersInfo(adapterInfoBytes, ref outBufLen);
            if (result == 0)
            {
                string hexString = "";

                int length = BitConverter.ToInt32(adapterInfoBytes, 400);

                hexString = BitConverter.ToString(adapterInfoBytes, 404, length);
                hexString = hexString.Replace("-", ":");

                var r = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    r[i] = adapterInfoBytes[i + 404];
                }
                return r;
            }

            return null;
        }

        public static Byte[] GetMacAddress(IPEndPoint endPoint)
        {
            return GetMacAddress();
        }
    }
}
