using System.Globalization;

namespace GALVITEC {
  /// <summary>
  /// The values of a unit that DbListView shows in a status row.
  /// </summary>
  internal class StatusInfo {
    public StatusInfo(string name, string address, int credentialsCount) {
      Name = name;
      Address = address;
      CredentialsCount = credentialsCount;
    }

    public string Name { get; private set; }

    public string Address { get; private set; }

    private int CredentialsCount { get; set; }

    public string CredentialsCountString {
      get { return CredentialsCount.ToString(CultureInfo.InvariantCulture); }
    }

    public override string ToString() {
      return string.Format("{0} ({1})", Name, Address);
    }
  }
}
