/*
 * Loads device network addresses into a list, works out each device's hardware type, matches it
 * against firmware found in a directory and runs a firmware update on it, showing status per unit
 * and for the whole run. Addresses come from text files, drag-and-drop or an entry dialog and are
 * merged into Units under _unitLock, while FindFirmware fills Firmware on its own thread. Start
 * launches FindUnits, which queues one ProcessUnit per unit behind the _activeSearches semaphore,
 * and UpdateUnitFirmware, which waits until every unit is scheduled and its update work has
 * finished. SetButtonState turns each ButtonState into enabled controls and status text, and the
 * shared _cancel, _done and _closing flags tie cancelling and closing the window to the end of a
 * run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FenvaRex;
using FenvaRex.Devices;
using FenvaRex.Firmware;
using GMDevGUI.Forms;
using GarsaRel;
using GALVITEC;
using GALVITEC.Controls;
using GALVITEC.Forms;
using RenroTor;
using GMThreading;
using DorteVel;
using DorteVel.Collections.Generic;
using DorteVel.Exceptions;
using NLog;

namespace Updater
{
    internal class UpdaterMainWindow : Form
    {
        /// <summary>
        /// Window modes that SetButtonState applies. Hidden is used while a modal dialog is open so
        /// that the previous mode can be restored from PrevWindowState afterwards.
        /// </summary>
        internal enum ButtonState { Hidden, NoIPs, IpPresent, UpdatingList, PerformingUpdate, UpdateComplete, LoadingFirmware, NoFirmware}

        private readonly UpdaterConfig _config;
        /// <summary>
        /// Guards Units. Index i in Units must stay aligned with row i of sw, so every add, remove
        /// or index-based read takes this lock.
        /// </summary>
        private readonly object _unitLock = new object();
        /// <summary>
        /// Shared cancellation signal passed to device work. SetupCancel sets it and FinishCancel
        /// resets it, so it stays set until a cancelled run has fully ended.
        /// </summary>
        private readonly ManualResetEvent _cancel;
        /// <summary>
        /// Set by UpdateUnitFirmware when a run ends. StatusLabel_TextChanged checks it to tell
        /// whether cancel or close handling can finish.
        /// </summary>
        private readonly ManualResetEvent _done;
        private readonly Mutex _findingFirmware;
        private readonly ThreadPoolWait _processors;
        private readonly GuiUpdater _statusLabelUpdater;
        private readonly System.Windows.Forms.Timer _statusUpdateTimer;
        private readonly ManualResetEvent _unitsFound;
        private readonly ThreadPoolWait _updaters;
        /// <summary>
        /// Created with an initial count of 0, so ProcessUnit workers block on it until FindUnits
        /// releases 2 × MaxUserUpdateThreads slots. This caps how many unit searches run at once.
        /// </summary>
        private Semaphore _activeSearches;
        /// <summary>
        /// Also starts at 0 and is released by FindUnits. It is handed to each
        /// GDevice.UpdateFirmware call.
        /// </summary>
        private Semaphore _activeUpdaters;
        private bool _closing;
        /// <summary>
        /// This field and _unitFinderThread are non-null only while a run is active.
        /// StartButton_Click, FormClosing and FormClosed all use them to decide whether a run is in
        /// progress.
        /// </summary>
        private Thread _firmwareUpdateThread;
        private Thread _unitFinderThread;
        /// <summary>
        /// Count of units whose ProcessUnit call has finished, incremented with Interlocked.
        /// UpdateUnitFirmware polls it against Units.Count.
        /// </summary>
        private int _updatesScheduled;
        private IContainer components;
        private DbProgressBar updateProgressBar;
        private Button loadIPsFromTxtButton;
        private Button clearIPsButton;
        private ColumnHeader columnHeader1;
        private ColumnHeader unitColumn;
        private ColumnHeader unitType;
        private ColumnHeader unitStatus;
        private Label statusLabel;
        internal DbListView sw;
        private Button startButton;
        private MenuStrip MainMenu;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem checkForUpdatesToolStripMenuItem;
        private ToolStripMenuItem SettingsToolStripMenuItem;
        private ToolStripMenuItem reloadFirmwareToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem ExitToolStripMenuItem;
        private ToolStripSeparator helpToolStripSeparator;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private Button saveIPstoTxtButton;
        private Button addIPsButton;
        private ContextMenuStrip StatusWindowContextMenu;
        private ToolStripMenuItem RemoveToolStripMenuItem;
        private ToolStripMenuItem RemoveSelectedToolStripMenuItem;
        private ToolStripMenuItem successfulToolStripMenuItem;
        private ToolStripMenuItem failedToolStripMenuItem;
        private ToolStripMenuItem addIpsToolStripMenuItem;
        private ToolStripMenuItem AddChangeCredentialsToolStripMenuItem;
        private ToolStripMenuItem allToolStripMenuItem;
        private ToolStripMenuItem firmwareToolStripMenuItem;
        private ToolStripMenuItem viewAvailableToolStripMenuItem;

        public UpdaterMainWindow(UpdaterConfig config)
        {
            // Controls must exist before SafeSetText and GuiUpdater touch statusLabel and the menu
            // items below.
            InitializeComponent();

            ExceptionManager.Init(this, null);

            // Carries user settings forward after a version change. The flag is cleared right
            // after Upgrade, so this runs once per upgrade.
            if(Properties.Settings.Default.CallUpgrade)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.CallUpgrade = false;
            }

            if(config == null)
            {
                throw new ArgumentNullException("config", "null config passed to UpdaterMainWindow");
            }

            _config = config;
            SafeSetText(this, _config.AppTitle);
            SafeSetText(aboutToolStripMenuItem, "About " + _config.AboutMenuTitle);

            Icon = _config.WindowIcon;
            
            Units = new List<SettableKeyValuePair<GDevice, bool>>();
            // Firmware starts as an empty list rather than null, so Firmware.Empty can be tested
            // before the first search finishes.
            Firmware = new FirmwareList("");

            _processors = new ThreadPoolWait();
            _updaters = new ThreadPoolWait();
            // A MaxUserUpdateThreads setting of 0 would make these constructors throw, because a
            // semaphore's maximum count must be at least 1.
            _activeSearches = new Semaphore(0, 2 * (int)Properties.Settings.Default.MaxUserUpdateThreads);
            _activeUpdaters = new Semaphore(0, (int)Properties.Settings.Default.MaxUserUpdateThreads);
            _findingFirmware = new Mutex();
            _closing = false;
            _updatesScheduled = 0;

            _firmwareUpdateThread = null;
            _unitFinderThread = null;

            _cancel = new ManualResetEvent(false);
            _done = new ManualResetEvent(false);
            _unitsFound = new ManualResetEvent(false);

            PrevWindowState = ButtonState.Hidden;
            CurrWindowState = ButtonState.Hidden;

            // Wraps statusLabel so that status text and its animation mode can be set from any
            // thread. _statusUpdateTimer, started in the Load handler, drives the animation.
            _statusLabelUpdater = new GuiUpdater(statusLabel, "Ready", AnimationMode.Static, false);
            _statusUpdateTimer = new System.Windows.Forms.Timer();
        }

        /// <summary>
        /// One entry per listed unit. Key is the device and Value is true once its firmware update
        /// has succeeded. Successful units are skipped on later runs and picked out by "Remove &gt;
        /// Successful".
        /// </summary>
        internal IList<SettableKeyValuePair<GDevice, bool>> Units { get; private set; }

        internal FirmwareList Firmware { get; private set; }

        internal ButtonState CurrWindowState { get; private set; }

        internal ButtonState PrevWindowState { get; private set; }

        /// <summary>
        /// These static wrappers forward to ControlExtensions so that the calls in this class read
        /// the same for controls and tool strip items.
        /// </summary>
        private static void SafeSetText(Control control, string text)
        {
            ControlExtensions.SafeSetText(control, text);
        }

        private static void SafeSetText(ToolStripItem item, string text)
        {
            ControlExtensions.SafeSetText(item, text);
        }

        private static string SafeGetText(Control control)
        {
            return ControlExtensions.SafeGetText(control);
        }

        // ReSharper disable once FunctionComplexityOverflow
        [DebuggerStepThrough]
        internal void SetButtonState(ButtonState state)
        {
            // When called from a worker thread, BeginInvoke followed by EndInvoke runs the same
            // method on the UI thread and blocks until it completes. Callers therefore see the new
            // state applied once this returns.
            if(startButton.InvokeRequired)
            {
                MethodInvoker mi = delegate { SetButtonState(state); };

                IAsyncResult iar = startButton.BeginInvoke(mi);

                Thread.Sleep(0);

                startButton.EndInvoke(iar);
            }
            else
            {
                // Every setting starts from the control's current value, so a case only overrides
                // what it names. For example, NoFirmware leaves the clear and save buttons as they
                // were.
                bool startButtonEnabled = startButton.Enabled;
                bool clearIpsButtonEnabled = clearIPsButton.Enabled;
                bool loadIpsButtonEnabled = loadIPsFromTxtButton.Enabled;
                bool addIpsButtonEnabled = addIPsButton.Enabled;
                bool saveIpsButtonEnabled = saveIPstoTxtButton.Enabled;
                bool reloadFirmwareButtonEnabled = reloadFirmwareToolStripMenuItem.Enabled;
                bool viewAvailableButtonEnabled = viewAvailableToolStripMenuItem.Enabled;
                bool useWaitCursor = Application.UseWaitCursor;
                string startButtonText = startButton.SafeGetText();
                string statusLabelText = _statusLabelUpdater.Text;
                AnimationMode statusLabelMode = _statusLabelUpdater.Mode;
                bool resetProgressBar = false;

                switch(state)
                {
                    case ButtonState.Hidden:
                        startButtonEnabled = false;
                        clearIpsButtonEnabled = false;
                        loadIpsButtonEnabled = false;
                        addIpsButtonEnabled = false;
                        saveIpsButtonEnabled = false;
                        reloadFirmwareButtonEnabled = true; //Yeah this seems odd, but if control is hidden, we don't
                            //want the state to be updated by button state, and the default with this button is enabled.
                        viewAvailableButtonEnabled = false;
                        useWaitCursor = false;
                        break;

                    case ButtonState.LoadingFirmware:
                        startButtonEnabled = false;
                        clearIpsButtonEnabled = false;
                        loadIpsButtonEnabled = false;
                        addIpsButtonEnabled = false;
                        saveIpsButtonEnabled = false;
                        reloadFirmwareButtonEnabled = false;
                        viewAvailableButtonEnabled = false;
                        useWaitCursor = true;
                        statusLabelMode = AnimationMode.Spinner;
                        break;

                    case ButtonState.NoIPs:

                        startButtonEnabled = false;
                        clearIpsButtonEnabled = false;
                        loadIpsButtonEnabled = true;
                        addIpsButtonEnabled = true;
                        saveIpsButtonEnabled = false;
                        reloadFirmwareButtonEnabled = true;
                        viewAvailableButtonEnabled = true;
                        useWaitCursor = false;
                        resetProgressBar = true;
                        statusLabelText = "Load or add IPs to begin.";
                        statusLabelMode = AnimationMode.Static;

                        break;

                    case ButtonState.IpPresent:
                        startButtonEnabled = true;
                        clearIpsButtonEnabled = true;
                        loadIpsButtonEnabled = true;
                        addIpsButtonEnabled = true;
                        saveIpsButtonEnabled = true;
                        reloadFirmwareButtonEnabled = true;
                        viewAvailableButtonEnabled = true;
                        useWaitCursor = false;
                        statusLabelText = "Click Start to begin.";
                        statusLabelMode = AnimationMode.Static;
                        break;

                    case ButtonState.UpdatingList:
                        startButtonEnabled = false;
                        clearIpsButtonEnabled = false;
                        loadIpsButtonEnabled = false;
                        addIpsButtonEnabled = false;
                        saveIpsButtonEnabled = false;
                        reloadFirmwareButtonEnabled = false;
                        viewAvailableButtonEnabled = false;
                        useWaitCursor = true;
                        break;

                    case ButtonState.PerformingUpdate:
                        startButtonEnabled = true;
                        clearIpsButtonEnabled = false;
                        loadIpsButtonEnabled = false;
                        addIpsButtonEnabled = false;
                        saveIpsButtonEnabled = false;
                        reloadFirmwareButtonEnabled = false;
                        viewAvailableButtonEnabled = true;

                        useWaitCursor = true;
                        startButtonText = @"Cancel";
                        statusLabelText = "Updating units.";
                        statusLabelMode = AnimationMode.Dots;


                        break;

                    case ButtonState.UpdateComplete:
                        startButtonEnabled = true;
                        clearIpsButtonEnabled = true;
                        loadIpsButtonEnabled = true;
                        addIpsButtonEnabled = true;
                        saveIpsButtonEnabled = true;
                        reloadFirmwareButtonEnabled = true;
                        viewAvailableButtonEnabled = true;
                        useWaitCursor = false;

                        startButtonText = @"Start";
                        statusLabelText = "Update complete.";
                        statusLabelMode = AnimationMode.Static;
                        break;

                    case ButtonState.NoFirmware:
                        startButtonEnabled = false;
                        loadIpsButtonEnabled = true;
                        addIpsButtonEnabled = true;
                        reloadFirmwareButtonEnabled = true;
                        viewAvailableButtonEnabled = false;
                        useWaitCursor = false;
                        statusLabelText = "No firmware available.  Check settings.";
                        statusLabelMode = AnimationMode.Static;
                        break;
                }

                // The Settings menu item and the list's context menu follow the reload-firmware
                // flag, so they are locked exactly when reloading is locked, such as during
                // LoadingFirmware, UpdatingList and PerformingUpdate.
                startButton.SafeSetEnabled(startButtonEnabled);
                clearIPsButton.SafeSetEnabled(clearIpsButtonEnabled);
                loadIPsFromTxtButton.SafeSetEnabled(loadIpsButtonEnabled);
                addIPsButton.SafeSetEnabled(addIpsButtonEnabled);
                saveIPstoTxtButton.SafeSetEnabled(saveIpsButtonEnabled);
                reloadFirmwareToolStripMenuItem.SafeSetEnabled(reloadFirmwareButtonEnabled);
                viewAvailableToolStripMenuItem.SafeSetEnabled(viewAvailableButtonEnabled);
                SettingsToolStripMenuItem.SafeSetEnabled(reloadFirmwareButtonEnabled);
                StatusWindowContextMenu.SafeSetEnabled(reloadFirmwareButtonEnabled);
                startButton.SafeSetText(startButtonText);
                _statusLabelUpdater.Text = statusLabelText;
                _statusLabelUpdater.Mode = statusLabelMode;

                // The wait cursor is applied through HourGlass, application-wide, instead of on
                // this form.
                HourGlass.SetHourGlassState(useWaitCursor);

                if(resetProgressBar)
                    updateProgressBar.Setup(0, 0, 100, 0, ProgressBarStyle.Continuous);

                // Only one step of history is kept. Hidden followed by
                // SetButtonState(PrevWindowState) restores the earlier mode only if no other state
                // change happens in between.
                PrevWindowState = CurrWindowState;
                CurrWindowState = state;
            }
        }

        /// <summary>
        /// Handles the batch add from IPEntry and adds file-loaded addresses. It returns how many
        /// addresses became units, or 0 if cancel is already set. Duplicate addresses are first
        /// merged and rebound to existing units, then only the first count entries that
        /// sw.InsertIps actually inserted become new devices. For example, with 10 incoming
        /// addresses where InsertIps stops after 6 because of cancel, only ips[0..5] are added to
        /// Units.
        /// </summary>
        internal int AddMultipleIPs(IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ips,
            ProgressBar p, ManualResetEvent cancel)
        {
            if(!cancel.WaitOne(0, false))
            {                
                lock(_unitLock)
                {
                    //Reorders our incoming new IPs so that any duplicates of 
                    //existing ips show up at the top.
                    p.PerformStep(ips.MergeDuplicates());

                    //Handles re-binding our incoming duplicate IPs to our existing
                    //units.
                    p.PerformStep(ips.UpdateAndRemoveDuplicates(Units.Keys<GDevice, bool>().GetListOfAddresses()));

                    var stringIps = from ip in ips select ip.Key.ToString();

                    int count = sw.InsertIps(stringIps.ToList(), p, cancel);

                    // Units.Count is read before AddRange, so it is the index the first new unit
                    // will occupy, matching where its row was inserted.
                    Units.AddRange(GDevice.Factory.CreateUnknownDeviceList(ips.GetRange(0, count),
                                                                           Units.Count, sw), false);

                    return count;
                }
            }

            return 0;
        }

        internal void ReloadFirmwareToolStripMenuItem_Click(object sender, EventArgs e)
        {
            StartFirmwareThread();
        }

        /// <summary>
        /// Runs the firmware search off the UI thread. It is also attached to the settings panel's
        /// FirmwareDirectoryChanged event.
        /// </summary>
        internal void StartFirmwareThread()
        {
            var firmwareThread = new Thread(FindFirmware);
            firmwareThread.Start();
        }

        private void LoadIPsFromTxtButton_Click(object sender, EventArgs e)
        {
            // Controls are locked while the dialog is open. On OK, HandleIpFileList later restores
            // the right mode through SetStatusBarState. On cancel, the previous mode is restored
            // here.
            SetButtonState(ButtonState.Hidden);
            _unitsFound.Reset();
            using(var of = new OpenFileDialog())
            {
                of.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                of.Multiselect = true;
                of.FilterIndex = 0;
                of.AddExtension = true;
                of.DefaultExt = "txt";
                of.CheckFileExists = true;
                of.CheckPathExists = true;

                if(of.ShowDialog() == DialogResult.OK)
                {
                    var t = new Thread(() => HandleIpFileList(of.FileNames));
                    t.Start();                    
                }
                else
                {
                    SetButtonState(PrevWindowState);
                }
            }            
        }

        /// <summary>
        /// Runs on a worker thread. It reads every file into one list, adds them in a single
        /// AddMultipleIPs call, then offers to fix units that ended up with more than one
        /// credential. The finally block always recomputes the window mode and resizes the progress
        /// bar to the unit count, including when the user answers No and the method returns early.
        /// </summary>
        private void HandleIpFileList(IEnumerable<string> fileNames)
        {
            if(fileNames == null)
            {
                throw new ArgumentNullException("fileNames");
            }

            var ips = new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>();
            // Holds the file being read, so that the error message names the file that failed.
            string fileName = "";

            SetButtonState(ButtonState.UpdatingList);

            try
            {
                foreach(string file in fileNames)
                {
                    fileName = file;
                    // Marquee style while a file is parsed, because its size is unknown. The bar
                    // is then switched to a continuous bar sized to that file's address count.
                    updateProgressBar.Setup(0, 0, 100, 1, ProgressBarStyle.Marquee);
                    IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> fileIps =
                        IPFile.ProcessIPsFile(file, updateProgressBar, _cancel);
                    updateProgressBar.Setup(0, 0, fileIps.Count, 1, ProgressBarStyle.Continuous);
                    ips.AddRange(fileIps);
                }

                AddMultipleIPs(ips, updateProgressBar, _cancel);
                {
                    //Collect the units that ended up with multiple credentials
                    var devsWithMultiCreds = new List<GDevice>();
                    // Only the device references are copied under the lock. The question and the
                    // credentials form are shown after the lock is released.
                    lock(_unitLock)
                    {
                        devsWithMultiCreds.AddRange(
                            Units.Where(t => t.Key.Credentials.Count > 1).Select(t => t.Key));
                    }
                    if(devsWithMultiCreds.Count > 0)
                    {
                        string devMsg = (devsWithMultiCreds.Count == 1 ? "unit has" : "units have");
                        string msg = string.Format("{0} {1} multiple credentials.\nWould you like to fix this issue?",
                                                    devsWithMultiCreds.Count, devMsg);
                        DialogResult dr = MessageBox.Show(msg, "Warning", MessageBoxButtons.YesNo,
                                                          MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
                        //Check to see if they want us to fix multiple credential issue.
                        if(dr == DialogResult.No)
                            return;

                        using(var f = new MultiCredentialsForm(devsWithMultiCreds, _config))
                            f.ShowDialog();
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex, "Error in file {0}", fileName);
                string exmsg = String.Format("Error in file {0}: {1}", fileName, ex.Message);

                MessageBox.Show(exmsg, "Updater Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            finally
            {
                SetStatusBarState();
                lock(_unitLock)
                {
                    updateProgressBar.Setup(0, 0, Units.Count, 1, ProgressBarStyle.Continuous);
                }
            }
        }

        /// <summary>
        /// The same button either starts a run or cancels it. A run starts only when both worker
        /// threads are null. Otherwise, this click requests cancellation.
        /// </summary>
        private void StartButton_Click(object sender, EventArgs e)
        {
            if ((_firmwareUpdateThread == null) &&
                (_unitFinderThread == null))
            {
                // The previous run's semaphores may still hold released slots, so they are
                // replaced with fresh ones at count 0. New workers then wait until FindUnits
                // releases them.
                if (_activeSearches != null)
                    _activeSearches.Close();

                if (_activeUpdaters != null)
                    _activeUpdaters.Close();

                _activeSearches = new Semaphore(0, 2 * (int)Properties.Settings.Default.MaxUserUpdateThreads);
                _activeUpdaters = new Semaphore(0, (int)Properties.Settings.Default.MaxUserUpdateThreads);

                SetButtonState(ButtonState.PerformingUpdate);

                lock(_unitLock)
                {
                    //Our progress bar counts up from 0 to the number of devices found, twice.  Once when
                    //searching IP/type/credentials in ProcessUnit and once for when we perform updates.
                    updateProgressBar.Setup(0, 0, Units.Count * 2, 1, ProgressBarStyle.Continuous);
                }
                _updatesScheduled = 0;

                _unitFinderThread = new Thread(FindUnits);
                _unitFinderThread.Start();

                // Yields before the second thread starts, giving FindUnits a chance to begin
                // queuing first.
                Thread.Sleep(0);

                _firmwareUpdateThread = new Thread(UpdateUnitFirmware);
                _firmwareUpdateThread.Start();
            }
            else
            {
                SetupCancel();
            }
        }

        /// <summary>
        /// Requests cancellation once. While the request is pending, the status label's TextChanged
        /// event is watched. Each text change, including animation frames, calls
        /// StatusLabel_TextChanged, which finishes the cancel or close after _done is set.
        /// </summary>
        private void SetupCancel()
        {
            if(!_cancel.WaitOne(0, false))
            {
                _cancel.Set();
                _statusLabelUpdater.Mode = AnimationMode.Dots;
                _statusLabelUpdater.Text = "Waiting for threads to exit";
                statusLabel.TextChanged += StatusLabel_TextChanged;
                Thread.Sleep(0); //Prevent auto spin counter from immediately starting
            }
        }

        /// <summary>
        /// Ends a cancel: it stops watching the label, shows the cancelled text and resets _cancel
        /// so that the next run starts uncancelled.
        /// </summary>
        private void FinishCancel()
        {
            Thread.BeginCriticalRegion();

            statusLabel.TextChanged -= StatusLabel_TextChanged;
            _statusLabelUpdater.Mode = AnimationMode.Static;
            _statusLabelUpdater.Text = "Update cancelled.";
            _cancel.Reset();

            Thread.EndCriticalRegion();
        }

        /// <summary>
        /// Supervises a run. It polls once per second until every unit has passed through
        /// ProcessUnit, then waits for the queued update work on _updaters. The finally block
        /// always clears _firmwareUpdateThread, sets _done and switches to UpdateComplete, so the
        /// window leaves PerformingUpdate even after an error.
        /// </summary>
        private void UpdateUnitFirmware()
        {
            try
            {
                _statusLabelUpdater.Mode = AnimationMode.Spinner;
                _done.Reset();

                //Not safe to read, we own it from UpdaterMainWindow.StartButton_Click to the time
                //that we find all units.
                while(_updatesScheduled < Units.Count)
                {
                    Logger.Trace("Progress count: {0}", updateProgressBar.Value);
                    Thread.Sleep(1000);
                }
            }
            catch(Exception ex)
            {
                Logger.Error(ex);

                MessageBox.Show(ex.Message, "Updater Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            finally
            {
                _updaters.WaitOne();
                Thread.BeginCriticalRegion();
                _statusLabelUpdater.Mode = AnimationMode.Static;
                _firmwareUpdateThread = null;
                _done.Set();
                SetButtonState(ButtonState.UpdateComplete);
                Thread.EndCriticalRegion();
            }
        }

        /// <summary>
        /// Queues one ProcessUnit per unit present at start, then releases both semaphores so that
        /// the queued work can proceed. It waits for every ProcessUnit call before clearing
        /// _unitFinderThread. Units added after the count is taken are not processed in this run.
        /// </summary>
        private void FindUnits()
        {
            int count;
            lock(_unitLock)
            {
                count = Units.Count; //Init count once here while in lock.
            }

            for(int i = 0; i < count; i++)
            {
                try
                {
                    // A separate copy per iteration is needed because the lambda captures the
                    // variable itself. Capturing i directly would let queued items see later
                    // values of the loop counter.
                    int unitIndex = i;
                    _processors.QueueUserWorkItem(o => ProcessUnit(unitIndex, _cancel));
                }
                catch(Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            Thread.Sleep(0); //Give threads a chance to stage up so that we don't spin up 
            //Every concievable thread at the same time which would
            //make the progress bar look a little bit erratic
            _activeSearches.Release(2 * (int)Properties.Settings.Default.MaxUserUpdateThreads);
            _activeUpdaters.Release((int)Properties.Settings.Default.MaxUserUpdateThreads);
            _processors.WaitOne();

            Thread.BeginCriticalRegion();

            _unitFinderThread = null;

            Thread.EndCriticalRegion();
        }

        // ReSharper disable once FunctionComplexityOverflow
        private void ProcessUnit(int i, ManualResetEvent cancel)
        {
            SettableKeyValuePair<GDevice, bool> unit;

            lock(_unitLock)
            {
                unit = Units[i];
            }

            // Blocks until FindUnits has released search slots, and the finally block gives the
            // slot back even on failure.
            _activeSearches.WaitOne();

            try
            {
                // A Value of true marks a unit that has already been updated successfully, so it
                // is not contacted again.
                if(!unit.Value)
                {
                    //Start/reset the timer for this item
                    unit.Key.ActivePrinter.Mode = AnimationMode.Spinner;
                    unit.Key.ActivePrinter.Text = "Gathering data";

                    if(cancel.WaitOne(0, false))
                    {
                        throw new CancelledException("Cancelled by user");
                    }

                    // The factory may return a different device object for the detected type. It
                    // replaces Key, so all later calls use the returned object.
                    unit.Key = GDevice.Factory.DetermineHwType(unit.Key, cancel);

                    sw.UpdateDeviceIp(unit.Key.StatusInfo, i);
                    unit.Key.ActivePrinter.Mode = AnimationMode.Static;
                    unit.Key.ActivePrinter.Text = "Waiting...";

                    unit.Key.AddFirmware(Firmware.GetAllFirmware(unit.Key));
                    _updaters.QueueUserWorkItem(
                        o =>
                            {
                                try
                                {
                                    // The result becomes the unit's success flag, which controls
                                    // whether later runs skip it and which remove option picks it
                                    // out.
                                    unit.Value = unit.Key.UpdateFirmware(_activeUpdaters, cancel);
                                }
                                finally
                                {
                                    updateProgressBar.PerformStep(1);
                                }
                            });
                }
                else
                {
                    updateProgressBar.PerformStep(1);
                }
            }
            catch(ArgumentNullException ex)
            {
                unit.Value = false;

                updateProgressBar.PerformStep(1);

                MessageBox.Show(ex.Message, "Updater Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            catch(Exception ex)
            {
                unit.Value = false;

                updateProgressBar.PerformStep(1);

                unit.Key.ActivePrinter.Text = ex.Message;
                Logger.Error(ex);
            }
            finally
            {
                unit.Key.ActivePrinter.Mode = AnimationMode.Static;
                updateProgressBar.PerformStep(1);
                // Counts the unit as scheduled whether it succeeded, failed or was skipped, so
                // that UpdateUnitFirmware's wait can end.
                Interlocked.Increment(ref _updatesScheduled);
                _activeSearches.Release();
            }
        }

        /// <summary>
        /// Searches for firmware on a worker thread, in the application folder or in the configured
        /// directory depending on settings. On any error, Firmware is reset to an empty list, so it
        /// is never left null. The finally block recomputes the window mode, which shows NoFirmware
        /// whenever the list is empty.
        /// </summary>
        private void FindFirmware()
        {
            string searchPath = "";
            SetButtonState(ButtonState.LoadingFirmware);
            try
            {
                searchPath = Properties.Settings.Default.UseLocalDirectory
                                 ? Application.StartupPath
                                 : Properties.Settings.Default.UserFirmwareDirectory;

                int maxDepth =
                    Properties.Settings.Default.ScanFirmwareSubdirectories
                        ? -1
                        : 0;

                var ds = new DirectoryInfo(searchPath);
                // The same _findingFirmware mutex is passed to every search this window starts,
                // including the one from the Load handler and any reload.
                Firmware = FirmwareList.FindFirmware(_statusLabelUpdater, ds, maxDepth, _findingFirmware);
            }
            catch(DirectoryNotFoundException ex)
            {
                Logger.Error(ex);
                Firmware = new FirmwareList("");
                _statusLabelUpdater.Text = "Error loading firmware.  Check directory and try again.";
                string msg = String.Format("Directory \"{0}\" not found.  Check settings and reload firmware.",
                                           searchPath);
                MessageBox.Show(msg, "Updater Error", MessageBoxButtons.OK,
                                MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
            catch(Exception ex)
            {
                Logger.Error(ex);
                Firmware = new FirmwareList("");
                _statusLabelUpdater.Text = "Error loading firmware.  Check directory and try again.";
                ExceptionManager.ShowNonFatalException(ex, ExceptionManager.ErrorType.Error);
            }
            finally
            {
                SetStatusBarState();
            }
        }

        private void ClearIPsButton_Click(object sender, EventArgs e)
        {
            ClearIpList();
        }

        private void ClearAllIpsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ClearIpList();
        }

        /// <summary>
        /// Removes units from the front until none remain. The mode is set first, so that controls
        /// are locked while rows disappear.
        /// </summary>
        private void ClearIpList()
        {
            SetButtonState(ButtonState.NoIPs);
            _unitsFound.Reset();
            // Spinner updates are paused while rows are deleted, and the same pause is used in
            // RemoveUnits.
            GuiUpdater.PauseUpdates();
            lock(_unitLock)
            {
                while(Units.Count > 0)
                    RemoveUnit(0);
            }
            GuiUpdater.ResumeUpdates();
            GC.Collect();
        }

        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void AboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetButtonState(ButtonState.Hidden);

            using(var a = new StandardAboutBox(_config.Logo, _config.WindowIcon, null))
            {
                a.ShowDialog();
            }
            SetButtonState(PrevWindowState);
        }

        private void CheckForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AppUpdater.CheckForUpdate(SafeGetText(this));
        }

        private void SaveIPstoTxtButton_Click(object sender, EventArgs e)
        {
            SetButtonState(ButtonState.Hidden);
            using(var sf = new SaveFileDialog())
            {
                sf.Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*";
                sf.FilterIndex = 0;
                sf.DefaultExt = "txt";

                if(sf.ShowDialog() != DialogResult.Cancel)
                {
                    // Header written into the saved file. It is built from the entry assembly's
                    // major and minor version numbers.
                    string id = String.Format("<ASU v{0}.{1}>",
                                              Assembly.GetEntryAssembly().GetName().Version.Major,
                                              Assembly.GetEntryAssembly().GetName().Version.Minor);
                    lock(_unitLock)
                    {
                        IPFile.WriteIPsFile(sf.OpenFile(), Units.Keys<GDevice, bool>(), id);
                    }
                }
            }

            SetButtonState(PrevWindowState);
        }

        private void AddIPsButton_Click(object sender, EventArgs e)
        {
            AddIpsClicked();
        }
        
        /// <summary>
        /// Shared by the button and the context menu. The dialog adds addresses through
        /// AddMultipleIPs while it is open, and the handler is removed once it closes so that the
        /// disposed form keeps no reference to this window.
        /// </summary>
        private void AddIpsClicked()
        {
            SetButtonState(ButtonState.Hidden);

            using(var f = new IPEntry(_config))
            {
                f.AddMultipleIPs += AddMultipleIPs;

                f.ShowDialog();

                f.AddMultipleIPs -= AddMultipleIPs;
            }

            SetStatusBarState();
        }

        /// <summary>
        /// Attached only while a cancel or a close is pending. Nothing happens until _done shows
        /// that the run has ended. When the window is closing, it waits for both threads to stop
        /// before calling Close again. Otherwise it finishes the cancel.
        /// </summary>
        private void StatusLabel_TextChanged(object sender, EventArgs e)
        {
            if(_done.WaitOne(0, false))
            {
                if(_closing)
                {
                    while((_firmwareUpdateThread!= null && _firmwareUpdateThread.IsAlive) ||
                        (_unitFinderThread != null && _unitFinderThread.IsAlive))
                    {
                        Thread.Sleep(0);
                    }
                    Close();
                }
                else
                    FinishCancel();
            }
        }

        /// <summary>
        /// If a thread is still recorded as running, the cancel is not finished and the close is
        /// only logged.
        /// </summary>
        private void UpdaterMainWindow_FormClosed(object sender, FormClosedEventArgs e)
        {
            if(_unitFinderThread != null || _firmwareUpdateThread != null)
            {
                Logger.Error("Closed with thread active");
                return;
            }

            FinishCancel();
        }

        /// <summary>
        /// While a run is active, the close is always refused at first and _closing is set. When a
        /// cancel is already pending, the user is asked to wait and _closing stays set, so the
        /// window closes by itself once the run ends. Otherwise, the user confirms before a cancel
        /// is started.
        /// </summary>
        private void UpdaterMainWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if(_unitFinderThread != null || _firmwareUpdateThread != null)
                //Using or here because there is a tiny gap in between the time that the first thread exits
                //and when the second one starts where one will be null and the other might be valid.  And a race condition here would at worst lead
                //to a slight annoyance to the user by displaying the wrong message.
            {
                e.Cancel = true;
                _closing = true;
                if(_cancel.WaitOne(0, false))
                {
                    MessageBox.Show("Please wait for updates in progress to complete.", "Updater Alert",
                                    MessageBoxButtons.OK);
                }
                else
                {
                    DialogResult result = MessageBox.Show("Updates are still in progress, really close?",
                        "Updater Alert", MessageBoxButtons.OKCancel,
                        MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);

                    // A declined close leaves the run going, and a later Cancel keeps the window.
                    if(result == DialogResult.Cancel)
                    {
                        _closing = false;
                        return;
                    }
                    SetupCancel();
                }
            }
        }

        /// <summary>
        /// The settings panel can trigger a firmware reload while it is open. After it closes, the
        /// FTP passive and streaming options are copied into the device factory again, the same way
        /// the Load handler does.
        /// </summary>
        private void SettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            using(var f = new SettingsPanel(_config))
            {
                f.FirmwareDirectoryChanged += StartFirmwareThread;

                f.ShowDialog();

                f.FirmwareDirectoryChanged -= StartFirmwareThread;

                GDevice.Factory.AllowPassiveMode = Properties.Settings.Default.UsePassiveModeFTP;
                GDevice.Factory.AllowStreamingMode = Properties.Settings.Default.AllowStreamingMode;
            }
        }

        /// <summary>
        /// Only dropped files ending in .txt, compared without regard to case, are passed on. When
        /// none match, an empty list is processed, which adds no units but still recomputes the
        /// window mode.
        /// </summary>
        private void StatusWindow_DragDrop(object sender, DragEventArgs e)
        {
            var tempList = (string[])e.Data.GetData(DataFormats.FileDrop);
            var onlyTxtFiles = tempList.Where(s => s.EndsWith(".TXT", StringComparison.OrdinalIgnoreCase)).ToList();
            tempList = new string[onlyTxtFiles.Count];
            onlyTxtFiles.CopyTo(tempList);
            var t = new Thread(() => HandleIpFileList(tempList));
            t.Start();
        }

        private void StatusWindow_DragEnter(object sender, DragEventArgs e)
        {           
            if(e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
                return;
            }
            e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// Starts in NoIPs mode. The 250 ms timer drives GuiUpdater spinner animation on the UI
        /// thread, and the first firmware search starts in the background.
        /// </summary>
        private void UpdaterMainWindow_Load(object sender, EventArgs e)
        {
            SetButtonState(ButtonState.NoIPs);

            var items = new List<ToolStripItem>(2);
            items.Add(checkForUpdatesToolStripMenuItem);            
            items.Add(helpToolStripSeparator);
            AppUpdater.SetUpdateMenuItemState(helpToolStripMenuItem, items);

            GDevice.Factory.AllowPassiveMode = Properties.Settings.Default.UsePassiveModeFTP;
            GDevice.Factory.AllowStreamingMode = Properties.Settings.Default.AllowStreamingMode;

            _statusUpdateTimer.Tick += GuiUpdater.ProcessSpinners;
            _statusUpdateTimer.Interval = 250;
            _statusUpdateTimer.Start();

            var firmwareThread = new Thread(FindFirmware);
            firmwareThread.Start();
        }

        /// <summary>
        /// Selected indices are copied before any removal, because each removal renumbers the rows
        /// after it.
        /// </summary>
        private void RemoveSelectedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var removeItems = sw.SelectedIndices.Cast<int>().ToList();
            removeItems.Sort();
            RemoveUnits(removeItems);
            SetStatusBarState();
        }

        private void RemoveSuccessfulToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var removeItems = new List<int>();
            lock(_unitLock)
            {
                for(int i = 0; i < Units.Count; i++)
                {
                    if(Units[i].Value)
                        removeItems.Add(i);
                }
            }
            RemoveUnits(removeItems);
            SetStatusBarState();
        }

        /// <summary>
        /// Removes the units at the given indices, which are sorted ascending first. Each earlier
        /// removal shifts later items down by one, so the running count j is subtracted. For
        /// example, [2, 5, 7] removes positions 2, 4 and 5. Remaining devices are then renumbered
        /// through UpdateUnitIndicies.
        /// </summary>
        private void RemoveUnits(List<int> indicies)
        {
            indicies.Sort(); //We're sorting here for the sake of making this function possibly useful elsewhere.
            GuiUpdater.PauseUpdates(); //Underlying code seems to deadlock on occasion.
            lock(_unitLock)
            {
                int j = 0;
                for(int i = 0; i < indicies.Count; i++)
                {
                    int removeIndex = indicies[i];
                    RemoveUnit(removeIndex - j);
                    j++;
                }
            }
            UpdateUnitIndicies();
            GuiUpdater.ResumeUpdates();
        }

        /// <summary>
        /// The row and the unit are removed at the same index to keep sw and Units aligned. Monitor
        /// locks are re-entrant, so calling this while already holding _unitLock, as RemoveUnits
        /// and ClearIpList do, is allowed.
        /// </summary>
        private void RemoveUnit(int i)
        {
            sw.BeginUpdate();
            sw.Items.RemoveAt(i);
            sw.EndUpdate();
            lock(_unitLock)
            {
                Units[i].Key.ActivePrinter.Delete();
                Units.RemoveAt(i);
            }
        }

        /// <summary>
        /// Picks IpPresent or NoIPs from the unit count, then overrides it with NoFirmware when no
        /// firmware was found. Because NoFirmware leaves the clear and save buttons unchanged, they
        /// stay enabled when IPs are present. PrevWindowState then holds the IpPresent or NoIPs
        /// mode.
        /// </summary>
        private void SetStatusBarState()
        {
            lock(_unitLock)
            {
                SetButtonState(Units.Count > 0 ? ButtonState.IpPresent : ButtonState.NoIPs);
            }

            if(Firmware.Empty)
                SetButtonState(ButtonState.NoFirmware);
        }

        /// <summary>
        /// Tells each remaining device its new position after removals, so that its status updates
        /// go to the right row.
        /// </summary>
        private void UpdateUnitIndicies()
        {
            //O(n) here is better than n individual calls to SetStatusBarState().
            lock(_unitLock)
            {
                for(int i = 0; i < Units.Count; i++)
                {
                    Units[i].Key.ActivePrinter.ChangeIndex(i);
                }
            }
        }

        private void RemoveFailedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var removeItems = new List<int>();
            lock(_unitLock)
            {
                for(int i = 0; i < Units.Count; i++)
                {
                    if(!Units[i].Value)
                        removeItems.Add(i);
                }
            }
            RemoveUnits(removeItems);
            SetStatusBarState();
        }

        private void AddIPsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AddIpsClicked();
        }

        private void AddChangeCredentialsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Indices are sorted so that the credentials form lists devices in row order.
            var items = sw.SelectedIndices.Cast<int>().ToList();
            var devices = new List<GDevice>(items.Count);
            items.Sort();
            lock(_unitLock)
            {
                devices.AddRange(items.Select(t => Units[t].Key));
            }
            using(var f = new MultiCredentialsForm(devices, _config))
            {
                f.ShowDialog();
            }
        }
        
        /// <summary>
        /// Enables the Remove submenu only when units exist. Enables "Selected" and the credentials
        /// item only when at least one row is selected.
        /// </summary>
        private void StatusWindowContextMenu_Opening(object sender, CancelEventArgs e)
        {
            var allowChanges = true;
            var anySelected = true;
            var allowCreds = true;
            lock(_unitLock)
            {
                if(Units.Count == 0) //Allow removal only if there are units.
                    allowChanges = false;
            }
            if(sw.SelectedIndices.Count == 0)
            {
                allowCreds = false;
                anySelected = false;
            }
            RemoveToolStripMenuItem.SafeSetEnabled(allowChanges);
            RemoveSelectedToolStripMenuItem.SafeSetEnabled(anySelected);
            AddChangeCredentialsToolStripMenuItem.SafeSetEnabled(allowCreds);
        }
        
        /// <summary>
        /// The firmware tree is shown modally in Hidden mode, and the previous mode is restored
        /// afterwards.
        /// </summary>
        private void viewAvailableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            SetButtonState(ButtonState.Hidden);
            using(var ftd = new FirmwareTreeForm(Firmware))
            {
                ftd.ShowDialog();
            }
            SetButtonState(PrevWindowState);
        }
        
        // ReSharper disable ExceptionNotDocumented
        // ReSharper disable MethodTooLong        
        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            // The context menu was created inside components, so disposing the container also
            // disposes it.
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires their events. The list's first column has width 0 and is
        /// not visible. Drag-and-drop is enabled on sw and handled by StatusWindow_DragEnter and
        /// StatusWindow_DragDrop.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdaterMainWindow));
            this.StatusWindowContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.addIpsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.RemoveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.RemoveSelectedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.successfulToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.failedToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.allToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.AddChangeCredentialsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadIPsFromTxtButton = new System.Windows.Forms.Button();
            this.clearIPsButton = new System.Windows.Forms.Button();
            this.statusLabel = new System.Windows.Forms.Label();
            this.startButton = new System.Windows.Forms.Button();
            this.MainMenu = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.ExitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.firmwareToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.reloadFirmwareToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.viewAvailableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveIPstoTxtButton = new System.Windows.Forms.Button();
            this.addIPsButton = new System.Windows.Forms.Button();
            this.updateProgressBar = new GALVITEC.Controls.DbProgressBar();
            this.sw = new GALVITEC.Controls.DbListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.unitColumn = new System.Windows.Forms.ColumnHeader();
            this.unitType = new System.Windows.Forms.ColumnHeader();
            this.unitStatus = new System.Windows.Forms.ColumnHeader();
            this.StatusWindowContextMenu.SuspendLayout();
            this.MainMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // StatusWindowContextMenu
            // 
            this.StatusWindowContextMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.addIpsToolStripMenuItem,
            this.RemoveToolStripMenuItem,
            this.AddChangeCredentialsToolStripMenuItem});
            this.StatusWindowContextMenu.Name = "StatusWindowContextMenu";
            this.StatusWindowContextMenu.Size = new System.Drawing.Size(205, 70);
            this.StatusWindowContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.StatusWindowContextMenu_Opening);
            // 
            // addIpsToolStripMenuItem
            // 
            this.addIpsToolStripMenuItem.Name = "addIpsToolStripMenuItem";
            this.addIpsToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.addIpsToolStripMenuItem.Text = "Add IPs";
            this.addIpsToolStripMenuItem.Click += new System.EventHandler(this.AddIPsToolStripMenuItem_Click);
            // 
            // RemoveToolStripMenuItem
            // 
            this.RemoveToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.RemoveSelectedToolStripMenuItem,
            this.successfulToolStripMenuItem,
            this.failedToolStripMenuItem,
            this.allToolStripMenuItem});
            this.RemoveToolStripMenuItem.Name = "RemoveToolStripMenuItem";
            this.RemoveToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.RemoveToolStripMenuItem.Text = "Remove";
            // 
            // RemoveSelectedToolStripMenuItem
            // 
            this.RemoveSelectedToolStripMenuItem.Name = "RemoveSelectedToolStripMenuItem";
            this.RemoveSelectedToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
            this.RemoveSelectedToolStripMenuItem.Text = "Selected";
            this.RemoveSelectedToolStripMenuItem.Click += new System.EventHandler(this.RemoveSelectedToolStripMenuItem_Click);
            // 
            // successfulToolStripMenuItem
            // 
            this.successfulToolStripMenuItem.Name = "successfulToolStripMenuItem";
            this.successfulToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
            this.successfulToolStripMenuItem.Text = "Successful";
            this.successfulToolStripMenuItem.Click += new System.EventHandler(this.RemoveSuccessfulToolStripMenuItem_Click);
            // 
            // failedToolStripMenuItem
            // 
            this.failedToolStripMenuItem.Name = "failedToolStripMenuItem";
            this.failedToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
            this.failedToolStripMenuItem.Text = "Failed";
            this.failedToolStripMenuItem.Click += new System.EventHandler(this.RemoveFailedToolStripMenuItem_Click);
            // 
            // allToolStripMenuItem
            // 
            this.allToolStripMenuItem.Name = "allToolStripMenuItem";
            this.allToolStripMenuItem.Size = new System.Drawing.Size(129, 22);
            this.allToolStripMenuItem.Text = "All";
            this.allToolStripMenuItem.Click += new System.EventHandler(this.ClearAllIpsToolStripMenuItem_Click);
            // 
            // AddChangeCredentialsToolStripMenuItem
            // 
            this.AddChangeCredentialsToolStripMenuItem.Name = "AddChangeCredentialsToolStripMenuItem";
            this.AddChangeCredentialsToolStripMenuItem.Size = new System.Drawing.Size(204, 22);
            this.AddChangeCredentialsToolStripMenuItem.Text = "Add/Change Credentials";
            this.AddChangeCredentialsToolStripMenuItem.Click += new System.EventHandler(this.AddChangeCredentialsToolStripMenuItem_Click);
            // 
            // loadIPsFromTxtButton
            // 
            this.loadIPsFromTxtButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.loadIPsFromTxtButton.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.loadIPsFromTxtButton.Location = new System.Drawing.Point(12, 332);
            this.loadIPsFromTxtButton.Name = "loadIPsFromTxtButton";
            this.loadIPsFromTxtButton.Size = new System.Drawing.Size(75, 23);
            this.loadIPsFromTxtButton.TabIndex = 2;
            this.loadIPsFromTxtButton.Text = "Load IPs";
            this.loadIPsFromTxtButton.UseVisualStyleBackColor = true;
            this.loadIPsFromTxtButton.Click += new System.EventHandler(this.LoadIPsFromTxtButton_Click);
            // 
            // clearIPsButton
            // 
            this.clearIPsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.clearIPsButton.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.clearIPsButton.Location = new System.Drawing.Point(94, 362);
            this.clearIPsButton.Name = "clearIPsButton";
            this.clearIPsButton.Size = new System.Drawing.Size(75, 23);
            this.clearIPsButton.TabIndex = 3;
            this.clearIPsButton.Text = "Clear IPs";
            this.clearIPsButton.UseVisualStyleBackColor = true;
            this.clearIPsButton.Click += new System.EventHandler(this.ClearIPsButton_Click);
            // 
            // statusLabel
            // 
            this.statusLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.statusLabel.AutoSize = true;
            this.statusLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.statusLabel.Location = new System.Drawing.Point(12, 301);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(128, 13);
            this.statusLabel.TabIndex = 4;
            this.statusLabel.Text = "Load or add IPs to begin.";
            // 
            // startButton
            // 
            this.startButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.startButton.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.startButton.Location = new System.Drawing.Point(482, 362);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(75, 23);
            this.startButton.TabIndex = 5;
            this.startButton.Text = "Start";
            this.startButton.UseVisualStyleBackColor = true;
            this.startButton.Click += new System.EventHandler(this.StartButton_Click);
            // 
            // MainMenu
            // 
            this.MainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.firmwareToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.MainMenu.Location = new System.Drawing.Point(0, 0);
            this.MainMenu.Name = "MainMenu";
            this.MainMenu.Size = new System.Drawing.Size(569, 24);
            this.MainMenu.TabIndex = 6;
            this.MainMenu.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.SettingsToolStripMenuItem,
            this.toolStripSeparator2,
            this.ExitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // SettingsToolStripMenuItem
            // 
            this.SettingsToolStripMenuItem.Name = "SettingsToolStripMenuItem";
            this.SettingsToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.SettingsToolStripMenuItem.Text = "Settings";
            this.SettingsToolStripMenuItem.Click += new System.EventHandler(this.SettingsToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(149, 6);
            // 
            // ExitToolStripMenuItem
            // 
            this.ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            this.ExitToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.ExitToolStripMenuItem.Text = "Exit";
            this.ExitToolStripMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
            // 
            // firmwareToolStripMenuItem
            // 
            this.firmwareToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.reloadFirmwareToolStripMenuItem,
            this.viewAvailableToolStripMenuItem});
            this.firmwareToolStripMenuItem.Name = "firmwareToolStripMenuItem";
            this.firmwareToolStripMenuItem.Size = new System.Drawing.Size(68, 20);
            this.firmwareToolStripMenuItem.Text = "Firmware";
            // 
            // reloadFirmwareToolStripMenuItem
            // 
            this.reloadFirmwareToolStripMenuItem.Name = "reloadFirmwareToolStripMenuItem";
            this.reloadFirmwareToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.reloadFirmwareToolStripMenuItem.Text = "Reload";
            this.reloadFirmwareToolStripMenuItem.Click += new System.EventHandler(this.ReloadFirmwareToolStripMenuItem_Click);
            // 
            // viewAvailableToolStripMenuItem
            // 
            this.viewAvailableToolStripMenuItem.Name = "viewAvailableToolStripMenuItem";
            this.viewAvailableToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.viewAvailableToolStripMenuItem.Text = "View available";
            this.viewAvailableToolStripMenuItem.Click += new System.EventHandler(this.viewAvailableToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.checkForUpdatesToolStripMenuItem,
            this.helpToolStripSeparator,
            this.aboutToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // checkForUpdatesToolStripMenuItem
            // 
            this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
            this.checkForUpdatesToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            this.checkForUpdatesToolStripMenuItem.Text = "Check for updates";
            this.checkForUpdatesToolStripMenuItem.Click += new System.EventHandler(this.CheckForUpdatesToolStripMenuItem_Click);
            // 
            // helpToolStripSeparator
            // 
            this.helpToolStripSeparator.Name = "helpToolStripSeparator";
            this.helpToolStripSeparator.Size = new System.Drawing.Size(167, 6);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(170, 22);
            this.aboutToolStripMenuItem.Text = "About ASU";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.AboutToolStripMenuItem_Click);
            // 
            // saveIPstoTxtButton
            // 
            this.saveIPstoTxtButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.saveIPstoTxtButton.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.saveIPstoTxtButton.Location = new System.Drawing.Point(12, 362);
            this.saveIPstoTxtButton.Name = "saveIPstoTxtButton";
            this.saveIPstoTxtButton.Size = new System.Drawing.Size(75, 23);
            this.saveIPstoTxtButton.TabIndex = 7;
            this.saveIPstoTxtButton.Text = "Save IPs";
            this.saveIPstoTxtButton.UseVisualStyleBackColor = true;
            this.saveIPstoTxtButton.Click += new System.EventHandler(this.SaveIPstoTxtButton_Click);
            // 
            // addIPsButton
            // 
            this.addIPsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.addIPsButton.Location = new System.Drawing.Point(94, 332);
            this.addIPsButton.Name = "addIPsButton";
            this.addIPsButton.Size = new System.Drawing.Size(75, 23);
            this.addIPsButton.TabIndex = 8;
            this.addIPsButton.Text = "Add IPs";
            this.addIPsButton.UseVisualStyleBackColor = true;
            this.addIPsButton.Click += new System.EventHandler(this.AddIPsButton_Click);
            // 
            // updateProgressBar
            // 
            this.updateProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.updateProgressBar.Location = new System.Drawing.Point(250, 362);
            this.updateProgressBar.Name = "updateProgressBar";
            this.updateProgressBar.Size = new System.Drawing.Size(216, 23);
            this.updateProgressBar.TabIndex = 1;
            // 
            // sw
            // 
            this.sw.AllowDrop = true;
            this.sw.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.sw.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.unitColumn,
            this.unitType,
            this.unitStatus});
            this.sw.ContextMenuStrip = this.StatusWindowContextMenu;
            this.sw.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.sw.FullRowSelect = true;
            this.sw.GridLines = true;
            this.sw.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.sw.Location = new System.Drawing.Point(12, 46);
            this.sw.Name = "sw";
            this.sw.PortName = null;
            this.sw.Size = new System.Drawing.Size(545, 243);
            this.sw.TabIndex = 0;
            this.sw.UseCompatibleStateImageBehavior = false;
            this.sw.View = System.Windows.Forms.View.Details;
            this.sw.DragDrop += new System.Windows.Forms.DragEventHandler(this.StatusWindow_DragDrop);
            this.sw.DragEnter += new System.Windows.Forms.DragEventHandler(this.StatusWindow_DragEnter);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 0;
            // 
            // unitColumn
            // 
            this.unitColumn.Text = "Unit";
            this.unitColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.unitColumn.Width = 131;
            // 
            // unitType
            // 
            this.unitType.Text = "Type";
            this.unitType.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.unitType.Width = 140;
            // 
            // unitStatus
            // 
            this.unitStatus.Text = "Status";
            this.unitStatus.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.unitStatus.Width = 270;
            // 
            // UpdaterMainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(569, 391);
            this.Controls.Add(this.addIPsButton);
            this.Controls.Add(this.saveIPstoTxtButton);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.clearIPsButton);
            this.Controls.Add(this.loadIPsFromTxtButton);
            this.Controls.Add(this.updateProgressBar);
            this.Controls.Add(this.sw);
            this.Controls.Add(this.MainMenu);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.MainMenu;
            this.MinimumSize = new System.Drawing.Size(577, 418);
            this.Name = "UpdaterMainWindow";
            this.Text = "MiviVex";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdaterMainWindow_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.UpdaterMainWindow_FormClosed);
            this.Load += new System.EventHandler(this.UpdaterMainWindow_Load);
            this.StatusWindowContextMenu.ResumeLayout(false);
            this.MainMenu.ResumeLayout(false);
            this.MainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        // ReSharper restore MethodTooLong
        // ReSharper restore ExceptionNotDocumented

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
