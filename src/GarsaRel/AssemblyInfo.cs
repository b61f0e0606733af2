using System.Reflection;

namespace GarsaRel {

  /// <summary>
  /// Identity of the running program, for the titles of the error windows.
  /// </summary>
  internal static class AssemblyInfo {

    /// <summary>
    /// The entry assembly's title, or its name when it has no title.
    /// </summary>
    public static string AssemblyTitle {
      get {
        Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>();
        return title != null && title.Title.Length > 0 ? title.Title : assembly.GetName().Name;
      }
    }
  }
}
