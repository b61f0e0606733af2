using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using GarsaRel;

namespace GALVITEC.Forms
{
    /// <summary>
    /// About box showing the entry assembly's title, version and copyright beside the given logo.
    /// </summary>
    internal partial class StandardAboutBox : Form
    {
        /// <param name="logo">Picture shown on the left.</param>
        /// <param name="icon">Window icon.</param>
        /// <param name="description">Further text shown below the copyright; may be null.</param>
        internal StandardAboutBox(Image logo, Icon icon, string description)
        {
            InitializeComponent();

            // The entry assembly is the program; a host without one (such as a test runner) falls
            // back to this assembly.
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var copyrightAttribute = (AssemblyCopyrightAttribute) assembly.GetCustomAttribute(typeof(AssemblyCopyrightAttribute));
            string title = AssemblyInfo.AssemblyTitle;

            Text = "About " + title;
            Icon = icon;
            logoPictureBox.Image = logo;
            titleLabel.Text = title;
            versionLabel.Text = "Version " + assembly.GetName().Version;
            copyrightLabel.Text = copyrightAttribute != null ? copyrightAttribute.Copyright : string.Empty;
            descriptionTextBox.Text = description ?? string.Empty;
        }
    }
}
