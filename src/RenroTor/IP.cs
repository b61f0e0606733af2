using System;

namespace RenroTor
{
    /// <summary>
    /// A static class containing utilities for working with IP.
    /// </summary>
    static class IP
    { 
        /// <summary>
        /// Compares two given valid IP address.
        /// WARNING: DOES NO VALIDATION ON INPUT DATA, IF THESE ARE NOT VALID, RESULTS ARE UNDEFINED,
        /// BUT REQUIRED TO BE POSITIVE.
        /// </summary>
        /// <param name="startIP">The first IP.</param>
        /// <param name="endIP">The second IP.</param>
        /// <returns></returns>
        public static int CompareIPs(byte[] startIP, byte[] endIP)
        {
            int returnValue = 0;
            if (startIP == null)
                throw new ArgumentNullException("startIP", "Null starting IP passed to CompareIPs.");
            if (endIP == null)
                throw new ArgumentNullException("endIP", "Null ending IP passed to CompareIPs.");

            // The length of startIP drives the loop; endIP must be at least as long or indexing
            // throws.
            for (int i = 0; (i < startIP.Length) && (returnValue == 0); i++)
                returnValue = endIP[i] - startIP[i];

            return returnValue;
        }
    }
}
