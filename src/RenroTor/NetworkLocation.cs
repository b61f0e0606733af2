using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace RenroTor
{
    /// <summary>
    /// Comparer that ignores ExtendedAddress and matches only host, port and protocol, for
    /// dictionaries and sets that treat units at the same port as one.
    /// </summary>
    internal class NetworkLocationLaxEqualityComparer : IEqualityComparer<NetworkLocation>
    {

        public bool Equals(NetworkLocation x, NetworkLocation y)
        {
            // Calls the three-argument Equals, which never uses its own instance, so x only
            // supplies the method; a null x throws.
            return x.Equals(x, y, false);
        }

        public int GetHashCode(NetworkLocation obj)
        {
            return obj.GetHashCode(false);
        }
    }
    /// <summary>
    /// Represents a network resource location that can have a URL and some port number.
    /// </summary>
    [Serializable]
    internal class NetworkLocation : IEqualityComparer<NetworkLocation>, IComparable, IComparable<NetworkLocation>
    {
        /// <summary>
        /// The default http port
        /// </summary>
        public const int DefaultHttpPort = 80;
        /// <summary>
        /// The default https port
        /// </summary>
        public const int DefaultHttpsPort = 443;

        /// <summary>
        /// The private host
        /// </summary>
        private string _host;
        /// <summary>
        /// The private port
        /// </summary>
        private ulong _port;
        /// <summary>
        /// The private ignore option
        /// </summary>
        private bool _ignorePort;
        /// <summary>
        /// The private https security
        /// </summary>
        private bool _useHttps;
        /// <summary>
        /// The private extended option
        /// </summary>
        private int _extendedAddress;

        /// <summary>
        /// The network location changed event which is triggered by a changed address being detected
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="oldAddress">The old address.</param>
        /// <param name="newAddress">The new address.</param>
        public delegate void NetworkLocationChangedEvent(object sender, NetworkLocation oldAddress, NetworkLocation newAddress);

        /// <summary>
        /// Occurs when [host changed].
        /// </summary>
        public event ChangeHostHandler HostChanged;
        /// <summary>
        /// Occurs when [port changed].
        /// </summary>
        public event ChangePortHandler PortChanged;
        /// <summary>
        /// Occurs when [protocol changed].
        /// </summary>
        public event ChangeProtocolHandler ProtocolChanged;
        /// <summary>
        /// Occurs when [ignoreport changed].
        /// </summary>
        public event ChangeIgnoreStateHandler IgnorePortChanged;
        /// <summary>
        /// Occurs when [extendedaddress changed].
        /// </summary>
        public event ChangeExtendedAddressHandler ExtendedAddressChanged;

        /// <summary>
        /// Changes the extended address handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="extendedAddress">The extended address.</param>
        public delegate void ChangeExtendedAddressHandler(object sender, int extendedAddress);
        /// <summary>
        /// Changes the port handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="port">The port.</param>
        public delegate void ChangePortHandler(object sender, ulong port);
        /// <summary>
        /// Changes the ignore state handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="ignorePort">The ignore port.</param>
        public delegate void ChangeIgnoreStateHandler(object sender, bool ignorePort);
        /// <summary>
        /// Changes the protocol handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="useHttps">if set to <c>true</c> [use HTTPS].</param>
        public delegate void ChangeProtocolHandler(object sender, bool useHttps);
        /// <summary>
        /// Changes the host handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="host">The host.</param>
        public delegate void ChangeHostHandler(object sender, string host);

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkLocation" /> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="port">The port64.</param>
        /// <param name="useHttps">if set to <c>true</c> [use HTTPS].</param>
        [DebuggerStepThrough]
        public NetworkLocation(string host, ulong port, bool useHttps)
        {
            _host = host;
            _port = port;
            _useHttps = useHttps;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkLocation" /> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="port">The port64.</param>
        [DebuggerStepThrough]
        public NetworkLocation(string host, ulong port)
        {
            _host = host;
            _port = port;
            // Without an explicit protocol, port 443 implies HTTPS and any other port does not.
            _useHttps = (_port == DefaultHttpsPort);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkLocation"/> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="port">The port64.</param>
        /// <param name="useHttps">if set to <c>true</c> [use HTTPS].</param>
        /// <param name="ignorePort">if set to <c>true</c> [ignore port64].</param>
        [DebuggerStepThrough]
        public NetworkLocation(string host, ulong port, bool useHttps, bool ignorePort)
        {
            _host = host;
            _port = port;
            _useHttps = useHttps;
            _ignorePort = ignorePort;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkLocation" /> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="port">The port.</param>
        /// <param name="useHttps">if set to <c>true</c> [use HTTPS].</param>
        /// <exception cref="System.OverflowException">Port Value cannot be negative.</exception>
        [DebuggerStepThrough]
        public NetworkLocation(string host, int port, bool useHttps)
        {
            // The port is kept as ulong, so a negative int is rejected before the cast would wrap
            // it to a very large value.
            if (port < 0)
                throw new OverflowException(string.Format("Port cannot be negative: {0}", port));
            _host = host;
            _port = (ulong)port;
            _useHttps = useHttps;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkLocation" /> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="port">The port.</param>
        /// <exception cref="System.OverflowException">Port Value cannot be negative.</exception>
        [DebuggerStepThrough]
        public NetworkLocation(string host, int port)
        {
            if (port < 0)
                throw new OverflowException(string.Format("Port cannot be negative: {0}", port));
            _host = host;
            _port = (ulong)port;
            _useHttps = (_port == DefaultHttpsPort);
        }

        [DebuggerStepThrough]
        public NetworkLocation(string host, int port, int extendedAddress)
        {
            if (port < 0)
                throw new OverflowException(string.Format("Port cannot be negative: {0}", port));
            _host = host;
            _port = (ulong)port;
            _extendedAddress = extendedAddress;
            _useHttps = (_port == DefaultHttpsPort);
        }

        [DebuggerStepThrough]
        public NetworkLocation(string host, int port, int extendedAddress, bool useHttps)
        {
            if (port < 0)
                throw new OverflowException(string.Format("Port cannot be negative: {0}", port));
            _host = host;
            _port = (ulong)port;
            _extendedAddress = extendedAddress;
            _useHttps = useHttps;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="nl">The nl.</param>
        [DebuggerStepThrough]
        public NetworkLocation(NetworkLocation nl)
        {
            _host = nl._host;
            _port = nl._port;
            _extendedAddress = nl._extendedAddress;
            _useHttps = nl._useHttps;
            _ignorePort = nl._ignorePort;
            // Subscribers are shared with the source, so a change on the copy notifies the same
            // handlers as the original.
            HostChanged = nl.HostChanged;
            PortChanged = nl.PortChanged;
            ProtocolChanged = nl.ProtocolChanged;
            IgnorePortChanged = nl.IgnorePortChanged;
            ExtendedAddressChanged = nl.ExtendedAddressChanged;
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="host">The host.</param>
        [DebuggerStepThrough]
        public NetworkLocation(string host)
        {
            _host = host;
            _port = DefaultHttpPort;
            _useHttps = false;
        }

        /// <summary>
        /// Gets or sets the host.
        /// </summary>
        /// <value>
        /// The host.
        /// </value>
        public string Host
        {
            [DebuggerStepThrough]
            get { return _host; }
            [DebuggerStepThrough]
            set
            {
                _host = value;
                if (HostChanged != null)
                    HostChanged.Invoke(this, _host);
            }
        }

        /// <summary>
        /// Gets or sets the port64.
        /// </summary>
        /// <value>
        /// The port64.
        /// </value>
        public ulong Port64
        {
            [DebuggerStepThrough]
            get { return _port; }
            [DebuggerStepThrough]
            set
            {
                _port = value;
                if (PortChanged != null)
                    PortChanged.Invoke(this, _port);
            }
        }

        /// <summary>
        /// Gets or sets the port32.
        /// </summary>
        /// <value>
        /// The port32.
        /// </value>
        /// <exception cref="System.OverflowException">
        /// Port is greater than int.MaxValue.
        /// or
        /// Port Value cannot be negative.
        /// </exception>
        public int Port
        {
            [DebuggerStepThrough]
            get
            {
                // Ports above int.MaxValue can only come from the ulong constructors or Port64;
                // reading Port then throws instead of giving a negative number.
                if (_port > int.MaxValue)
                    throw new OverflowException(string.Format("Port {0} is greater than int.MaxValue", _port));
                return (int)_port;
            }
            [DebuggerStepThrough]
            set
            {
                if (value < 0)
                    throw new OverflowException(string.Format("Port cannot be negative: {0}", value));
                _port = (ulong)value;
                if (PortChanged != null)
                    PortChanged.Invoke(this, _port);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use HTTPS].
        /// </summary>
        /// <value><c>true</c> if [use HTTPS]; otherwise, <c>false</c>.
        /// </value>
        public bool UseHTTPS
        {
            [DebuggerStepThrough]
            get { return _useHttps; }
            [DebuggerStepThrough]
            set
            {
                _useHttps = value;
                if (ProtocolChanged != null)
                    ProtocolChanged.Invoke(this, _useHttps);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="NetworkLocation"/> is ignore.
        /// </summary>
        /// <value><c>true</c> if ignore; otherwise, <c>false</c>.
        /// </value>
        public bool IgnorePort
        {
            [DebuggerStepThrough]
            get { return _ignorePort; }
            [DebuggerStepThrough]
            set
            {
                _ignorePort = value;
                if (IgnorePortChanged != null)
                    IgnorePortChanged.Invoke(this, _ignorePort);
            }
        }

        /// <summary>
        /// Gets or sets the Extended Address [Unit Identifier in Modbus.
        /// </summary>
        /// <value>
        /// The extended address.
        /// </value>
        public int ExtendedAddress
        {
            [DebuggerStepThrough]
            get { return _extendedAddress; }
            [DebuggerStepThrough]
            set
            {
                _extendedAddress = value;
                if (ExtendedAddressChanged != null)
                    ExtendedAddressChanged.Invoke(this, _extendedAddress);
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        [DebuggerStepThrough]
        public override string ToString()
        {
            return ToString(true);
        }

        /// <summary>
        /// Return specialized formatted string of NL for long or short comparisons.
        /// </summary>
        /// <param name="strictComparison">if set to <c>true</c> [strict comparison].</param>
        /// <returns></returns>
        [DebuggerStepThrough]
        internal string ToString(bool strictComparison)
        {
            // This string is the identity of the location: Equals and GetHashCode are built on it,
            // so any change here changes equality and hashing.
            if (UseHTTPS)
            {
                // Very large ports are printed as 16 hex digits and skip the int Port getter,
                // which would throw.
                if (Port64 > int.MaxValue)
                    return string.Format("(s) {0}:{1}", Host.ToLowerInvariant(), Port64.ToString("X16"));
                // Extended address is never included for HTTPS, so two HTTPS locations that differ
                // only in it are equal.
                if (NetworkLocation.DefaultHttpsPort == Port)
                    return string.Format("(s) {0}", Host).ToLowerInvariant();
                return string.Format("(s) {0}:{1}", Host, Port).ToLowerInvariant();
            }
            if (Port64 > int.MaxValue)
                return string.Format("{0}:{1}", Host.ToLowerInvariant(), Port64.ToString("X16"));
            // The default HTTP port with no extended address, or any in lax mode, gives the bare
            // lowercased host, so "Unit" at port 80 and "unit" compare equal.
            if ((NetworkLocation.DefaultHttpPort == Port) && ((ExtendedAddress == 0) || !strictComparison))
                return Host.ToLowerInvariant();
            // In lax mode the extended address is left out, so "host:502:1" and "host:502:2" both
            // become "host:502".
            if ((ExtendedAddress == 0) || !strictComparison)
                return string.Format("{0}:{1}", Host, Port).ToLowerInvariant();
            return string.Format("{0}:{1}:{2}", Host, Port, ExtendedAddress).ToLowerInvariant();
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        [DebuggerStepThrough]
        public override int GetHashCode()
        {
            return GetHashCode(true);
        }

        /// <summary>
        /// Gets the hash code, allowing for limited comparisons.
        /// </summary>
        /// <param name="strictComparison">if set to <c>true</c> [strict comparison].</param>
        /// <returns></returns>
        [DebuggerStepThrough]
        internal int GetHashCode(bool strictComparison)
        {
            // Hash and equality come from the same string, so items that are equal always hash
            // equally in either mode.
            return ToString(strictComparison).GetHashCode();
        }

        /// <summary>
        /// Returns the hash code for a given object
        /// </summary>
        /// <param name="nl">The NetworkLocation</param>
        /// <returns>the hash code for obj.</returns>
        [DebuggerStepThrough]
        public int GetHashCode(NetworkLocation nl)
        {
            return nl.GetHashCode();
        }

        /// <summary>
        /// Default object equals override.
        /// </summary>
        /// <param name="obj">The object to compare.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentException"></exception>
        [DebuggerStepThrough]
        public override bool Equals(object obj)
        {
            // Only exact NetworkLocation instances are accepted; a null obj throws
            // NullReferenceException and any other type, subclasses included, throws
            // ArgumentException instead of returning false.
            if (obj.GetType() != typeof(NetworkLocation))
                throw new ArgumentException(string.Format("Invalid comparison of NetworkLocation to {0}.", obj.GetType()), "obj");
            return Equals(this, (NetworkLocation)obj);
        }

        /// <summary>
        /// NetworkLocation equals.
        /// </summary>
        /// <param name="x">The first.</param>
        /// <param name="y">The second.</param>
        /// <returns></returns>
        [DebuggerStepThrough]
        public bool Equals(NetworkLocation x, NetworkLocation y)
        {
            return Equals(x, y, true);
        }

        /// <summary>
        /// NetworkLocation equals, using lax comparison mode if strictComparison is false.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="strictComparison">if set to <c>true</c> [strict comparison].</param>
        /// <returns></returns>
        [DebuggerStepThrough]
        internal bool Equals(NetworkLocation x, NetworkLocation y, bool strictComparison)
        {
            return string.Equals(x.ToString(strictComparison), y.ToString(strictComparison));
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>
        /// A value that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance precedes <paramref name="obj" /> in the sort order. Zero This instance occurs in the same position in the sort order as <paramref name="obj" />. Greater than zero This instance follows <paramref name="obj" /> in the sort order.
        /// </returns>
        /// <exception cref="System.ArgumentException"></exception>
        [DebuggerStepThrough]
        public int CompareTo(object obj)
        {
            if (obj.GetType() != typeof(NetworkLocation))
                throw new ArgumentException(string.Format("Invalid comparison of NetworkLocation to {0}.", obj.GetType()), "obj");
            return CompareTo((NetworkLocation)obj);
        }

        /// <summary>
        /// Compares the current instance with another object of the same type and returns an integer that indicates whether the current instance precedes, follows, or occurs in the same position in the sort order as the other object.
        /// </summary>
        /// <param name="other">An object to compare with this instance.</param>
        /// <returns>
        /// A value that indicates the relative order of the objects being compared. The return value has these meanings: Value Meaning Less than zero This instance precedes <paramref name="obj" /> in the sort order. Zero This instance occurs in the same position in the sort order as <paramref name="obj" />. Greater than zero This instance follows <paramref name="obj" /> in the sort order.
        /// </returns>
        [DebuggerStepThrough]
        public int CompareTo(NetworkLocation other)
        {
            // Same host, ignoring case: HTTP sorts before HTTPS, then the port decides;
            // ExtendedAddress is never used, so this ordering can give 0 for locations Equals
            // treats as different.
            if (Host.ToLowerInvariant() == other.Host.ToLowerInvariant())
            {
                if (UseHTTPS == other.UseHTTPS)
                {
                    return Port64.CompareTo(other.Port64);
                }
                return UseHTTPS.CompareTo(other.UseHTTPS);
            }
            IPAddress thisIpAddress, thatIpAddress;
            var thisIsIp = IPAddress.TryParse(Host, out thisIpAddress);
            var thatIsIp = IPAddress.TryParse(other.Host, out thatIpAddress);

            if (thisIsIp)
            {
                if (thatIsIp)
                {
                    var thisIpAddressBytes = thisIpAddress.GetAddressBytes();
                    var thatIpAddressBytes = thatIpAddress.GetAddressBytes();
                    if (thisIpAddressBytes.Length == thatIpAddressBytes.Length)
                    {
                        for (int i = 0; i < thisIpAddressBytes.Length; i++)
                        {
                            if (thisIpAddressBytes[i] != thatIpAddressBytes[i])
                                return thisIpAddressBytes[i].CompareTo(thatIpAddressBytes[i]);
                        }
                        return 0;
                    }
                    return thisIpAddressBytes.Length.CompareTo(thatIpAddressBytes.Length);
                }
                return -1;
            }
            if (thatIsIp)
                return 1;

            // Two names that are not IPs sort by the culture-sensitive string comparison of their
            // lowercased forms.
            return Host.ToLowerInvariant().CompareTo(other.Host.ToLowerInvariant());
        }
    }
}
