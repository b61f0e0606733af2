/*
 * Double-buffered ListView that shows status rows in one of a few fixed column layouts, with a
 * zero-width column 0 so each row's visible text starts at subitem 1. ChangeLayout, or InitLayout
 * from the designer's column count, sets SwLayout, and the insert, update and status methods check
 * it before building each row's subitem array. Calls from other threads are marshaled to the UI
 * thread with BeginInvoke, then block in EndInvoke until the UI thread has run them, and item
 * changes then take _itemLock. CalculateNewSizes shares the width among the columns whenever the
 * layout or the control's bounds change.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using NLog;

#endregion

namespace GALVITEC.Controls
{
    internal class DbListView : ListView
    {
        #region StatusWindowLayout enum

        /// <summary>
        /// Values equal the column count including the hidden column, which lets InitLayout cast a
        /// Columns.Count of 3 or 4 straight to a layout; TwoColumnFixed also has three columns but
        /// its own value, and only ChangeLayout selects it.
        /// </summary>
        public enum StatusWindowLayout
        {
            None,
            TwoColumn = 3,
            ThreeColumn = 4,
            TwoColumnFixed = 5,
        }

        #endregion

        /// <summary>
        /// Guards every change to Items. The changes already run on the UI thread after marshaling,
        /// and the lock spans BeginUpdate/EndUpdate so that each add, replace or text edit finishes
        /// as one step.
        /// </summary>
        private readonly object _itemLock = new object();

        //--Member functions--------

        private const int _portNameColWidth = 75;

        [DebuggerStepThrough]
        public DbListView()
        {
            // Buffers painting off screen; when NativeInterop.IsWinXP is false, UserPaint is also
            // set so OnPaint has the native list draw into the buffered Graphics.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            if (!NativeInterop.IsWinXP)
            {
                SetStyle(ControlStyles.UserPaint, true);
            }
        }

        /// <summary>
        /// Set only by ChangeLayout and InitLayout; the row methods check it, so rows are added
        /// after a layout has been chosen.
        /// </summary>
        public StatusWindowLayout SwLayout { get; private set; }
        public String PortName { get; set; }

        [DebuggerStepThrough]
        public void InsertIp(IPAddress newUnit)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(
                    string.Format("Unable to insert IP address into status window format {0}",
                                  SwLayout));
            }
            InsertIp(newUnit.ToString());
        }

        [DebuggerStepThrough]
        public void InsertIp(string newUnit)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(
                    string.Format("Unable to insert IP address into status window format {0}",
                                  SwLayout));
            }
            Logger.Trace("Inserted unit: {0}", newUnit);
            // Row is the hidden cell, the address, then "Unknown" and "N/A" in the name and status
            // columns until UpdateDeviceIp or SetStatus rewrites them.
            InsertNewRow(new ListViewItem(new[] { "", newUnit, "Unknown", "N/A" }));
        }

        [DebuggerStepThrough]
        public void InsertPortName(string portName)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(
                    string.Format("Unable to insert Port into status window format {0}",
                                  SwLayout));
            }
            Logger.Trace("Inserted port: {0}", portName);
            // Only column 1 carries text; the other cells exist empty so later SetStatus calls
            // have subitems to write into.
            InsertNewRow(new ListViewItem(new[] { string.Empty, portName, string.Empty, string.Empty }));
        }

        /// <summary>
        /// The delegate's list-of-strings parameter picks this InsertIps overload out of the
        /// overloaded method group when marshaling.
        /// </summary>
        private delegate int InsertIpsCallBack(IList<String> ips, ProgressBar p, ManualResetEvent cancel);

        [DebuggerStepThrough]
        public int InsertIps(IList<String> ips, ProgressBar p, ManualResetEvent cancel)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(
                    string.Format("Unable to insert IP addresses into status window format {0}",
                                  SwLayout));
            }
            if (InvokeRequired)
            {
                var d = new InsertIpsCallBack(InsertIps);
                // BeginInvoke queues the same call on the UI thread and EndInvoke blocks until it
                // returns the count; the layout check above has already run on the calling thread.
                var result = BeginInvoke(d, new object[] { ips, p, cancel });
                Thread.Sleep(0);
                return (int) EndInvoke(result);
            }
            int count;
            // Cancel is polled without waiting before each address, so the result is the number of
            // rows added, e.g. 3 when cancel is found set just before the fourth of ten.
            for (count = 0; count < ips.Count; count++)
            {
                if (cancel != null && cancel.WaitOne(0, false))
                {
                    break;
                }
                InsertIp(ips[count]);
                if (p != null)
                {
                    // The bar advances by its Step once per inserted row.
                    p.PerformStep();
                }
            }

            return count;
        }

        private delegate int InsertIpHostsCallBack(IEnumerable<IPHostEntry> ips, ProgressBar p,
                                                   ManualResetEvent cancel);

        [DebuggerStepThrough]
        public int InsertIps(IEnumerable<IPHostEntry> ips, ProgressBar p,
                             ManualResetEvent cancel)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(
                    string.Format("Unable to insert IP addresses into status window format {0}",
                                  SwLayout));
            }
            if (InvokeRequired)
            {
                var d = new InsertIpHostsCallBack(InsertIps);
                var result = BeginInvoke(d, new object[] { ips, p, cancel });
                Thread.Sleep(0);
                return (int) EndInvoke(result);
            }
            else
            {
                // Host names are gathered first; if cancel is found set during this pass nothing
                // is inserted and 0 is returned, otherwise the string overload inserts them and
                // polls cancel again per row.
                var unitList = new List<String>();
                foreach (var ip in ips)
                {
                    // As in the string overload, a null cancel event means no cancelling.
                    if (cancel == null || !cancel.WaitOne(0, false))
                    {
                        unitList.Add(ip.HostName);
                    } else
                    {
                        return 0;
                    }
                }
                return InsertIps(unitList, p, cancel);
            }
        }

        [DebuggerStepThrough]
        public void InsertDeviceIps(IList<StatusInfo> newUnits)
        {
            // Checked before marshaling, so the exception is raised on the calling thread.
            if (newUnits == null)
            {
                throw new ArgumentNullException("newUnits", "Null List<GDevice> passed to InsertDeviceIps");
            }
            if (InvokeRequired)
            {
                MethodInvoker d = () => InsertDeviceIps(newUnits);
                var result = BeginInvoke(d);
                Thread.Sleep(0);
                EndInvoke(result);
                return;
            }
            // Each device goes through InsertDeviceIp, which checks the layout per row; outside
            // TwoColumn and ThreeColumn the first device throws.
            foreach (var device in newUnits)
            {
                InsertDeviceIp(device);
            }
        }

        [DebuggerStepThrough]
        public void InsertDeviceIp(StatusInfo newUnit)
        {
            if (newUnit == null)
            {
                throw new ArgumentNullException("newUnit", "Null GDevice passed to InsertDeviceIP");
            }

            Logger.Trace("Inserted unit: {0}", newUnit);

            string[] stringsToInsert;

            // Adjust output to fit the current layout.
            if (SwLayout == StatusWindowLayout.ThreeColumn)
            {
                // ThreeColumn row: hidden cell, address, name, then "N/A" in the status column.
                stringsToInsert = new[] {"", newUnit.Address, newUnit.Name, "N/A"};
            } else if (SwLayout == StatusWindowLayout.TwoColumn)
            {
                // TwoColumn row: hidden cell, address, then the credentials count text in the last
                // column.
                stringsToInsert = new[] {"", newUnit.Address, newUnit.CredentialsCountString};
            } else
            {
                throw new InvalidOperationException(
                    string.Format("Unable to insert devices into status window format {0}", SwLayout));
            }

            InsertNewRow(new ListViewItem(stringsToInsert));
        }

        [DebuggerStepThrough]
        public void UpdateDeviceIp(StatusInfo unit, int index)
        {
            if (SwLayout != StatusWindowLayout.ThreeColumn)
            {
                throw new InvalidOperationException(
                    string.Format("Unable to update device in status window format {0}",
                                  SwLayout));
            }

            Logger.Trace("Updated unit {0}: {1}", index, unit);
            // The whole row is replaced, so status text written earlier by SetStatus goes back to
            // "N/A".
            ReplaceRow(new ListViewItem(new[] {"", unit.Address, unit.Name, "N/A"}), index);
        }

        [DebuggerStepThrough]
        public void SetStatus(int index, string message)
        {
            // Writes to the last column of the current layout, for example index 3 in ThreeColumn
            // and 2 in TwoColumnFixed; in None the index is -1.
            UpdateColumnText(message, SwLayout == StatusWindowLayout.TwoColumnFixed ? 2 : (int) SwLayout - 1, index);
        }

        [DebuggerStepThrough]
        public int InsertTask(string newTask)
        {
            // Returns -1 instead of throwing outside TwoColumn; callers pass the returned row
            // index on to UpdateTask and SetStatus.
            if (SwLayout != StatusWindowLayout.TwoColumn)
            {
                return -1;
            }
            // ensureVisible scrolls the new last row into view.
            return InsertNewRow(new ListViewItem(new[] {string.Empty, newTask, string.Empty}), true);
        }

        [DebuggerStepThrough]
        public void UpdateTask(string newTask, int index)
        {
            // Returns silently outside TwoColumn, whose rows InsertTask adds, and ThreeColumn.
            if (SwLayout != StatusWindowLayout.TwoColumn && SwLayout != StatusWindowLayout.ThreeColumn)
            {
                return;
            }
            if (InvokeRequired)
            {
                Logger.Trace("UpdateTask called on index {0}", index);
                MethodInvoker d = () => UpdateTask(newTask, index);
                var result = BeginInvoke(d);
                EndInvoke(result);
                Logger.Trace("UpdateTask returned on index {0}", index);
                return;
            }
            Logger.Trace("UpdateTask started on index {0}", index);
            // Writes the text to the column before the last and clears the last: columns 1 and 2
            // in TwoColumn (value 3), columns 2 and 3 in ThreeColumn (value 4).
            UpdateColumnText(newTask, (int) SwLayout - 2, index);
            UpdateColumnText(string.Empty, (int) SwLayout - 1, index);
            Logger.Trace("UpdateTask finished on index {0}", index);
        }

        [DebuggerStepThrough]
        public void InsertException(string id, string portName, string excText)
        {
            // No layout check: id goes in hidden column 0, the port in column 1 and the text in
            // column 2, and InsertNewOrderedRow places the row in port order.
            InsertNewOrderedRow(new ListViewItem(new[] {id, portName, excText}));
        }

        [DebuggerStepThrough]
        public void ChangeLayout(StatusWindowLayout newLayout, IList<string> headings)
        {
            if (InvokeRequired)
            {
                MethodInvoker d = () => ChangeLayout(newLayout, headings);
                var result = BeginInvoke(d);
                EndInvoke(result);
                return;
            }
            // Rows and columns are dropped before anything else; for None the control is left with
            // no columns.
            Items.Clear();
            Columns.Clear();
            if (newLayout == StatusWindowLayout.None)
            {
                return;
            }
            var layoutCount = 0;
            switch (newLayout)
            {
                case StatusWindowLayout.TwoColumn:
                    layoutCount = 2;
                    break;
                case StatusWindowLayout.ThreeColumn:
                    layoutCount = 3;
                    break;
                case StatusWindowLayout.TwoColumnFixed:
                    layoutCount = 2;
                    break;
            }
            // Each layout needs one heading per visible column: 2 for TwoColumn and
            // TwoColumnFixed, 3 for ThreeColumn.
            if (layoutCount != headings.Count)
            {
                var message = string.Format("Mode: {0} requires {1} headings.  Received {2}.",
                                            newLayout, layoutCount, headings.Count);
                throw new ArgumentOutOfRangeException("headings", message);
            }
            // Zero-width column 0 takes the first subitem of every row, which is why row arrays
            // start with an empty string and visible data sits from subitem 1.
            var hiddenHeader = new ColumnHeader {Width = 0};
            Columns.Add(hiddenHeader);
            foreach (var heading in headings)
            {
                // Every heading starts 1 pixel wide, so CalculateNewSizes sees equal shares and
                // splits the client width evenly.
                Columns.Add(heading, 1, HorizontalAlignment.Center);
            }
            // SwLayout is set only after the columns exist, so CalculateNewSizes takes the branch
            // matching the new columns.
            SwLayout = newLayout;
            CalculateNewSizes();
        }

        [DebuggerStepThrough]
        protected override void OnPaint(PaintEventArgs e)
        {
            // With UserPaint set the control no longer paints itself, so WM_PRINTCLIENT has the
            // native window render its client area into the buffered Graphics' device context,
            // which is released before base painting continues.
            if (GetStyle(ControlStyles.UserPaint))
            {
                var m = new Message();
                m.HWnd = Handle;
                m.Msg = 0x0318; //WM_PRINTCLIENT
                m.WParam = e.Graphics.GetHdc();
                m.LParam = (IntPtr) 4;
                DefWndProc(ref m);
                e.Graphics.ReleaseHdc(m.WParam);
            }
            base.OnPaint(e);
        }

        [DebuggerStepThrough]
        protected override void OnLayout(LayoutEventArgs levent)
        {
            if (SwLayout == StatusWindowLayout.None)
            {
                return;
            }
            // Widths are recomputed only when the bounds changed and the client area has a size;
            // in None there are no layout columns to size.
            if (!ClientSize.IsEmpty)
            {
                if (levent.AffectedProperty == "Bounds")
                {
                    CalculateNewSizes();
                }
            }
            base.OnLayout(levent);
        }

        [DebuggerStepThrough]
        protected override void InitLayout()
        {
            base.InitLayout();
            // Designer-made columns map by count: 3 to TwoColumn, 4 to ThreeColumn, anything else
            // to None.
            if (Columns.Count == 3 || Columns.Count == 4)
            {
                SwLayout = (StatusWindowLayout) Columns.Count;
            } else
            {
                SwLayout = StatusWindowLayout.None;
            }
        }

        //--Helper  functions------

        private delegate int InsertNewRowCallback(ListViewItem lvi, bool ensureVisible = false);

        [DebuggerStepThrough]
        private int InsertNewRow(ListViewItem lvi, bool ensureVisible = false)
        {
            if (InvokeRequired)
            {
                // They may ask me to call a function, so I'll call myself.
                var d = new InsertNewRowCallback(InsertNewRow);
                var result = BeginInvoke(d, new object[] {lvi, ensureVisible});

                // If i don't sleep, the listbox messes up.
                // Makes no sense to me either.  
                Thread.Sleep(0);

                // Get the return value out of the call.
                return (int) EndInvoke(result);
            }
            // The returned index is that of the added row, which is always the last;
            // BeginUpdate/EndUpdate keep the list from redrawing mid-change.
            lock (_itemLock)
            {
                BeginUpdate();
                Items.Add(lvi);
                if (ensureVisible)
                {
                    EnsureVisible(Items.Count - 1);
                }
                EndUpdate();
                return Items.Count - 1;
            }
        }

        [DebuggerStepThrough]
        private void ReplaceRow(ListViewItem lvi, int row)
        {
            if (InvokeRequired)
            {
                // They may ask me to call a function, so I'll call myself.
                MethodInvoker d = () => ReplaceRow(lvi, row);
                var result = BeginInvoke(d);

                // If i don't sleep, the listbox messes up.
                // Makes no sense to me either.  
                Thread.Sleep(0);

                // Wait for the call to finish.
                EndInvoke(result);
                return;
            }
            lock (_itemLock)
            {
                BeginUpdate();
                // row must be an existing index; the new item takes the old one's place.
                Items[row] = lvi;
                EndUpdate();
            }
        }

        [DebuggerStepThrough]
        private void UpdateColumnText(string text, int col, int row)
        {
            if (InvokeRequired)
            {
                // They may ask me to call a function, so I'll call myself.
                MethodInvoker d = () => UpdateColumnText(text, col, row);
                var result = BeginInvoke(d);

                // If i don't sleep, the ListView messes up.
                // Makes no sense to me either.  
                Thread.Sleep(0);

                // Wait for the call to finish.
                EndInvoke(result);
                return;
            }
            // A negative row, such as the -1 InsertTask returns outside TwoColumn, is ignored.
            if (row >= 0)
            {
                lock (_itemLock)
                {
                    BeginUpdate();
                    // col must exist in that row; rows built by this control have one subitem per
                    // column.
                    Items[row].SubItems[col].Text = text;
                    EndUpdate();
                    Logger.Trace("DbListView: Row {0} column {1} set to \"{2}\".", row, col, text);
                }
            }
        }

        [DebuggerStepThrough]
        private void InsertNewOrderedRow(ListViewItem lvi)
        {
            if (InvokeRequired)
            {
                // They may ask me to call a function, so I'll call myself.
                Action<ListViewItem> d = InsertNewOrderedRow;
                var result = BeginInvoke(d, new object[] {lvi});

                // If i don't sleep, the listbox messes up.
                // Makes no sense to me either.  
                Thread.Sleep(0);

                // Wait for the call to finish.
                EndInvoke(result);
                return;
            }
            lock (_itemLock)
            {
                BeginUpdate();
                InsertNewException(lvi);
                EndUpdate();
            }
        }

        [DebuggerStepThrough]
        private void InsertNewException(ListViewItem lvi)
        {
            if (Items.Count == 0)
            {
                Items.Add(lvi);
                return;
            }
            // Inserts before the first row whose column 1 text sorts after the new one by
            // culture-aware string.Compare, so rows stay in port order and equal ports keep
            // arrival order; e.g. with COM1 and COM3 present, COM2 goes in at index 1.
            for (var i = 0; i < Items.Count; i++)
            {
                var currentItem = Items[i];
                if (string.Compare(lvi.SubItems[1].Text, currentItem.SubItems[1].Text) < 0)
                {
                    Items.Insert(i, lvi);
                    return;
                }
            }
            Items.Add(lvi);
        }

        [DebuggerStepThrough]
        private void CalculateNewSizes()
        {
            #region Column Size Proportion Calculation

            // Shares come from the current widths: after ChangeLayout all visible columns are 1
            // wide, so the shares are equal, and later calls keep the ratio the columns have then.
            // swScrollWidth takes one pixel off the last column when the columns already fill or
            // overflow the client width.
            var swScrollWidth = 0;
            float totalWidth = 0.0F;
            for (var i = 0; i < Columns.Count; i++)
            {
                totalWidth += Columns[i].Width;
            }
            float c1Proportion = Columns[1].Width/totalWidth;
            float c2Proportion = Columns[2].Width/totalWidth;
            if (totalWidth >= ClientSize.Width)
            {
                swScrollWidth = 1;
            }

            #endregion

            // Example, TwoColumn at widths 0,1,1 in a 400-pixel client: share 0.5 gives column 1
            // 200 pixels, never under 50, and column 2 the remaining 200.
            if (SwLayout == StatusWindowLayout.TwoColumn)
            {
                var c1MinSize = 50;
                Columns[0].Width = 0;
                Columns[1].Width = Math.Max(c1MinSize, (int) (c1Proportion*ClientSize.Width));
                Columns[2].Width = ClientSize.Width - Columns[1].Width - swScrollWidth;
            } else if (SwLayout == StatusWindowLayout.ThreeColumn)
            {
                // Example, widths 0,1,1,1 in a 600-pixel client: column 1 gets max(131, 200),
                // column 2 max(140, 200), and column 3 the remaining 200.
                var c1MinSize = 131;
                Columns[0].Width = 0;
                Columns[1].Width = Math.Max(c1MinSize, (int) (c1Proportion*ClientSize.Width));
                Columns[2].Width = Math.Max(140, (int) (c2Proportion*ClientSize.Width));
                Columns[3].Width = ClientSize.Width - Columns[1].Width - Columns[2].Width - swScrollWidth;
            } else if (StatusWindowLayout.TwoColumnFixed == SwLayout)
            {
                // Cludge for prog panel port/status list.
                Columns[0].Width = 0;
                // Column 1 keeps the fixed 75-pixel _portNameColWidth and column 2 takes the rest.
                Columns[1].Width = _portNameColWidth;
                Columns[2].Width = ClientSize.Width - Columns[1].Width - swScrollWidth;
            }
        }

        //--Callbacks for threading

        /**********************************
         * Functions used to Slim Down Threading Within Lists
         */

        [DebuggerStepThrough]
        public void SafeSetFullRowSelect(bool state)
        {
            // Every exception, including those from marshaling, is swallowed, so the call never
            // reports failure.
            try
            {
                // A disposed control is skipped before InvokeRequired is read.
                if (IsDisposed)
                {
                    return;
                }
                if (InvokeRequired)
                {
                    MethodInvoker d = () => SafeSetFullRowSelect(state);
                    var result = BeginInvoke(d);
                    Thread.Sleep(0);
                    EndInvoke(result);
                } else
                {
                    // The assignment is bracketed as a critical region for the runtime host.
                    Thread.BeginCriticalRegion();
                    FullRowSelect = state;
                    Thread.EndCriticalRegion();
                }
            }
            catch
            {
                /* Swallow exceptions. */
            }
        }

        [DebuggerStepThrough]
        public void SafeClearItems()
        {
            try
            {
                // Same pattern as SafeSetFullRowSelect: skip when disposed, marshal to the UI
                // thread, swallow every exception.
                if (IsDisposed)
                {
                    return;
                }
                if (InvokeRequired)
                {
                    var d = new MethodInvoker(SafeClearItems);
                    var result = BeginInvoke(d);
                    Thread.Sleep(0);
                    EndInvoke(result);
                } else
                {
                    Thread.BeginCriticalRegion();
                    // Clears rows only; columns and SwLayout stay, so inserts keep working
                    // afterwards.
                    Items.Clear();
                    Thread.EndCriticalRegion();
                }
            }
            catch
            {
                /* Swallow exceptions. */
            }
        }

        /// <summary>
        /// NLog logger for this class; row inserts and updates trace here.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
