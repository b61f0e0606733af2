using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using FenvaRex.Devices;
using RenroTor;

namespace Updater
{
    /// <summary>
    /// Lists units with their credential counts and lets the user pick one of a unit's credentials,
    /// or type a new one, as the single credential the selected units keep.
    /// </summary>
    internal partial class MultiCredentialsForm : Form
    {
        private readonly List<GDevice> _devices;

        public MultiCredentialsForm(List<GDevice> devices, UpdaterConfig config)
        {
            InitializeComponent();
            Icon = config.WindowIcon;
            _devices = devices;
        }

        /// <summary>
        /// The window also opens this dialog from a worker thread; it is then shown on the thread of
        /// the application's main form, which owns it.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            Form owner = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if(owner != null && owner.InvokeRequired)
                return (DialogResult)owner.Invoke(new Func<DialogResult>(() => ShowDialog(owner)));
            return base.ShowDialog();
        }

        private void MultiCredentialsForm_Load(object sender, EventArgs e)
        {
            unitList.InsertDeviceIps(_devices.Select(d => d.StatusInfo).ToList());
            if(unitList.Items.Count > 0)
                unitList.Items[0].Selected = true;
        }

        private void UnitList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Offers every distinct credential of the selected units.
            var credentials = new List<NetworkCredential>();
            foreach(int i in unitList.SelectedIndices)
                credentials.AddRange(_devices[i].Credentials.Where(c => !credentials.ContainsValue(c)));

            credentialBox.Items.Clear();
            credentialBox.Items.AddRange(credentials.ToArray<object>());
            if(credentialBox.Items.Count > 0)
                credentialBox.SelectedIndex = 0;
            else
                passwordTextBox.Text = credentialBox.Text = "";
        }

        private void CredentialBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            var credential = credentialBox.SelectedItem as NetworkCredential;
            if(credential != null)
                passwordTextBox.Text = credential.Password;
        }

        private void ApplyButton_Click(object sender, EventArgs e)
        {
            // An empty user name leaves the selected units without credentials.
            foreach(int i in unitList.SelectedIndices)
            {
                _devices[i].Credentials = new List<NetworkCredential>();
                if(credentialBox.Text.Length > 0)
                    _devices[i].Credentials.Add(new NetworkCredential(credentialBox.Text, passwordTextBox.Text));
                unitList.SetStatus(i, _devices[i].StatusInfo.CredentialsCountString);
            }
        }
    }
}
