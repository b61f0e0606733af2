/*
 * Shows the saved user settings in a form and writes them back to Settings.Default when OK is
 * clicked, then closes with DialogResult.OK. The constructor fills every control from
 * Settings.Default. The check box handler lets the folder text box and browse button be used only
 * while the local-directory option is off. OK first compares the three folder-related settings
 * with the controls and only then overwrites and saves, so FirmwareDirectoryChanged is raised only
 * after a save that altered one of them.
 */
using System;
using System.Windows.Forms;
using Updater.Properties;

namespace Updater
{
    /// <summary>
    /// Edits the user settings and saves them on OK.
    /// </summary>
    internal partial class SettingsPanel : Form
    {
        public SettingsPanel(UpdaterConfig config)
        {
            InitializeComponent();
            Icon = config.WindowIcon;

            threadsUpDown.Value = Settings.Default.MaxUserUpdateThreads;
            useLocalDirectoryCheckBox.Checked = Settings.Default.UseLocalDirectory;
            firmwareDirectoryTextBox.Text = Settings.Default.UserFirmwareDirectory;
            scanSubdirectoriesCheckBox.Checked = Settings.Default.ScanFirmwareSubdirectories;
            passiveFtpCheckBox.Checked = Settings.Default.UsePassiveModeFTP;
            streamingCheckBox.Checked = Settings.Default.AllowStreamingMode;
        }

        /// <summary>
        /// Raised after saving when the settings that choose the firmware folder changed.
        /// </summary>
        public event Action FirmwareDirectoryChanged;

        private void UseLocalDirectoryCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            firmwareDirectoryTextBox.Enabled = browseButton.Enabled = !useLocalDirectoryCheckBox.Checked;
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using(var fb = new FolderBrowserDialog())
            {
                // The dialog opens at the folder currently typed, and the text changes only when
                // the user confirms with OK.
                fb.SelectedPath = firmwareDirectoryTextBox.Text;
                if(fb.ShowDialog(this) == DialogResult.OK)
                    firmwareDirectoryTextBox.Text = fb.SelectedPath;
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // This must run before the writes below, which would make every comparison equal. Only
            // the local-directory, folder and subdirectory settings count here; thread count,
            // passive FTP and streaming do not.
            bool directoryChanged = Settings.Default.UseLocalDirectory != useLocalDirectoryCheckBox.Checked ||
                                    Settings.Default.UserFirmwareDirectory != firmwareDirectoryTextBox.Text ||
                                    Settings.Default.ScanFirmwareSubdirectories != scanSubdirectoriesCheckBox.Checked;

            Settings.Default.MaxUserUpdateThreads = threadsUpDown.Value;
            Settings.Default.UseLocalDirectory = useLocalDirectoryCheckBox.Checked;
            Settings.Default.UserFirmwareDirectory = firmwareDirectoryTextBox.Text;
            Settings.Default.ScanFirmwareSubdirectories = scanSubdirectoriesCheckBox.Checked;
            Settings.Default.UsePassiveModeFTP = passiveFtpCheckBox.Checked;
            Settings.Default.AllowStreamingMode = streamingCheckBox.Checked;
            Settings.Default.Save();

            // With no subscriber the event is null, so it is checked before being raised.
            if(directoryChanged && FirmwareDirectoryChanged != null)
                FirmwareDirectoryChanged();

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
