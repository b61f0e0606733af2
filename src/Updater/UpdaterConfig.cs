using System.Drawing;
using System.Windows.Forms;
using GALVITEC;

namespace Updater
{
    /// <summary>
    /// Identity of the updater window: titles, logo and icon, with the product's own name and
    /// version.
    /// </summary>
    internal class UpdaterConfig : AppInfo
    {
        public UpdaterConfig(string appTitle, string aboutMenuTitle, Image logo, Icon windowIcon)
            : base(appTitle, aboutMenuTitle, Application.ProductName, Application.ProductVersion, logo, windowIcon)
        {
        }
    }
}
