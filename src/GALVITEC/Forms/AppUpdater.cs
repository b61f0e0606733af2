using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using DorteVel;

namespace GALVITEC.Forms
{
    /// <summary>
    /// Checks the update location for a newer version of the program. The location is the URL
    /// (http or file) of a text file that holds the newest version number, such as "1.2.0".
    /// </summary>
    internal static class AppUpdater
    {
        private static string UpdateLocation
        {
            get { return global::Updater.Properties.Settings.Default.UpdateLocation; }
        }

        /// <summary>
        /// Removes the update items (the "Check for updates" item and its separator) from the menu
        /// when no update location is set.
        /// </summary>
        public static void SetUpdateMenuItemState(ToolStripMenuItem menu, List<ToolStripItem> items)
        {
            if (!string.IsNullOrEmpty(UpdateLocation))
            {
                return;
            }
            foreach (ToolStripItem item in items)
            {
                menu.DropDownItems.Remove(item);
            }
        }

        /// <summary>
        /// Tells the user whether a newer version than the running one is available.
        /// </summary>
        public static void CheckForUpdate(string title)
        {
            Version version = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            var running = new VersionNumber(version.Major, version.Minor, version.Build, false);
            VersionNumber newer;
            try
            {
                newer = FindNewerVersion(UpdateLocation, running);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to check for updates: " + ex.Message, title,
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (newer != null)
            {
                MessageBox.Show(string.Format("{0} is available. This is {1}.", newer, running), title,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            } else
            {
                MessageBox.Show(string.Format("{0} is the newest version.", running), title,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Reads the newest version from the location; returns it when it is newer than running,
        /// otherwise null.
        /// </summary>
        internal static VersionNumber FindNewerVersion(string location, VersionNumber running)
        {
            string text;
            using (var client = new WebClient())
            {
                text = client.DownloadString(location);
            }
            var newest = new VersionNumber(text.Trim());
            return newest > running ? newest : null;
        }
    }
}
