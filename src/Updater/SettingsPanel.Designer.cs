namespace Updater
{
    internal partial class SettingsPanel
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.threadsLabel = new System.Windows.Forms.Label();
            this.threadsUpDown = new System.Windows.Forms.NumericUpDown();
            this.useLocalDirectoryCheckBox = new System.Windows.Forms.CheckBox();
            this.firmwareDirectoryLabel = new System.Windows.Forms.Label();
            this.firmwareDirectoryTextBox = new System.Windows.Forms.TextBox();
            this.browseButton = new System.Windows.Forms.Button();
            this.scanSubdirectoriesCheckBox = new System.Windows.Forms.CheckBox();
            this.passiveFtpCheckBox = new System.Windows.Forms.CheckBox();
            this.streamingCheckBox = new System.Windows.Forms.CheckBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.threadsUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // threadsLabel
            // 
            this.threadsLabel.AutoSize = true;
            this.threadsLabel.Location = new System.Drawing.Point(12, 14);
            this.threadsLabel.Name = "threadsLabel";
            this.threadsLabel.Size = new System.Drawing.Size(160, 13);
            this.threadsLabel.TabIndex = 0;
            this.threadsLabel.Text = "Units updated at the same time:";
            // 
            // threadsUpDown
            // 
            this.threadsUpDown.Location = new System.Drawing.Point(200, 12);
            this.threadsUpDown.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.threadsUpDown.Name = "threadsUpDown";
            this.threadsUpDown.Size = new System.Drawing.Size(60, 21);
            this.threadsUpDown.TabIndex = 1;
            this.threadsUpDown.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            // 
            // useLocalDirectoryCheckBox
            // 
            this.useLocalDirectoryCheckBox.AutoSize = true;
            this.useLocalDirectoryCheckBox.Location = new System.Drawing.Point(15, 44);
            this.useLocalDirectoryCheckBox.Name = "useLocalDirectoryCheckBox";
            this.useLocalDirectoryCheckBox.Size = new System.Drawing.Size(190, 17);
            this.useLocalDirectoryCheckBox.TabIndex = 2;
            this.useLocalDirectoryCheckBox.Text = "Load firmware from the program folder";
            this.useLocalDirectoryCheckBox.UseVisualStyleBackColor = true;
            this.useLocalDirectoryCheckBox.CheckedChanged += new System.EventHandler(this.UseLocalDirectoryCheckBox_CheckedChanged);
            // 
            // firmwareDirectoryLabel
            // 
            this.firmwareDirectoryLabel.AutoSize = true;
            this.firmwareDirectoryLabel.Location = new System.Drawing.Point(12, 71);
            this.firmwareDirectoryLabel.Name = "firmwareDirectoryLabel";
            this.firmwareDirectoryLabel.Size = new System.Drawing.Size(86, 13);
            this.firmwareDirectoryLabel.TabIndex = 3;
            this.firmwareDirectoryLabel.Text = "Firmware folder:";
            // 
            // firmwareDirectoryTextBox
            // 
            this.firmwareDirectoryTextBox.Location = new System.Drawing.Point(15, 87);
            this.firmwareDirectoryTextBox.Name = "firmwareDirectoryTextBox";
            this.firmwareDirectoryTextBox.Size = new System.Drawing.Size(264, 21);
            this.firmwareDirectoryTextBox.TabIndex = 4;
            // 
            // browseButton
            // 
            this.browseButton.Location = new System.Drawing.Point(285, 86);
            this.browseButton.Name = "browseButton";
            this.browseButton.Size = new System.Drawing.Size(27, 23);
            this.browseButton.TabIndex = 5;
            this.browseButton.Text = "...";
            this.browseButton.UseVisualStyleBackColor = true;
            this.browseButton.Click += new System.EventHandler(this.BrowseButton_Click);
            // 
            // scanSubdirectoriesCheckBox
            // 
            this.scanSubdirectoriesCheckBox.AutoSize = true;
            this.scanSubdirectoriesCheckBox.Location = new System.Drawing.Point(15, 116);
            this.scanSubdirectoriesCheckBox.Name = "scanSubdirectoriesCheckBox";
            this.scanSubdirectoriesCheckBox.Size = new System.Drawing.Size(100, 17);
            this.scanSubdirectoriesCheckBox.TabIndex = 6;
            this.scanSubdirectoriesCheckBox.Text = "Scan subfolders";
            this.scanSubdirectoriesCheckBox.UseVisualStyleBackColor = true;
            // 
            // passiveFtpCheckBox
            // 
            this.passiveFtpCheckBox.AutoSize = true;
            this.passiveFtpCheckBox.Location = new System.Drawing.Point(15, 146);
            this.passiveFtpCheckBox.Name = "passiveFtpCheckBox";
            this.passiveFtpCheckBox.Size = new System.Drawing.Size(130, 17);
            this.passiveFtpCheckBox.TabIndex = 7;
            this.passiveFtpCheckBox.Text = "Use passive mode FTP";
            this.passiveFtpCheckBox.UseVisualStyleBackColor = true;
            // 
            // streamingCheckBox
            // 
            this.streamingCheckBox.AutoSize = true;
            this.streamingCheckBox.Location = new System.Drawing.Point(15, 169);
            this.streamingCheckBox.Name = "streamingCheckBox";
            this.streamingCheckBox.Size = new System.Drawing.Size(130, 17);
            this.streamingCheckBox.TabIndex = 8;
            this.streamingCheckBox.Text = "Allow streaming mode";
            this.streamingCheckBox.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(156, 200);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 9;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.OkButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(237, 200);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 10;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // SettingsPanel
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(324, 235);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.streamingCheckBox);
            this.Controls.Add(this.passiveFtpCheckBox);
            this.Controls.Add(this.scanSubdirectoriesCheckBox);
            this.Controls.Add(this.browseButton);
            this.Controls.Add(this.firmwareDirectoryTextBox);
            this.Controls.Add(this.firmwareDirectoryLabel);
            this.Controls.Add(this.useLocalDirectoryCheckBox);
            this.Controls.Add(this.threadsUpDown);
            this.Controls.Add(this.threadsLabel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingsPanel";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Settings";
            ((System.ComponentModel.ISupportInitialize)(this.threadsUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label threadsLabel;
        private System.Windows.Forms.NumericUpDown threadsUpDown;
        private System.Windows.Forms.CheckBox useLocalDirectoryCheckBox;
        private System.Windows.Forms.Label firmwareDirectoryLabel;
        private System.Windows.Forms.TextBox firmwareDirectoryTextBox;
        private System.Windows.Forms.Button browseButton;
        private System.Windows.Forms.CheckBox scanSubdirectoriesCheckBox;
        private System.Windows.Forms.CheckBox passiveFtpCheckBox;
        private System.Windows.Forms.CheckBox streamingCheckBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
