namespace GarsaRel
{
    internal partial class ExceptionForm
    {
        /// <summary>
        /// Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Bereinigung aller verwendeten Ressourcen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung.
        /// Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.ErrorIconPictureBox = new System.Windows.Forms.PictureBox();
            this.ErrorTypeLabel = new System.Windows.Forms.Label();
            this.ExcTextLabel = new System.Windows.Forms.Label();
            this._closeButton = new System.Windows.Forms.Button();
            this._showHideDetailsButton = new System.Windows.Forms.Button();
            this.ExcDetailTextBox = new System.Windows.Forms.TextBox();
            this._cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorIconPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // ErrorIconPictureBox
            // 
            this.ErrorIconPictureBox.Location = new System.Drawing.Point(12, 12);
            this.ErrorIconPictureBox.Name = "ErrorIconPictureBox";
            this.ErrorIconPictureBox.Size = new System.Drawing.Size(35, 35);
            this.ErrorIconPictureBox.TabIndex = 0;
            this.ErrorIconPictureBox.TabStop = false;
            // 
            // ErrorTypeLabel
            // 
            this.ErrorTypeLabel.AutoSize = true;
            this.ErrorTypeLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.ErrorTypeLabel.Location = new System.Drawing.Point(53, 23);
            this.ErrorTypeLabel.Name = "ErrorTypeLabel";
            this.ErrorTypeLabel.Size = new System.Drawing.Size(66, 13);
            this.ErrorTypeLabel.TabIndex = 1;
            this.ErrorTypeLabel.Text = "Error Type";
            // 
            // ExcTextLabel
            // 
            this.ExcTextLabel.AutoSize = true;
            this.ExcTextLabel.Location = new System.Drawing.Point(26, 60);
            this.ExcTextLabel.Name = "ExcTextLabel";
            this.ExcTextLabel.Size = new System.Drawing.Size(117, 13);
            this.ExcTextLabel.TabIndex = 2;
            this.ExcTextLabel.Text = "Error text goes here...";
            // 
            // _closeButton
            // 
            this._closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._closeButton.Location = new System.Drawing.Point(385, 84);
            this._closeButton.Name = "_closeButton";
            this._closeButton.Size = new System.Drawing.Size(75, 23);
            this._closeButton.TabIndex = 3;
            this._closeButton.Text = "Close";
            this._closeButton.UseVisualStyleBackColor = true;
            this._closeButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // _showHideDetailsButton
            // 
            this._showHideDetailsButton.Location = new System.Drawing.Point(12, 84);
            this._showHideDetailsButton.Name = "_showHideDetailsButton";
            this._showHideDetailsButton.Size = new System.Drawing.Size(75, 23);
            this._showHideDetailsButton.TabIndex = 4;
            this._showHideDetailsButton.Text = "Details";
            this._showHideDetailsButton.UseVisualStyleBackColor = true;
            this._showHideDetailsButton.Click += new System.EventHandler(this.ShowHideDetailsButton_Click);
            // 
            // ExcDetailTextBox
            // 
            this.ExcDetailTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ExcDetailTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.ExcDetailTextBox.Location = new System.Drawing.Point(12, 124);
            this.ExcDetailTextBox.Multiline = true;
            this.ExcDetailTextBox.Name = "ExcDetailTextBox";
            this.ExcDetailTextBox.ReadOnly = true;
            this.ExcDetailTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.ExcDetailTextBox.Size = new System.Drawing.Size(448, 285);
            this.ExcDetailTextBox.TabIndex = 5;
            // 
            // _cancelButton
            // 
            this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._cancelButton.Enabled = false;
            this._cancelButton.Location = new System.Drawing.Point(304, 83);
            this._cancelButton.Name = "_cancelButton";
            this._cancelButton.Size = new System.Drawing.Size(75, 23);
            this._cancelButton.TabIndex = 6;
            this._cancelButton.Text = "Cancel";
            this._cancelButton.UseVisualStyleBackColor = true;
            this._cancelButton.Visible = false;
            this._cancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ExceptionForm
            // 
            this.AcceptButton = this._closeButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this._cancelButton;
            this.ClientSize = new System.Drawing.Size(472, 421);
            this.Controls.Add(this._cancelButton);
            this.Controls.Add(this.ExcDetailTextBox);
            this.Controls.Add(this._showHideDetailsButton);
            this.Controls.Add(this._closeButton);
            this.Controls.Add(this.ExcTextLabel);
            this.Controls.Add(this.ErrorTypeLabel);
            this.Controls.Add(this.ErrorIconPictureBox);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MinimumSize = new System.Drawing.Size(300, 145);
            this.Name = "ExceptionForm";
            this.Text = "NGTest Error";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExceptionForm_FormClosing);
            this.Load += new System.EventHandler(this.ExceptionForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.ErrorIconPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.PictureBox ErrorIconPictureBox;
        private System.Windows.Forms.Label ErrorTypeLabel;
        private System.Windows.Forms.Label ExcTextLabel;
        private System.Windows.Forms.Button _closeButton;
        private System.Windows.Forms.Button _showHideDetailsButton;
        private System.Windows.Forms.TextBox ExcDetailTextBox;
        private System.Windows.Forms.Button _cancelButton;

    }
}
