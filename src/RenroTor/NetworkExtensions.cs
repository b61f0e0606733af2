using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using DorteVel;
using DorteVel.Collections.Generic;
using static RenroTor.HTTP;
using NLog;

namespace RenroTor
{
    internal static class NetworkExtensions
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Copies only the host names, in list order; port, protocol and extended address are
        /// dropped.
        /// </summary>
        public static IList<string> Hosts(this IList<NetworkLocation> nls)
        {
            List<string> ret = new List<string>(nls.Count);
            ret.AddRange(nls.Select(t => t.Host));
            return ret;
        }

        [DebuggerStepThrough]
        public static void Add(this IList<NetworkCredential> list, string u, string p)
        {
            if (list == null)
                throw new NullReferenceException("Null NetworkCredential list passed to Add.");
            list.Add(new NetworkCredential(u, p));
        }

        public static int CompareFirstIP(this IPHostEntry ip, IPHostEntry other)
        {
            // Only the first address of each entry is compared; the null check on ip itself is
            // left to the member access below.
            if (other == null)
                throw new ArgumentNullException("other", "Null value passed to CompareFirstIP");
            if ((ip.AddressList == null) || (ip.AddressList.Length == 0))
                throw new ArgumentOutOfRangeException("ip", "Null or empty address passed to CompareFirstIP");
            if ((other.AddressList == null) || (other.AddressList.Length == 0))
                throw new ArgumentOutOfRangeException("other", "Null or empty address passed to CompareFirstIP");

            var ipAddressBytes = ip.AddressList[0].GetAddressBytes();
            var otherAddressBytes = other.AddressList[0].GetAddressBytes();

            // Uses a CompareTo extension on byte arrays defined elsewhere, so its ordering rule is
            // not set here.
            return ipAddressBytes.CompareTo(otherAddressBytes);
        }

        [DebuggerStepThrough]
        public static bool Contains(this IList<IPHostEntry> ips, string ip)
        {
            if (string.IsNullOrEmpty(ip))
                throw new ArgumentNullException("ips", "Null or empty IP address passed to ListContainsIP.");
            // Matches on the text form of each entry's first address only; an entry whose address
            // list is empty throws here.
            return ips.Any(ipEntry => ipEntry.AddressList[0].ToString() == ip);
        }

        /// <summary>
        /// Sets a linger time of lingertime seconds for the socket used.
        /// Threads are stopped lingertime seconds.
        /// </summary>
        /// <param name="sock">The socket.</param>
        /// <param name="lingerTime">The linger time.</param>
        public static void MakeSocketLinger(this Socket sock, int lingerTime)
        {
            // With linger on, Close waits up to lingerTime seconds for unsent data; a lingerTime
            // of zero makes Close drop pending data and reset the connection.
            var lingerOption = new LingerOption(true, lingerTime);
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);
        }

        /// <summary>
        /// Sets SO_KEEPALIVE for given socket.
        /// </summary>
        /// <param name="sock">The socket.</param>
        public static void MakeSocketKeepAlive(this Socket sock)
        {
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
        }

        /// <summary>
        /// Sets send timeout for given socket.
        /// </summary>
        /// <param name="sock">The socket.</param>
        /// <param name="timeout">The sending timeout.</param>
        public static void SetSocketSendTimeout(this Socket sock, int timeout)
        {
            // timeout is in seconds and is turned into the milliseconds the option expects, so 5
            // becomes 5000.
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout * 1000);
        }

        /// <summary>
        /// Sets recv timeout for given socket.
        /// </summary>
        /// <param name="sock">The socket.</param>
        /// <param name="timeout">The receiving timeout.</param>
        public static void SetSocketRecvTimeout(this Socket sock, int timeout)
        {
            // Same seconds-to-milliseconds scaling as the send timeout; 0 leaves receives with no
            // time limit.
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout * 1000);
        }

        /// <summary>
        /// Kills the socket.
        /// </summary>
        /// <param name="sock">The socket.</param>
        public static void SocketKill(this Socket sock)
        {
            // A null socket is allowed and ignored.
            sock?.Close();
        }

        /// <summary>
        /// Receives the message.
        /// </summary>
        /// <param name="sock">The socket.</param>
        /// <param name="msg">The received message.</param>
        public static void RecvMsg(this Socket sock, out string msg)
        {
            // This placeholder is overwritten on every normal return; it survives only if the
            // receive below throws.
            msg = "@#$_NO_DATA_$#@";
            byte[] tmp;
            // Reads at most 64 bytes in a single call; the zero padding after a short reply is
            // trimmed, so msg holds only what arrived.
            RecvData(sock, out tmp, 64);
            msg = Encoding.ASCII.GetString(tmp).TrimEnd('\0');
        }

        /// <summary>
        /// Sends the message.
        /// </summary>
        /// <param name="sock">The socket.</param>
        /// <param name="msg">The string to send.</param>
        public static void SendMsg(this Socket sock, string msg)
        {
            byte[] data = Encoding.ASCII.GetBytes(msg);
            SendData(sock, data, data.Length, 0);
        }

        /// <summary>
        /// Receives data from a given socket.
        /// </summary>
        /// <param name="sock">The socket.</param>
        /// <param name="buffer">The result buffer.</param>
        /// <param name="dataSize">Size of the data.</param>
        public static void RecvData(this Socket sock, out byte[] buffer, int dataSize)
        {
            SocketError error;
            RecvData(sock, out buffer, dataSize, out error);
            // This overload has no error code to give back, so a failed receive throws.
            if (error != SocketError.Success)
                throw new SocketException((int)error);
        }

        /// <summary>
        /// Receives data from a given socket.
        /// </summary>
        /// <param name="sock">The socket.</param>
        /// <param name="buffer">The result buffer.</param>
        /// <param name="dataSize">Size of the data.</param>
        /// <param name="error">The errorr code. SocketError.Success means all is fine.</param>
        public static void RecvData(this Socket sock, out byte[] buffer, int dataSize, out SocketError error)
        {
            // Forces blocking mode so that Receive waits for data instead of failing at once on a
            // non-blocking socket.
            sock.Blocking = true;
            buffer = new byte[dataSize];
            // This overload reports failure through error instead of throwing, and the received
            // count is not kept, so the buffer is always dataSize long with zero padding after a
            // short read.
            sock.Receive(buffer, 0, dataSize, SocketFlags.None, out error);
        }

        public static void SendData(this Socket sock, byte[] buffer, int dataSize, int offset)
        {
            sock.Blocking = true;
            // A single Send call, so all of the data may not be written in one call; errors throw
            // a SocketException.
            sock.Send(buffer, offset, dataSize, SocketFlags.None);
        }

        [DebuggerStepThrough]
        public static string GenerateCredentialsString(this NetworkCredential credentials)
        {
            // Gives the user:password pair in Base64 as used for HTTP Basic authentication;
            // "admin:1234" becomes "YWRtaW46MTIzNA==". ASCII encoding turns non-ASCII characters
            // into '?'.
            string authInfo = $"{credentials.UserName}:{credentials.Password}";
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(authInfo));
        }

        /// <summary>
        /// Removes duplicates from the given list.
        /// </summary>
        /// <param name="list">The list.</param>
        public static void RemoveDuplicates(this IList<NetworkCredential> list)
        {
            // Works in place and keeps the first copy of each user and password pair, so the list
            // order survives apart from the removed items.
            for (int i = 0; i < list.Count; i++)
            {
                // Only an exact empty string is dropped; a null user name is kept.
                if (list[i].UserName == string.Empty)
                {
                    // Remove any empty username entries
                    list.RemoveAt(i);
                    // Steps back so that the item moved into slot i is checked on the next pass.
                    i--;
                }
                else
                {
                    // Find entries with the same username and password and remove the duplicates
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        if ((list[i].UserName == list[j].UserName) &&
                            (list[i].Password == list[j].Password))
                        {
                            list.RemoveAt(j);
                            // Steps back so that the item moved into slot j is not skipped.
                            j--;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes and IList of unit IPs and credential lists, and removes duplicate IPs, with the credential lists merged
        /// into one, returning the number removed.
        /// </summary>
        /// <param name="newUnitIPs">The ips.</param>
        /// <returns>The number of duplicates removed.</returns>
        public static int MergeDuplicates(this IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> newUnitIPs)
        {
            // The dictionary uses NetworkLocation's own Equals and GetHashCode, so keys are
            // matched strictly, extended address included.
            IDictionary<NetworkLocation, IList<NetworkCredential>> resultantIPDictionary = new Dictionary<NetworkLocation, IList<NetworkCredential>>();

            var preCount = newUnitIPs.Count;

            // Use dictionary to sort out duplicate units
            for (int i = 0; i < newUnitIPs.Count; i++)
            {
                if (!resultantIPDictionary.ContainsKey(newUnitIPs[i].Key))
                {
                    // A null list is replaced first so that later duplicates can append to it.
                    if (newUnitIPs[i].Value == null)
                        newUnitIPs[i].Value = new List<NetworkCredential>();
                    resultantIPDictionary.Add(newUnitIPs[i].Key, newUnitIPs[i].Value);
                }
                else
                {
                    // The first entry's credential list is extended in place; a duplicate whose
                    // Value is null makes AddRange throw.
                    resultantIPDictionary[newUnitIPs[i].Key].AddRange(newUnitIPs[i].Value);
                    // Removing the duplicate keeps only the first occurrence of each location, in
                    // its original order.
                    newUnitIPs.RemoveAt(i);
                    i--;
                }
            }

            // Remove duplicate credentials
            foreach (var kvp in newUnitIPs)
            {
                // Every remaining entry's merged list loses empty user names and repeated pairs.
                resultantIPDictionary[kvp.Key].RemoveDuplicates();
                kvp.Value = resultantIPDictionary[kvp.Key];
            }

            // The number of entries removed; 5 entries with 2 repeated locations gives 2.
            return preCount - newUnitIPs.Count;
        }

        public static bool ContainsValue(this IEnumerable<NetworkCredential> list, NetworkCredential val)
        {
            // Matches by user name and password value, not by object reference.
            return list.Any(cred => cred.UserName == val.UserName && cred.Password == val.Password);
        }

        [DebuggerStepThrough]
        public static void Add(this IList<PostVariable> list, string n, string v)
        {
            if (list == null)
                throw new NullReferenceException("Null HTTP.PostVariable list passed to Add.");
            list.Add(new PostVariable(n, v));
        }

        /// <summary>
        /// Takes a list of post variables and generates a string of all the POST variables in POST format,
        /// i.e. name1=value1&name2=value2
        /// </summary>
        /// <param name="variables">The list of post variables.</param>
        /// <returns>The POST string</returns>
        [DebuggerStepThrough]
        public static string GenerateVarsString(this IList<PostVariable> variables)
        {
            var returnString = new StringBuilder();

            // Both null and empty give an empty string instead of throwing.
            if ((variables == null) || (variables.Count == 0))
                return string.Empty;

            foreach (PostVariable item in variables)
            {
                // Name and value are percent-escaped, so "a b" becomes "a%20b" and a literal '&'
                // or '=' cannot split a pair.
                returnString.AppendFormat("{0}={1}&", Uri.EscapeDataString(item.Name), Uri.EscapeDataString(item.Value));
            }

            #region strip trailing ampersand

            // Each pair adds a trailing '&'; only the last one is removed, giving "n1=v1&n2=v2".
            if (returnString.Length > 0)
                returnString = returnString.Remove(returnString.Length - 1, 1);

            #endregion strip trailing ampersand

            return returnString.ToString();
        }

        /// <summary>
        /// Moves credentials of locations already in existingUnits into that dictionary, removes
        /// those locations from newUnitIPs and returns how many were moved.
        /// </summary>
        public static int UpdateAndRemoveDuplicates(this IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> newUnitIPs, IDictionary<NetworkLocation, IList<NetworkCredential>> existingUnits)
        {
            // A null dictionary becomes an empty one, so nothing matches, nothing is removed and 0
            // is returned.
            if (existingUnits == null)
                existingUnits = new Dictionary<NetworkLocation, IList<NetworkCredential>>(0);

            if (newUnitIPs == null)
                throw new ArgumentNullException("newUnitIPs", "Null list passed to GetAndRemoveDuplicates.");

            int countBefore = newUnitIPs.Count;

            for (int i = 0; i < newUnitIPs.Count; i++)
            {
                var tmpNewUnitKey = newUnitIPs[i].Key;
                if (existingUnits.ContainsKey(tmpNewUnitKey))
                {
                    if (existingUnits[tmpNewUnitKey] == null)
                        existingUnits[tmpNewUnitKey] = new List<NetworkCredential>();
                    // A new entry whose Value is null makes AddRange throw.
                    existingUnits[tmpNewUnitKey].AddRange(newUnitIPs[i].Value);
                    existingUnits[tmpNewUnitKey].RemoveDuplicates();
                    newUnitIPs.RemoveAt(i);
                    i--;
                }
            }

            return countBefore - newUnitIPs.Count;
        }
        public static bool IsValidHostName(this string hostName)
        {
            // Letters, digits, '-' and '.' only, starting and ending with a letter or digit; a
            // single character passes, an empty string fails, and a null hostName throws.
            return Regex.Match(hostName, "^[0-9a-zA-Z]([0-9a-zA-Z-.]*[0-9a-zA-Z])?$").Success;
        }

        /// <summary>
        /// Gets the broadcast network.
        /// </summary>
        /// <param name="address">The IP address.</param>
        /// <param name="subnetMask">The subnet mask.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">subnetMask does not match in length with address passed to GetBroadcastAddress.</exception>
        public static IPAddress GetBroadcastAddress(this IPAddress address, IPAddress subnetMask)
        {
            // Works for IPv4 and IPv6 as long as address and mask have the same length.
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException(Properties.Resources.SubnetMismatchException);

            var broadcastAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
            }
            return new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Gets the network address.
        /// </summary>
        /// <param name="address">The IP address.</param>
        /// <param name="subnetMask">The subnet mask.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException">subnetMask does not match in length with address passed to GetNetworkAddress.</exception>
        public static IPAddress GetNetworkAddress(this IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                throw new ArgumentException(Properties.Resources.SubnetMismatchException);

            var networkAddress = new byte[ipAdressBytes.Length];
            for (int i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAdressBytes[i] & subnetMaskBytes[i]);
            }
            return new IPAddress(networkAddress);
        }

        /// <summary>
        /// Determines whether one address is in the same subnet as another. 
        /// </summary>
        /// <param name="address">The address to check with this IP</param>
        /// <param name="address2">The IP address.</param>
        /// <param name="subnetMask">The subnet mask.</param>
        /// <returns>
        ///   <c>true</c> if [is in same subnet] [the specified ip address2]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsInSameSubnet(this IPAddress address2, IPAddress address, IPAddress subnetMask)
        {
            var network1 = address.GetNetworkAddress(subnetMask);
            var network2 = address2.GetNetworkAddress(subnetMask);

            return network1.Equals(network2);
        }

        public static string FindEndpoint(this NetworkLocation nl)
        {
            // A connected UDP socket does not care if there is anyone there, so this is an easy, 
            // albeit not intuitive, way to find your identity address.
            try
            {
                // Connecting a UDP socket sends no packet; it only makes the OS pick the route, so
                // LocalEndPoint shows the local address that would be used.
                using (var so = new UdpClient(nl.Host, nl.Port))
                {
                    #region Scary cast to IPEndPoint
                    // The result is compared as text against interface addresses in NetworkStatus,
                    // so the format must stay as IPAddress.ToString gives it.
                    return ((IPEndPoint)so.Client.LocalEndPoint).Address.ToString();
                    #endregion Scary cast to IPEndPoint
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Any failure, such as an unresolvable host, gives an empty string, which matches
                // no interface address.
                return string.Empty;
            }
        }
    }
}
