/*
 * Drives UpdaterMainWindow, its dialogs and ExceptionManager's error windows the way a user would.
 * A WinForms timer armed before a modal call finds the dialog once it is visible and clicks its
 * buttons, and the window's non-public handlers are invoked by reflection. IPFile is checked for
 * round trips of saved unit lists and for plain address lists, including a bad line and a
 * cancelled read. ExceptionManager is initialised per test with a shown owner form. The settings
 * test restores Settings.Default in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DorteVel;
using DorteVel.Collections.Generic;
using FenvaRex.Devices;
using GALVITEC.Controls;
using GALVITEC.Forms;
using GarsaRel;
using RenroTor;
using Updater;
using Updater.Properties;
using Xunit;

namespace MiviVex.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Never set, and passed wherever a cancel event is required.
        /// </summary>
        private static readonly ManualResetEvent NotCancelled = new ManualResetEvent(false);

        /// <summary>
        /// userPasswords alternates user and password, so ("admin", "a") gives one credential. The
        /// array must have an even length.
        /// </summary>
        private static SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>> Ip(string host, params string[] userPasswords)
        {
            var credentials = new List<NetworkCredential>();
            for(int i = 0; i < userPasswords.Length; i += 2)
                credentials.Add(new NetworkCredential(userPasswords[i], userPasswords[i + 1]));
            return new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(new NetworkLocation(host), credentials);
        }

        /// <summary>
        /// Writes the text to a temporary file and parses it with ProcessIPsFile. The file is
        /// deleted in finally, so parse exceptions still reach the caller after cleanup.
        /// </summary>
        private static IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> Read(string text)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, text);
                return IPFile.ProcessIPsFile(path, null, NotCancelled);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Uses the program name MiviVex, which the About test later expects in the title.
        /// </summary>
        private static UpdaterMainWindow NewWindow()
        {
            return new UpdaterMainWindow(new UpdaterConfig("MiviVex", "MiviVex", null, null));
        }

        /// <summary>
        /// Calls a non-public event handler with a null sender and empty arguments, as the wired
        /// event would.
        /// </summary>
        private static void Invoke(UpdaterMainWindow window, string handler)
        {
            typeof(UpdaterMainWindow).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                                     .Invoke(window, new object[] {null, EventArgs.Empty});
        }

        /// <summary>Acts on the dialog of type T once it shows, as a user would.</summary>
        internal static void WhenShown<T>(Action<T> act) where T : Form
        {
            // A WinForms timer ticks on the UI thread, so it keeps firing while a modal dialog
            // runs its own message loop inside the code under test.
            var timer = new System.Windows.Forms.Timer {Interval = 50};
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                // Ticks before the dialog is visible do nothing.
                if(form == null)
                    return;
                // Disposing first stops further ticks, so act runs once even if it pumps messages
                // itself.
                timer.Dispose();
                act(form);
            };
            timer.Start();
        }

        internal static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too. Single throws unless exactly one control has that
            // name.
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void ClosedErrorDialogLeavesItsOwnerEnabled()
        {
            using(var owner = new Form())
            {
                owner.Show();
                ExceptionManager.Init(owner);
                // Armed before the call, so the dialog is closed by its close button while the
                // call runs.
                WhenShown<ExceptionForm>(ef => Find<Button>(ef, "_closeButton").PerformClick());

                ExceptionManager.ShowNonFatalException(new IOException("The specified path is not of a legal form (empty)."), ExceptionManager.ErrorType.Error);

                // Once the dialog has closed, the owner must be enabled again.
                Assert.True(owner.Enabled);
            }
        }

        [Fact]
        public void ErrorListOpensAnErrorsDetailAndIsBuiltAgainAfterItsCloseBox()
        {
            using(var owner = new Form())
            {
                owner.Show();
                ExceptionManager.Init(owner);
                // The List display type puts the error into a row of an ExceptionListForm.
                ExceptionManager.Show(ExceptionManager.DisplayType.List, ExceptionManager.ErrorType.Error, "Timed out", "at step 3");
                ExceptionListForm list = Application.OpenForms.OfType<ExceptionListForm>().Single();
                ListViewItem row = Find<DbListView>(list, "ExceptionListWindow").Items[0];
                // Sub-item 1 is empty and sub-item 2 holds the message.
                Assert.Equal(new[] {"", "Timed out"}, new[] {row.SubItems[1].Text, row.SubItems[2].Text});

                // A double click on the row opens the error's own window with its detail.
                var click = new MouseEventArgs(MouseButtons.Left, 2, row.Bounds.X + row.Bounds.Width / 2, row.Bounds.Y + row.Bounds.Height / 2, 0);
                // Down, then up, in the order a real double click arrives.
                foreach(string handler in new[] {"ExceptionListWindow_MouseDown", "ExceptionListWindow_MouseUp"})
                    typeof(ExceptionListForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] {row.ListView, click});
                // The Visible filter skips any hidden ExceptionForm.
                ExceptionForm detail = Application.OpenForms.OfType<ExceptionForm>().Single(f => f.Visible);
                Assert.Contains("at step 3", Find<TextBox>(detail, "ExcDetailTextBox").Text);

                // The close box disposes the list; the next error is listed in a new one.
                list.Close();
                ExceptionManager.Show(ExceptionManager.DisplayType.List, ExceptionManager.ErrorType.Error, "Refused", "at step 1");
                // Returns true once the rebuilt list is shown.
                Assert.True(ExceptionManager.DisplayExceptionList());
                list = Application.OpenForms.OfType<ExceptionListForm>().Single();
                Assert.Equal("Refused", Find<DbListView>(list, "ExceptionListWindow").Items[0].SubItems[2].Text);
                // Resets ExceptionManager so the error list does not outlive this test.
                ExceptionManager.Reset();
            }
        }

        [Fact]
        public void ErrorShowsWithGlobalHandlersAloneAndFatalErrorOfAWorkerWaitsForItsDialog()
        {
            // Each runs in an application domain of its own, so that the global handlers and the
            // exit that a fatal error makes stay there.
            Assert.Equal("Firmware folder missing", InNewDomain(ShowWithGlobalInitOnly));
            Assert.Equal("Disk full, owner open", InNewDomain(FatalErrorOfAWorker));
        }

        /// <summary>
        /// Runs act in a new domain that copies this domain's setup, then reads back the "shown"
        /// slot that act sets. Data must pass through GetData and SetData because act runs across
        /// the domain boundary. The domain is unloaded in finally, even if act throws.
        /// </summary>
        private static string InNewDomain(CrossAppDomainDelegate act)
        {
            AppDomain domain = AppDomain.CreateDomain("ExceptionManager", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(act);
                return (string)domain.GetData("shown");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ShowWithGlobalInitOnly()
        {
            // Only the global init, with no owner form; the dialog must still show.
            ExceptionManager.InitGlobal();
            ExceptionManager.Show(ExceptionManager.DisplayType.Form, ExceptionManager.ErrorType.Error, "Firmware folder missing");
            ExceptionForm shown = Application.OpenForms.OfType<ExceptionForm>().Single();
            // Hands the label's text back to the calling domain.
            AppDomain.CurrentDomain.SetData("shown", Find<Label>(shown, "ExcTextLabel").Text);
            ExceptionManager.Reset();
        }

        private static void FatalErrorOfAWorker()
        {
            using(var owner = new Form())
            {
                owner.Show();
                // A shown owner, so the answer can report whether it is still open when the dialog
                // appears.
                ExceptionManager.Init(owner);
                WhenShown<ExceptionForm>(ef =>
                {
                    // Records the label text and the owner's visibility at the moment the dialog
                    // shows, then closes it.
                    AppDomain.CurrentDomain.SetData("shown", Find<Label>(ef, "ExcTextLabel").Text + (owner.Visible ? ", owner open" : ", owner closed"));
                    Find<Button>(ef, "_closeButton").PerformClick();
                });
                // The fatal handler runs on a worker thread, not the form's thread.
                var worker = new Thread(() => ExceptionManager.FatalExceptionHandler(new IOException("Disk full")));
                worker.Start();
                // Pumps for up to 100 × 20 ms = 2 s, until the worker has ended and the dialog has
                // reported.
                for(int i = 0; i < 100 && (worker.IsAlive || AppDomain.CurrentDomain.GetData("shown") == null); i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
            }
        }

        [Fact]
        public void SavedIPsFileReadsBackTheSameUnitsAndCredentials()
        {
            // The first unit has two credentials, one with an empty password. The others cover
            // HTTPS on 443, HTTPS on 8443 and plain HTTP on 8080.
            var units = new List<GDevice>
            {
                new GDevice(new NetworkLocation("127.0.0.1"), null, new[] {new NetworkCredential("admin", "pw 1"), new NetworkCredential("user", "")}),
                new GDevice(new NetworkLocation("unit-a", 443, true), null, null),
                new GDevice(new NetworkLocation("unit-b", 8443, true), null, null),
                new GDevice(new NetworkLocation("unit-c", 8080, false), null, null),
            };
            var stream = new MemoryStream();
            // Writes with the "<ASU v1.0>" header string. The bytes are then decoded as UTF-8 and
            // passed to the reader.
            IPFile.WriteIPsFile(stream, units, "<ASU v1.0>");

            var read = Read(System.Text.Encoding.UTF8.GetString(stream.ToArray()));

            // Addresses read back in the same order and the same text form.
            Assert.Equal(units.Select(u => u.Address.ToString()), read.Select(r => r.Key.ToString()));
            // The space in "pw 1" and the empty password both survive the round trip.
            Assert.Equal(new[] {"admin:pw 1", "user:"}, read[0].Value.Select(c => c.UserName + ":" + c.Password));
            Assert.True(read[2].Key.UseHTTPS);
            Assert.Equal(8443, read[2].Key.Port);
            // A unit saved with no credentials reads back with an empty list.
            Assert.Empty(read[3].Value);
        }

        [Fact]
        public void PlainListIsReadAndBadLineIsNamed()
        {
            // Blank lines are skipped and surrounding spaces trimmed. "(s) unit-b" keeps its
            // prefix in its text form and gets port 443.
            var read = Read("127.0.0.5\r\n\r\n  unit-a:8080  \r\n(s) unit-b\r\n");
            Assert.Equal(new[] {"127.0.0.5", "unit-a:8080", "(s) unit-b"}, read.Select(r => r.Key.ToString()));
            Assert.Equal(443, read[2].Key.Port);

            var ex = Assert.Throws<FormatException>(() => Read("127.0.0.5\nnot a host!\n"));
            Assert.Contains("line 2", ex.Message);
            // A non-numeric port is also a format error.
            Assert.Throws<FormatException>(() => Read("unit-a:port\n"));

            string path = Path.GetTempFileName();
            File.WriteAllText(path, "127.0.0.5\n");
            // With the cancel event already set, nothing is returned.
            Assert.Empty(IPFile.ProcessIPsFile(path, null, new ManualResetEvent(true)));
            File.Delete(path);
        }

        [Fact]
        public void AddMultipleIPsMergesDuplicatesIntoExistingUnits()
        {
            using(var window = NewWindow())
            {
                // Seeds two units, the first with admin/a.
                window.AddMultipleIPs(new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>
                                          {Ip("127.0.0.1", "admin", "a"), Ip("127.0.0.2")}, new ProgressBar(), NotCancelled);

                int added = window.AddMultipleIPs(new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>
                                                      {Ip("127.0.0.3"), Ip("127.0.0.1", "admin", "b"), Ip("127.0.0.3", "root", "c"), Ip("127.0.0.1", "admin", "a")},
                                                  new ProgressBar(), NotCancelled);

                Assert.Equal(1, added);
                Assert.Equal(new[] {"127.0.0.1", "127.0.0.2", "127.0.0.3"}, window.Units.Select(u => u.Key.Address.ToString()));
                Assert.Equal(new[] {"a", "b"}, window.Units[0].Key.Credentials.Select(c => c.Password));
                Assert.Equal(new[] {"root"}, window.Units[2].Key.Credentials.Select(c => c.UserName));
                Assert.Equal(3, window.sw.Items.Count);
            }
        }

        [Fact]
        public void RemoveSuccessfulShiftsLaterIndexes()
        {
            using(var window = NewWindow())
            {
                var ips = Enumerable.Range(1, 5).Select(i => Ip("127.0.0." + i)).ToList();
                window.AddMultipleIPs(ips, new ProgressBar(), NotCancelled);
                // The second and fourth units are marked successful.
                window.Units[1].Value = true;
                window.Units[3].Value = true;

                // Removing them moves .3 to index 1 and .5 to index 2; the list rows follow in the
                // same order.
                Invoke(window, "RemoveSuccessfulToolStripMenuItem_Click");

                Assert.Equal(new[] {"127.0.0.1", "127.0.0.3", "127.0.0.5"}, window.Units.Select(u => u.Key.Address.ToString()));
                Assert.Equal(new[] {"127.0.0.1", "127.0.0.3", "127.0.0.5"}, window.sw.Items.Cast<ListViewItem>().Select(r => r.SubItems[1].Text));

                // The three units left were never marked, so removing the failed ones empties the
                // list.
                Invoke(window, "RemoveFailedToolStripMenuItem_Click");
                Assert.Empty(window.Units);
                Assert.Empty(window.sw.Items);
            }
        }

        [Fact]
        public void CredentialsGivenApplyToTheSelectedUnitsOnly()
        {
            using(var window = NewWindow())
            {
                window.AddMultipleIPs(new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>
                                          {Ip("127.0.0.1", "admin", "a"), Ip("127.0.0.2", "admin", "a"), Ip("127.0.0.3")}, new ProgressBar(), NotCancelled);
                // The first and third units are selected before the dialog opens.
                window.sw.Items[0].Selected = true;
                window.sw.Items[2].Selected = true;
                WhenShown<MultiCredentialsForm>(f =>
                {
                    // Every unit listed in the dialog is selected. The assert below shows that
                    // only the window's selection receives the credential.
                    foreach(ListViewItem item in Find<DbListView>(f, "unitList").Items)
                        item.Selected = true;
                    Find<ComboBox>(f, "credentialBox").Text = "root";
                    Find<TextBox>(f, "passwordTextBox").Text = "secret";
                    // Apply, then close, as a user would.
                    Find<Button>(f, "applyButton").PerformClick();
                    Find<Button>(f, "closeButton").PerformClick();
                });

                Invoke(window, "AddChangeCredentialsToolStripMenuItem_Click");

                // The first and third units end with root:secret only, which replaces admin:a on
                // the first. The second keeps admin:a.
                Assert.Equal(new[] {"root:secret", "admin:a", "root:secret"},
                             window.Units.Select(u => string.Join(",", u.Key.Credentials.Select(c => c.UserName + ":" + c.Password))));
            }
        }

        [Fact]
        public void SettingsOkSavesTheValuesAndReloadsAChangedFolder()
        {
            Settings settings = Settings.Default;
            // The current values are kept for the finally block.
            var (local, folder, threads) = (settings.UseLocalDirectory, settings.UserFirmwareDirectory, settings.MaxUserUpdateThreads);
            string dir = Path.Combine(Path.GetTempPath(), "settingstest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // One package in the new folder gives the reload something to find.
            File.WriteAllText(Path.Combine(dir, "raven-5.1.0-override-ovm.firmware"),
                              "{\"platform\":\"quetzal\",\"type\":\"release\",\"oem\":\"zalbezo\",\"version\":\"5.1.0\"}\r\nIMAGE");
            try
            {
                using(var window = NewWindow())
                {
                    WhenShown<SettingsPanel>(f =>
                    {
                        Find<CheckBox>(f, "useLocalDirectoryCheckBox").Checked = false;
                        Find<TextBox>(f, "firmwareDirectoryTextBox").Text = dir;
                        // Saved as the thread limit and read back below as 3m.
                        Find<NumericUpDown>(f, "threadsUpDown").Value = 3;
                        Find<Button>(f, "okButton").PerformClick();
                    });

                    // Opens the settings dialog, which the timer above fills in and confirms with
                    // OK.
                    Invoke(window, "SettingsToolStripMenuItem_Click");
                    // The reload's thread is waited out, so that it is not left invoking on a disposed window.
                    for(int i = 0; i < 200 && (window.Firmware.RavenFirmware.Count == 0 || window.CurrWindowState == UpdaterMainWindow.ButtonState.LoadingFirmware); i++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }

                    // After the reload, the package written above is keyed GEI.
                    Assert.Equal("GEI", window.Firmware.RavenFirmware.Keys.Single());
                }
                // Reload re-reads the persisted settings, so the assert checks what OK saved
                // rather than in-memory values.
                settings.Reload();
                Assert.Equal((false, dir, 3m), (settings.UseLocalDirectory, settings.UserFirmwareDirectory, settings.MaxUserUpdateThreads));
            }
            finally
            {
                (settings.UseLocalDirectory, settings.UserFirmwareDirectory, settings.MaxUserUpdateThreads) = (local, folder, threads);
                // Writes the previous values back to the stored settings.
                settings.Save();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AboutShowsTheProgramsTitleAndVersion()
        {
            // Filled inside the tick and checked after the window is disposed.
            string[] shown = null;
            using(var window = NewWindow())
            {
                WhenShown<StandardAboutBox>(f =>
                {
                    shown = new[] {f.Text, Find<Label>(f, "titleLabel").Text, Find<Label>(f, "versionLabel").Text};
                    Find<Button>(f, "okButton").PerformClick();
                });

                Invoke(window, "AboutToolStripMenuItem_Click");
            }

            // Window text, title label and version label. The version comes from the updater's
            // assembly.
            Assert.Equal(new[] {"About MiviVex", "MiviVex", "Version " + typeof(UpdaterMainWindow).Assembly.GetName().Version}, shown);
        }

        [Fact]
        public void SetButtonStateEnablesTheButtonsOfEachState()
        {
            // start, clear, load, add, save
            var expected = new Dictionary<UpdaterMainWindow.ButtonState, bool[]>
            {
                {UpdaterMainWindow.ButtonState.Hidden, new[] {false, false, false, false, false}},
                {UpdaterMainWindow.ButtonState.NoIPs, new[] {false, false, true, true, false}},
                {UpdaterMainWindow.ButtonState.IpPresent, new[] {true, true, true, true, true}},
                {UpdaterMainWindow.ButtonState.UpdatingList, new[] {false, false, false, false, false}},
                {UpdaterMainWindow.ButtonState.PerformingUpdate, new[] {true, false, false, false, false}},
                {UpdaterMainWindow.ButtonState.UpdateComplete, new[] {true, true, true, true, true}},
                {UpdaterMainWindow.ButtonState.LoadingFirmware, new[] {false, false, false, false, false}},
                {UpdaterMainWindow.ButtonState.NoFirmware, new[] {false, true, true, true, true}},
            };
            // Button names in the same order as the bool arrays above.
            string[] buttons = {"startButton", "clearIPsButton", "loadIPsFromTxtButton", "addIPsButton", "saveIPstoTxtButton"};

            using(var window = NewWindow())
            {
                foreach(var state in expected)
                {
                    // NoFirmware leaves clear and save as the previous state (IpPresent) had them.
                    window.SetButtonState(UpdaterMainWindow.ButtonState.IpPresent);
                    // Because IpPresent is always set just before, PrevWindowState reads IpPresent
                    // for every state.
                    window.SetButtonState(state.Key);

                    Assert.Equal(state.Value, buttons.Select(b => window.Controls[b].Enabled).ToArray());
                    Assert.Equal(state.Key, window.CurrWindowState);
                    Assert.Equal(UpdaterMainWindow.ButtonState.IpPresent, window.PrevWindowState);
                }
                // The start button reads Start outside PerformingUpdate and Cancel inside it.
                Assert.Equal("Start", window.Controls["startButton"].Text);
                window.SetButtonState(UpdaterMainWindow.ButtonState.PerformingUpdate);
                Assert.Equal("Cancel", window.Controls["startButton"].Text);
            }
        }
    }
}
