/*
 * The dialog splits the typed text into addresses and parses each one with IPFile.ParseAddress,
 * using the form's port and HTTPS choice. Each address is paired with its own credential list,
 * which holds the typed user and password or nothing. The first bad address shows an error box and
 * stops the add. Otherwise the whole list, the progress bar and the cancel event go to the
 * AddMultipleIPs subscribers, and the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using DorteVel.Collections.Generic;
using RenroTor;

namespace Updater
{
    /// <summary>
    /// Shape of UpdaterMainWindow.AddMultipleIPs: adds the locations as units and returns how many
    /// were added.
    /// </summary>
    internal delegate int AddMultipleIPsHandler(IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ips,
        ProgressBar p, ManualResetEvent cancel);

    /// <summary>
    /// Lets the user type several unit addresses, one a line, with the port, protocol and the
    /// credential they share.
    /// </summary>
    internal partial class IPEntry : Form
    {
        /// <summary>
        /// Starts unsignalled, and the same event is passed on every add.
        /// </summary>
        private readonly ManualResetEvent _cancel = new ManualResetEvent(false);

        public IPEntry(UpdaterConfig config)
        {
            InitializeComponent();
            Icon = config.WindowIcon;
        }

        public event AddMultipleIPsHandler AddMultipleIPs;

        private void HttpsCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // The port follows the protocol while it is still the other protocol's default.
            if(httpsCheckBox.Checked && portUpDown.Value == NetworkLocation.DefaultHttpPort)
                portUpDown.Value = NetworkLocation.DefaultHttpsPort;
            else if(!httpsCheckBox.Checked && portUpDown.Value == NetworkLocation.DefaultHttpsPort)
                portUpDown.Value = NetworkLocation.DefaultHttpPort;
        }

        private void AddButton_Click(object sender, EventArgs e)
        {
            var ips = new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>();
            // Commas also separate addresses. A "\r\n" pair leaves an empty piece that
            // RemoveEmptyEntries drops, so "a,b\r\nc" gives a, b and c.
            string[] addresses = addressesTextBox.Text.Split(new[] {'\r', '\n', ','}, StringSplitOptions.RemoveEmptyEntries);

            foreach(string entry in addresses)
            {
                string address = entry.Trim();
                // A piece made only of spaces is empty after Trim and is skipped.
                if(address.Length == 0)
                    continue;

                // An address's own ":port" overrides the form's port, and a "(s)" prefix forces
                // HTTPS.
                NetworkLocation location = IPFile.ParseAddress(address, (int)portUpDown.Value, httpsCheckBox.Checked);
                if(location == null)
                {
                    MessageBox.Show(String.Format("\"{0}\" is not a valid address.", address), "Add IPs",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Each location gets a separate list, so later edits to one unit's credentials
                // leave the others alone. An empty user name gives an empty list.
                var credentials = new List<NetworkCredential>();
                if(userTextBox.Text.Length > 0)
                    credentials.Add(new NetworkCredential(userTextBox.Text, passwordTextBox.Text));
                ips.Add(new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(location, credentials));
            }

            // This is reached when the text held only separators or spaces.
            if(ips.Count == 0)
            {
                MessageBox.Show("Enter at least one address.", "Add IPs", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            addProgressBar.Maximum = ips.Count;
            addProgressBar.Value = 0;
            // The handler's returned count is ignored, and the dialog still closes with OK when
            // nothing is subscribed.
            if(AddMultipleIPs != null)
                AddMultipleIPs(ips, addProgressBar, _cancel);

            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
