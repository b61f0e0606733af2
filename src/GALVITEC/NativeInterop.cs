using System;
using System.Runtime.InteropServices;

namespace GALVITEC {
  /// <summary>
  /// Windows version checks and the Win32 SendMessage call used by the double-buffered controls.
  /// Off Windows (Mono) both checks are false and SendMessage sends nothing.
  /// </summary>
  internal static class NativeInterop {
    private static readonly bool IsWindowsNT = Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>
    /// Windows XP or Server 2003 (NT 5.1 and 5.2).
    /// </summary>
    public static readonly bool IsWinXP = IsWindowsNT && Environment.OSVersion.Version.Major == 5
                                          && Environment.OSVersion.Version.Minor >= 1;

    /// <summary>
    /// Windows Vista or later (NT 6 and up).
    /// </summary>
    public static readonly bool IsWinVista = IsWindowsNT && Environment.OSVersion.Version.Major >= 6;

    /// <summary>
    /// Sends a window message to a native control. The messages are those of the Windows common
    /// controls, which Mono's managed controls do not have, so off Windows it returns zero.
    /// </summary>
    public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) {
      if (!IsWindowsNT) {
        return IntPtr.Zero;
      }
      return NativeMethods.SendMessage(hWnd, msg, wParam, lParam);
    }

    private static class NativeMethods {
      [DllImport("user32.dll", CharSet = CharSet.Auto)]
      internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
  }
}
