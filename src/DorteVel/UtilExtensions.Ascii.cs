/*
 * Extension methods that turn a string into ASCII bytes, either as-is or cut to a fixed length
 * with a trailing zero byte and optional zero padding.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace DorteVel
{
    partial class UtilExtensions
    {
        #region GetASCIIString (static)
        [DebuggerStepThrough]
        public static byte[] GetASCIIString(this string data)
        {
            if (data == null)
                throw new NullReferenceException("Null string passed to GetASCIIString.");

            return Encoding.Convert(Encoding.Unicode, Encoding.ASCII, Encoding.Unicode.GetBytes(data));
        }

        [DebuggerStepThrough]
        public static byte[] GetASCIIString(this string data, int maxLength, bool padToMax)
        {
            if (data == null)
                throw new NullReferenceException("Null string passed to GetASCIIString.");

            // A string as long as maxLength also lands here, so its last character is replaced by
            // the zero byte: "ABCD" with maxLength 4 gives A, B, C, 0.
            if (data.Length >= maxLength)
            {
                var retVal = Encoding.Convert(Encoding.Unicode, Encoding.ASCII, Encoding.Unicode.GetBytes(data.Substring(0, maxLength)));
                retVal[maxLength - 1] = 0x00; // enforce trailing null
                return retVal;
            }

            if(!padToMax)
                return GetASCIIString(data);

            var temp = new byte[maxLength];
            // Copying data.Length bytes works because the ASCII conversion yields one byte per
            // character; "AB" with maxLength 4 and padding gives A, B, 0, 0.
            Array.Copy(GetASCIIString(data), temp, data.Length);
            for (int i = data.Length; i < maxLength; ++i)
                temp[i] = 0x00;

            return temp;
        }
        #endregion
    }
}
