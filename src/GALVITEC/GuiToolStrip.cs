using System.Diagnostics;
using System.Windows.Forms;
using GALVITEC.Controls;

namespace GALVITEC {
  /// <summary>
  /// Prints to the Text of a ToolStripItem, such as a status strip label.
  /// </summary>
  internal class GuiToolStrip : GuiObject {
    private readonly ToolStripItem _item;

    [DebuggerStepThrough]
    internal GuiToolStrip(ToolStripItem t, string message, AnimationMode mode)
      : base(mode, message) {
      _item = t;
    }

    [DebuggerStepThrough]
    internal override void Update(string cycle, string dots) {
      _item.SafeSetText(GenerateString(cycle, dots));
    }

    public override string ToString() {
      return string.Format("> GuiToolStrip: {0}, registered {1}", _item.Name, Registered);
    }
  }
}
