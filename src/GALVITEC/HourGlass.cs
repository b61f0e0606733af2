using System.Windows.Forms;

namespace GALVITEC {
  /// <summary>
  /// Shows or hides the wait cursor on every open form of the application.
  /// </summary>
  internal static class HourGlass {
    public static void SetHourGlassState(bool waiting) {
      Application.UseWaitCursor = waiting;
      // UseWaitCursor takes effect when the mouse next moves; this shows it at once.
      Cursor.Current = waiting ? Cursors.WaitCursor : Cursors.Default;
    }
  }
}
