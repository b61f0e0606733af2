/*
 * Connects progress reporters to one periodic redraw pass. Each instance wraps a GuiObject chosen
 * by its constructor and forwards Text, Mode and Percent to it. Registered objects sit in a static
 * list that ProcessSpinners walks on each call: it advances the spinner frame, updates flagged
 * objects, drops unregistered ones, and then applies queued control changes in order. PauseUpdates
 * and ResumeUpdates bracket work that must not overlap a pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using GALVITEC.Controls;
using DorteVel;
using DorteVel.Exceptions;
using NLog;

namespace GALVITEC {
  internal class GuiUpdater {
    #region Fields

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Wraps a GuiDummy and is not registered here, so it can be passed to code that reports
    /// progress when nothing should display it.
    /// </summary>
    public static readonly GuiUpdater DummyPrinter = new GuiUpdater();
    private static readonly object ClassLock = new object();
    /// <summary>
    /// Shared by all instances and used only under ClassLock. An object appears at most once
    /// because Register and RegisterOnce check Contains first, which compares with Equals.
    /// </summary>
    private static readonly List<GuiObject> Items = new List<GuiObject>();
    private static readonly List<GuiStateChange> ControlChanges = new List<GuiStateChange>();
    /// <summary>
    /// A Mutex belongs to the thread that acquired it, so ResumeUpdates must run on the thread that
    /// called PauseUpdates. ProcessSpinners takes it too, so passes are skipped while updates are
    /// paused.
    /// </summary>
    private static readonly Mutex Updating = new Mutex();
    private static int _spinState;

    #endregion Fields

    #region Data

    private GuiObject _guiObject;

    #endregion Data

    #region Initialization
    [DebuggerStepThrough]
    public GuiUpdater() {
      _guiObject = GuiObject.GetInstance();
    }

    [DebuggerStepThrough]
    public GuiUpdater(string m, AnimationMode md, bool register) {
      _guiObject = GuiObject.GetInstance(m, md);
      if (register) {
        Register();
      }
    }

    [DebuggerStepThrough]
    public GuiUpdater(DbListView sw, int i, string m, AnimationMode md, bool register) {
      _guiObject = GuiObject.GetInstance(sw, i, m, md);
      if (register) {
        Register();
      }
    }

    [DebuggerStepThrough]
    public GuiUpdater(DbListView sw, int i, string m, AnimationMode md) {
      _guiObject = GuiObject.GetInstance(sw, i, m, md);
      Register();
    }

    [DebuggerStepThrough]
    public GuiUpdater(DbListView sw, int i, string m, AnimationMode md, GuiUpdater child) {
      _guiObject = GuiObject.GetInstance(sw, i, m, md, child._guiObject);
      Register();
    }

    [DebuggerStepThrough]
    public GuiUpdater(System.Windows.Forms.Control c, string m, AnimationMode md, bool spinnerOnly = false) {
      _guiObject = GuiObject.GetInstance(c, m, md, spinnerOnly);
      Register();
    }

    [DebuggerStepThrough]
    public GuiUpdater(System.Windows.Forms.ToolStripItem t, string m, AnimationMode md) {
      // Unlike the other target-specific constructors, this one does not register, so nothing is
      // drawn until Register is called.
      _guiObject = GuiObject.GetInstance(t, m, md);
    }
    #endregion Initialization

    #region Static Methods

    [DebuggerStepThrough]
    public static void PauseUpdates() {
      Updating.WaitOne();
    }

    [DebuggerStepThrough]
    public static void ResumeUpdates() {
      Updating.ReleaseMutex();
    }

    [DebuggerStepThrough]
    public static void ProcessSpinners(Object sender, EventArgs args) {
      string cycle = "... /";
      string dots = "";
      // Waits at most 10 ms; if updates are paused or another thread holds the mutex, this tick is
      // skipped rather than queued.
      if (!Updating.WaitOne(10)) {
        return;
      }
      // The state steps 0, 1, 2, 3, 0 on each completed pass, so the spinner frame cycles through
      // / - \ | and the dots grow from one to four.
      switch (_spinState) {
      case 0:
        cycle = " ... /";
        dots = ".";
        break;
      case 1:
        cycle = " ... -";
        dots = "..";
        break;
      case 2:
        cycle = " ... \\";
        dots = "...";
        break;
      case 3:
        cycle = " ... |";
        dots = "....";
        break;
      }
      _spinState = (_spinState + 1) % 4;

      lock (ClassLock) {
        var i = 0;
        while (i < Items.Count) {
          GuiObject item = Items[i];
          if (item.NeedsUpdate) {
            item.Update(cycle, dots);
          }
          // An unregistered object still gets one last Update if it is flagged, and is then
          // removed. i is not advanced after a removal because the next item has shifted into slot
          // i. This is how Unregister and RegisterOnce produce a final draw.
          if (!item.Registered) {
            Logger.Debug("Deleting from list: {0}", item);
            Items.Remove(item);
          }
          else {
            i++;
          }
        }
        for (i = 0; i < ControlChanges.Count; i++) {
          ControlChanges[i].Update();
        }
        ControlChanges.Clear();
      }
      Updating.ReleaseMutex();
    }

    [DebuggerStepThrough]
    public void InsertTask(string message) {
      // Unregister sets the current object to Static and flags it. Whatever InsertTask returns
      // (for the base class, the same object) is then registered.
      Unregister(this);
      _guiObject = _guiObject.InsertTask(message, AnimationMode.Static, true);
      Register(this);
    }

    [DebuggerStepThrough]
    public void ChangeIndex(int newIndex) {
      // Saved first because Delete goes through Unregister, which forces the mode to Static; it is
      // restored once the index has changed.
      AnimationMode curMode = _guiObject.Mode;
      Delete(this); // Must delete with old _guiObject index
      _guiObject.ChangeIndex(newIndex); // Change old _guiObject index
      _guiObject.Mode = curMode;
      Register(this); // Must register with new index since it uses Equals() for comparing
    }
    #endregion Static Methods

    #region Exposed GuiObject properties
    public string Text {
      [DebuggerStepThrough]
      get { return _guiObject.Text; }
      [DebuggerStepThrough]
      set { _guiObject.Text = value; }
    }
    public AnimationMode Mode {
      [DebuggerStepThrough]
      get { return _guiObject.Mode; }
      [DebuggerStepThrough]
      set { _guiObject.Mode = value; }
    }
    public double Percent {
      [DebuggerStepThrough]
      get { return _guiObject.Percent; }
      [DebuggerStepThrough]
      set { _guiObject.Percent = value; }
    }
    #endregion Exposed GuiObject properties

    #region Static Printing Methods
    [DebuggerStepThrough]
    public static void UpdateEnabledState(System.Windows.Forms.Control c, bool enabled) {
      var change = new GuiEnabledChange(c, enabled);
      lock (ClassLock) {
        ControlChanges.Add(change);
      }
    }

    [DebuggerStepThrough]
    public static void UpdateVisibleState(System.Windows.Forms.Control c, bool visible) {
      var change = new GuiVisibleChange(c, visible);
      lock (ClassLock) {
        ControlChanges.Add(change);
      }
    }

    [DebuggerStepThrough]
    public static void UpdatePosition(System.Windows.Forms.Control c, int top, int left) {
      var change = new GuiPositionChange(c, top, left);
      lock (ClassLock) {
        ControlChanges.Add(change);
      }
    }

    [DebuggerStepThrough]
    public static void Register(GuiUpdater p) {
      if (p == null || p._guiObject == null) {
        return;
      }
      p._guiObject.PrintInfo("Register");
      lock (ClassLock) {
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- Before Register ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
        p._guiObject.Registered = true;
        if (!Items.Contains(p._guiObject)) {
          Items.Add(p._guiObject);
        }
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- After Register ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
      }
    }

    [DebuggerStepThrough]
    internal static void RegisterOnce(GuiObject p) {
      if (p == null) {
        return;
      }
      p.PrintInfo("RegisterOnce");
      lock (ClassLock) {
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- Before RegisterOnce ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
        // Adding the object as unregistered makes the next pass draw it once, if flagged, and then
        // remove it. An object that is already registered becomes one-shot in the same way.
        p.Registered = false;
        if (!Items.Contains(p)) {
          Items.Add(p);
        }
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- After RegisterOnce ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
      }
    }

    [DebuggerStepThrough]
    public static void Delete(GuiUpdater p) {
      if (p == null || p._guiObject == null) return;
      p._guiObject.PrintInfo("Delete");
      lock (ClassLock) {
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- Before Delete ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
        // Objects not in the list are left untouched. Others are removed at once under the lock,
        // so unlike after Unregister they get no final draw.
        if (Items.Contains(p._guiObject)) {
          Unregister(p);
          Items.Remove(p._guiObject);
        }
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- After Delete ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
      }
    }

    [DebuggerStepThrough]
    public static void Unregister(GuiUpdater p) {
      if (p == null || p._guiObject == null) {
        return;
      }
      p._guiObject.PrintInfo("Unregister");
      lock (ClassLock) {
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- Before Unregister ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
        // The object stays in the list; the next pass gives it a final Static draw and removes it.
        p._guiObject.Registered = false;
        p.Mode = AnimationMode.Static;
        if (Logger.IsTraceEnabled) {
          Logger.Trace("---------- After Unregister ----------");
          foreach (GuiObject item in Items) {
            Logger.Trace("{0}", item);
          }
        }
      }
    }

    public Thread BackgroundPrintWait(int timeout, string message, ManualResetEvent cancel = null) {
      // The thread is returned unstarted, so the caller must Start it; any exception, including
      // the one raised on cancellation, ends the thread silently.
      return new Thread(() => { try { PrintWaitCountDown(timeout, message, cancel); } catch { } });
    }

    [DebuggerStepThrough]
    public void PrintWaitCountDown(int timeOut, string message = null, ManualResetEvent cancel = null) {
      if (message == null) message = string.Empty;
      if (message != string.Empty) {
        Logger.Info("Waiting {0} seconds: {1}", timeOut, message);
        message += ": ";
      }
      else Logger.Info("Waiting {0} seconds", timeOut);
      // Switching to Static draws each second's text once, without spinner or dots; the saved mode
      // is restored when the count ends.
      AnimationMode mode = Mode;
      Mode = AnimationMode.Static;
      while (timeOut > 0) {
        if (cancel != null) {
          if (cancel.WaitOne(0)) throw new CancelledException();
        }
        string timeStr;
        // From 60 seconds up the time shows minutes and seconds: 75 shows as "1:15" and 45 as
        // "45". With message "Copy" the text reads "Copy: 1:15".
        if (59 < timeOut) {
          timeStr = string.Format("{0}:{1:D2}", timeOut / 60, timeOut % 60);
        }
        else timeStr = Convert.ToString(timeOut, CultureSettings.Culture);
        Text = string.Format("{0}{1}", message, timeStr);
        timeOut--;
        Thread.Sleep(1000);
      }
      // A zero or negative timeout skips the loop and arrives here at once; a non-empty message
      // keeps the ": " suffix added above.
      Text = message;
      Mode = mode;
    }
    #endregion Static Printing Methods

    #region Instance Methods

    [DebuggerStepThrough]
    public void Register() {
      Register(this);
    }

    [DebuggerStepThrough]
    public void Delete() {
      Delete(this);
    }

    [DebuggerStepThrough]
    public void Unregister() {
      Unregister(this);
    }
    #endregion
  }
}
