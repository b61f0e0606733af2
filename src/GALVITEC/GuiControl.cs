using System.Diagnostics;
using System.Windows.Forms;
using GALVITEC.Controls;

namespace GALVITEC {
  /// <summary>
  /// Prints to the Text of a Control, such as a status label.
  /// </summary>
  internal class GuiControl : GuiObject {
    private readonly Control _control;

    [DebuggerStepThrough]
    internal GuiControl(Control c, string message, AnimationMode mode)
      : base(mode, message) {
      _control = c;
    }

    [DebuggerStepThrough]
    internal override void Update(string cycle, string dots) {
      _control.SafeSetText(GenerateString(cycle, dots));
    }

    public override string ToString() {
      return string.Format("> GuiControl: {0}, registered {1}", _control.Name, Registered);
    }
  }
}
