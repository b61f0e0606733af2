using System;
using System.Drawing;
using System.Windows.Forms;
using GALVITEC.Controls;

namespace GarsaRel
{
    internal partial class ExceptionForm : Form
    {
        /// <summary>
        /// Layout constants in pixels. The minimum width and height match the designer's
        /// MinimumSize, so changing one means changing both.
        /// </summary>
        const int TxtToButtonSpacing = 16;
        const int BtnToDetailSpacing = 10;
        const int FrmMinWidth = 300;             // FrmMinimumSize.Width = 300
        const int FrmDtlMinWidth = 480;          // Expanded to at least show out the details buttons
        const int FrmMinHeight = 145;            // FrmMinimumSize.Height = 145
        const int FrmDtlHeight = 300;            // Raw target amount to expand for the details

        /// <summary>
        /// These four sizes are computed once in CalculateFormSizes and reused by the Details
        /// toggle, so later text changes do not resize the form.
        /// </summary>
        private int _frmWidth;                   // Width of form when details button is hidden
        private int _frmDtlWidth;                // Width of form when detials button is shown
        private int _frmHeight;                  // Height of form when details button is hidden
        private int _frmDtlHeight;               // Height of form when details button is shown


        /// <summary>
        /// internal constructor for form
        /// </summary>
        internal ExceptionForm(string title, ExceptionManager.ErrorType errType, Exception exc)
        {
            // InitializeComponent must run first, because every later step writes to designer
            // controls and CalculateFormSizes measures them.
            InitializeComponent();

            if (errType == ExceptionManager.ErrorType.Informational)
                ErrorIconPictureBox.Image = SystemIcons.Information.ToBitmap();
            else
                ErrorIconPictureBox.Image = SystemIcons.Error.ToBitmap();

            if (!string.IsNullOrEmpty(title))
                Text = title;

            // The first open form is taken as the application's main window so this window uses
            // its icon. When no form is open, or this form is the first one, the designer icon
            // stays.
            if (Application.OpenForms.Count > 0 && Application.OpenForms[0] != this)
                this.Icon = Application.OpenForms[0].Icon;

            ErrorTypeLabel.Text = ExceptionManager.ErrorString(errType);
            // exc must not be null, because its Message is read here without a check.
            ExcTextLabel.Text = exc.Message;

            // Walks the InnerException chain. The outer message is already shown in the label, so
            // only inner messages are written, each followed by a separator and its stack trace.
            // For example, two nested exceptions give one block for the outer stack trace and one
            // block with the inner message and its stack trace.
            var innerExc = exc;
            var builder = new System.Text.StringBuilder();
            while (innerExc != null)
            {
                if (innerExc != exc)
                {
                    builder.AppendLine();
                    builder.AppendLine(innerExc.Message);
                }
                builder.AppendLine("--------------------");
                builder.AppendLine(innerExc.StackTrace);
                builder.AppendLine();
                innerExc = innerExc.InnerException;
            }

            ExcDetailTextBox.Text = builder.ToString();

            // Sizes are calculated after the label text is set, because the measurement uses
            // ExcTextLabel.Text. The form then starts collapsed with the details hidden.
            CalculateFormSizes();
            Size = new System.Drawing.Size(_frmWidth, _frmHeight);
            ExcDetailTextBox.Hide();
        }


        /// <summary>
        /// Constructor displays a small window with exception header, text, and details.
        /// </summary>
        /// <param name="title">Window title</param>
        /// <param name="errType">Error Type</param>
        /// <param name="excText">Message to display.  To add new lines simply add a "\n" or "\r\n".</param>
        /// <param name="excDetail">Details for checkpoint, method, stack trace, thank you.</param>
        public ExceptionForm(string title, ExceptionManager.ErrorType errType, string excText, string excDetail, bool showCancel = false, bool excLogged = false) 
        {
            InitializeComponent();

            if (errType == ExceptionManager.ErrorType.Informational)
                ErrorIconPictureBox.Image = SystemIcons.Information.ToBitmap();
            else
                ErrorIconPictureBox.Image = SystemIcons.Error.ToBitmap();

            if (!String.IsNullOrEmpty(title))
                Text = title;

            if (Application.OpenForms.Count > 0 && Application.OpenForms[0] != this)
                Icon = Application.OpenForms[0].Icon;

            if (showCancel)
            {
                _cancelButton.SafeSetVisible(true);
                _cancelButton.SafeSetEnabled(true);
            }

            // When there are no details the Details button is removed, and excDetail becomes empty
            // so that the text box format and the log call never receive null.
            if (String.IsNullOrEmpty(excDetail))
            {
                _showHideDetailsButton.SafeSetVisible(false);
                _showHideDetailsButton.SafeSetEnabled(false);
                excDetail = String.Empty;
            }

            ErrorTypeLabel.Text = ExceptionManager.ErrorString(errType);
            ExcTextLabel.Text = excText;
            ExcDetailTextBox.Text = String.Format("{0}\r\n--------------------\r\n{1}", excText, excDetail);

            CalculateFormSizes();
            Size = new System.Drawing.Size(_frmWidth, _frmHeight);
            ExcDetailTextBox.Hide();

            // Callers that have already logged pass excLogged so the same error is not written
            // twice. The list form does this when it reopens an entry.
            if (!excLogged)
            {
                ExceptionManager.LogException(errType, excText, excDetail);
            }
        }

        /// <summary>
        /// Returns the DialogResult for the Cancel or Close button.  Normal behavior returns DialogResult.None.
        /// </summary>
        public DialogResult AltDialogResult { get; private set; }

        /// <summary>
        /// Toggles the visibilty of the Details section.
        /// </summary>
        private void ShowHideDetailsButton_Click(object sender, EventArgs e)
        {
            // The button caption is the only toggle state. Any caption other than "Details" is
            // taken to mean the pane is open.
            if (_showHideDetailsButton.Text.Equals("Details"))
            {
                Size = new System.Drawing.Size(_frmDtlWidth, _frmDtlHeight);
                ExcDetailTextBox.Show();
                _showHideDetailsButton.Text = "Hide";
            }
            else
            {
                Size = new System.Drawing.Size(_frmWidth, _frmHeight);
                ExcDetailTextBox.Hide();
                _showHideDetailsButton.Text = "Details";
            }
        }

        /// <summary>
        /// Closes the window.
        /// </summary>
        private void CloseButton_Click(object sender, EventArgs e)
        {
            // A form shown as a dialog is closed, which ends the dialog and gives its owner back.
            // Otherwise the close button only hides the window, so the instance can be shown again
            // from the error list.
            if (Modal)
                Close();
            else
                this.Hide();
        }

        /// <summary>
        /// Hide the form if it is closed by the user and not by the ExceptionManager, unless it is a dialog.
        /// </summary>
        private void ExceptionForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A user close of a form not shown as a dialog is turned into a hide so the form
            // survives for reuse. A dialog closes, and other close reasons, such as the list form
            // closing it, still dispose of it.
            if (e.CloseReason == CloseReason.UserClosing && !Modal)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        /// <summary>
        /// Set the default return result
        /// </summary>
        private void ExceptionForm_Load(object sender, EventArgs e)
        {
            // AltDialogResult is reset on each first load. It becomes Cancel only through the
            // cancel button.
            AltDialogResult = System.Windows.Forms.DialogResult.None;
        }

        /// <summary>
        /// Set the dialog return result to cancel.
        /// </summary>
        private void CancelButton_Click(object sender, EventArgs e)
        {
            AltDialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Calculate reasonable form sizes based on text and screen size.
        /// </summary>
        private void CalculateFormSizes()
        {
            // Get maximum sizes of form.
            var screen = new System.Drawing.Rectangle(SystemInformation.VirtualScreen.Location, SystemInformation.PrimaryMonitorSize);
            // The width is capped at half of the primary monitor and the height at three quarters.
            // For example, on a 1920x1080 screen that gives at most 960x810.
            var maxWidth = screen.Width / 2;
            var maxHeight = screen.Height * 3 / 4;

            int borderHeight = 0;
            int borderWidth = 0;
            // MeasureString returns floating point sizes, which are rounded before they are used
            // in the integer layout.
            SizeF labelSize;
            using (var graphics = CreateGraphics())
                labelSize = graphics.MeasureString(ExcTextLabel.Text, this.Font);

            /* Add manual calcs due to Anchors making designer code calcs useless.  */
            var clientRec = RectangleToScreen(this.ClientRectangle);
            // The border size is the difference between the outer bounds and the client area. It
            // is added so the target sizes cover the whole window, not just the client area.
            borderWidth = this.Bounds.Width - clientRec.Width;
            borderHeight = this.Bounds.Height - clientRec.Height;

            // Calculate initial width
            _frmWidth = 2 * ExcTextLabel.Location.X + (int)Math.Round(labelSize.Width, 0) + borderWidth;
            // The label width is padded by its left offset on both sides. The result is clamped to
            // the minimum first and then to the screen maximum, so the screen cap wins on small
            // displays.
            if (_frmWidth < FrmMinWidth)
                _frmWidth = FrmMinWidth;
            if (maxWidth < _frmWidth)
                _frmWidth = maxWidth;

            // Calculate initial height
            _frmHeight = ExcTextLabel.Location.Y + (int)Math.Round(labelSize.Height, 0) + TxtToButtonSpacing + _showHideDetailsButton.Size.Height + BtnToDetailSpacing + borderHeight;
            // The collapsed height is the label bottom, then the gap, then the button, then the
            // bottom gap. It is clamped the same way, with the screen cap winning.
            if (_frmHeight < FrmMinHeight)
                _frmHeight = FrmMinHeight;
            if (maxHeight < _frmHeight)
                _frmHeight = maxHeight;

            // Detail width
            if (_frmWidth < FrmDtlMinWidth)
                _frmDtlWidth = FrmDtlMinWidth;
            else
                _frmDtlWidth = _frmWidth;

            // Details height
            _frmDtlHeight = _frmHeight + FrmDtlHeight;
            // The expanded form is 300 taller than the collapsed one but never exceeds the screen
            // cap. On a small screen the details pane can therefore get little or no extra room.
            if (maxHeight < _frmDtlHeight)
                _frmDtlHeight = maxHeight;

            // Adjust button locations
            _showHideDetailsButton.Location = new System.Drawing.Point(_showHideDetailsButton.Location.X, ExcTextLabel.Location.Y + (int)Math.Round(labelSize.Height, 0) + TxtToButtonSpacing);
            _closeButton.Location = new System.Drawing.Point(_closeButton.Location.X, ExcTextLabel.Location.Y + (int)Math.Round(labelSize.Height, 0) + TxtToButtonSpacing);
            _cancelButton.Location = new System.Drawing.Point(_cancelButton.Location.X, ExcTextLabel.Location.Y + (int)Math.Round(labelSize.Height, 0) + TxtToButtonSpacing);
        }
    }
}
