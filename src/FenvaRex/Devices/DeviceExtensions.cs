/*
 * Extension methods that turn a list of GDevice units into their addresses: either a list of
 * NetworkLocation values in list order, or a dictionary that maps each unit's address to that
 * unit's credential list. Both methods throw ArgumentNullException when given a null list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RenroTor;

namespace FenvaRex.Devices
{
    internal static class DeviceExtensions
    {
        [DebuggerStepThrough]
        public static IList<NetworkLocation> GetIPs(this IList<GDevice> units)
        {
            if (units == null)
                throw new ArgumentNullException("units", "Null list passed to GetIPsFromUnitsList.");
            // The capacity is set to the unit count because exactly one address is added per unit.
            var ipList = new List<NetworkLocation>(units.Count);
            ipList.AddRange(units.Select(unit => unit.Address));
            return ipList;
        }

        [DebuggerStepThrough]
        public static IDictionary<NetworkLocation, IList<System.Net.NetworkCredential>> GetListOfAddresses(this IList<GDevice> list)
        {
            if (list == null)
                throw new ArgumentNullException("list", "Null GDevice list passed to GetListOfAddresses.");
            var addresses = new Dictionary<NetworkLocation, IList<System.Net.NetworkCredential>>(list.Count);
            for (int i = 0; i < list.Count; i++)
                addresses.Add(list[i].Address, list[i].Credentials);
            return addresses;
        }
    }
}
