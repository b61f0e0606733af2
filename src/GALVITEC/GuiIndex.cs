using System.Diagnostics;
using System.Runtime.CompilerServices;
using GALVITEC.Controls;

namespace GALVITEC {
  /// <summary>
  /// Prints to the status column of one row of a DbListView. Two GuiIndex objects are equal when
  /// they point at the same row of the same list, so GuiUpdater finds a row's entry by value.
  /// </summary>
  internal class GuiIndex : GuiObject {
    private readonly DbListView _sw;
    private readonly GuiIndex _child;
    private int _index;

    [DebuggerStepThrough]
    internal GuiIndex(DbListView sw, int index, string message, AnimationMode mode, GuiIndex child)
      : base(mode, message) {
      _sw = sw;
      _index = index;
      _child = child;
    }

    #region GuiObject Overrides
    internal override int Index {
      [DebuggerStepThrough]
      get { return _index; }
    }

    [DebuggerStepThrough]
    internal override void Update(string cycle, string dots) {
      _sw.SetStatus(_index, GenerateString(cycle, dots));
    }

    /// <summary>
    /// In the two-column layout a task gets a row of its own, and the new row's object keeps this
    /// one as its child. In the three-column layout the task is written into this row.
    /// </summary>
    [DebuggerStepThrough]
    internal override GuiObject InsertTask(string message, AnimationMode mode, bool pauseUpdates = true) {
      if (pauseUpdates) GuiUpdater.PauseUpdates();
      try {
        if (_sw.SwLayout == DbListView.StatusWindowLayout.TwoColumn) {
          return new GuiIndex(_sw, _sw.InsertTask(message), string.Empty, mode, this);
        }
        _sw.UpdateTask(message, _index);
        Text = string.Empty;
        Mode = mode;
        return this;
      }
      finally {
        if (pauseUpdates) GuiUpdater.ResumeUpdates();
      }
    }

    [DebuggerStepThrough]
    internal override void ChangeIndex(int newIndex) {
      _index = newIndex;
    }

    public override bool Equals(object obj) {
      var other = obj as GuiIndex;
      return other != null && ReferenceEquals(other._sw, _sw) && other._index == _index;
    }

    public override int GetHashCode() {
      return RuntimeHelpers.GetHashCode(_sw) ^ _index;
    }

    public override string ToString() {
      return string.Format("> GuiIndex: row {0}, child row {1}, registered {2}", _index,
        _child == null ? "none" : _child._index.ToString(), Registered);
    }
    #endregion GuiObject Overrides
  }
}
