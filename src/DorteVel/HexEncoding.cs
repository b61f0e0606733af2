using System;

namespace DorteVel
{
  internal static class HexEncoding
  {
    /// <summary>
    /// Each pair of hex digits gives one byte, in order: "3F80" gives { 0x3F, 0x80 }.
    /// </summary>
    public static byte[] GetBytes(string hexString)
    {
      if (hexString.Length % 2 != 0)
        throw new FormatException(string.Format("Odd number of hex digits in \"{0}\".", hexString));

      var bytes = new byte[hexString.Length / 2];
      for (int i = 0; i < bytes.Length; ++i)
        bytes[i] = HexToByte(hexString.Substring(i * 2, 2));
      return bytes;
    }

    /// <summary>
    /// Converts one or two hex digits to a byte.
    /// </summary>
    public static byte HexToByte(string hex)
    {
      return Convert.ToByte(hex, 16);
    }
  }
}
