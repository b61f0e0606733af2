using System;
using System.Collections;
using System.Diagnostics;

namespace DorteVel
{
    internal static partial class UtilExtensions
    {
        /// <summary>
        /// Requires a bit count that is a multiple of 8, so 24 bits give 3 bytes; bit j of each
        /// group lands in bit j of its byte. Big endian puts the last group's byte first.
        /// </summary>
        [DebuggerStepThrough]
        public static byte[] GetBytes(this BitArray bits, Endianness e)
        {
            if (bits.Count % 8 != 0)
                throw new NotSupportedException("Unable to get bytes from non byte-aligned BitArray.");

            byte[] ret = new byte[bits.Count / 8];
            if (e == Endianness.Little)
            {
                for (int i = 0; i < ret.Length; ++i)
                    for (int j = 0; j < 8; ++j)
                        ret[i] = Convert.ToByte(ret[i] | (Convert.ToInt32(bits.Get(i * 8 + j)) << j));
            }
            else // Big endian
            {
                for (int i = ret.Length - 1; i >= 0; --i)
                    for (int j = 0; j < 8; ++j)
                        ret[i] = Convert.ToByte(ret[i] | (Convert.ToInt32(bits.Get((ret.Length - 1 - i) * 8 + j)) << j));
            }
            return ret;
        }

        public static int GetCardinality(this BitArray bitArray)
        {
            int NBInt = bitArray.Count >> 5;
            var buffer = new int[NBInt + 1];
            bitArray.CopyTo(buffer, 0);

            int cardinality = 0;

            // Clears the unused high bits of the last int so only the first Count bits are
            // counted; with Count 40 the mask keeps the low 8 bits.
            buffer[buffer.Length - 1] &= ~(-1 << bitArray.Count % 32);

            for (int i = 0; i < buffer.Length; i++)
            {
                int c = buffer[i];

                // magic (parallel bit count)
                unchecked
                {
                    c = c - ((c >> 1) & (int)0x55555555);
                    c = (c & 0x33333333) + ((c >> 2) & 0x33333333);
                    // Each byte now holds its own bit count; multiplying by 0x1010101 sums them
                    // into the top byte, which the shift by 24 extracts.
                    c = ((c + (c >> 4) & 0xF0F0F0F) * 0x1010101) >> 24;
                }
                cardinality += c;
            }
            return cardinality;
        }
    }
}
