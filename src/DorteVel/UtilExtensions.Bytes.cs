/*
 * Byte and string helpers: a deep copy through binary serialization, byte-order swaps, a base-128
 * length encoding, byte-array search and comparison, Base64 and hex-to-float conversion, and
 * BinaryWriter overloads that write fixed-size, zero-padded records. The write overloads build on
 * one another. The string-array writer takes each entry from GetASCIIString with padding, and both
 * array writers fill missing entries through the single-byte repeat writer. ConvertPICHexToDouble
 * depends on the 32-bit byte swap, and TryConvertPICHexToDouble wraps it so that any exception
 * becomes a false result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DorteVel
{
    internal static partial class UtilExtensions
    {
        /// <summary>
        /// Shared zero-length result that Locate returns for empty or unmatched searches, so
        /// callers get an empty array rather than null.
        /// </summary>
        private static readonly int[] Empty = new int[0];

        /// <summary>
        /// Serializes the object with BinaryFormatter and reads it back to make a deep copy. The
        /// IsSerializable check uses the static type T, so it runs before the null check and can
        /// throw even for a null source.
        /// </summary>
        [DebuggerStepThrough]
        public static T Clone<T>(this T source)
        {
            // Check for serializable type. 
            if (!typeof(T).IsSerializable)
                throw new ArgumentException(string.Format("The type {0} is not serializable.", typeof(T)), "source");
            
            // Don't serialize a null object, simply return the default for that object
            if (ReferenceEquals(source, null))
                return default(T);

            // Set formatter.
            var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            // Create IO-stream.
            var stream = new MemoryStream();
            using (stream)
            {
                // Do the serialization.
                formatter.Serialize(stream, source);
                // Seek back to start.
                stream.Seek(0L, SeekOrigin.Begin);
                // The copy is deserialized inside the using block, before the memory stream is
                // disposed.
                return (T)formatter.Deserialize(stream);
            }
        }

        [DebuggerStepThrough]
        public static ushort SwapEndianness(this ushort b)
        {
            // Exchanges the two bytes, for example 0x1234 becomes 0x3412.
            return Convert.ToUInt16((0xFF & (b >> 8)) | (0xFF00 & (b << 8)));
        }

        [DebuggerStepThrough]
        public static uint SwapEndianness(this uint b)
        {
            // Each mask moves one byte to the mirrored position, for example 0x11223344 becomes
            // 0x44332211.
            return 0xFF & (b >> 24) | 0x00FF00 & (b >> 8) | 0x00FF0000 & (b << 8) | 0xFF000000u & (b << 24);
        }

        [DebuggerStepThrough]
        public static ulong SwapEndianness(this ulong b)
        {
            // Byte k moves to byte 7 - k, so the eight masked shifts reverse the full 64-bit
            // value.
            return 0xFFUL & (b >> 56) | 0xFF00UL & (b >> 40) | 0xFF0000UL & (b >> 24)
                    | 0xFF000000UL & (b >> 8) | 0xFF00000000UL & (b << 8) | 0xFF0000000000UL & (b << 24)
                    | 0xFF000000000000UL & (b << 40) | 0xFF00000000000000UL & (b << 56);
        }

        /// <summary>
        /// Writes the value as big-endian groups of 7 bits and sets the high bit on every byte
        /// except the last. For example, 300 (0x12C) becomes 0x82 0x2C (2 * 128 + 44), and 0xFFFF
        /// becomes 0x83 0xFF 0x7F.
        /// </summary>
        [DebuggerStepThrough]
        public static byte[] GetASNEncoded(this ushort b)
        {
            byte[] retVal;

            if (b < 0x80)
            {
                retVal = new[] { Convert.ToByte(b) };
            }
            else if (b < 0x4000)
            {
                retVal = new byte[2];
                retVal[0] = Convert.ToByte(((b & 0x7F80) >> 7) | 0x80);
                retVal[1] = Convert.ToByte(b & 0x7F);
            }
            else
            {
                retVal = new byte[3];
                // Values of 0x4000 and above need a third byte, which holds the top two bits (mask
                // 0xC000).
                retVal[0] = Convert.ToByte(((b & 0xC000) >> 14) | 0x80);
                retVal[1] = Convert.ToByte(((b & 0x7F80) >> 7) | 0x80);
                retVal[2] = Convert.ToByte(b & 0x7F);
            }

            return retVal;
        }

        /// <summary>
        /// Returns every start index where candidate occurs, and matches may overlap: searching
        /// {1,1,1} for {1,1} gives {0,1}.
        /// </summary>
        public static int[] Locate(this byte[] self, byte[] candidate)
        {
            if (IsEmptyLocate(self, candidate))
                return Empty;

            var list = new System.Collections.Generic.List<int>();

            for (int i = 0; i < self.Length; i++)
            {
                // IsMatch rejects positions with too few bytes left, so the loop can scan to the
                // end of the array.
                if (!IsMatch(self, i, candidate))
                    continue;

                list.Add(i);
            }

            return list.Count == 0 ? Empty : list.ToArray();
        }

        private static bool IsMatch(byte[] array, int position, byte[] candidate)
        {
            if (candidate.Length > (array.Length - position))
                return false;

            for (int i = 0; i < candidate.Length; i++)
            {
                if (array[position + i] != candidate[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Null or empty arrays, or a candidate longer than the array, cannot match, and Locate
        /// returns Empty for them.
        /// </summary>
        private static bool IsEmptyLocate(byte[] array, byte[] candidate)
        {
            return array == null || candidate == null || array.Length == 0 || candidate.Length == 0 || candidate.Length > array.Length;
        }

        /// <summary>
        /// Lexicographic comparison of two arrays of equal length, where the first differing byte
        /// decides the sign: {1,5} against {1,3} is positive at index 1. Identical arrays give 0.
        /// </summary>
        public static int CompareTo(this byte[] a, byte[] b)
        {
            if (a == null || a.Length == 0)
                throw new ArgumentOutOfRangeException("a", "Null or empty array passed to CompareTo.");

            if (b == null || b.Length == 0)
                throw new ArgumentOutOfRangeException("b", "Null or empty array passed to CompareTo.");

            if (a.Length != b.Length)
                throw new ArgumentOutOfRangeException("a", "Array lengths must match.");

            int retVal = 0;
            for (int i = 0; i < a.Length; ++i)
            {
                retVal = a[i].CompareTo(b[i]);
                if (retVal != 0)
                    break;
            }

            return retVal;
        }

        [DebuggerStepThrough]
        public static bool VerifyHeader(this byte[] data, byte[] reference, int offset)
        {
            if(data == null)
                throw new ArgumentNullException("data", "Null value passed to VerifyHeader.");

            if (reference == null)
                throw new ArgumentNullException("reference", "Null value passed to VerifyHeader.");

            if(data.Length - offset < reference.Length)
                throw new ArgumentOutOfRangeException("data", "Not enough data to compare.");

            // True when every reference byte equals data at the same index plus offset. An empty
            // reference therefore always matches.
            return !reference.Where((t, i) => data[i + offset] != t).Any();
        }

        public static string EncodeToBase64(this string value)
        {
            if (value == null)
                return null;

            // Non-ASCII characters do not survive Encoding.ASCII, so a decode does not restore
            // them.
            return Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(value));
        }

        public static string DecodeFromBase64(this string value)
        {
            if (value == null)
                return null;

            // Convert.FromBase64String throws FormatException when the input is not valid Base64.
            return System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(value));
        }

        public static bool TryConvertPICHexToDouble(this string picHex, out double value)
        {
            value = 0;
            try
            {
                value = ConvertPICHexToDouble(picHex);
            }
            catch(Exception)
            {
                // Any exception from the conversion becomes false, and value stays 0.
                return false;
            }
            return true;
        }

        public static double ConvertPICHexToDouble(this string picHex)
        {
            if(string.IsNullOrEmpty(picHex) || picHex.Length != 8)
                throw new FormatException(string.Format("Unable to convert \"{0}\" to floating point.", picHex ?? "null"));

            // The bytes from HexEncoding.GetBytes are read as a 32-bit unsigned value and
            // byte-swapped. The resulting bits are then reinterpreted as a single-precision float
            // and widened to double.
            return BitConverter.ToSingle(BitConverter.GetBytes(BitConverter.ToUInt32(HexEncoding.GetBytes(picHex), 0).SwapEndianness()), 0);
        }

        #region Misc

        [DebuggerStepThrough]
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        [DebuggerStepThrough]
        public static bool ContainsHTML(this string s)
        {
            if (s == null)
                throw new ArgumentNullException("s", "Null string passed to ContainsHTML.");

            // A case-insensitive substring test for "html" that uses the Contains overload below.
            return s.Contains("html", StringComparison.InvariantCultureIgnoreCase);
        }

        // yeah, whatever, this is pretty shady, but better than writing your own function
        // to check if a string contains another string
        [DebuggerStepThrough]
        public static bool Contains(this string source, string value, StringComparison comparisonType)
        {
            // An empty value makes IndexOf return 0, so this returns true.
            return source.IndexOf(value, comparisonType) >= 0;
        }

        /// <summary>
        /// Keeps the first occurrence of each string in input order, using the dictionary for
        /// constant-time membership checks. A null item makes the dictionary throw
        /// ArgumentNullException.
        /// </summary>
        public static System.Collections.Generic.IList<string> RemoveDuplicates(this System.Collections.Generic.IList<string> inputList)
        {
            var dictionaryToImprovePerformance = new System.Collections.Generic.Dictionary<string, byte>();
            System.Collections.Generic.IList<string> retVal = new System.Collections.Generic.List<string>();

            if (inputList == null)
                throw new ArgumentNullException("inputList", "Null list passed to RemoveDuplicateStrings.");

            foreach (string item in inputList)
            {
                if (dictionaryToImprovePerformance.ContainsKey(item))
                    continue;

                dictionaryToImprovePerformance.Add(item, 0);
                retVal.Add(item);
            }

            return retVal;
        }
        #endregion

        #region Write
        [DebuggerStepThrough]
        public static void Write(this BinaryWriter bw, byte[] data)
        {
            if (bw == null)
                throw new NullReferenceException("Null BinaryWriter passed to Write.");

            bw.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Writes data from index, then pads with the padding byte so the output totals count bytes.
        /// </summary>
        [DebuggerStepThrough]
        public static void Write(this BinaryWriter bw, byte[] data, int index, int count, byte padding)
        {
            if (bw == null)
                throw new NullReferenceException("Null BinaryWriter passed to Write.");

            // Writes everything from index to the end, then pads. With 5 bytes, index 2 and count
            // 6, it writes 3 data bytes and 3 padding bytes. If the remaining data already exceeds
            // count, the repeat count is negative and no padding is written.
            bw.Write(data, index, data.Length - index);
            bw.Write(padding, count - (data.Length - index));
        }

        [DebuggerStepThrough]
        public static void Write(this BinaryWriter bw, byte data, int repeat)
        {
            if (bw == null)
                throw new NullReferenceException("Null BinaryWriter passed to Write.");

            // Writes nothing when repeat is zero or negative.
            for (int i = 0; i < repeat; i++)
                bw.Write(data);
        }

        /// <summary>
        /// Writes 3 bytes per color (R, G, B, with alpha dropped) for at most maxLength colors.
        /// With padding, 2 colors and maxLength 4 give 6 data bytes plus 6 zero bytes.
        /// </summary>
        [DebuggerStepThrough]
        public static void Write(this BinaryWriter bw, System.Drawing.Color[] data, int maxLength, bool padToMax)
        {
            if (bw == null)
                throw new NullReferenceException("Null BinaryWriter passed to Write.");

            if (data == null)
                throw new NullReferenceException("Null Color[] passed to Write.");

            int i;
            for (i = 0; i < data.Length && i < maxLength; ++i)
            {
                bw.Write(data[i].R);
                bw.Write(data[i].G);
                bw.Write(data[i].B);
            }

            if (!padToMax)
                return;

            for (; i < maxLength; ++i)
                bw.Write((byte)0x00, 3);
        }

        /// <summary>
        /// Writes at most arraySize strings, each exactly maxLength bytes and ending in a zero when
        /// truncated. With arraySize 3, maxLength 8, one string and padToMax, the output is 8 bytes
        /// plus 16 zero bytes.
        /// </summary>
        [DebuggerStepThrough]
        public static void Write(this BinaryWriter bw, string[] data, int arraySize, int maxLength, bool padToMax)
        {
            if (bw == null)
                throw new NullReferenceException("Null BinaryWriter passed to Write.");

            if (data == null)
                throw new NullReferenceException("Null String[] passed to Write.");

            int i;
            for (i = 0; i < arraySize && i < data.Length; ++i)
            {
                if (data[i] == null)
                    throw new NullReferenceException(string.Format("data[{0}] is null in Write.", i));

                byte[] converted = data[i].GetASCIIString(maxLength, true);
                bw.Write(converted);
            }

            if (!padToMax)
                return;

            for (; i < arraySize; ++i)
                bw.Write((byte)0x00, maxLength);
        }
        #endregion
    }
}
