/*
 * Exercises GALVITEC controls on real WinForms objects: GuiUpdater text reaching a DbListView
 * status cell, the list's task and error layouts, DbProgressBar calls made from worker threads
 * while the form's thread pumps messages, and AppUpdater's version check and menu pruning. Each
 * test builds its own form or menu items, so no state is shared between tests. The update check
 * reads a temporary file through its file URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DorteVel;
using GALVITEC;
using GALVITEC.Controls;
using GALVITEC.Forms;
using Xunit;

namespace MiviVex.Tests
{
    /// <summary>
    /// GALVITEC: status rows of a DbListView driven by GuiUpdater, progress bar calls from worker
    /// threads, and the update check.
    /// </summary>
    public class GalvitecTests
    {
        private static DbListView ThreeColumnList(Form form, int rows)
        {
            var sw = new DbListView();
            sw.Columns.AddRange(new[] { new ColumnHeader(), new ColumnHeader(), new ColumnHeader(), new ColumnHeader() });
            form.Controls.Add(sw);
            for (var i = 0; i < rows; i++)
            {
                sw.InsertIp("127.0.0." + i);
            }
            return sw;
        }

        [Fact]
        public void GuiUpdaterPrintsToItsRowAndFollowsChangeIndex()
        {
            using (var form = new Form())
            {
                DbListView sw = ThreeColumnList(form, 3);
                Assert.Equal(DbListView.StatusWindowLayout.ThreeColumn, sw.SwLayout);
                // Bound to row 0 with an empty initial text. ProcessSpinners is called directly
                // with a null sender, as a timer tick would be, before each check of the cell.
                var p = new GuiUpdater(sw, 0, string.Empty, AnimationMode.Static);
                p.Text = "Gathering data";
                GuiUpdater.ProcessSpinners(null, EventArgs.Empty);
                Assert.Equal("Gathering data", sw.Items[0].SubItems[3].Text);

                // After ChangeIndex(2) the next tick writes to row 2, and row 0 keeps its old
                // text, so moving does not clear the row left behind.
                p.ChangeIndex(2);
                p.Text = "Waiting...";
                GuiUpdater.ProcessSpinners(null, EventArgs.Empty);
                Assert.Equal("Waiting...", sw.Items[2].SubItems[3].Text);
                Assert.Equal("Gathering data", sw.Items[0].SubItems[3].Text);
                // Delete is called while the form and its list still exist.
                p.Delete();
            }
        }

        [Fact]
        public void TaskAndStatusColumnsOfTheTwoColumnLayouts()
        {
            using (var form = new Form())
            {
                // Zero rows, so the layout changes below start from an empty list.
                DbListView sw = ThreeColumnList(form, 0);
                // A task row that InsertTask added takes its later updates.
                sw.ChangeLayout(DbListView.StatusWindowLayout.TwoColumn, new[] { "Task", "Status" });
                // InsertTask returns the new row's index, which UpdateTask then targets. In the
                // TwoColumn layout the status is sub-item 1.
                int row = sw.InsertTask("Copying");
                sw.UpdateTask("Verifying", row);
                Assert.Equal("Verifying", sw.Items[row].SubItems[1].Text);

                // The port and error list has three columns, so its status is the third.
                sw.ChangeLayout(DbListView.StatusWindowLayout.TwoColumnFixed, new[] { "Port Name", "Exception Text" });
                sw.InsertException("0", "COM3", "Timed out");
                // SetStatus writes sub-item 2 of row 0 in this layout, not sub-item 1.
                sw.SetStatus(0, "Retried");
                Assert.Equal("Retried", sw.Items[0].SubItems[2].Text);
            }
        }

        [Fact]
        public void ProgressBarSetupAndPerformStepFromWorkerThreads()
        {
            using (var form = new Form())
            {
                var bar = new DbProgressBar();
                form.Controls.Add(bar);
                // Showing the form creates its handle, so the bar's calls from other threads have
                // a thread to be marshalled to.
                form.Show();
                Exception error = null;
                var worker = new Thread(() =>
                    {
                        try
                        {
                            // Runs on the worker, off the form's thread. As the asserts below read
                            // it back, this sets value 0 and maximum 10 with a step of 1.
                            bar.Setup(0, 0, 10, 1, ProgressBarStyle.Continuous);
                            var steppers = new List<Thread>();
                            // Four threads each step twice: 8 steps of 1 in all. The value ends at
                            // 8 only if every concurrent step is counted.
                            for (var t = 0; t < 4; t++)
                            {
                                var s = new Thread(() => { for (var i = 0; i < 2; i++) bar.PerformStep(1); });
                                steppers.Add(s);
                                s.Start();
                            }
                            steppers.ForEach(s => s.Join());
                        }
                        catch (Exception ex)
                        {
                            // Kept and asserted on the test thread below, so a failure on the
                            // worker still fails the test.
                            error = ex;
                        }
                    });
                worker.Start();
                // The form's thread pumps messages so that the workers' calls can run on it.
                while (!worker.Join(10))
                {
                    Application.DoEvents();
                }
                Assert.Null(error);
                // 4 threads × 2 steps × 1 = 8, which is under the maximum of 10.
                Assert.Equal(8, bar.Value);
                Assert.Equal(10, bar.Maximum);
                // A step of 5 from 8 would reach 13; Value stops at the maximum, 10.
                bar.PerformStep(5);
                Assert.Equal(10, bar.Value);
                // The range is set before the value, so a value beyond the old maximum is taken.
                bar.Setup(0, 50, 100, 2, ProgressBarStyle.Continuous);
                Assert.Equal(50, bar.Value);
            }
        }

        [Fact]
        public void UpdateCheckReportsOnlyANewerVersion()
        {
            string file = Path.GetTempFileName();
            try
            {
                var running = new VersionNumber(1, 2, 0, false);
                // 1.10.0 counts as newer than 1.2.0, so parts compare as numbers (10 > 2), not as
                // text. The trailing newline is accepted.
                File.WriteAllText(file, "1.10.0\n");
                Assert.Equal(new VersionNumber(1, 10, 0, false), AppUpdater.FindNewerVersion(new Uri(file).AbsoluteUri, running));
                File.WriteAllText(file, "1.2.0");
                // An equal version, written without a newline, yields null: only a strictly newer
                // version is reported.
                Assert.Null(AppUpdater.FindNewerVersion(new Uri(file).AbsoluteUri, running));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void UpdateMenuItemsAreRemovedWithoutUpdateLocation()
        {
            var help = new ToolStripMenuItem("Help");
            var check = new ToolStripMenuItem("Check for updates");
            var separator = new ToolStripSeparator();
            help.DropDownItems.AddRange(new ToolStripItem[] { check, separator, new ToolStripMenuItem("About") });
            // The call removes both the check item and its separator from the help menu.
            AppUpdater.SetUpdateMenuItemState(help, new List<ToolStripItem> { check, separator });
            // Assert.Single fails unless exactly one item, About, remains.
            Assert.Equal("About", Assert.Single(help.DropDownItems.Cast<ToolStripItem>()).Text);
        }
    }
}
