using System.Globalization;

namespace DorteVel
{
  /// <summary>
  /// The culture used to format and parse numbers and names that must not depend on the
  /// machine's locale.
  /// </summary>
  internal static class CultureSettings
  {
    public static CultureInfo Culture
    {
      get { return CultureInfo.InvariantCulture; }
    }
  }
}
