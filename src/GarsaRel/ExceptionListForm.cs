using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GarsaRel
{
    internal partial class ExceptionListForm : Form
    {
        private int _nextID;
        private readonly Dictionary<int, ExceptionForm> _exceptionForms;
        private readonly List<ExceptionData> _exceptionList = new List<ExceptionData>();

        /// <summary>
        /// The click count is recorded on MouseDown and acted on at MouseUp, because MouseUp events
        /// do not report the double click.
        /// </summary>
        private bool _nextMouseUpIsDouble; // Indicate that the next MouseUp should be counted as a double clicked

        public ExceptionListForm()
        {
            InitializeComponent();

            InitializeListView();
            _exceptionList.Clear();

            _nextID = 0;
            _exceptionForms = new Dictionary<int, ExceptionForm>();

            if (Application.OpenForms.Count > 0 && Application.OpenForms[0] != this)
                Icon = Application.OpenForms[0].Icon;
        }

        private void ExceptionListWindow_MouseDown(object sender, MouseEventArgs e)
        {
            // Save whether this is a double click.
            _nextMouseUpIsDouble = (e.Clicks == 2);
        }

        private void ExceptionListWindow_MouseUp(object sender, MouseEventArgs e)
        {
            // Check if an item was hit sometimes not
            ListViewItem item = ExceptionListWindow.HitTest(e.Location).Item;

            // If no items was hit, break out
            if (item == null)
                return;

            // Automatically switch to the exception window
            if (_nextMouseUpIsDouble)
            {
                // The item ID is in the hidden first column
                string idText = item.SubItems[0].Text;
                // An empty ID means the row is not an error entry, so it is ignored; an error
                // added without a port name has an ID too.
                if (0 < idText.Length)
                {
                    // Lookup the item ID
                    var id = Int32.Parse(idText);

                    // Attempt to show the exception form associated with this entry
                    if (_exceptionForms.ContainsKey(id))
                    {
                        // Get the form
                        var exceptionForm = _exceptionForms[id];

                        // Ensure the form is good
                        if (exceptionForm != null && !exceptionForm.IsDisposed)
                        {
                            exceptionForm.Show();
                            // TopMost and Select bring a window that may be hidden or buried back
                            // to the front.
                            exceptionForm.TopMost = true;
                            exceptionForm.Select();
                            return;
                        }

                        MessageBox.Show("Error loading exception window, please notify engineering.");
                    }
                    else
                    {
                        // Not found, so recreate
                        ShowExceptionForm(_exceptionList.Find(p => p.Id == id));
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private void CloseAllButton_Click(object sender, EventArgs e)
        {
            // Hide all dependent forms
            foreach (var entry in _exceptionForms)
            {
                // Error windows are only hidden, so they can still be reopened from the list.
                entry.Value.Hide();
            }

            // Hide our self
            Hide();
        }

        private void ExceptionListForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Close ALL forms
            foreach (var entry in _exceptionForms)
            {
                var form = entry.Value;

                // Closing the list form closes and disposes every error window it created. Their
                // FormClosing handler does not cancel this, because the close reason is not
                // UserClosing.
                form.Close();
                form.Dispose();
            }
        }

        /// <summary>
        /// Adds an exception text to the list
        /// </summary>
        public void AddExceptionToList(string portName, ExceptionManager.ErrorType errType, string excText, string excDetail)
        {
            // Get the id and increment
            var id = _nextID++;

            // Add to internal data list
            var excData = new ExceptionData
            {
                Id = id, 
                PortName = portName, 
                ErrType = errType, 
                Text = excText, 
                Detail = excDetail
            };

            _exceptionList.Add(excData);

            // Add it to the display
            ExceptionListWindow.InsertException(id.ToString(), portName, excText);
        }

        #region Internal structures

        private class ExceptionData
        {
            internal int Id { get; set; }
            internal string PortName { get; set; }
            internal ExceptionManager.ErrorType ErrType { get; set; }
            internal string Text { get; set; }
            internal string Detail { get; set; }
        }

        #endregion

        #region Private Methods

        private void InitializeListView()
        {
            var items = new List<string>(2) { "Port Name", "Exception Text" };

            ExceptionListWindow.ChangeLayout(GALVITEC.Controls.DbListView.StatusWindowLayout.TwoColumnFixed, items);
        }

        private void ShowExceptionForm(ExceptionData excData)
        {
            // Create it
            var exceptionForm = new ExceptionForm(String.Format("{0} Error", excData.PortName), excData.ErrType, excData.Text, excData.Detail, false, true);

            // Save it
            _exceptionForms.Add(excData.Id, exceptionForm);

            // Show it
            exceptionForm.Show();
        }

        #endregion
    }
}
