/*
 * QuetzalDevice adds Quetzal-specific behaviour to ToucanDevice: choosing and running firmware
 * updates, reading the device's identity from the XmlData entry keyed -1, waiting through reboots,
 * and resetting energy counters. ConvertFirmware is the main path. It decides whether the upload
 * is a root upload, enforces the downgrade and OEM-lock rules, and then either streams the image
 * over a raw TCP socket through UploadRootFirmware or calls PerformFirmwareUpdate. It then polls
 * UpdateUnitData until the device matches a release-signed copy of the firmware. The
 * _isRootFwUpload field links ConvertFirmware and Reboot, and doubles the reboot waits during root
 * uploads. Wait times depend on whether the executing assembly is named "ASU".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using FenvaRex.Devices.JSON;
using FenvaRex.Devices.Xml;
using FenvaRex.Firmware;
using FenvaRex.Network;
using GALVITEC;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using NLog;
using AttributeValue = FenvaRex.Devices.Xml.Sensor.AttributeValue;

namespace FenvaRex.Devices
{
    internal class QuetzalDevice : ToucanDevice
    {
        /// <summary>
        /// Below this version, ResetKWh resets energy one entity at a time instead of with a single
        /// device-level request.
        /// </summary>
        public static readonly VersionNumber MinReleaseVersion = new VersionNumber("4.0.1");
        /// <summary>
        /// For a downgrade detected by version, both the device's current version and the target
        /// version must be at least this value.
        /// </summary>
        public static readonly VersionNumber MinDowngradeVersion = new VersionNumber("4.3.0-pre1");
        /// <summary>
        /// From this device version on, changing OEM requires the OEM lock attribute to read
        /// exactly LockDisabled.
        /// </summary>
        internal static readonly VersionNumber MinOEMConversionLockVersion = new VersionNumber("4.3.0");
        /// <summary>
        /// ConvertFirmware sets this and Reboot reads it to choose the doubled waits; it is cleared
        /// in ConvertFirmware's finally block.
        /// </summary>
        private bool _isRootFwUpload;
        /// <summary>
        /// For a downgrade detected by build number, both the device build and the firmware build
        /// must be at least 2948.
        /// </summary>
        private const int MinDowngradeBuild = 2948;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string FactoryOEMCode = "FACTORY";
        /// <summary>
        /// This caps the version-check polls after a normal update. Root or streamed uploads use
        /// MaxDowngradeVersionAttempts (60) instead, and that value is also the attempt count for
        /// the post-upload dropout wait.
        /// </summary>
        private const int MaxUpgradeVersionAttempts = 30;
        private const int MaxDowngradeVersionAttempts = 60;
        /// <summary>
        /// This is true only when the executing assembly is named "ASU". It selects the Network*
        /// timing constants; otherwise the Test* values are used.
        /// </summary>
        private readonly bool _networkEnvironment;
        private const int TestRebootWaitTime = 45;
        /// <summary>
        /// The value is 45 in test mode and 120 in the network environment. DowngradeRebootWaitTime
        /// doubles it to 90 or 240.
        /// </summary>
        private int RebootWaitTime
        {
            get
            {
                if (!_networkEnvironment)
                    return TestRebootWaitTime;
                return NetworkRebootWaitTime;
            }
        }

        private int DowngradeRebootWaitTime
        {
            get
            {
                return RebootWaitTime * 2;
            }
        }

        private const int NetworkRebootWaitTime = 120;
        private const int TestDevicePresenceWaitTime = 400;
        /// <summary>
        /// The value is 400 in test mode and 425 in the network environment, doubled to 800 or 850
        /// for root uploads.
        /// </summary>
        private int DevicePresenceWaitTime
        {
            get
            {
                if (!_networkEnvironment)
                    return TestDevicePresenceWaitTime;
                return NetworkDevicePresenceWaitTime;
            }
        }

        private int DowngradeDevicePresenceWaitTime
        {
            get
            {
                return DevicePresenceWaitTime * 2;
            }
        }

        private const int NetworkDevicePresenceWaitTime = 425;
        private const int TestDevicePresenceAttempts = 20;
        /// <summary>
        /// The value is 20 in test mode and 30 in the network environment, doubled to 40 or 60 for
        /// root uploads.
        /// </summary>
        private int DevicePresenceAttempts
        {
            get
            {
                if (!_networkEnvironment)
                    return TestDevicePresenceAttempts;
                return NetworkDevicePresenceAttempts;
            }
        }

        private int DowngradeDevicePresenceAttempts
        {
            get
            {
                return DevicePresenceAttempts * 2;
            }
        }

        private const int NetworkDevicePresenceAttempts = 30;
        /// <summary>
        /// The prep command sent to this path returns, as its data, the TCP port that
        /// UploadRootFirmware streams the image to.
        /// </summary>
        private const string FwTcpPrepPath = "/api/fwtcp";
        private const string FwTcpCmd = "prep";
        private const string FwTcpCmdDescription = "Opening Firmware Network Stream";
        /// <summary>
        /// This is the attribute key in XmlData[-1] that holds the OEM lock state. The lock counts
        /// as off only when its value is the exact string LockDisabled.
        /// </summary>
        internal const string OemLockKey = "factory.quetzal.oemLock";
        internal const string LockDisabled = "false";
        internal const int HttpResponseTimeout = 180;
        /// <summary>
        /// A firmware with this build number always goes through the root-upload path, and the
        /// build-number downgrade check is skipped for it.
        /// </summary>
        private const int QuetzalToRavenMigrationFirmwareBuild = 100000;
        /// <summary>
        /// Streaming needs a major version of 4 or above. The signing key is read only when the
        /// major version is exactly 4. The post-upload Reboot uses its apiSysOnly waits when the
        /// firmware's major version is above 4.
        /// </summary>
        private const int QuetzalFirmwareVersion = 4;

        public QuetzalDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater printer, bool httpAlive, IEnumerable<NetworkCredential> networkCredentials, UnitDataFormat dataFormat) : base(address, xmlData, printer, httpAlive, networkCredentials, dataFormat)
        {
            _networkEnvironment = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name == "ASU";

            // AllowStreamingMode is static, so this enables streaming for every QuetzalDevice
            // instance once any instance is built outside the network environment.
            if (!_networkEnvironment)
                AllowStreamingMode = true;
        }

        /// <summary>
        /// When this is true, ConvertFirmware streams the image over TCP even for an ordinary
        /// upgrade.
        /// </summary>
        private bool StreamQuetzalFirmware
        {
            get
            {
                return (Version.Major >= QuetzalFirmwareVersion) && AllowStreamingMode;
            }
        }

        public override HardwareType HwType
        {
            get { return HardwareType.Quetzal; }
        }

        /// <summary>
        /// The getter is private, so only this class reads the flag; any code in the assembly can
        /// set it.
        /// </summary>
        internal static bool AllowStreamingMode
        {
            private get;
            set;
        }

        protected internal override int MinHttpTimeout
        {
            get
            {
                return HttpResponseTimeout;
            }
        }

        /// <summary>
        /// Returns the Firmware build number required to migrate a Quetzal device to Raven firmware.
        /// </summary>
        public static int RavenMigrationFirmwareBuild
        {
            get
            {
                return QuetzalToRavenMigrationFirmwareBuild;
            }
        }

        /// <summary>
        /// DetermineSoftwareType fills this with the raw "build" attribute string; only this class
        /// can read it.
        /// </summary>
        internal string XmlBuildId
        {
            private get;
            set;
        }

        /// <summary>
        /// A null XmlBuildId is treated as "0", and any text that does not parse gives 0. For
        /// example, "3012" gives 3012 and "abc" gives 0.
        /// </summary>
        internal int BuildId
        {
            get
            {
                int buildId;
                if (!Int32.TryParse(XmlBuildId ?? "0", out buildId))
                    buildId = 0;
                return buildId;
            }
        }

        ~QuetzalDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns true only for status codes 400, 405, 500, 502 and 503.
        /// </summary>
        internal static bool IsKnownHttpResponse(HttpStatusCode code)
        {
            switch (code)
            {
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.MethodNotAllowed:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks the newest firmware from AvailableFirmware for the current version. If there is
        /// none, or it is the same version, an exception is thrown and caught at once. Every
        /// failure, including one from ConvertFirmware, is logged and shown, and the method returns
        /// false instead of throwing.
        /// </summary>
        public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            bool success = true;
            try
            {
                var firmwareFile = FirmwareList.GetNewestFirmware(AvailableFirmware, Version, null);
                if (firmwareFile == null || Version.Equals(firmwareFile.Version))
                    throw new FenvaRexException(string.Format("No firmware newer than {0} available for {1}.", Version, OEM));

                ConvertFirmware(firmwareFile, activeUpdaters, cancel);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ActivePrinter.Text = ex.Message;
                success = false;
            }
            return success;
        }

        /// <summary>
        /// After the base refresh, any sensor that has a "label" but no "name" gets a name copied
        /// from its label, so the name lookups in DetermineSoftwareType also find labelled entries.
        /// The base result is returned either way.
        /// </summary>
        protected override bool UpdateUnitData(UnitData unitDataType)
        {
            bool success = base.UpdateUnitData(unitDataType);

            foreach (Sensor s in XmlData)
            {
                if (!s.Attributes.ContainsKey("name") && s.Attributes.ContainsKey("label"))
                    s.AddAttribute("name", s.Attributes["label"].Value);
            }

            return success;
        }

        /// <summary>
        /// Refreshes only ApiSysOnly data. Identity is re-read, with the OEM forced, only when the
        /// refresh succeeded and oemChanged is true.
        /// </summary>
        private bool UpdateUnitData(bool oemChanged)
        {
            bool success = UpdateUnitData(UnitData.ApiSysOnly);
            if (success && oemChanged)
                DetermineSoftwareType(true);
            return success;
        }

        private void UploadRootFirmware(ManualResetEvent cancel, QuetzalFirmware fw)
        {
            var cmd = new JsonCommand(ApiToken, FwTcpCmd);
            ActivePrinter.Mode = AnimationMode.Spinner;
            ActivePrinter.Text = "Opening network stream";

            try
            {
                var response = SendTypedApiRequest<int>(cmd, FwTcpPrepPath, FwTcpCmdDescription);
                // The returned data is used as the TCP port, so a zero or negative value stops the
                // upload before any connection is made.
                if (response.Data <= 0)
                    throw new FenvaRexException(string.Format("Invalid port returned while {0}.", FwTcpCmdDescription));

                byte[] firmware = fw.GetFirmwareImage();
                if (firmware == null || firmware.Length == 0)
                {
                    var imageDescription = firmware == null ? "Null" : string.Format("{0} bytes", firmware.Length);
                    throw new FenvaRexException(string.Format("{0} returned for firmware image.", imageDescription));
                }

                Socket sock = null;
                NetworkStream netStream = null;
                try
                {
                    // Opens an IPv4 TCP connection to the device host on the port from the prep
                    // response.
                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    sock.Connect(Address.Host, response.Data);
                    // The stream does not own the socket, so the finally block closes the stream
                    // and the socket separately, even if a write throws.
                    netStream = new NetworkStream(sock, false);

                    ActivePrinter.Text = "Uploading firmware";
                    ActivePrinter.Percent = 0;
                    ActivePrinter.Mode = AnimationMode.Percent;

                    int bytesWritten = 0;
                    const int chunkSize = 1024;

                    while (bytesWritten < firmware.Length)
                    {
                        // For a 2500-byte image, the loop writes 1024, 1024 and then 452 bytes,
                        // and the progress shows 40.96, 81.92 and 100 percent.
                        int bytesToWrite = Math.Min(chunkSize, firmware.Length - bytesWritten);
                        Logger.Debug("File {0}: Writing {1} bytes. {2} bytes already written.", fw.FirmwarePackageFile, bytesToWrite, bytesWritten);
                        netStream.Write(firmware, bytesWritten, bytesToWrite);
                        netStream.Flush();
                        bytesWritten += bytesToWrite;
                        ActivePrinter.Percent = ((double)bytesWritten / firmware.Length) * 100.0;
                        // Sleep(0) gives up the rest of the time slice between chunks.
                        Thread.Sleep(0);
                    }
                }
                finally
                {
                    if (netStream != null) netStream.Close();
                    if (sock != null) sock.Close();
                }

                ActivePrinter.Percent = 100;

                // The device must drop off the network after the upload, with 600 and 60 passed as
                // the wait and attempt values; if it does not, the upload is treated as failed.
                if (!WaitForDeviceDropout(-1, 600, MaxDowngradeVersionAttempts, true))
                    throw new FenvaRexException("Unit did not attempt to reboot after firmware upload.", Address);

                // forceReboot is false because the device is already rebooting after the dropout;
                // this call only waits for it to return.
                if (!Reboot(false, fw.Version.Major > QuetzalFirmwareVersion))
                    throw new FenvaRexException(string.Format("Unit {0} failed to reboot after firmware update.", Address.Host), Address);
            }
            catch (Exception ex)
            {
                // The error is shown and logged here, and then rethrown so that ConvertFirmware
                // reports it as well.
                ActivePrinter.Mode = AnimationMode.Static;
                ActivePrinter.Text = ex.Message;
                Logger.Error(ex);
                throw;
            }
            finally
            {
                // The measurement caches are cleared on both success and failure.
                MeasurementLookups = null;
                MeasurementTypes = null;
            }
        }

        protected internal override GDevice ConvertFirmware(IFirmware newFirmware, Semaphore activeUpdaters, ManualResetEvent cancel, IList<IFirmware> baseFirmware = null)
        {
            // Passing null skips the limit. Otherwise one slot is held for the whole conversion
            // and released in the finally block. WaitOne runs before the try block, so a failed
            // wait releases nothing.
            if (activeUpdaters != null) activeUpdaters.WaitOne();
            ActivePrinter.Mode = AnimationMode.Spinner;
            ActivePrinter.Text = "Updating firmware";

            try
            {
                if (newFirmware == null)
                    throw new FenvaRexException("No firmware provided for upload.");
                if (!(newFirmware is QuetzalFirmware))
                    throw new FenvaRexException(string.Format("Cannot use {0}-type firmware on {1}.", newFirmware.HwType, HwType));

                var firmware = (QuetzalFirmware)newFirmware;
                int deviceBuildId = 0;
                // The root-upload decision is recomputed on each call. Any one of the migration
                // build, a lower build number, a lower version or a Root package type makes the
                // upload a root upload.
                _isRootFwUpload = false;
                if (firmware.BuildId == RavenMigrationFirmwareBuild)
                    _isRootFwUpload = true;
                else if (XmlData.Contains(-1) && XmlData[-1].Attributes.ContainsKey("build"))
                {
                    var build = XmlData[-1].Attributes["build"];
                    if (Int32.TryParse(build.Value, out deviceBuildId))
                    {
                        if (firmware.BuildId < deviceBuildId)
                        {
                            _isRootFwUpload = true;
                            if (deviceBuildId < MinDowngradeBuild || firmware.BuildId < MinDowngradeBuild)
                                throw new FenvaRexException(string.Format("Cannot downgrade from {0}.{1} to ", Version, deviceBuildId) +
                                    string.Format("{0}.{1}", firmware.Version, firmware.BuildId));
                        }
                    }
                }

                // This fallback runs only when no device build was parsed. For example, going from
                // 4.3.1 to 4.3.0 is allowed, but 4.2.0 is rejected because it is below
                // MinDowngradeVersion.
                if (deviceBuildId == 0 && firmware.Version < Version)
                {
                    _isRootFwUpload = true;
                    if (Version < MinDowngradeVersion || firmware.Version < MinDowngradeVersion)
                        throw new FenvaRexException(string.Format("Cannot downgrade from {0} to {1}.", Version, firmware.Version));
                }

                // A Root-type package always uses the streamed root path, even when it is an
                // upgrade.
                if (firmware.FirmwareType == QuetzalFirmware.FwType.Root)
                    _isRootFwUpload = true;

                // The OEM lock is checked only when the OEM changes and the device is at or above
                // 4.3.0. A missing lock attribute is rejected, and so is any value other than
                // LockDisabled.
                if (firmware.OEM != OEM && Version >= MinOEMConversionLockVersion)
                {
                    if (!XmlData.Contains(-1) || !XmlData[-1].Attributes.ContainsKey(OemLockKey))
                        throw new FenvaRexException(string.Format("Unable to convert from {0} to {1}. ", OEM, firmware.OEM) + "Unable to read OEM lock state.");
                    if (XmlData[-1].Attributes[OemLockKey].Value != LockDisabled)
                        throw new FenvaRexException(string.Format("Unable to convert from {0} to {1}. ", OEM, firmware.OEM) + "Device is OEM locked.");
                }

                int maxTries = MaxUpgradeVersionAttempts;

                if (_isRootFwUpload || StreamQuetzalFirmware)
                {
                    // A root upload that arises from a downgrade or the migration build cannot use
                    // a non-Root package. Streaming a normal upgrade has no such requirement.
                    if (_isRootFwUpload && (firmware.FirmwareType != QuetzalFirmware.FwType.Root))
                        throw new FenvaRexException("Unable to downgrade using {0}. ".FormatWith(firmware.FirmwarePackageFile) +
                            "Firmware downgrade requires {0} ".FormatWith(QuetzalFirmware.FwType.Root.GetEnumDescription()) + "firmware package.");

                    maxTries = MaxDowngradeVersionAttempts;
                    UploadRootFirmware(cancel, firmware);
                }
                else
                    PerformFirmwareUpdate(cancel, firmware, true);

                int numTries = 1;
                var versionCheckFirmware = new QuetzalFirmware(firmware, QuetzalFirmware.SigningKey.Release); // Clone the firmware so that it is release-signed without changing the original file.
                // Polls until Equals reports that the device matches the release-signed clone, or
                // until maxTries polls have been made.
                while (numTries <= maxTries && !Equals(versionCheckFirmware))
                {
                    try
                    {
                        Logger.Debug("Waiting for version data ({0}/{1})", numTries, maxTries);
                        ActivePrinter.PrintWaitCountDown(TestDevicePresenceAttempts, "Waiting for version data ({0}/{1})".FormatWith(numTries, maxTries));
                        ActivePrinter.Text = "Gathering version data";
                        ActivePrinter.Mode = AnimationMode.Spinner;
                        // Passing true also re-reads the OEM, so an OEM conversion shows up in the
                        // comparison.
                        UpdateUnitData(true);
                    }
                    catch
                    {
                        // The finally block still runs after continue, so a failed refresh uses up
                        // an attempt just like a successful one.
                        continue;
                    }
                    finally
                    {
                        numTries++;
                    }
                }

                // If the device still does not match after all the polls, the conversion fails,
                // even though the upload itself succeeded.
                if (!Equals(versionCheckFirmware))
                    throw new FenvaRexException("Failed version check.", Address);

                ActivePrinter.Text = string.Format("OK.  New version: {0}.", newFirmware.Version);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ActivePrinter.Text = ex.Message;
                throw;
            }
            finally
            {
                // Clearing the flag here makes later Reboot calls use the normal wait times,
                // whatever the outcome.
                _isRootFwUpload = false;
                ActivePrinter.Mode = AnimationMode.Static;
                if (activeUpdaters != null) activeUpdaters.Release();
            }
            // The same instance is returned; its identity data has been refreshed in place.
            return this;
        }

        protected internal override void DetermineSoftwareType()
        {
            DetermineSoftwareType(false);
        }

        private void DetermineSoftwareType(bool oemChanged)
        {
            // Without a populated XmlData[-1] entry, no identity can be read, so
            // DeviceNotProgrammedException is thrown.
            if (XmlData.Contains(-1) && XmlData[-1].Attributes.Count > 0)
            {
                // The OEM is re-read only when forced or when it is empty or unknown. The "oem"
                // attribute is used first, upper-cased. If it is missing, a successful GET of
                // factory.html gives FACTORY; otherwise UnknownOEMCode is used.
                if (oemChanged || string.IsNullOrEmpty(OEM) || OEM == UnknownDeviceType || OEM == UnknownOEMCode)
                {
                    if (XmlData[-1].Attributes.ContainsKey("oem"))
                        OEM = XmlData[-1].Attributes["oem"].Value.ToUpperInvariant();
                    else if (HTTPWrapper.SendGet(this, "factory.html").Code == HttpStatusCode.OK)
                        OEM = FactoryOEMCode;
                    else
                        OEM = UnknownOEMCode;
                }

                // This check uses Version from before the update further down. The key is parsed
                // case-insensitively and falls back to Unknown. Other major versions, or a missing
                // key, give the Release description.
                if (XmlData[-1].Attributes.ContainsKey("key") && Version.Major == QuetzalFirmwareVersion)
                {
                    QuetzalFirmware.SigningKey signingKey;
                    if (!Enum.TryParse(XmlData[-1].Attributes["key"].Value, true, out signingKey))
                        signingKey = QuetzalFirmware.SigningKey.Unknown;
                    SwType = signingKey.GetEnumDescription();
                }
                else
                    SwType = QuetzalFirmware.SigningKey.Release.GetEnumDescription();

                // "name" is preferred over "label". Values that are empty or whitespace count as
                // missing.
                if (XmlData[-1].Attributes.ContainsKey("name") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["name"].Value))
                    DeviceType = XmlData[-1].Attributes["name"].Value;
                else if (XmlData[-1].Attributes.ContainsKey("label") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["label"].Value))
                    DeviceType = XmlData[-1].Attributes["label"].Value;
                else
                    DeviceType = UnknownDeviceType;

                // "version" is preferred over "product-version". When neither is present, a major
                // version of 9 becomes "1.x.y"; otherwise Version stays the same.
                if (XmlData[-1].Attributes.ContainsKey("version") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["version"].Value))
                    Version = new VersionNumber(XmlData[-1].Attributes["version"].Value);
                else if (XmlData[-1].Attributes.ContainsKey("product-version") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["product-version"].Value))
                    Version = new VersionNumber(XmlData[-1].Attributes["product-version"].Value);
                else if (Version.Major == 9)
                    Version = new VersionNumber("1.x.y");

                // XmlBuildId is updated only when a non-blank build is present; otherwise it keeps
                // its previous value.
                if (XmlData[-1].Attributes.ContainsKey("build") && !string.IsNullOrWhiteSpace(XmlData[-1].Attributes["build"].Value))
                    XmlBuildId = XmlData[-1].Attributes["build"].Value;
            }
            else
                throw new DeviceNotProgrammedException(string.Format("Unable to determine software type for {0} at {1}", HwType, Address.Host));
        }

        public override bool Reboot(bool forceReboot)
        {
            return Reboot(forceReboot, false);
        }

        public override bool Reboot(bool forceReboot, bool apiSysOnly)
        {
            ActivePrinter.Text = "Waiting for reboot";
            ActivePrinter.Mode = AnimationMode.Spinner;
            bool online = true;
            try
            {
                // Without forceReboot, no command is sent and the method only waits for a reboot
                // the device has already started.
                if (forceReboot)
                    SendReboot();
                // The API token is dropped unless PreserveTokenOnReboot is set.
                if (!PreserveTokenOnReboot)
                    ApiToken = null;
                // In the network environment, this waits 120, or 240 during a root upload.
                ActivePrinter.PrintWaitCountDown(_isRootFwUpload ? DowngradeRebootWaitTime : RebootWaitTime, "Waiting for reboot");
                // apiSysOnly always uses the doubled presence values (850 and 60 in the network
                // environment) and passes two extra true flags. Otherwise, the doubled values are
                // used only during a root upload.
                if (apiSysOnly)
                    online = WaitForDevicePresence(-1, DowngradeDevicePresenceWaitTime, DowngradeDevicePresenceAttempts, true, true);
                else
                    online = WaitForDevicePresence(-1, _isRootFwUpload ? DowngradeDevicePresenceWaitTime : DevicePresenceWaitTime, _isRootFwUpload ? DowngradeDevicePresenceAttempts : DevicePresenceAttempts);
            }
            catch (Exception)
            {
                // Setting online to false makes the finally block show "Failed to reboot" before
                // the exception goes back to the caller.
                online = false;
                throw;
            }
            finally
            {
                ActivePrinter.Text = online ? "OK" : "Failed to reboot";
                ActivePrinter.Mode = AnimationMode.Static;
            }
            return online;
        }

        public override void ResetKWh(int deviceNumber)
        {
            // Only device numbers of 0 or below are accepted. Positive numbers are rejected before
            // any display change.
            if (deviceNumber > 0)
                throw new NotSupportedException(string.Format("Cannot reset external kWh on {0}-type device.", HwType));

            try
            {
                ActivePrinter.Text = "Executing";
                ActivePrinter.Mode = AnimationMode.Spinner;

                // A device number with no XmlData entry is reported as IndexOutOfRangeException.
                var device = XmlData.ItemOrDefault(deviceNumber);
                if (device == null)
                    throw new IndexOutOfRangeException("Device {0} does not exist.".FormatWith(deviceNumber));

                // Only device types starting with "Pow-Swi" or "RC" support an energy reset; all
                // others throw NotSupportedException.
                if (device.Type.StartsWith("Pow-Swi") || device.Type.StartsWith("RC"))
                {
                    if (Version < MinReleaseVersion)
                    {
                        // Each field key ending in EnergyReset gives its second-to-last
                        // dot-separated segment as the entity name. For example, a key with the
                        // segments p.q.r yields q.
                        foreach (string sensor in device.Fields.Where(f => f.Key.EndsWith(EnergyReset)).Select(f => f.Key.Split('.')[f.Key.Split('.').Length-2]))
                        {
                            var path = "{0}/{1}/entity/{2}".FormatWith(DevPath, device.Id, sensor);
                            var cmd = new JsonCommand(ApiToken, RestoreDefaultsCommand, new Dictionary<string, string>
                            {
                                {ResetTargetName, EnergyReset}
                            });
                            // One request is sent for each matching entity. A failure on any of
                            // them ends the loop, and later entities are not reset.
                            SendApiRequest(cmd, path, EnergyResetDescription, ApiResponseCode.Success, false, true);
                        }
                    }
                    else
                    {
                        // From MinReleaseVersion on, a single request to the device path resets
                        // energy for the whole device.
                        var path = "{0}/{1}/".FormatWith(DevPath, device.Id);
                        var cmd = new JsonCommand(ApiToken, RestoreDefaultsCommand, new Dictionary<string, string>
                        {
                            {ResetTargetName, EnergyReset}
                        });
                        SendApiRequest(cmd, path, EnergyResetDescription, ApiResponseCode.Success, false, true);
                    }
                }
                else
                    throw new NotSupportedException("Cannot reset kWh on device {0} ({1}) {2}.".FormatWith(deviceNumber, device.Id, device.Type));
            }
            catch
            {
                // The display shows "Failed" and the exception is rethrown; "OK" is shown only
                // after the try block completes.
                ActivePrinter.Text = "Failed";
                throw;
            }
            finally
            {
                ActivePrinter.Mode = AnimationMode.Static;
            }
            ActivePrinter.Text = "OK";
        }

        public override string ToString()
        {
            // The result is the device type and version separated by a space, for example
            // "<DeviceType> 4.3.0".
            return "{0} {1}".FormatWith(DeviceType, Version);
        }
    }
}
