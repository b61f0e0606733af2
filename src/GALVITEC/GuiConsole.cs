/*
 * Writes a progress display's state to the NLog logger instead of drawing it. Setting Mode,
 * Percent or Text logs the new value and then defers to GuiObject, which keeps the locking,
 * clamping and redraw flag.
 */
using System.Diagnostics;
using NLog;

namespace GALVITEC {

  /// <summary>
  /// Defines a class to print messages to the console
  /// </summary>
  internal class GuiConsole : GuiObject {
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static int _count = 0;
    private int Id { get; set; }

    [DebuggerStepThrough]
    internal GuiConsole(AnimationMode mode, string message)
      : base(mode, message) {
      // Ids come from a static counter shared by every instance, so the first console is 0 and the
      // next 1; they label the log lines and ToString.
      Id = _count;
      _count++;
      Logger.Trace("> Created GuiConsole {0} with mode: {1} message: \"{2}\"", Id, mode, message);
    }

    #region GuiObject Overrides

    internal override AnimationMode Mode {
      [DebuggerStepThrough]
      set {
        Logger.Debug("> GuiConsole {0} Mode set to: {1}", Id, value);
        base.Mode = value;
      }
    }

    internal override double Percent {
      [DebuggerStepThrough]
      set {
        Logger.Debug("> GuiConsole {0} Percent set to: {1}", Id, value);
        base.Percent = value;
      }
    }

    internal override string Text {
      [DebuggerStepThrough]
      set {
        Logger.Debug("> GuiConsole {0} Text set to: {1}", Id, value);
        base.Text = value;
      }
    }

    public override string ToString() {
      return string.Format("> GuiConsole: {0}, registered {1}", Id, Registered);
    }

    [DebuggerStepThrough]
    internal override void Update(string cycle, string dots) {
      // GenerateString also resets NeedsUpdate by mode, so a Static console is logged once per
      // change while Spinner or Dots ones are logged on every pass.
      Logger.Debug("> GuiConsole: {0}: {1}", Id, GenerateString(cycle, dots));
    }
    #endregion GuiObject Overrides
  }
}
