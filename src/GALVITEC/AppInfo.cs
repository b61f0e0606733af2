/*
 * Holds the fixed details an application presents about itself (titles, name, version, logo and
 * window icon), set once in the constructor. It also holds a help file path built from the title,
 * and an Options object that starts null and is the only settable property.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.Drawing;
using GALVITEC.Properties;

namespace GALVITEC {
  internal class AppInfo {

    public AppInfo(string appTitle, string aboutMenuTitle, string appName, string appVersion, Image logo, Icon windowIcon) {
      AppTitle = appTitle;
      AboutMenuTitle = aboutMenuTitle;
      Name = appName;
      Version = appVersion;
      Logo = logo;
      WindowIcon = windowIcon;
      Options = null;

      // The help path is plain concatenation with no separator added: for title "Tool" it is the
      // startup folder, then Resources.HelpPath, then "Tool.", then Resources.HelpFileExt.
      var sb = new StringBuilder(Application.StartupPath);
      sb.Append(Resources.HelpPath);
      sb.Append(appTitle);
      sb.Append(".");
      sb.Append(Resources.HelpFileExt);
      AppHelp = sb.ToString();
    }

    public Icon WindowIcon { get; private set; }

    public Image Logo { get; private set; }

    public string AppTitle { get; private set; }

    public string AboutMenuTitle { get; private set; }

    public string AppHelp { get; private set; }

    public string Version { get; private set; }

    public string Name { get; private set; }
    
    public Object Options { get; set; }
  }
}
