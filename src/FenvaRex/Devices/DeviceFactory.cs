using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using FenvaRex.Firmware;
using GALVITEC;
using GALVITEC.Controls;
using RenroTor;
using DorteVel.Collections.Generic;
using DorteVel.Exceptions;

namespace FenvaRex.Devices
{
    /// <summary>
    /// Makes devices: an unknown device for each listed address, and the device of the right family once
    /// the unit has told what it is.
    /// </summary>
    internal class DeviceFactory
    {
        /// <summary>
        /// The one factory that GDevice.Factory hands out.
        /// </summary>
        public static DeviceFactory Instance { get; } = new DeviceFactory();

        private DeviceFactory()
        {
            NiceNamesDictionary = new Dictionary<String, String>();
        }

        /// <summary>
        /// Display names by attribute key. None are defined, so readers show the key itself.
        /// </summary>
        public IDictionary<String, String> NiceNamesDictionary { get; private set; }

        /// <summary>
        /// Passive FTP mode, handed on to the EM devices that read it.
        /// </summary>
        public Boolean AllowPassiveMode
        {
            set { EMDevice.AllowPassiveMode = value; }
        }

        /// <summary>
        /// Firmware streaming, handed on to the Quetzal devices that read it.
        /// </summary>
        public Boolean AllowStreamingMode
        {
            set { QuetzalDevice.AllowStreamingMode = value; }
        }

        /// <summary>
        /// One unknown device per address with its credentials, printing to list row startIndex + i.
        /// </summary>
        public IList<GDevice> CreateUnknownDeviceList(IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ips, Int32 startIndex, DbListView sw)
        {
            var units = new List<GDevice>(ips.Count);
            for (Int32 i = 0; i < ips.Count; i++)
            {
                var printer = new GuiUpdater(sw, startIndex + i, String.Empty, AnimationMode.Static);
                units.Add(new GDevice(ips[i].Key, printer, ips[i].Value));
            }
            return units;
        }

        /// <summary>
        /// Reads the unit's data, picks its family from the server entry's console-id and returns a device of
        /// that family with OEM, software type and version read.
        /// </summary>
        /// <exception cref="CancelledException">cancel is set</exception>
        /// <exception cref="RenroTor.HTTP.HTTPException">the unit does not answer</exception>
        /// <exception cref="FenvaRexException">no console-id, or one of no known family</exception>
        public GDevice DetermineHwType(GDevice unit, ManualResetEvent cancel)
        {
            ThrowIfCancelled(cancel);
            // A device of a known family is asked again as an unknown one, so it reads data.xml or /api/sys afresh.
            GDevice probe = unit.HwType == HardwareType.Unknown ? unit : new GDevice(unit.Address, unit.ActivePrinter, unit.Credentials);
            if (!probe.UpdateUnitData() || !probe.XmlData.Contains(-1) || !probe.XmlData[-1].Attributes.ContainsKey("console-id"))
            {
                throw new DeviceNotProgrammedException(String.Format("Unable to determine hardware type of {0}.", unit.Address.Host));
            }
            ThrowIfCancelled(cancel);

            String consoleId = probe.XmlData[-1].Attributes["console-id"].Value;
            GDevice device = Create(HardwareType.GetHardwareTypeFromConsoleId(consoleId), probe);
            if (device == null)
            {
                throw new FenvaRexException(String.Format("Unsupported hardware type \"{0}\" at {1}.", consoleId, unit.Address.Host), unit.Address);
            }
            device.DetermineSoftwareType();
            return device;
        }

        private static GDevice Create(HardwareType hwType, GDevice probe)
        {
            var a = probe.Address;
            var d = probe.XmlData;
            var p = probe.ActivePrinter;
            var c = probe.Credentials;
            var f = probe.DataFormat;
            switch (hwType.HwType)
            {
                case HardwareType.OwlName: return new OwlDevice(a, d, p, true, c, f);
                case HardwareType.DigiName: return new DigiDevice(a, d, p, true, c, f);
                case HardwareType.EMName: return new EMDevice(a, d, p, true, c, f);
                case HardwareType.BlackBirdName: return new BBDevice(a, d, p, true, c, f);
                case HardwareType.QuetzalName: return new QuetzalDevice(a, d, p, true, c, f);
                case HardwareType.QRavenName: return new QRavenDevice(a, d, p, true, c, f);
                case HardwareType.RavenName: return new QRavenDevice(a, d, p, true, c, f);
                default: return null;
            }
        }

        private static void ThrowIfCancelled(ManualResetEvent cancel)
        {
            if (cancel != null && cancel.WaitOne(0, false))
            {
                throw new CancelledException("Cancelled by user");
            }
        }

        /// <summary>
        /// HTTP logins for the unit: the credentials given for it in the list.
        /// </summary>
        public IList<NetworkCredential> GetUnitHttpPasswords(GDevice unit)
        {
            return new List<NetworkCredential>(unit.Credentials);
        }

        /// <summary>
        /// FTP logins for the unit: the credentials given for it in the list.
        /// </summary>
        public IList<NetworkCredential> GetUnitFtpPasswords(GDevice unit)
        {
            return new List<NetworkCredential>(unit.Credentials);
        }

        /// <summary>
        /// FTP logins that a firmware expects once it runs. No unit's credentials are known for it, so this is
        /// one blank login, as HTTP uses when none are given.
        /// </summary>
        public IList<NetworkCredential> GetUnitFtpPasswords(IFirmware firmware)
        {
            return new List<NetworkCredential> { new NetworkCredential() };
        }

        /// <summary>
        /// Pages visited before an HTTP firmware upload, the ones of the unit's family.
        /// </summary>
        public IList<String> GetUnitHttpUploadPages(GDevice unit)
        {
            return unit is OwlDevice ? OwlDevice.MerlinUploadPages : null;
        }
    }
}
