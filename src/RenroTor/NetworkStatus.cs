using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using DorteVel;
using NLog;

namespace RenroTor
{
    /// <summary>
    /// Tracks the status of the local network interface used to reach a network location.
    /// </summary>
    internal class NetworkStatus
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly Logger Logger;

        /// <summary>
        /// The array of network information found about connections to the local machine.
        /// </summary>
        private static NetworkInterface[] _adapters;

        /// <summary>
        /// The _instances.
        /// </summary>
        private static ConcurrentDictionary<string, NetworkStatus> _instances;

        /// <summary>
        /// The _endpoint.
        /// </summary>
        private IPAddress _endPoint;

        /// <summary>
        /// The _interface.
        /// </summary>
        private NetworkInterface _interface;

        /// <summary>
        /// The _mtu.
        /// </summary>
        private int _mtu;

        /// <summary>
        /// The _status.
        /// </summary>
        private OperationalStatus _status;

        /// <summary>
        /// Whether this instance has been disposed.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Initializes static members of the <see cref="NetworkStatus"/> class.
        /// </summary>
        /// <exception cref="System.Net.Sockets.SocketException">Generic error if network event registration is denied.</exception>
        static NetworkStatus()
        {
            Logger = LogManager.GetCurrentClassLogger();
            // The adapter list is read once for the process; adapters added later are never
            // matched by new instances.
            _adapters = NetworkInterface.GetAllNetworkInterfaces();
            _instances = new ConcurrentDictionary<string, NetworkStatus>();

            // One static handler serves every instance through the _instances table, keyed by
            // interface Id.
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkStatus"/> class.
        /// </summary>
        /// <param name="nl">
        /// The network location.
        /// </param>
        public NetworkStatus(NetworkLocation nl)
        {
            _endPoint = null;
            _interface = null;
            _status = OperationalStatus.Unknown;
            _mtu = 0;
            Index = -1;

            // An empty result, when the route cannot be found, matches no address, so the instance
            // keeps its defaults: no interface, Unknown status and Index -1.
            string netAddress = NetworkExtensions.FindEndpoint(nl);

            // for each adapter
            for (int i = 0; i < _adapters.GetLength(0); i++)
            {
                NetworkInterface adapter = _adapters[i];

                // If you're making a TCP socket, I'm going to assume you're using v4
                // No, you cannot override this.
                if (adapter.Supports(NetworkInterfaceComponent.IPv4))
                {
                    // Get the IP Properties for that interface.
                    IPInterfaceProperties ipInter = adapter.GetIPProperties();

                    // for each address
                    foreach (UnicastIPAddressInformation ipAddr in ipInter.UnicastAddresses)
                    {
                        // If that address is the same as the network Endpoint
                        if (ipAddr.Address.ToString() == netAddress)
                        {
                            // update the status, endpoint and interface
                            Status = adapter.OperationalStatus;
                            _endPoint = ipAddr.Address;
                            _interface = _adapters[i];

                            #region Register with static instances
                            // Only the first instance per interface is registered; later instances
                            // on the same adapter never get change events.
                            if (!_instances.ContainsKey(_interface.Id))
                                _instances.TryAdd(_interface.Id, this);
                            #endregion Register with static instances

                            // Index is the adapter's position in the static adapter array; if
                            // several addresses match, the last match wins.
                            Index = i;
                            IPv4InterfaceProperties i4Prop = ipInter.GetIPv4Properties();
                            Mtu = i4Prop.Mtu;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The change network status event handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The EventArgs.</param>
        public delegate void ChangeNetStatusHandler(object sender, EventArgs e);

        /// <summary>
        /// Called when network status is changed.
        /// </summary>
        public event ChangeNetStatusHandler NetworkStatus_Changed;

        /// <summary>
        /// Disposes the class, calls the virtual Dispose(bool)
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The dispose function which releases the instance of these network trackers.
        /// </summary>
        /// <param name="disposing">If the class is being Disposed, releases network awareness, if false, does nothing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Sets the slot to null instead of removing it, so ContainsKey stays true and a new
            // instance on the same interface can never take it over; the change handler skips null
            // slots.
            if (disposing && _interface != null)
            {
                if (_instances.ContainsKey(_interface.Id))
                    _instances[_interface.Id] = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>
        /// The description.
        /// </value>
        public string Description
        {
            get
            {
                if (_interface == null)
                    return string.Empty;
                return _interface.Description;
            }
        }

        /// <summary>
        /// Gets the end point.
        /// </summary>
        /// <value>
        /// The end point.
        /// </value>
        public string EndPoint
        {
            get
            {
                if (_interface == null)
                    return string.Empty;
                // _endPoint is set together with _interface, so it is never null once this check
                // passes.
                return _endPoint.ToString();
            }
        }

        /// <summary>
        /// Gets the index in the global instance array.
        /// </summary>
        /// <value>
        /// The index.
        /// </value>
        public int Index { get; private set; }

        /// <summary>
        /// Gets the interface.
        /// </summary>
        /// <value>
        /// The interface.
        /// </value>
        public NetworkInterface Interface
        {
            get
            {
                return _interface;
            }
        }

        /// <summary>
        /// Gets or sets the network adapter's Maximum Transmission Unit.
        /// </summary>
        /// <value>
        /// The mtu.
        /// </value>
        public int Mtu
        {
            get
            {
                if (_interface == null)
                    return 0;
                return _mtu;
            }
            set
            {
                _mtu = value;
            }
        }

        /// <summary>
        /// Gets the name as defined by OS.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get
            {
                if (_interface == null)
                    return string.Empty;
                return _interface.Name;
            }
        }

        /// <summary>
        /// Gets or sets the network operational status, updated when the OS reports a change.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public OperationalStatus Status
        {
            get
            {
                if (_interface == null)
                    return OperationalStatus.Unknown;
                return _status;
            }

            set
            {
                _status = value;
            }
        }

        /// <summary>
        /// Raises the <see cref="E:NetworkChanged"/> event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected virtual void OnNetworkChanged(EventArgs e)
        {
            ChangeNetStatusHandler handler = NetworkStatus_Changed;
            if (handler != null)
            {
                Logger.Trace(Properties.Resources.TraceNetChanged);
                handler(this, e);
            }
        }

        /// <summary>
        /// Networks address changed handler.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The EventArgs.</param>
        private static void NetworkAddressChanged(object sender, EventArgs e)
        {
            // Adapters are read fresh here, but only those with a registered, undisposed instance
            // are looked at.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var adapter in interfaces)
            {
                if (adapter.Supports(NetworkInterfaceComponent.IPv4) && _instances.ContainsKey(adapter.Id))
                {
                    var instance = _instances[adapter.Id];
                    if (instance == null)
                        continue;
                    var stat = adapter.OperationalStatus;
                    // The event fires only on a real change in operational status; address changes
                    // that leave the status as it was raise nothing.
                    if (instance.Status != stat)
                    {
                        instance.Status = stat;
                        instance.OnNetworkChanged(new EventArgs());
                    }
                }
            }
        }
    }
}
