/*
 * Drives one networked device of the QRaven hardware type through firmware update, reboot,
 * software-type detection and kWh reset. Identity data comes from the sensor entry at index -1 of
 * XmlData, which DetermineSoftwareType copies into OEM, DeviceType, Version and a raw build
 * string. UpdateFirmware picks the newest available image and hands it to ConvertFirmware. That
 * method gates on a shared semaphore, uploads the image, then polls unit data until the device
 * reports the new version. Reboot and presence waits use longer timings when the running assembly
 * is named "ASU", decided once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using FenvaRex.Devices.JSON;
using FenvaRex.Devices.Xml;
using FenvaRex.Firmware;
using GALVITEC;
using RenroTor;
using DorteVel;

namespace FenvaRex.Devices
{
    internal class QRavenDevice : ToucanDevice
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        // Update Versions
        public static readonly VersionNumber MinReleaseVersion = new VersionNumber("5.0.0", RavenFirmware.BetaLower);
        /// <summary>
        /// A downgrade is refused when either the current version or the target version is below
        /// this floor; see the trace in ConvertFirmware.
        /// </summary>
        public static readonly VersionNumber MinDowngradeVersion = new VersionNumber("5.0.0", RavenFirmware.BetaLower);

        // Update/Reboot Specials
        private const int MaxUpgradeVersionAttempts = 15;
        /// <summary>
        /// Set once in the constructor and read only by the three timing properties below.
        /// </summary>
        private readonly bool _networkEnvironment;
        /// <summary>
        /// Each Test/Network pair feeds one property below. RebootWaitTime goes to
        /// PrintWaitCountDown, and the two presence values go to WaitForDevicePresence, whose units
        /// apply.
        /// </summary>
        private const int TestRebootWaitTime = 15;
        private const int NetworkRebootWaitTime = 120;
        private const int TestDevicePresenceWaitTime = 400;
        private const int NetworkDevicePresenceWaitTime = 425;
        private const int TestDevicePresenceAttempts = 20;
        private const int NetworkDevicePresenceAttempts = 30;

        // KWH Values
        private const string EntityPath = "entity";
        /// <summary>
        /// Final path segment for the whole-device energy counter, used for any device that is not
        /// an eight-outlet RCU-OD.
        /// </summary>
        private const string TotalEntityPath = "total0";
        /// <summary>
        /// Compared with string.Equals, so the match is exact and case-sensitive.
        /// </summary>
        private const string HorizontalDeviceName = "RCU-OD";

        public QRavenDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater printer, bool httpAlive, IEnumerable<NetworkCredential> credentials, GDevice.UnitDataFormat dataFormat)
            : base(address, xmlData, printer, httpAlive, credentials, dataFormat)
        {
            // The waits are longer only when the executing assembly is named "ASU". The simple
            // name is compared, as the full display name also holds version and culture.
            _networkEnvironment = Assembly.GetExecutingAssembly().GetName().Name == "ASU";
        }

        /// <summary>
        /// Calls Dispose with disposing set to false, as a finalizer does when Dispose was never
        /// called.
        /// </summary>
        ~QRavenDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Raw text from the "build" attribute. The getter is private, so only BuildId reads it.
        /// </summary>
        internal string XmlBuildId { private get; set; }

        public override HardwareType HwType { get { return HardwareType.QRaven; } }

        /// <summary>
        /// Parses XmlBuildId as an int. Null becomes "0" and yields 0, and "1532" yields 1532.
        /// Non-numeric or out-of-range text makes TryParse fail, which also yields 0.
        /// </summary>
        internal int BuildId
        {
            get
            {
                int buildId;
                if (!int.TryParse((XmlBuildId ?? "0"), out buildId))
                {
                    buildId = 0;
                }

                return buildId;
            }
        }

        /// <summary>
        /// This and the next two properties pick the test or network constant from
        /// _networkEnvironment. For example, outside "ASU" RebootWaitTime is 15, and inside it is
        /// 120.
        /// </summary>
        private int RebootWaitTime
        {
            get
            {
                if (!_networkEnvironment)
                {
                    return TestRebootWaitTime;
                }
                return NetworkRebootWaitTime;
            }
        }

        private int DevicePresenceWaitTime
        {
            get
            {
                if (!_networkEnvironment)
                {
                    return TestDevicePresenceWaitTime;
                }
                return NetworkDevicePresenceWaitTime;
            }
        }

        private int DevicePresenceAttempts
        {
            get
            {
                if (!_networkEnvironment)
                {
                    return TestDevicePresenceAttempts;
                }
                return NetworkDevicePresenceAttempts;
            }
        }

        /// <summary>
        /// The public override always passes oemChanged false, so an OEM that is already known is
        /// kept.
        /// </summary>
        protected internal override void DetermineSoftwareType()
        {
            DetermineSoftwareType(false);
        }

        /// <summary>
        /// Reports failure as false rather than throwing. Every exception, including one rethrown
        /// by ConvertFirmware, is logged and its message shown on ActivePrinter.
        /// </summary>
        public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            var update = true;
            try
            {
                // The newest image is chosen against the current Version. A null result, or one
                // equal to Version, is turned into an exception so it takes the same false path as
                // other failures.
                var firmware = FirmwareList.GetNewestFirmware(AvailableFirmware, Version);

                // Shouldn't even get to this, but will prevent refreshing in case of failure or is out-of-date
                if (firmware == null || Version.Equals(firmware.Version))
                {
                    throw new FenvaRexException(string.Format("No firmware newer than {0} available for {1}.", Version, OEM));
                }

                ConvertFirmware(firmware, activeUpdaters, cancel);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ActivePrinter.Text = ex.Message;
                update = false;
            }

            return update;
        }

        /// <summary>
        /// Uploads a RavenFirmware image and waits until the device reports it, then returns this
        /// same instance. When activeUpdaters is given, a slot is taken before any work and
        /// released in the finally block, which limits concurrent updates. Errors are logged, shown
        /// and rethrown.
        /// </summary>
        protected internal override GDevice ConvertFirmware(IFirmware newFirmware, Semaphore activeUpdaters, ManualResetEvent cancel, IList<IFirmware> baseFirmware = null)
        {
            if (activeUpdaters != null)
            {
                activeUpdaters.WaitOne();
            }

            ActivePrinter.Mode = AnimationMode.Spinner;
            ActivePrinter.Text = "Updating firmware";

            try
            {
                if (newFirmware == null)
                {
                    throw new FenvaRexException("No firmware provided for upload.");
                }

                // Only RavenFirmware is accepted; any other IFirmware is rejected, naming both
                // hardware types.
                if (!(newFirmware is RavenFirmware))
                {
                    throw new FenvaRexException(string.Format("Cannot use {0}-type firmware on {1}.", newFirmware.HwType, HwType));
                }

                var fw = (RavenFirmware)newFirmware;

                // Upgrades and same-version installs always pass. A downgrade passes only if both
                // versions are at least MinDowngradeVersion: 5.2.0 to 5.1.0 is allowed, while
                // 5.2.0 to 4.9.0 or 4.9.0 to 4.8.0 is refused.
                if (fw.Version < Version && (Version < MinDowngradeVersion || fw.Version < MinDowngradeVersion))
                {
                    throw new FenvaRexException(string.Format("Cannot downgrade from {0} to {1}.", Version, fw.Version));
                }

                int versionAttempts = MaxUpgradeVersionAttempts;
                PerformFirmwareUpdate(cancel, fw, false, true);
                // Polls up to MaxUpgradeVersionAttempts (15) times and stops as soon as Equals(fw)
                // holds. Each round shows a countdown and then refreshes only the system API data.
                for (int i = 1; i <= versionAttempts && !Equals(fw); i++)
                {
                    try
                    {
                        Logger.Debug("Waiting for version data ({0}/{1})", i, versionAttempts);
                        ActivePrinter.PrintWaitCountDown(TestDevicePresenceAttempts, string.Format("Waiting for version data ({0}/{1})", i, versionAttempts));
                        ActivePrinter.Text = "Gathering version data";
                        ActivePrinter.Mode = AnimationMode.Spinner;
                        // An exception from one round is swallowed, so a device that does not
                        // answer yet costs one attempt instead of aborting the update.
                        UpdateUnitData(UnitData.ApiSysOnly);
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // Only the state after the last round decides success. A device still reporting
                // another version fails here, with its Address attached.
                if (!Equals(fw))
                {
                    throw new FenvaRexException("Failed version check.", Address);
                }

                ActivePrinter.Text = string.Format("OK. New version: {0}.", newFirmware.Version);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ActivePrinter.Text = ex.Message;
                // A bare throw keeps the original stack trace for the caller, such as
                // UpdateFirmware.
                throw;
            }
            finally
            {
                // Runs whether the try block succeeded or threw, so the spinner stops and a taken
                // semaphore slot is returned.
                ActivePrinter.Mode = AnimationMode.Static;
                if (activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }
            }

            return this;
        }

        /// <summary>
        /// With forceReboot false, no reboot is sent and the method only waits for one started
        /// elsewhere. The API token is cleared unless PreserveTokenOnReboot is set. The method then
        /// counts down RebootWaitTime and returns the result of the presence check.
        /// </summary>
        public override bool Reboot(bool forceReboot)
        {
            ActivePrinter.Text = "Waiting for reboot";
            ActivePrinter.Mode = AnimationMode.Spinner;
            bool success = true;
            try
            {
                if (forceReboot)
                {
                    SendReboot();
                }

                if (!PreserveTokenOnReboot)
                {
                    ApiToken = null;
                }

                ActivePrinter.PrintWaitCountDown(RebootWaitTime, "Waiting for reboot");
                success = WaitForDevicePresence(-1, DevicePresenceWaitTime, DevicePresenceAttempts);
            }
            catch (Exception)
            {
                // Setting success before rethrowing makes the finally block show "Failed to
                // reboot" instead of "OK".
                success = false;
                throw;
            }
            finally
            {
                ActivePrinter.Text = success ? "OK" : "Failed to reboot";
                ActivePrinter.Mode = AnimationMode.Static;
            }

            return success;
        }

        /// <summary>
        /// Sensor -1 must exist and carry attributes; otherwise DeviceNotProgrammedException is
        /// thrown and no property changes.
        /// </summary>
        private void DetermineSoftwareType(bool oemChanged)
        {
            if (XmlData.Contains(-1) && XmlData[-1].Attributes.Count > 0)
            {
                // OEM is overwritten only when asked to or when it is empty or unknown. The value
                // is uppercased with the invariant culture, and a missing "oem" attribute gives
                // UnknownOEMCode.
                if (oemChanged || string.IsNullOrEmpty(OEM) || OEM == UnknownDeviceType || OEM == UnknownOEMCode)
                {
                    OEM = XmlData[-1].Attributes.ContainsKey("oem") ? XmlData[-1].Attributes["oem"].Value.ToUpperInvariant() : UnknownOEMCode;
                }

                // DeviceType falls back in order: "name", then "label", then UnknownDeviceType.
                // Blank or whitespace-only values count as missing.
                if (XmlData[-1].Attributes.ContainsKey("name") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["name"].Value))
                {
                    DeviceType = XmlData[-1].Attributes["name"].Value;
                }
                else if (XmlData[-1].Attributes.ContainsKey("label") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["label"].Value))
                {
                    DeviceType = XmlData[-1].Attributes["label"].Value;
                }
                else
                {
                    DeviceType = UnknownDeviceType;
                }

                // Version comes from "version", else "product-version". With neither present,
                // Version is left as it was unless its major number is 9.
                if (XmlData[-1].Attributes.ContainsKey("version") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["version"].Value))
                {
                    Version = new VersionNumber(XmlData[-1].Attributes["version"].Value, RavenFirmware.BetaLower);
                }
                else if (XmlData[-1].Attributes.ContainsKey("product-version") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["product-version"].Value))
                {
                    Version = new VersionNumber(XmlData[-1].Attributes["product-version"].Value, RavenFirmware.BetaLower);
                }
                else if (Version.Major == 9) // When built in environment, default to 1.x.y
                {
                    Version = new VersionNumber("1.x.y", RavenFirmware.BetaLower);
                }

                // Without a non-blank "build" attribute, XmlBuildId keeps its previous value.
                if (XmlData[-1].Attributes.ContainsKey("build") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["build"].Value))
                {
                    XmlBuildId = XmlData[-1].Attributes["build"].Value;
                }

                // Every successful call sets SwType to "release".
                SwType = "release";
                return;
            }
            throw new DeviceNotProgrammedException(string.Format("Unable to determine software type for {0} at {1}", HwType, Address.Host));
        }


        /// <summary>
        /// A positive deviceNumber is refused before ActivePrinter changes, so the printer keeps
        /// its old text. A number with no XmlData entry throws IndexOutOfRangeException, which the
        /// catch block turns into "Failed" before rethrowing.
        /// </summary>
        public override void ResetKWh(int deviceNumber)
        {
            if (deviceNumber > 0)
            {
                throw new NotSupportedException(string.Format("Cannot reset external kWh on {0}-type device.", HwType));
            }
            try
            {
                ActivePrinter.Text = "Executing";
                ActivePrinter.Mode = AnimationMode.Spinner;

                var device = XmlData.ItemOrDefault(deviceNumber);
                if (device == null)
                {
                    throw new IndexOutOfRangeException(string.Format("Device {0} does not exist.", deviceNumber));
                }

                // Base path DevPath/{id}/entity; a breaker name or total0 is appended to it.
                var entityPath = string.Format("{0}/{1}/{2}", DevPath, device.Id, EntityPath);
                // An RCU-OD with exactly 8 outlets resets each breaker separately. Fields whose
                // key ends with EnergyReset and contains "breaker" yield the second-to-last
                // dot-separated segment: for a key "x.breaker2.r", where r is a dot-free
                // EnergyReset, split gives "breaker2". Other devices reset only total0.
                if (device.Name.Equals(HorizontalDeviceName) && device.Outlets.Count == 8)
                {
                    foreach (var breaker in device.Fields.Where(f => f.Key.EndsWith(EnergyReset) && f.Key.Contains("breaker")).Select(f =>
                        {
                            var split = f.Key.Split('.');
                            return split[split.Length - 2];
                        }))
                    {
                        SendResetKWhAPICommand(string.Format("{0}/{1}", entityPath, breaker));
                    }
                }
                else
                {
                    SendResetKWhAPICommand(string.Format("{0}/{1}", entityPath, TotalEntityPath));
                }
            }
            catch
            {
                ActivePrinter.Text = "Failed";
                throw;
            }
            finally
            {
                ActivePrinter.Mode = AnimationMode.Static;
            }

            // Reached only when no exception escaped.
            ActivePrinter.Text = "OK";
        }

        /// <summary>
        /// Builds a JsonCommand from the current ApiToken and RestoreDefaultsCommand, with one
        /// argument mapping ResetTargetName to EnergyReset, and sends it to the given path.
        /// </summary>
        private void SendResetKWhAPICommand(string path)
        {
            var cmnd = new JsonCommand(ApiToken, RestoreDefaultsCommand, new Dictionary<string, string> { { ResetTargetName, EnergyReset } });
            SendApiRequest(cmnd, path, EnergyResetDescription);
        }
    }
}
