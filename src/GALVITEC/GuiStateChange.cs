/*
 * Represents one pending change to an enabled state, visibility or position, recorded now and
 * applied later when Update is called. Each object targets one of a Control or a ToolStripItem,
 * depending on the constructor used; the other field is set to null, and Update acts on the
 * Control when it is set.
 */
using System;
using GALVITEC.Controls;

namespace GALVITEC {
  internal abstract class GuiStateChange {
    protected System.Windows.Forms.Control _control;
    protected System.Windows.Forms.ToolStripItem _tsi;
    internal abstract void Update();

    protected GuiStateChange(System.Windows.Forms.Control c) {
      _control = c;
      _tsi = null;
    }

    protected GuiStateChange(System.Windows.Forms.ToolStripItem t) {
      _control = null;
      _tsi = t;
    }
  }

  internal class GuiEnabledChange : GuiStateChange {
    private readonly bool _enabled;
    internal GuiEnabledChange(System.Windows.Forms.Control c, bool enabled)
      : base(c) {
      _enabled = enabled;
    }

    internal GuiEnabledChange(System.Windows.Forms.ToolStripItem m, bool enabled)
      : base(m) {
      _enabled = enabled;
    }

    /// <summary>
    /// The value applied is the one captured at construction, not whatever the control's state is
    /// when Update later runs.
    /// </summary>
    internal override void Update() {
      if (_control != null) _control.SafeSetEnabled(_enabled);
      else _tsi.SafeSetEnabled(_enabled);
    }
  }

  internal class GuiVisibleChange : GuiStateChange {
    private readonly bool _visible;

    internal GuiVisibleChange(System.Windows.Forms.Control c, bool visible)
      : base(c) {
      _visible = visible;
    }

    internal GuiVisibleChange(System.Windows.Forms.ToolStripItem m, bool visible)
      : base(m) {
      _visible = visible;
    }

    internal override void Update() {
      if (_control != null) _control.SafeSetVisible(_visible);
      else _tsi.SafeSetVisible(_visible);
    }
  }

  internal class GuiPositionChange : GuiStateChange {
    private readonly int _top;
    private readonly int _left;

    internal GuiPositionChange(System.Windows.Forms.Control c, int top, int left)
      : base(c) {
      _top = top;
      _left = left;
    }

    internal GuiPositionChange(System.Windows.Forms.ToolStripItem m, int top, int left)
      : base(m) {
      _top = top;
      _left = left;
    }

    /// <summary>
    /// Building a position change for a ToolStripItem succeeds, but Update throws
    /// NotSupportedException, so the failure appears only when the queued change is applied.
    /// </summary>
    internal override void Update() {
      if (_control != null) _control.SafeSetPosition(_top, _left);
      else throw new NotSupportedException("Can only change position of Controls.");

    }
  }
}
