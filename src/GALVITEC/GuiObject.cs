/*
 * Holds the state of one progress display (text, animation mode and percent) and the rules for
 * turning that state into a string. Every setter takes one lock shared by all instances and raises
 * NeedsUpdate. Subclasses implement Update, which the periodic updater calls with the current
 * spinner and dot strings, and build their output through GenerateString. The static GetInstance
 * overloads pick the subclass from the arguments given. GuiDummy accepts every call and does
 * nothing, so code can report progress whether or not anything displays it.
 */
using System;
using System.Diagnostics;
using GALVITEC.Controls;
using NLog;

namespace GALVITEC {
  /// <summary>
  /// Defines a GUI class to enforce thread safety.
  /// </summary>
  internal abstract class GuiObject {
    #region Fields

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private static readonly object LockObject = new object();

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private AnimationMode _mode;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _percent;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private string _text;
    #endregion Fields

    #region Initialization
    [DebuggerStepThrough]
    protected GuiObject(AnimationMode mode, string message) {
      this._mode = mode;
      this._text = message;
      this._percent = 0.0;
      this.Registered = false;
    }
    #endregion Initialization

    #region Public Properties
    virtual internal AnimationMode Mode {
      [DebuggerStepThrough]
      get {
        lock (LockObject) {
          return _mode;
        }
      }
      [DebuggerStepThrough]
      set {
        lock (LockObject) {
          // Any change to a shown value marks the object, so the next update pass redraws it.
          NeedsUpdate = true;
          _mode = value;
        }
      }
    }

    virtual internal string Text {
      [DebuggerStepThrough]
      get {
        lock (LockObject) {
          return _text;
        }
      }
      [DebuggerStepThrough]
      set {
        lock (LockObject) {
          NeedsUpdate = true;
          _text = value;
        }
      }
    }

    virtual internal double Percent {
      [DebuggerStepThrough]
      get {
        lock (LockObject) {
          return _percent;
        }
      }
      [DebuggerStepThrough]
      set {
        lock (LockObject) {
          NeedsUpdate = true;
          // Values are clamped to 0..100, so 150 is stored as 100 and -5 as 0; the flag is raised
          // even when the stored value does not change.
          if (value > 100.0) {
            _percent = 100.0;
          }
          else if (value < 0.0) {
            _percent = 0.0;
          }
          else {
            _percent = value;
          }
        }
      }
    }

    /// <summary>
    /// Not taken under the lock; the setters and GenerateString write it, and the updater reads it
    /// to decide whether Update is called at all.
    /// </summary>
    virtual internal bool NeedsUpdate { get; set; }

    internal bool Registered { get; set; }

    virtual internal int Index {
      [DebuggerStepThrough]
      get { return -2; }
    }
    #endregion Public Properties

    #region Public GuiObject Methods
    // Implement this method along with your own custom print method.
    // Custom print method should save Text property and then call this method
    internal abstract void Update(string cycle, string dots);

    [DebuggerStepThrough]
    public override string ToString() {
      return "> GuiObject: base";
    }

    [DebuggerStepThrough]
    public virtual void PrintInfo(string message) {
      Logger.Debug(message);
    }
    #endregion Public Gui Object Methods

    #region Polymorphic GuiObject Initializors
    [DebuggerStepThrough]
    internal static GuiObject GetInstance() {
      return new GuiDummy();
    }

    [DebuggerStepThrough]
    internal static GuiObject GetInstance(string m, AnimationMode md) {
      // The arguments are reordered here because the GuiConsole constructor takes the mode first
      // and the message second.
      return new GuiConsole(md, m);
    }

    [DebuggerStepThrough]
    internal static GuiObject GetInstance(DbListView sw, int i, string m, AnimationMode md) {
      return new GuiIndex(sw, i, m, md, null);
    }

    [DebuggerStepThrough]
    internal static GuiObject GetInstance(DbListView sw, int i, string m, AnimationMode md, GuiObject child) {
      return new GuiIndex(sw, i, m, md, (GuiIndex)child);
    }

    [DebuggerStepThrough]
    internal static GuiObject GetInstance(System.Windows.Forms.Control c, string m, AnimationMode md, bool spinnerOnly = false) {
      // With spinnerOnly true the given mode is ignored and SpinnerOnly is used instead.
      return new GuiControl(c, m, spinnerOnly ? AnimationMode.SpinnerOnly : md);
    }

    [DebuggerStepThrough]
    internal static GuiObject GetInstance(System.Windows.Forms.ToolStripItem t, string m, AnimationMode md) {
      return new GuiToolStrip(t, m, md);
    }
    #endregion Polymorphic GuiObject Initializors

    #region Polymorphic GuiObject instance methods

    [DebuggerStepThrough]
    internal virtual GuiObject InsertTask(string message, AnimationMode mode, bool pauseUpdates = true) {
      // The base version adds nothing and returns the same object; GuiUpdater stores whatever is
      // returned, so an override may hand back a different object.
      return this;
    }

    [DebuggerStepThrough]
    internal virtual void ChangeIndex(int newIndex) {
    }

    #endregion Polymorphic GuiObject instance methods
    #region Utility Methods
    [DebuggerStepThrough]
    protected string GenerateString(string cycle, string dots) {
      switch (Mode) {
      case AnimationMode.Static: {
        // Static text only needs drawing after a change, so the flag is cleared until a setter
        // raises it again.
        NeedsUpdate = false;
        return Text;
      }
      // Animated modes keep the flag set, so the text is redrawn on every pass with the next
      // spinner frame.
      case AnimationMode.Spinner: {
        NeedsUpdate = true;
        return Text + cycle;
      }
      case AnimationMode.SpinnerOnly: {
        NeedsUpdate = true;
        // Only the last character of the frame is shown, so " ... /" yields "/".
        return cycle.Substring(cycle.Length - 1, 1);
      }
      case AnimationMode.Dots: {
        NeedsUpdate = true;
        return Text + dots;
      }
      case AnimationMode.Percent: {
        NeedsUpdate = false;
        var separator = ": ";
        if (Text == "") separator = "";
        // For example, Text "Copy" at 42.5 gives "Copy: 42.50% Complete". Empty text drops the
        // separator.
        return Text + separator + Percent.ToString("F2") + "% Complete";
      }
      default: {
        NeedsUpdate = false;
        return "";
      }
      }
    }
    #endregion Utility Methods

  }

  /// <summary>
  /// Used to enable GUI functionality anywhere without it having any effect.
  /// </summary>
  internal class GuiDummy : GuiObject {
    [DebuggerStepThrough]
    internal GuiDummy()
      : base(AnimationMode.Static, "") {
    }
    #region Overrides
    /// <summary>
    /// Only the setters are overridden, to discard values; reads fall through to the base getters
    /// and return the constructor's Static mode, empty text and zero percent.
    /// </summary>
    internal override AnimationMode Mode {
      [DebuggerStepThrough]
      set { }
    }

    internal override double Percent {
      [DebuggerStepThrough]
      set { }
    }

    internal override string Text {
      [DebuggerStepThrough]
      set { }
    }
    
    /// <summary>
    /// Always false, so the update pass never calls Update on a dummy, even when it is registered.
    /// </summary>
    internal override bool NeedsUpdate {
      [DebuggerStepThrough]
      get { return false; }
      [DebuggerStepThrough]
      set { }
    }
    #endregion Overrides
    #region Methods
    [DebuggerStepThrough]
    internal override void Update(string cycle, string dots) { }
    #endregion Methods
  }
}
