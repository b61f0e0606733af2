/*
 * Adapts the generic device to EM meters: it keeps the unit's network location on plain HTTP at
 * port 80, works out the unit's software type and version, and runs firmware upgrades, conversions
 * to another software type, reboots and factory resets. An upgrade goes in order: upload the
 * firmware image (FTP for 1.x, TFTP for 2.x, with migration-code or bootloader steps first when
 * needed), wait for the reboot, upload the webdata (FTP for 1.x, or HTTP for 2.x followed by an
 * OEM layout binary), then re-read the unit data to verify the version. A caller-supplied
 * Semaphore limits how many devices upload at once, and a ManualResetEvent is polled once for
 * cancellation before the work starts. Progress and results are shown through ActivePrinter text
 * and animation mode, and a static flag sets the passive-FTP default for all instances.
 */
namespace FenvaRex.Devices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text.RegularExpressions;
    using System.Threading;

    using FenvaRex.Devices.Meters;
    using FenvaRex.Devices.Xml;
    using FenvaRex.Firmware;
    using FenvaRex.Network;
    using GALVITEC;
    using RenroTor;
    using static RenroTor.HTTP;
    using DorteVel;
    using DorteVel.Exceptions;

    using NLog;

    /// <summary>
    /// The em device.
    /// </summary>
    internal class EMDevice : GDevice
    {
        #region Fields

        /// <summary>
        /// The logger.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The new bootloader version.
        /// </summary>
        private static readonly VersionNumber NewBootloaderVersion = new VersionNumber("2.11");

        /// <summary>
        /// The _class allow passive mode.
        /// </summary>
        private static bool _classAllowPassiveMode;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="EMDevice"/> class. 
        /// Initializes a new instance of the EMDevice class to the given
        ///     network location.
        /// </summary>
        /// <param name="address">
        /// The network location.
        /// </param>
        /// <param name="xmlData">
        /// The sensor data.
        /// </param>
        /// <param name="printer">
        /// The progress printer.
        /// </param>
        /// <param name="httpAlive">
        /// Whether HTTP is alive.
        /// </param>
        /// <param name="credentials">
        /// The credentials.
        /// </param>
        /// <param name="dataFormat">
        /// The data format.
        /// </param>
        public EMDevice(
            NetworkLocation address,
            IndexedList<int, Xml.Sensor> xmlData,
            GuiUpdater printer,
            bool httpAlive,
            IEnumerable<NetworkCredential> credentials,
            UnitDataFormat dataFormat)
            : base(address, xmlData, printer, httpAlive, credentials, dataFormat)
        {
            // Subscribing here means any later change to the port or protocol is forced back to 80
            // and HTTP; unlike the Address setter, the location's current values are not corrected
            // at construction.
            if (this._address != null)
            {
                this._address.PortChanged += PortChanged;
                this._address.ProtocolChanged += ProtocolChanged;
            }
        }

        /// <summary>
        /// Gets or sets sets the static default value for new EM devices
        /// </summary>
        internal static bool AllowPassiveMode
        {
            // Backed by a static field, so one setting applies to every EMDevice instance.
            get
            {
                return _classAllowPassiveMode;
            }

            set
            {
                _classAllowPassiveMode = value;
            }
        }

        private bool UnitAllowPassiveMode
        {
            get
            {
                // Passive FTP is used only for 1.x firmware at minor 48 or above, and only when
                // the class flag is set. For example, 1.48 with the flag set gives true, while
                // 2.11 gives false whatever the flag.
                return (Version.Major == 1 && Version.Minor >= 48 && _classAllowPassiveMode);
            }
        }

        public override HardwareType HwType
        {
            get
            {
                return HardwareType.EM;
            }
        }

        public override NetworkLocation Address
        {
            get
            {
                return this._address;
            }

            protected internal set
            {
                // Detach from the old location so it is no longer pinned to port 80 and HTTP once
                // this device stops using it.
                if (this._address != null)
                {
                    this._address.PortChanged -= PortChanged;
                    this._address.ProtocolChanged -= ProtocolChanged;
                }

                this._address = value;

                if (this._address != null)
                {
                    this._address.PortChanged += PortChanged;
                    this._address.ProtocolChanged += ProtocolChanged;
                    // Calling the handlers directly normalizes the new location's current values
                    // at once; for example, a location on port 8080 with HTTPS is set to 80 and
                    // HTTP.
                    PortChanged(this._address, this._address.Port64);
                    ProtocolChanged(this._address, this._address.UseHTTPS);
                }
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="EMDevice"/> class. 
        /// </summary>
        ~EMDevice()
        {
            // The finalizer passes false so Dispose knows it is not being called explicitly by
            // user code.
            this.Dispose(false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// The generate xml sw type.
        /// </summary>
        /// <param name="swt">
        /// The swt.
        /// </param>
        /// <returns>
        /// The FenvaRex.Devices.EMDevice.GenerateXmlSwType().
        /// </returns>
        public static string GenerateXmlSwType(string swt)
        {
            // Dashes and slashes become underscores and the result is lowercased, so "EM-Abc/X"
            // becomes "em_abc_x".
            return swt.Replace('-', '_').Replace('/', '_').ToLower();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The port changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="port">
        /// The port.
        /// </param>
        private static void PortChanged(object sender, ulong port)
        {
            // The check compares the exact runtime type, so a subclass of NetworkLocation is
            // rejected as well. Any port other than 80 is written back as 80.
            if (sender.GetType() != typeof(NetworkLocation))
            {
                throw new FenvaRexException(
                    "Object of type " + sender.GetType() + " passed to EMDevice.PortChanged");
            }

            // EM currently only works on port 80
            if (port != 80)
            {
                ((NetworkLocation)sender).Port = 80;
            }
        }

        /// <summary>
        /// The protocol changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="protocol">
        /// The protocol.
        /// </param>
        private static void ProtocolChanged(object sender, bool protocol)
        {
            // Uses the same exact-type check as PortChanged; a true protocol flag (HTTPS) is
            // switched back to plain HTTP.
            if (sender.GetType() != typeof(NetworkLocation))
            {
                throw new FenvaRexException(
                    "Object of type " + sender.GetType() + " passed to EMDevice.ProtocolChanged");
            }

            // EM currently only works with HTTP
            if (protocol)
            {
                ((NetworkLocation)sender).UseHTTPS = false;
            }
        }

        /// <summary>
        /// upgrade the unit firmware
        /// </summary>
        /// <param name="activeUpdaters">
        /// </param>
        /// <param name="cancel">
        /// </param>
        /// <returns>
        /// </returns>
        public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            // True means no semaphore slot is held. It is set to false once a slot is taken, so
            // the finally block releases the slot exactly once on every path.
            bool releaseSemaphore = true;
            bool retVal = false;
            string getFile = string.Empty;

            if (activeUpdaters != null)
            {
                // Blocks until another device frees an upload slot; cancellation is checked only
                // after the slot is obtained.
                activeUpdaters.WaitOne();
                releaseSemaphore = false;
            }

            try
            {
                // WaitOne(0) polls without blocking. The CancelledException lands in the general
                // catch below, so cancellation is reported as a message and the method returns
                // false.
                if (cancel != null && cancel.WaitOne(0, false))
                {
                    throw new CancelledException();
                }

                // Chooses the newest available firmware, checks that it can be used, uploads the
                // image and waits for the unit to reboot.
                EMFirmware newFirmware = this.UploadFirmwareFile();

                // A one-second pause separates the image upload from the webdata upload.
                Thread.Sleep(1000);

                this.UploadWebdataFile(newFirmware);

                this.ActivePrinter.Mode = AnimationMode.Spinner;
                this.ActivePrinter.Text = "Gathering version data";
                if (activeUpdaters != null)
                {
                    // The slot is freed before verification so other devices can start uploading
                    // while this unit is queried for its new version.
                    activeUpdaters.Release();
                }

                // Marking the slot as released stops the finally block from releasing it a second
                // time.
                releaseSemaphore = true;
                Thread.Sleep(1000);
                // Re-reads the unit so Version and XmlData reflect the firmware now running.
                this.UpdateUnitData();

                // The running version must equal the uploaded firmware's version exactly, or the
                // update counts as failed.
                if (!this.Version.Equals(newFirmware.Version))
                {
                    throw new FenvaRexException("Failed version check.", this.Address);
                }

                // From 2.11 upward the unit reports its bootloader revision, so a revision still
                // below 1 after the update means the bootloader step did not take effect.
                if (this.Version >= NewBootloaderVersion && this.NeedsBootloaderUpdate())
                {
                    throw new FenvaRexException("Unable to update bootloader.", this.Address);
                }

                retVal = true;
                this.ActivePrinter.Text = string.Format("OK.  New version: {0}.", newFirmware.Version);
            }
            catch (SocketException ex)
            {
                // Socket errors from any step are logged and reported as a lost connection; the
                // method then returns false instead of throwing.
                Logger.Error(ex);
                this.ActivePrinter.Text = string.Format(
                    "Connection lost while uploading {0}.  Try again in a moment.", getFile);
            }
            catch (Exception ex)
            {
                // Every other failure, including cancellation and failed checks, is logged and its
                // message shown; nothing propagates to the caller.
                Logger.Error(ex);
                this.ActivePrinter.Text = ex.Message;
            }
            finally
            {
                // The slot is released here only if it is still held, which covers failures that
                // happen before the early release.
                if (!releaseSemaphore && activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }

                this.ActivePrinter.Mode = AnimationMode.Static;
            }

            // True only when the upload, reboot, version check and bootloader check all succeed.
            return retVal;
        }

        /// <summary>
        /// Builds a new EMDevice for the target software type and flashes the unit through this
        /// device. Unlike UpdateFirmware, failures are rethrown and the slot is held through
        /// verification.
        /// </summary>
        protected internal override GDevice ConvertFirmware(
            IFirmware newFirmware, 
            Semaphore activeUpdaters, 
            ManualResetEvent cancel, 
            IList<IFirmware> baseFirmware = null)
        {
            bool releaseSemaphore = true;
            // Only EM firmware is accepted; any other hardware type fails before anything is
            // uploaded.
            if (newFirmware.HwType != HardwareType.EM)
            {
                throw new NotSupportedException(
                    string.Format(
                        "Unable to convert {0} device to {1} device.", HardwareType.EM, newFirmware.HwType));
            }

            // The root sensor entry at key -1 gets the target software type as its name, so that
            // DetermineSoftwareType on the new device reads the target type.
            IndexedList<int, Xml.Sensor> xmlData = this.XmlData;
            xmlData[-1].Attributes.AddOrSetValue("name", newFirmware.SwType);
            var convertedDevice = new EMDevice(this.Address, xmlData, this.ActivePrinter, this.HttpAlive, this.Credentials, this.DataFormat);
            // The converted device takes SwType, DeviceType, Version and OEM from that XML and
            // throws if the OEM cannot be parsed.
            convertedDevice.DetermineSoftwareType();

            // Here cancellation is checked before waiting for an upload slot, so a cancelled
            // conversion never blocks on the semaphore.
            if (cancel != null && cancel.WaitOne(0, false))
            {
                throw new CancelledException();
            }

            if (activeUpdaters != null)
            {
                activeUpdaters.WaitOne();
                releaseSemaphore = false;
            }

            try
            {
                // The image is uploaded through this device, so the unit's current version chooses
                // the FTP, migration or TFTP path.
                this.UploadFirmwareFile((EMFirmware)newFirmware);
            }
            catch (Exception ex)
            {
                // Frees the slot before rethrowing so a failed upload does not leave other devices
                // blocked.
                if (!releaseSemaphore && activeUpdaters != null)
                {
                    activeUpdaters.Release();
                    releaseSemaphore = true;
                }

                // A login failure gets a hint added to its message, with the original kept as the
                // inner exception.
                if (ex.Message.Contains("Unable to login"))
                {
                    throw new FenvaRexException(
                        string.Format("{0}  \nTry reloading current device firmware.", ex.Message), ex);
                }

                throw;
            }

            Thread.Sleep(1000);

            try
            {
                // Webdata is uploaded through the converted device, whose Version (still the one
                // read from the XML) and the new firmware choose the upload method.
                convertedDevice.UploadWebdataFile((EMFirmware)newFirmware);
                this.ActivePrinter.Mode = AnimationMode.Spinner;
                this.ActivePrinter.Text = "Gathering version data";
                Thread.Sleep(1000);

                // Re-reads the converted device so its reported version and bootloader revision
                // can be checked against the new firmware.
                convertedDevice.UpdateUnitData();
                if (!convertedDevice.Version.Equals(newFirmware.Version))
                {
                    throw new FenvaRexException("Failed version check.", this.Address);
                }

                if (convertedDevice.Version >= NewBootloaderVersion && convertedDevice.NeedsBootloaderUpdate())
                {
                    throw new FenvaRexException("Unable to update bootloader.", this.Address);
                }
            }
            catch (Exception ex)
            {
                // The failure message is shown and the exception rethrown, so callers must handle
                // conversion errors.
                this.ActivePrinter.Text = ex.Message;
                throw;
            }
            finally
            {
                if (!releaseSemaphore && activeUpdaters != null)
                {
                    activeUpdaters.Release();
                    releaseSemaphore = true;
                }

                this.ActivePrinter.Mode = AnimationMode.Static;
            }

            this.ActivePrinter.Text = "OK";
            // The caller receives the new device object; this instance keeps its old identity.
            return convertedDevice;
        }

        protected internal override void DetermineSoftwareType()
        {
            // The root sensor entry (key -1) is preferred when it has attributes; otherwise the
            // unit's FTP build tag is read.
            if (this.XmlData.Contains(-1) && this.XmlData[-1].Attributes.Count > 0)
            {
                this.SwType = this.XmlData[-1].Attributes["name"].Value;
                this.DeviceType = this.XmlData[-1].Attributes["name"].Value;
                // A missing version attribute gives the version "2.xx".
                this.Version = this.XmlData[-1].Attributes.ContainsKey("version")
                                   ? new VersionNumber(this.XmlData[-1].Attributes["version"].Value)
                                   : new VersionNumber("2.xx");
                try 
                {
                    // A software type that cannot be parsed for an OEM raises FormatException,
                    // which is wrapped with the unit address.
                    this.OEM = EMFirmware.ParseOEMandSWType(this.SwType).OEM;
                }
                catch (FormatException ex)
                {
                    throw new FenvaRexException(string.Format("Could not determine OEM of {0}.", this.SwType), this.Address, ex);
                }
            }
            else
            {
                // Fallback path: the build tag is fetched over FTP using the unit's FTP passwords.
                IList<NetworkCredential> ftpCredentials = Factory.GetUnitFtpPasswords(this);
                // The tag must look like "@@@1.48@@@abc-def@@@": group 1 takes the version
                // ("1.48") and group 2 the software type ("abc-def").
                Match m = Regex.Match(FTP.GetBuildTag(this.Address, ftpCredentials, false, true, this.ActivePrinter), @"@@@(\d\.\d\d+?\S{0,})@@@(\S.+)@@@");
                if (m.Success)
                {
                    this.Version = new VersionNumber(m.Groups[1].Value);
                    this.SwType = m.Groups[2].Value;
                    this.DeviceType = m.Groups[2].Value;
                    try
                    {
                        this.OEM = EMFirmware.ParseOEMandSWType(this.SwType).OEM;
                    }
                    catch (FormatException ex)
                    {
                        throw new FenvaRexException(string.Format("Could not determine OEM of {0}.", this.SwType), this.Address, ex);
                    }
                }
                else
                {
                    // DeviceType is set to unknown before throwing, so the device is left in a
                    // recognizable state.
                    this.DeviceType = UnknownDeviceType;
                    throw new DeviceNotProgrammedException(
                        string.Format("Unable to determine software type for EM meter at {0}", this.Address.Host));
                }
            }
        }

        /// <summary>
        /// reboot the unit
        /// </summary>
        /// <returns>true for success</returns>
        public override bool Reboot(bool forceReboot)
        {
            // Without forceReboot no request is sent; the spinner covers only the ping wait.
            this.ActivePrinter.Text = "Waiting for reboot";
            this.ActivePrinter.Mode = AnimationMode.Spinner;
            bool returnValue = true;

            try
            {
                if (forceReboot)
                {
                    // Uses the minimum HTTP timeout when posting the reboot request.
                    HTTPWrapper.SendPost(this, "reboot.htm", timeout: MinHttpTimeout);
                }

                // The result depends on ping alone, checked for 60 seconds by PingCheckUnit;
                // without forceReboot no reboot is sent, and this only waits for a unit that
                // is already restarting.
                returnValue = this.PingCheckUnit(60);
            }
            catch (Exception)
            {
                // Setting false before the rethrow makes the finally block show "Failed to
                // reboot".
                returnValue = false;
                throw;
            }
            finally
            {
                this.ActivePrinter.Text = returnValue ? "OK" : "Failed to reboot";
                this.ActivePrinter.Mode = AnimationMode.Static;
            }

            return returnValue;
        }

        /// <summary>
        /// The restore defaults.
        /// </summary>
        public override void RestoreDefaults()
        {
            var ps = new List<PostVariable>();
            try
            {
                this.ActivePrinter.Text = "Executing";
                this.ActivePrinter.Mode = AnimationMode.Spinner;
                // The reset request depends on the major version: 0 and 1 use a GET to "/3" with
                // numbered fields, 2 uses a POST to "/config.htm" with named fields, and 3 or
                // higher is not supported.
                if (this.Version.Major <= 1)
                {
                    ps.Add("02", "on");
                    ps.Add("01", "Restore+Defaults");
                    ps.Add("03", "true");

                    HTTPWrapper.SendGet(this, "/3", ps);
                }
                else if (this.Version.Major == 2)
                {
                    ps.Add("ip_reset", "on");
                    ps.Add("set_defs", "Restore+Defaults");
                    HTTPWrapper.SendPost(this, "/config.htm", ps);
                }
                else
                {
                    throw new NotSupportedException(string.Format("Unable to restore defaults on EM unit with firmware {0}.", this.Version));
                }
            }
            catch
            {
                // Any failure, including the unsupported-version case, shows "Failed" and is
                // rethrown.
                this.ActivePrinter.Text = "Failed";
                throw;
            }
            finally
            {
                this.ActivePrinter.Mode = AnimationMode.Static;
            }

            // "OK" is shown only after the request has completed without error.
            this.ActivePrinter.Text = "OK";
        }

        public override void WaitForData(ManualResetEvent cancel)
        {
            var layout = MeterLayout.GetEMOEMData(this);
            // The wait scales with the larger channel count at 3.15 s each, rounded up. For
            // example, MainCount 8 and AuxCount 4 give 8 × 3.15 = 25.2, which becomes 26 s.
            int delayInSeconds = (int)Math.Ceiling(Math.Max(layout.MainCount, layout.AuxCount) * 3.15);

            if (layout.AuxCount >= 16)
            {
                // Large aux layouts get 5 extra seconds; AuxCount 16 gives 50.4, rounded to 51,
                // plus 5 for 56 s.
                delayInSeconds += 5;
            }

            // The cancel event is passed to the countdown before the unit data is read.
            this.ActivePrinter.PrintWaitCountDown(delayInSeconds, "Waiting for data", cancel);

            // Get sensor data
            this.UpdateUnitData();
        }

        /// <summary>
        /// The upload firmware file.
        /// </summary>
        private EMFirmware UploadFirmwareFile()
        {
            // Throws when nothing is available or when the newest firmware matches the running
            // version, so the same version cannot be re-flashed through this path.
            var newFirmware = (EMFirmware)FirmwareList.GetNewestFirmware(AvailableFirmware);
            if (newFirmware == null || Version.Equals(newFirmware.Version))
            {
                throw new FenvaRexException(string.Format("No firmware available for {0}.", SwType));
            }

            // A different software type is allowed only when OEMConversions maps the current type
            // to exactly the target type.
            if (newFirmware.SwType != SwType)
            {
                if (!EMFirmware.OEMConversions.ContainsKey(SwType) || EMFirmware.OEMConversions[SwType] != newFirmware.SwType)
                {
                    throw new FenvaRexException(string.Format("Cannot convert {0} device to {1}", SwType, newFirmware.SwType));
                }
            }

            UploadFirmwareFile(newFirmware);
            return newFirmware;
        }

        private void UploadFirmwareFile(EMFirmware fw)
        {
           // upload firmware file
            IList<NetworkCredential> unitFtpCredentials = Factory.GetUnitFtpPasswords(this);
            this.ActivePrinter.Text = "Connecting";
            this.ActivePrinter.Mode = AnimationMode.Spinner;
            // There are three paths: 0.x or 1.x to 1.x goes over FTP; any version to 2.x goes over
            // TFTP, with migration code or a bootloader update first when needed; everything else
            // is not supported.
            if (Version.Major <= 1 && fw.Version.Major == 1)
            {
                // The current network settings are saved on the unit before the FTP image upload.
                this.ForceSaveBlockWrite();
                FTP.UploadFile(this.Address, "firmware.img", fw.GetFirmwareImage(), unitFtpCredentials, false, UnitAllowPassiveMode, this.ActivePrinter);
                // A 15-second countdown comes before the ping-based reboot check in Reboot.
                this.ActivePrinter.PrintWaitCountDown(15, "Waiting for reboot");
                if (!Reboot(false))
                {
                    throw new FTP.FTPException("Unit failed to reboot after firmware update.");
                }
            }
            else if (fw.Version.Major == 2)
            {
                string waitingText = "Waiting for reboot";
                if (Version.Major <= 1)
                {
                    // migration code only needed to go up to firmware 2
                    this.ForceSaveBlockWrite();

                    // Keep migrating until we're no longer 1.x
                    bool migrationComplete = false;
                    int attempts = 0;
                    // These are the new firmware's FTP passwords; a login that succeeds with them
                    // shows the migration code is running.
                    IList<NetworkCredential> passwords = Factory.GetUnitFtpPasswords(fw);
                    // At most two migration uploads are attempted; a third pass through the loop
                    // throws.
                    while (!migrationComplete)
                    {
                        if (attempts < 2)
                        {
                            // upload migration code
                            FTP.UploadFile(this.Address, "firmware.img", Properties.Resources.EM_Migration_Code, unitFtpCredentials, false, UnitAllowPassiveMode, this.ActivePrinter);
                            this.ActivePrinter.PrintWaitCountDown(15, waitingText + " (1/2)");
                            if (!Reboot(false)) 
                            { 
                                throw new FTP.FTPException("Unit failed to reboot after migration code upload."); 
                            }

                            this.ActivePrinter.Mode = AnimationMode.Spinner;
                            this.ActivePrinter.Text = "Verifying";

                            // verify firmware migration code installation completed
                            var verificationFtp = new FTP();
                            try
                            {
                                // Migration counts as complete if the login succeeds or fails for
                                // any reason other than "login failed". Only that message triggers
                                // a retry, and exception types other than FTPException propagate.
                                // The first password entry must exist.
                                verificationFtp.Open(this.Address, passwords[0].UserName, passwords[0].Password, this.UnitAllowPassiveMode);
                                migrationComplete = true;
                            }
                            catch (FTP.FTPException ex)
                            {
                                if (!ex.Message.Contains("login failed"))
                                {
                                    migrationComplete = true;
                                }
                            }
                            finally
                            {
                                // The connection is closed and the attempt counted in finally, so
                                // every pass counts whatever the outcome.
                                verificationFtp.Close();
                                attempts++;
                                this.ActivePrinter.Mode = AnimationMode.Static;
                            }
                        }
                        else
                        {
                            throw new FTP.FTPException("Unable to upload migration code.");
                        }
                    }

                    // The final wait is labelled as the second of two stages.
                    waitingText += " (2/2)";
                }
                else if (NeedsBootloaderUpdate())
                {
                    // bootloader update
                    try
                    {
                        // The bootloader updater image is sent over TFTP, followed by a fixed
                        // 15-second wait with no reboot check.
                        TFTP.UploadFile(this.Address, "firmware.img", Properties.Resources.EM_Boot_Updater_v1, 3, this.ActivePrinter);
                        this.ActivePrinter.PrintWaitCountDown(15, waitingText + " (1/2)");
                    }
                    catch (TFTP.TFTPException ex)
                    {
                        // TFTP and web errors during the bootloader step are both wrapped in the
                        // same FenvaRexException.
                        throw new FenvaRexException("Unable to upload bootloader migration code.", ex);
                    }
                    catch (WebException ex)
                    {
                        throw new FenvaRexException("Unable to upload bootloader migration code.", ex);
                    }

                    waitingText += " (2/2)";
                }

                // The firmware image is sent under the firmware's own file name, unlike the fixed
                // "firmware.img" used by the FTP path.
                TFTP.UploadFile(this.Address, fw.FirmwareFileName, fw.GetFirmwareImage(), 3, this.ActivePrinter);
                this.ActivePrinter.PrintWaitCountDown(15, waitingText);
                if (!Reboot(false))
                {
                    // A failed reboot after the TFTP upload is reported as a TFTPException with
                    // code 0.
                    throw new TFTP.TFTPException(0, "Unit failed to reboot after firmware update.");
                }
            }
            else
            {
                throw new NotSupportedException(
                    string.Format("Unable to program EM {0} device with firmware {1}.", Version, fw.Version));
            }
        }

        private bool NeedsBootloaderUpdate()
        {
            // Any 0.x or 1.x unit, and any version below 2.11, needs the bootloader update
            // whatever its XML says.
            if (Version.Major <= 1 || Version < NewBootloaderVersion)
            {
                return true;
            }

            // If the attribute is missing or unparsable the revision stays 0 (TryParse writes 0 on
            // failure), so the result is true. A value of "1" or higher gives false.
            int bootloaderRevision = 0;
            if (XmlData.Contains(-1) && XmlData[-1].Attributes.ContainsKey("bootldr-rev"))
            {
                int.TryParse(XmlData[-1].Attributes["bootldr-rev"].Value, out bootloaderRevision);
            }

            return bootloaderRevision < 1;
        }

        private void ForceSaveBlockWrite()
        {
            // Skipped for major version 0 or when HTTP is not alive, because both steps need the
            // unit's web interface.
            if (Version.Major == 0 || !HttpAlive)
            {
                return;
            }

            // Reads the config page and captures the values of form fields 13, 14, 18 and 15; any
            // field the regex does not find is posted back as an empty string.
            HttpResponseBlock response = HTTPWrapper.SendGet(this, "config.htm");
            string ipAddress = string.Empty;
            string subnetMask = string.Empty;
            string defaultGateway = string.Empty;
            string unitAddress = string.Empty;

            Match m = Regex.Match(response.Response, "name=13 value=\"(\\w*)\"");
            if (m.Success)
            {
                ipAddress = m.Groups[1].Value;
            }

            m = Regex.Match(response.Response, "name=14 value=\"(\\w*)\"");
            if (m.Success)
            {
                subnetMask = m.Groups[1].Value;
            }

            m = Regex.Match(response.Response, "name=18 value=\"(\\w*)\"");
            if (m.Success)
            {
                defaultGateway = m.Groups[1].Value;
            }

            m = Regex.Match(response.Response, "name=15 value=\"(\\w*)\"");
            if (m.Success)
            {
                unitAddress = m.Groups[1].Value;
            }

            // The captured values are submitted to "/2" with field 05 set to "Save+Changes"; any
            // status other than 200 throws DeviceNotProgrammedException.
            var ps = new List<PostVariable>();
            ps.Add("13", ipAddress);
            ps.Add("14", subnetMask);
            ps.Add("18", defaultGateway);
            ps.Add("15", unitAddress);
            ps.Add("05", "Save+Changes");
            if (HTTPWrapper.SendGet(this, "/2", ps).Code != HttpStatusCode.OK)
            {
                throw new DeviceNotProgrammedException("Unit failed to save configuration data.");
            }
        }

        private void UploadWebdataFile(EMFirmware fw)
        {
            // 1.x units getting 1.x firmware receive "webdata.bin" over FTP, using the
            // passive-mode rule from UnitAllowPassiveMode.
            if ( Version.Major <= 1 && fw.Version.Major == 1)
            {
                this.ActivePrinter.Mode = AnimationMode.Spinner;
                this.ActivePrinter.Text = "Connecting";
                IList<NetworkCredential> ftpCredentials = Factory.GetUnitFtpPasswords(this);
                FTP.UploadFile(this.Address, "webdata.bin", fw.GetWebdataImage(), ftpCredentials, false, this.UnitAllowPassiveMode, this.ActivePrinter);
            }
            else if (fw.Version.Major == 2)
            {
                try
                {
                    // 2.x webdata is posted to "mpfsupload", and the reply must contain "MPFS
                    // Update Successful".
                    HttpResponseBlock response = HTTPWrapper.UploadFile(this, fw.GetWebdataImage(), fw.WebdataFileName, "mpfsupload");
                    if (!response.Response.Contains("MPFS Update Successful"))
                    {
                        // Takes the status text from the bold "MPFS …" element; if that element is
                        // absent the status is empty.
                        string status = Regex.Match(response.Response, "<b>MPFS (.*)</b>").Groups[1].Value;
                        throw new FenvaRexException(string.Format("Failed: {0}.", status), this.Address);
                    }

                    // The OEM binary format follows the firmware minor version: 12 and up is V3, 5
                    // to 11 is V2, and below 5 is V1. For example, 2.11 gives V2 and 2.12 gives
                    // V3.
                    MeterLayout.EMBinaryFormat binaryFormat = MeterLayout.EMBinaryFormat.V1;
                    if (fw.Version.Minor >= 12)
                    {
                        binaryFormat = MeterLayout.EMBinaryFormat.V3;
                    }
                    else if (fw.Version.Minor >= 5)
                    {
                        binaryFormat = MeterLayout.EMBinaryFormat.V2;
                    }

                    try
                    {
                        MeterLayout layout = MeterLayout.GetEMOEMData(fw);
                        // The OEM upload succeeds only if the reply names the firmware's software
                        // type and does not contain "Firmware Update Error".
                        response = HTTPWrapper.UploadFile(this, layout.GetEMBinary(binaryFormat), "oemdata.bin", "oemup.htm");
                        if (!response.Response.Contains(fw.SwType))
                        {
                            throw new FenvaRexException(string.Format("Failed: {0}.", response.Response), this.Address);
                        }

                        if (response.Response.Contains("Firmware Update Error"))
                        {
                            throw new FenvaRexException("Failed: Firmware configuration mismatch.", this.Address);
                        }
                    }
                    catch (IOException ex)
                    {
                        // The outer catch below wraps this exception again, so the OEM message
                        // ends up as the inner exception of the webdata message.
                        throw new IOException("Connection lost while uploading OEM data.", ex);
                    }
                }
                catch (IOException ex)
                {
                    throw new IOException("Connection lost while uploading webdata.", ex);
                }
                finally
                {
                    // The animation is reset whether the 2.x upload succeeds or fails.
                    this.ActivePrinter.Mode = AnimationMode.Static;
                }
            }
            else
            {
                // Any other pairing, such as a 2.x unit with 1.x firmware, is rejected before
                // anything is sent.
                throw new NotSupportedException(
                    string.Format("Unable to program EM {0} device with webdata {1}.", Version, fw.Version));
            }
        }

        #endregion
    }
}
