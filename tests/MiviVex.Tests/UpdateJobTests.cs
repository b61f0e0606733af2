/*
 * Runs UpdaterMainWindow's Start job and a single GDevice update end to end against StandInUnit
 * listeners on loopback ports, with firmware packages written into a temporary folder per test.
 * Each test instance owns its folder and its list of units, and Dispose tears both down. Units are
 * recorded in creation order so their reported versions can be compared afterwards. The window
 * tests reach non-public members by reflection and pump the message loop while worker threads
 * marshal back to the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DorteVel.Collections.Generic;
using FenvaRex.Devices;
using FenvaRex.Firmware;
using GALVITEC;
using RenroTor;
using StandIn;
using Updater;
using Xunit;

namespace MiviVex.Tests
{
    /// <summary>
    /// The Start job: each listed unit is detected, given the matching firmware from the folder and updated,
    /// against stand-in units on loopback.
    /// </summary>
    public class UpdateJobTests : IDisposable
    {
        /// <summary>
        /// Never set, so every call that takes it sees no cancellation. It is shared across tests
        /// because it is only read.
        /// </summary>
        private static readonly ManualResetEvent NotCancelled = new ManualResetEvent(false);
        /// <summary>
        /// A new folder per test instance, so one test's firmware files are never scanned by
        /// another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "jobtest-" + Guid.NewGuid().ToString("N"));
        private readonly List<StandInUnit> _units = new List<StandInUnit>();

        public UpdateJobTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Disposes every unit this test created, then deletes the folder with its files.
            _units.ForEach(u => u.Dispose());
            Directory.Delete(_dir, true);
        }

        private NetworkLocation Unit(string oem, string version)
        {
            // Binding port 0 lets the OS choose a free loopback port. The port is read and the
            // listener stopped at once, so StandInUnit can bind the same port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Receives the port, "rq", the OEM code and the running version. The tests later read
            // u.Version to see whether firmware was applied.
            _units.Add(new StandInUnit(port, "rq", oem, version));
            return new NetworkLocation("127.0.0.1", port);
        }

        /// <summary>The firmware folder as the window scans it, holding QRaven packages of the given versions.</summary>
        private FirmwareList Folder(params string[] versions)
        {
            // Each file holds a JSON header line, then CRLF and a body. The version appears in
            // both the file name and the header.
            foreach (string version in versions)
                File.WriteAllText(Path.Combine(_dir, "raven-" + version + "-override-ovm.firmware"),
                                  "{\"platform\":\"quetzal\",\"type\":\"release\",\"oem\":\"zalbezo\",\"version\":\"" + version + "\"}\r\nIMAGE");
            // Scans the folder the way the window does, passing GuiUpdater.DummyPrinter, index 0
            // and a fresh Mutex.
            return FirmwareList.FindFirmware(GuiUpdater.DummyPrinter, new DirectoryInfo(_dir), 0, new Mutex());
        }

        [Fact]
        public void StartUpdatesEachUnitAndSkipsOnesAlreadyUpdated()
        {
            // Two GEI units at 5.0.0, one of which is marked done below, plus a TAT unit that the
            // test expects to stay at 5.0.0 and unmarked.
            var due = Unit("GEI", "5.0.0");
            var done = Unit("GEI", "5.0.0");
            var other = Unit("TAT", "5.0.0");
            using (var window = new UpdaterMainWindow(new UpdaterConfig("MiviVex", "MiviVex", null, null)))
            {
                // Firmware has a non-public setter, so the folder scan is assigned by reflection.
                typeof(UpdaterMainWindow).GetProperty("Firmware", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, Folder("5.1.0", "5.2.0"));
                var ips = new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>();
                foreach (var address in new[] { due, done, other })
                    ips.Add(new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(address, new List<NetworkCredential>()));
                // Adds the three units in order, so window.Units and _units share indexes.
                window.AddMultipleIPs(ips, new ProgressBar(), NotCancelled);
                // Marks the second unit as already done; Start is expected to leave it at 5.0.0.
                window.Units[1].Value = true;

                // Calls the Start button's handler directly, as a click would.
                typeof(UpdaterMainWindow).GetMethod("StartButton_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { null, EventArgs.Empty });
                // The workers marshal to the window's thread, so this thread pumps while it waits.
                for (int i = 0; i < 1200 && window.CurrWindowState != UpdaterMainWindow.ButtonState.UpdateComplete; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }

                Assert.Equal(UpdaterMainWindow.ButtonState.UpdateComplete, window.CurrWindowState);
                // Only the first unit reaches 5.2.0, the newer of the two packages. The done unit
                // and the TAT unit keep 5.0.0.
                Assert.Equal(new[] { "5.2.0", "5.0.0", "5.0.0" }, _units.ConvertAll(u => u.Version));
                // The updated unit ends marked, the skipped one stays marked, and the TAT unit
                // ends unmarked.
                Assert.Equal(new[] { true, true, false }, new List<SettableKeyValuePair<GDevice, bool>>(window.Units).ConvertAll(u => u.Value));
                // Detection during the job replaced the plain GDevice with a QRavenDevice.
                Assert.IsType<QRavenDevice>(window.Units[0].Key);
                var bar = (ProgressBar)typeof(UpdaterMainWindow).GetField("updateProgressBar", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
                // The bar ends full, at 6 of 6.
                Assert.Equal(6, bar.Maximum);
                Assert.Equal(6, bar.Value);
            }
        }

        [Fact]
        public void DeclinedCloseThenCancelKeepsTheWindowOpen()
        {
            var address = Unit("GEI", "5.0.0");
            using (var window = new UpdaterMainWindow(new UpdaterConfig("MiviVex", "MiviVex", null, null)))
            {
                // Showing the window lets it load its own firmware. The loop waits up to 200 × 50
                // ms = 10 s for LoadingFirmware to end.
                window.Show();
                for (int i = 0; i < 200 && window.CurrWindowState == UpdaterMainWindow.ButtonState.LoadingFirmware; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                window.AddMultipleIPs(new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>
                                          { new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(address, new List<NetworkCredential>()) },
                                      new ProgressBar(), NotCancelled);
                MethodInfo startButton = typeof(UpdaterMainWindow).GetMethod("StartButton_Click", BindingFlags.Instance | BindingFlags.NonPublic);
                startButton.Invoke(window, new object[] { null, EventArgs.Empty });

                // The user closes during the run, answers Cancel to "really close?", then presses Cancel.
                var answer = new System.Windows.Forms.Timer { Interval = 50 };
                // Every 50 ms, looks for a visible "Updater Alert" form and clicks its Cancel
                // button. OrderBy puts the button whose text is "Cancel" first, because false
                // sorts before true.
                answer.Tick += (s, e) =>
                    {
                        Form alert = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == "Updater Alert");
                        if (alert != null)
                            alert.Controls.OfType<Button>().OrderBy(b => b.Text != "Cancel").First().PerformClick();
                    };
                answer.Start();
                // Closing during the run raises the alert, which the timer answers with Cancel.
                window.Close();
                // A second call to the Start handler acts as the Cancel button, which reads
                // "Cancel" while an update runs.
                startButton.Invoke(window, new object[] { null, EventArgs.Empty });
                // A few spinner ticks more after the run ends, in which a wrong close would come.
                for (int i = 0, after = 0; i < 200 && !window.IsDisposed && after < 10; i++)
                {
                    // after counts polls only once UpdateComplete is reached, so the loop stops 10
                    // polls later, or earlier if the window is disposed.
                    if (window.CurrWindowState == UpdaterMainWindow.ButtonState.UpdateComplete)
                        after++;
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                // Disposed before the asserts, so no more alerts are clicked.
                answer.Dispose();

                Assert.False(window.IsDisposed);
                Assert.Equal(UpdaterMainWindow.ButtonState.UpdateComplete, window.CurrWindowState);
            }
        }

        [Fact]
        public void NoNewerFirmwareLeavesTheUnitAsItIs()
        {
            var address = Unit("GEI", "5.2.0");
            // DetermineHwType queries the unit, which reports 5.2.0, and returns the device to use
            // for it.
            GDevice unit = GDevice.Factory.DetermineHwType(new GDevice(address, null, null), NotCancelled);
            // Both packages are listed for the unit, but neither is newer than its 5.2.0.
            unit.AddFirmware(Folder("5.1.0", "5.2.0").GetAllFirmware(unit));
            // A single slot, so the check at the end shows whether UpdateFirmware gave its slot
            // back.
            var activeUpdaters = new Semaphore(1, 1);

            Assert.Equal(2, unit.AvailableFirmware.Count);
            // False because nothing newer is available to install.
            Assert.False(unit.UpdateFirmware(activeUpdaters, NotCancelled));
            Assert.Equal("5.2.0", _units[0].Version);
            // WaitOne(0) succeeds only if the slot is free again.
            Assert.True(activeUpdaters.WaitOne(0));
        }
    }
}
