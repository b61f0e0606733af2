/*
 * Accepts two letters followed by eight digits, PRTO with five or six digits, or PROTO with four
 * or five digits.
 */
using System.Text.RegularExpressions;

namespace DorteVel
{
    partial class UtilExtensions
    {
        public static bool IsValidSerialNbrFormat(this string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            Match match = Regex.Match(value, @"^[a-zA-Z]{2}\d{8}$|^PRTO\d{5,6}$|^PROTO\d{4,5}$", RegexOptions.Singleline);

            if (!match.Success)
                return false;

            return true;
        }
    }
}
