using System.Configuration;
using System.Text;
using DorteVel.Properties;

namespace DorteVel
{
  internal static class UserSettings
  {
    /// <summary>
    /// Get or set the user level program setting.
    /// </summary>
    public static ClientSettingsSection User { get; private set; }

    /// <summary>
    /// Get or set the application level program setting.
    /// </summary>
    public static ClientSettingsSection App { get; private set; }

    /// <summary>
    /// Both sections stay null until GetSettings has run.
    /// </summary>
    static UserSettings()
    {
      App = null;
      User = null;
    }

    /// <summary>
    /// Load ClientSettingsSections for the user level and application
    /// level settings sections.
    /// </summary>
    public static void GetSettings(string appName)
    {
      // The section name is appName followed by Resources.SettingsSection, looked up first in the
      // user group and then in the application group; both groups must exist in the merged
      // configuration.
      var config =
        ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
      ConfigurationSectionGroup sectionGroup = config.GetSectionGroup(Resources.UserGroup);
      var sectionName = new StringBuilder(appName);
      sectionName.Append(Resources.SettingsSection);
      User = (ClientSettingsSection)(sectionGroup.Sections.Get(sectionName.ToString()));

      sectionGroup = config.GetSectionGroup(Resources.AppGroup);
      sectionName = new StringBuilder(appName);
      sectionName.Append(Resources.SettingsSection);
      App = (ClientSettingsSection)(sectionGroup.Sections.Get(sectionName.ToString()));
    }
  }
}
