using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using DorteVel;
using NLog;

namespace GarsaRel {

  /// <summary>
  /// Routes errors to a list window or a single dialog, passes each to LogException, and exits the
  /// application on Fatal errors. Init (or InitGlobal) must run first or CheckParent throws.
  /// </summary>
  internal static class ExceptionManager {

    #region Global Fields ==========

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Special exception logger method for specific use (i.e., daily log)
    /// </summary>
    internal static ExceptionLogger LogException = DummyLogger;

    #endregion Global Fields


    #region Local Fields ==========

    /// <summary>
    /// Set only by InitGlobal; it lets CheckParent pass without a parent control and controls
    /// whether the fatal path unhooks the global handlers.
    /// </summary>
    private static bool _globalInit;

    private static Control _parent;

    /// <summary>
    /// Single-error forms opened by ShowSingleException; they are kept so Reset can close and
    /// dispose them.
    /// </summary>
    private static readonly List<ExceptionForm> _exceptionForms = new List<ExceptionForm>();

    /// <summary>
    /// Created on first list error and reused afterwards; null means no list has been shown since
    /// the last Reset.
    /// </summary>
    private static ExceptionListForm _listForm;

    // Prevents unnecessary reinitialization of _listForm when adding a new item to its list
    private static readonly object _addItemLock = new object();

    #endregion Local Fields


    #region Enums and Delegates ==========

    public enum DisplayType {
      List,
      Form
    }

    public enum ErrorType {
      Info,
      Informational = Info,
      Warning,
      Error,
      Fatal
    }

    public delegate void ExceptionLogger(ErrorType errType, string excText, string excDetail);

    #endregion Enums and Delegates


    #region Init and Reset Methods ==========

    /// <summary>
    /// Reset runs before the logger is set, so closing the old forms happens while the previous
    /// logger is still in place.
    /// </summary>
    public static void Init(Control parent, ExceptionLogger logger = null) {
      _parent = parent;
      Reset();
      SetExceptionLogger(logger);
    }

    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
    public static void InitGlobal() {
      Application.ThreadException += FatalThreadExceptionHandler;
      // Set the unhandled exception mode to force all Windows Forms errors to go through
      // our handler. (This is the default anyway...)
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

      AppDomain.CurrentDomain.UnhandledException += FatalNonThreadExceptionHandler;
      _globalInit = true;
      SetExceptionLogger();
    }

    // Allocates a console and resets the stdout so that debug output can get to console
    [DllImport("kernel32", SetLastError = true)]
    private static extern bool AllocConsole();
    [DllImport("kernel32.dll")]
    static extern IntPtr GetStdHandle(uint nStdHandle);
    [DllImport("kernel32.dll")]
    static extern void SetStdHandle(uint nStdHandle, IntPtr handle);

    /// <summary>
    /// The 32-bit form of -11, the Win32 standard output handle id.
    /// </summary>
    private const uint StdOutputHandle = 0xfffffff5;

    /// <summary>
    /// Compiled away in release builds, so calls to it vanish outside DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    private static void AllocateConsoleAndResetStdOut() {
      AllocConsole();
      IntPtr stdHandle = new IntPtr(7);
      if (GetStdHandle(StdOutputHandle) != stdHandle) {
        SetStdHandle(StdOutputHandle, stdHandle);
      }
      var w = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
      Console.SetOut(w);
    }


    /// <summary>
    /// Closes the list form and every single-error form. Off the GUI thread it posts itself to the
    /// parent and returns at once, so the forms may still be open when the call returns.
    /// </summary>
    public static void Reset() {
      CheckParent();
      if (_parent != null && _parent.InvokeRequired) {
        Action reset = Reset;
        _parent.BeginInvoke(reset);
      }
      else {
        // First get rid of the list form
        if (_listForm != null) {
          // Dispose follows Close and the field is cleared, so the next list error builds a new
          // form rather than touching a disposed one.
          _listForm.Close();
          _listForm.Dispose();
          _listForm = null;
        }
        // Then close forms if needed
        foreach (ExceptionForm ef in _exceptionForms) {
          ef.Close();
          ef.Dispose();
        }
        // Clearing after the loop keeps the list unchanged while it is being enumerated.
        _exceptionForms.Clear();
      }
    }

    #endregion Init and Reset Methods


    #region ShowException Methods ==========

    // Show exceptions with optional port name and detail text
    public static void Show(DisplayType dType, ErrorType errType, string excText, string excDetail, string portName = null) {
      switch (dType) {
      case DisplayType.List:
        AddExceptionToListForm(portName, errType, excText, excDetail);
        break;
      case DisplayType.Form:
        // An empty port name gives an empty title; "COM3", for example, gives "COM3 Error".
        string title = string.IsNullOrEmpty(portName) ? string.Empty : string.Format("{0} Error", portName);
        ShowSingleException(title, errType, excText, excDetail);
        break;
      }
    }

    // Overrides to allow for no excDetail string (error Detail = string.Empty) and no port name;
    // a port name alone goes to the overload above with an empty detail, so that a detail passed
    // after the text is not taken for a port name.
    public static void Show(DisplayType dType, ErrorType errType, string excText) {
      switch (dType) {
      case DisplayType.List:
        AddExceptionToListForm(null, errType, excText, string.Empty);
        break;
      case DisplayType.Form:
        // With no port name the title is empty, as in the overload above.
        ShowSingleException(string.Empty, errType, excText, string.Empty);
        break;
      }
    }

    /// <summary>
    /// Posts itself to the parent's thread when needed, then logs and shows a non-modal form. The
    /// form is kept in the list so Reset can dispose it later.
    /// </summary>
    private static void ShowSingleException(string title, ErrorType errType, string excText, string excDetail) {
      CheckParent();
      if (_parent != null && _parent.InvokeRequired) {
        Action<string, ErrorType, string, string> caller = ShowSingleException;
        _parent.BeginInvoke(caller, title, errType, excText, excDetail);
        return;
      }
      LogException(errType, excText, excDetail);
      ExceptionForm ef = new ExceptionForm(title, errType, excText, excDetail, false, true);
      _exceptionForms.Add(ef);
      ef.Show();
    }

    /// <summary>
    /// Creates and shows the list form lazily on first use, then appends the entry and logs it. Off
    /// the GUI thread the call is posted and does not block.
    /// </summary>
    private static void AddExceptionToListForm(string portName, ErrorType errType, string excText, string excDetail) {
      CheckParent();
      if (_parent != null && _parent.InvokeRequired) {
        Action<string, ErrorType, string, string> caller = AddExceptionToListForm;
        // We don't need to wait for completion since we don't want to block the calling thread
        _parent.BeginInvoke(caller, new object[] { portName, errType, excText, excDetail });
        return;
      }
      lock (_addItemLock) {
        // A list form that the user closed with its close box is disposed, so a new one is built.
        if (_listForm == null || _listForm.IsDisposed) {
          _listForm = new ExceptionListForm();
          _listForm.Show();
        }
        _listForm.AddExceptionToList(portName, errType, excText, excDetail);
        LogException(errType, excText, excDetail);
      }
    }

    #endregion ShowException Methods


    #region Exception Handler Methods ==========

    //
    // This handler is used for exceptions that we want to handle on a per-window basis.
    // They will not immediately close the application.
    //
    public static void ShowNonFatalException(Exception e, ErrorType errorType) {
      // A Fatal passed here would exit the application, so it is wrapped in an ArgumentException
      // and downgraded to Error.
      if (errorType == ErrorType.Fatal) {
        e = new ArgumentException("Fatal error sent to non-fatal exception handler:", "errorType", e);
        errorType = ErrorType.Error;
      }
      GenericExceptionHandler(e, errorType, false);
    }

    //
    // This handler is used for exceptions where we want to shutdown the application.
    //
    public static void FatalExceptionHandler(Exception e) {
      GenericExceptionHandler(e, ErrorType.Fatal, false);
    }

    /// <summary>
    /// Returns false when no list error has occurred since the last Reset or since the user closed
    /// the list form; otherwise it shows the existing list form.
    /// </summary>
    public static bool DisplayExceptionList() {
      if (_listForm == null || _listForm.IsDisposed) {
        return false;
      }
      _listForm.Show();
      return true;
    }


    #region Exception Handler Helper Methods ==========

    /// <summary>
    /// Any value not listed yields an empty string.
    /// </summary>
    internal static string ErrorString(ErrorType errType) {
      string message = string.Empty;
      switch (errType) {
      case ErrorType.Warning:
        message = "Warning...";
        break;
      case ErrorType.Error:
        message = "Error!";
        break;
      case ErrorType.Fatal:
        message = "Fatal Error!!";
        break;
      case ErrorType.Info:
        message = "Details:";
        break;
      }
      return message;
    }

    /// <summary>
    /// Set the exception logger. If none is provided, a dummy exception logger will be used.
    /// </summary>
    /// <param name="logger">Exception logger. If none is provided, a dummy exception logger will be used.</param>
    private static void SetExceptionLogger(ExceptionLogger logger = null) {
      // A null logger is replaced by the no-op logger, so LogException can always be called
      // without a null check.
      if (logger == null) {
        logger = DummyLogger;
      }
      LogException = logger;
    }

    /// <summary>
    /// Dummy logger to do nothing.
    /// </summary>
    /// <param name="errType">Error type</param>
    /// <param name="excText">Exception text</param>
    /// <param name="excDetail">String containing exception details</param>
    private static void DummyLogger(ErrorType errType, string excText, string excDetail) { }

    /// <summary>
    /// Checks that the parent control has been initialized.
    /// </summary>
    /// <exception cref="System.InvalidOperationException"></exception>
    /// <exception cref="Exception">Exceptions of this type should NEVER be ignored</exception>
    private static void CheckParent() {
      // Passes when either Init or InitGlobal has run. After InitGlobal alone, _parent is still
      // null, so callers run on the calling thread.
      if (_parent == null && !_globalInit) {
        throw new InvalidOperationException("Attempt to use ExceptionManager class before calling Init().");
      }
    }

    #endregion Exception Handler Helper Methods

    //
    // Handle exceptions that happen on the main thread
    //
    private static void FatalThreadExceptionHandler(object sender, ThreadExceptionEventArgs t) {
      FatalExceptionHandler(t.Exception);
    }

    //
    // Handle exceptions that happen on other threads
    //
    private static void FatalNonThreadExceptionHandler(object sender, UnhandledExceptionEventArgs u) {
      FatalExceptionHandler((Exception)u.ExceptionObject);
    }

    /// <summary>
    /// The invoked flag is true only on the re-posted call. It stops the error from being logged a
    /// second time after the hop to the GUI thread.
    /// </summary>
    private static void GenericExceptionHandler(Exception e, ErrorType errorType, bool invoked) {
      try {
        CheckParent();
        if (!invoked) {
          Logger.Error(e);
          LogException(errorType, e.Message, e.ToString());
        }
        // A modal dialog must run on the parent's thread, so other threads post this call there
        // and return without waiting, except for a Fatal error, which waits for its dialog to
        // close because the finally below exits the application.
        if (_parent != null && _parent.InvokeRequired) {
          Action<Exception, ErrorType, bool> caller = GenericExceptionHandler;
          if (errorType == ErrorType.Fatal) {
            _parent.Invoke(caller, e, errorType, true);
          }
          else {
            _parent.BeginInvoke(caller, e, errorType, true);
          }
          return;
        }
        using (var ef = new ExceptionForm(AssemblyInfo.AssemblyTitle + " Error", errorType, e)) {
          ef.ShowDialog();
        }
      }
      catch (Exception ex) {
        // If the ExceptionForm couldn't be shown, show a messagebox so that the
        // user can still see that something is wrong.
        MessageBox.Show(ex.Message + "\n\nStack Trace:\n" + ex.StackTrace, AssemblyInfo.AssemblyTitle + " Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Logger.Fatal(ex, "Exception trying to show ExceptionForm.");
      }
      finally {
        // Runs in finally, so a Fatal error exits even when no dialog could be shown. When the
        // call was passed to the GUI thread, this runs on the calling thread after the dialog
        // has closed.
        if (errorType == ErrorType.Fatal) {
          //
          // Remove the exception handlers as a precaution in case we somehow
          // get another exception while we're exiting the application so
          // that we don't get stuck in a loop.  That way we can fail more
          // gracefully.
          //
          if (_globalInit) {
            Application.ThreadException -= FatalThreadExceptionHandler;
            AppDomain.CurrentDomain.UnhandledException -= FatalNonThreadExceptionHandler;
          }
          Application.Exit();
        }
      }
    }

    #endregion Exception Handler Methods

  }

}
