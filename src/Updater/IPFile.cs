using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using DorteVel.Collections.Generic;
using FenvaRex.Devices;
using RenroTor;

namespace Updater
{
    /// <summary>
    /// Reads and writes unit lists. A saved file starts with the tag line, then holds one unit a
    /// line: its address as NetworkLocation writes it ("host", "host:port", "(s) host" for HTTPS),
    /// followed by tab separated user name and password pairs. A hand-written list of one address a
    /// line reads the same way.
    /// </summary>
    internal static class IPFile
    {
        internal static IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ProcessIPsFile(
            string path, ProgressBar p, ManualResetEvent cancel)
        {
            var ips = new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>();
            string[] lines = File.ReadAllLines(path);

            for(int i = 0; i < lines.Length; i++)
            {
                if(cancel.WaitOne(0, false))
                    break;

                string line = lines[i];
                string trimmed = line.Trim();
                // Blank lines and the tag line that WriteIPsFile puts first are skipped.
                if(trimmed.Length == 0 || (i == 0 && trimmed.StartsWith("<ASU v") && trimmed.EndsWith(">")))
                    continue;

                string[] fields = line.Split('\t');
                NetworkLocation location = ParseAddress(fields[0].Trim(), 0, false);
                if(location == null || fields.Length % 2 == 0)
                    throw new FormatException(String.Format("line {0} is not a unit address: \"{1}\"", i + 1, line));

                var credentials = new List<NetworkCredential>();
                for(int j = 1; j < fields.Length; j += 2)
                    credentials.Add(new NetworkCredential(fields[j], fields[j + 1]));

                ips.Add(new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(location, credentials));
            }

            return ips;
        }

        internal static void WriteIPsFile(Stream stream, IList<GDevice> units, string id)
        {
            using(var writer = new StreamWriter(stream))
            {
                writer.WriteLine(id);
                foreach(GDevice unit in units)
                {
                    writer.Write(unit.Address.ToString());
                    foreach(NetworkCredential credential in unit.Credentials)
                        writer.Write("\t{0}\t{1}", credential.UserName, credential.Password);
                    writer.WriteLine();
                }
            }
        }

        /// <summary>
        /// Parses an address as NetworkLocation writes it: an optional "(s)" for HTTPS, the host,
        /// then an optional port and extended address. Without a port, defaultPort is used, or the
        /// protocol's default port when it is 0. Returns null for a malformed address.
        /// </summary>
        internal static NetworkLocation ParseAddress(string address, int defaultPort, bool useHttps)
        {
            if(address.StartsWith("(s)"))
            {
                useHttps = true;
                address = address.Substring(3).Trim();
            }

            string[] parts = address.Split(':');
            int port = defaultPort != 0 ? defaultPort
                           : (useHttps ? NetworkLocation.DefaultHttpsPort : NetworkLocation.DefaultHttpPort);
            int extendedAddress = 0;

            if(parts.Length > 3 || !parts[0].IsValidHostName() ||
               (parts.Length > 1 && !Int32.TryParse(parts[1], out port)) ||
               (parts.Length > 2 && !Int32.TryParse(parts[2], out extendedAddress)) || port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
                return null;

            return new NetworkLocation(parts[0], port, extendedAddress, useHttps);
        }
    }
}
