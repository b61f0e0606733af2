/*
 * Implements BlackBird hardware on top of ToucanDevice. Identity (OEM, platform, name and version)
 * is read from the attributes of the XmlData entry keyed -1. Firmware updates start at
 * UpdateFirmware or ConvertFirmware, and both go through PerformUpdate. PerformUpdate waits on the
 * shared semaphore, picks the V1 path (form upload, with optional MPFS file system upload) or the
 * V2 path (full image through PerformFirmwareUpdate), then checks the resulting version, OEM and
 * component firmware. The two flags `_v3UpdateProcess` and `_v1ToAPIUpdateInProgress` are set
 * during updates and change how ApiToken, CheckPICUpdateStatus, Reboot and RestoreDefaults behave.
 * A `released` flag is passed by out/ref between the update methods so each `finally` knows
 * whether the semaphore slot is still held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Devices;
using FenvaRex.Devices.Xml;
using FenvaRex.Firmware;
using FenvaRex.Network;
using GALVITEC;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using DorteVel.Exceptions;
using Newtonsoft.Json;
using NLog;

namespace FenvaRex.Devices {
    internal class BBDevice : ToucanDevice {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Devices below this version are treated as having no file system (see PerformUpdate), and
        /// on the V1 path they get a two-step update.
        /// </summary>
        private static readonly VersionNumber MinReleaseVersion = new VersionNumber("1.1.0");
        /// <summary>
        /// When PIC firmware is embedded, updating a device from below this version to at least
        /// this version makes PerformUpdate run the update a second time.
        /// </summary>
        private static readonly VersionNumber MinSafeBlobVersion = new VersionNumber("2.0.3");
        /// <summary>
        /// Firmware carrying this version skips the post-update equality check between device and
        /// firmware versions.
        /// </summary>
        private static readonly VersionNumber OverrideVersion = new VersionNumber("9.9.9");
        /// <summary>
        /// CheckMpfsOemAgainstApiOem runs only when the device reports at least this version after
        /// the update.
        /// </summary>
        private static readonly VersionNumber MinOEMInfoFileVersion = new VersionNumber("3.0.0-rc14");
        public static readonly List<string> RS2TypeNames = new List<string> { "rpm", "rs2", "powmon" };
        private static readonly VersionNumber MinNewV3ProcessVersion = new VersionNumber("3.1.0"); //This is the minimum version that was built using the new V3 build process(meaning missing fw's and V3 devices are the boundary of this requirement).
        /// <summary>
        /// ConvertFirmware loads this intermediate firmware first for some pre-2.0.0 units, and
        /// PerformPreUpdate passes it as both version arguments when picking from the base list.
        /// </summary>
        private static readonly VersionNumber MaxUpdateFromPreV3Version = new VersionNumber("3.2.0");
        private static readonly VersionNumber V2Version = new VersionNumber("2.0.0");

        //This is what the Network/oeminfo JSON page uses and therefore is what blackbird will report in the API
        private static readonly Dictionary<string, string> MfgToOemDictionary = new Dictionary<string, string> {
            { "Zalbezo", "GEI" }, { "Fentavo Inc.", "BEL" }, { "Tate", "TAT" }, { "Dalneto Corporation", "PAN" },
            { "The Syrelia Company", "SIE" }, { "Climate", "SWI" }
        };

        /// <summary>
        /// Recomputed at the start of each PerformUpdate from the first base firmware's version.
        /// While true, a device whose Version.Major is below 2 is handled like a v2+ device for the
        /// API token, component checks, reboot and restoring defaults.
        /// </summary>
        private bool _v3UpdateProcess;
        /// <summary>
        /// Set by PerformV1Update once firmware of major version 2 or higher has been uploaded, and
        /// cleared in PerformUpdate's finally. It lets ApiToken return the real token while the
        /// device still reports a 1.x version.
        /// </summary>
        private bool _v1ToAPIUpdateInProgress;

        /// <summary>
        /// One component's id and lower-cased type, with an old and a new version. GetComponentInfo
        /// fills both versions with the same reported value, while PerformUpdate builds entries
        /// whose new version comes from the embedded firmware header.
        /// </summary>
        private class ComponentVersionInfo {
            public int Id { get; private set; }
            public string Type { get; private set; }
            public VersionNumber OldVersion { get; private set; }
            public VersionNumber NewVersion { get; private set; }

            public ComponentVersionInfo(int id, string componentType, VersionNumber oldVersion, VersionNumber newVersion) {
                Id = id;
                Type = componentType.ToLowerInvariant();
                OldVersion = oldVersion;
                NewVersion = newVersion;
            }
        }

        public BBDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater printer, bool httpAlive, IEnumerable<NetworkCredential> networkCredentials, UnitDataFormat dataFormat)
            : base(address, xmlData, printer, httpAlive, networkCredentials, dataFormat) {
        }

        ~BBDevice() {
            Dispose(false);
        }

        public override HardwareType HwType {
            get { return HardwareType.BlackBird; }
        }

        protected internal override int MinHttpTimeout {
            get { return 30; }
        }

        public override string ApiToken {
            get {
                // Devices below major version 2 get no token unless one of the update flags is
                // set, so plain v1 units are addressed without API authentication.
                if (Version.Major < 2 && !_v1ToAPIUpdateInProgress && !_v3UpdateProcess) {
                    return null;
                }
                return base.ApiToken;
            }
            set { base.ApiToken = value; }
        }

        protected internal override void DetermineSoftwareType() {
            DetermineSoftwareType(false);
        }

        /// <summary>
        /// Throws DeviceNotProgrammedException when entry -1 is missing or has no attributes. OEM
        /// is only re-read when `oemChanged` is set or the current OEM is empty or unknown, so a
        /// known OEM survives plain refreshes.
        /// </summary>
        protected internal void DetermineSoftwareType(bool oemChanged) {
            if (XmlData.Contains(-1) && XmlData[-1].Attributes.Count > 0) {
                if (oemChanged || string.IsNullOrEmpty(OEM) || OEM == UnknownDeviceType || OEM == UnknownOEMCode) {
                    if (XmlData[-1].Attributes.ContainsKey("oem")) {
                        OEM = XmlData[-1].Attributes["oem"].Value.ToUpperInvariant();
                    } else {
                        // Without an "oem" attribute, the body of a GET to /fw.bin is taken as the
                        // OEM if the response is 200 with content. Otherwise the OEM is set to the
                        // unknown code.
                        HttpResponseBlock response = HTTPWrapper.SendGet(this, "/fw.bin");
                        if (response.Code == HttpStatusCode.OK && response.Response.Length > 0) {
                            OEM = response.Response;
                        } else {
                            OEM = UnknownOEMCode;
                        }
                    }
                }
                // Prefers "platform" over "console-id"; both are upper-cased.
                if (XmlData[-1].Attributes.ContainsKey("platform")) {
                    SwType = XmlData[-1].Attributes["platform"].Value.ToUpperInvariant();
                } else if (XmlData[-1].Attributes.ContainsKey("console-id")) {
                    SwType = XmlData[-1].Attributes["console-id"].Value.ToUpperInvariant();
                } else {
                    SwType = UnknownDeviceType;
                }
                if (XmlData[-1].Attributes.ContainsKey("name")) {
                    DeviceType = XmlData[-1].Attributes["name"].Value;
                } else {
                    DeviceType = UnknownDeviceType;
                }
                // Prefers "version" over "product-version". With neither present, the literal
                // "1.x.y" is parsed.
                if (XmlData[-1].Attributes.ContainsKey("version")) {
                    Version = new VersionNumber((XmlData[-1].Attributes["version"].Value));
                } else if (XmlData[-1].Attributes.ContainsKey("product-version")) {
                    Version = new VersionNumber((XmlData[-1].Attributes["product-version"].Value));
                } else {
                    Version = new VersionNumber("1.x.y");
                }
            } else {
                throw new DeviceNotProgrammedException(string.Format("Unable to determine software {0} for {1} at {2}", "Type", HwType, Address.Host));
            }
        }

        protected internal override GDevice ConvertFirmware(IFirmware newFirmware, Semaphore activeUpdaters, ManualResetEvent cancel, IList<IFirmware> baseFirmware = null) {
            bool released = true;
            try {
                // The cast throws InvalidCastException for any firmware that is not a BBFirmware;
                // the catch below logs it, shows its message and rethrows.
                BBFirmware fw = (BBFirmware)newFirmware;
                //if there are PIC updates in an old firmware our converter would break so we take the original credentials and store if for now
                IList<NetworkCredential> originalCredentials = Credentials;
                //Units between the first release and 2.0.0 going past the intermediate firmware have that firmware loaded first.
                if (Version < V2Version && Version > MinReleaseVersion && fw.Version > MaxUpdateFromPreV3Version && baseFirmware != null) {
                    PerformPreUpdate(activeUpdaters, cancel, baseFirmware);
                }
                // Always passes overrideOEM as true. Because `released` is an out parameter
                // aliasing this local, the finally below sees its last value even when
                // PerformUpdate throws.
                PerformUpdate(activeUpdaters, cancel, fw, originalCredentials, true, out released, baseFirmware);
            } catch (Exception e) {
                Logger.Error(e);
                ActivePrinter.Text = e.Message;
                throw;
            } finally {
                if (!released && activeUpdaters != null) {
                    activeUpdaters.Release();
                }
                ActivePrinter.Mode = AnimationMode.Static;
            }
            return this;
        }

        /// <summary>
        /// Unlike ConvertFirmware, every failure is logged, shown on the printer and turned into a
        /// false return instead of being rethrown.
        /// </summary>
        public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel) {
            bool released = true;
            try {
                bool overrideOEM = false;
                BBFirmware fw = (BBFirmware)FirmwareList.GetNewestFirmware(AvailableFirmware, null, null);
                // Reinstalling the version the device already runs counts as "no firmware
                // available".
                if (fw == null || Version.Equals(fw.Version)) {
                    throw new FenvaRexException(string.Format("No firmware available for {0} {1}.", OEM, SwType));
                }
                if (fw.OEM == BBFirmware.OverrideOEM) {
                    throw new FenvaRexException("Unable to update using override firmware.");
                }
                // Firmware for a different OEM is installed as an override image, and
                // PerformUpdate may then switch to factory credentials.
                if (fw.OEM != OEM) {
                    overrideOEM = true;
                }
                PerformUpdate(activeUpdaters, cancel, fw, null, overrideOEM, out released);
            } catch (Exception e) {
                Logger.Error(e);
                ActivePrinter.Text = e.Message;
                return false;
            } finally {
                if (!released && activeUpdaters != null) {
                    activeUpdaters.Release();
                }
                ActivePrinter.Mode = AnimationMode.Static;
            }
            return true;
        }

        private void PerformPreUpdate(Semaphore activeUpdaters, ManualResetEvent cancel, IList<IFirmware> baseFirmware) {
            bool released = true;
            // Missing intermediate firmware throws, which aborts the whole conversion in
            // ConvertFirmware.
            BBFirmware fw = (BBFirmware)FirmwareList.GetNewestFirmware(baseFirmware, MaxUpdateFromPreV3Version, MaxUpdateFromPreV3Version);
            if (fw == null) {
                throw new FenvaRexException(string.Format("Missing required {0} {1} firmware.", OEM, MaxUpdateFromPreV3Version));
            }
            // The local `released` is separate from the caller's flag; PerformUpdate's own finally
            // returns the semaphore slot.
            PerformUpdate(activeUpdaters, cancel, fw, null, true, out released);
        }

        private void PerformV1Update(Semaphore activeUpdaters, ManualResetEvent cancel, BBFirmware fw, IList<IFirmware> baseFw, bool overrideOEM, out bool released) {
            released = false;
            try {
                // Below 1.1.0 the unit has no file system. If it still answers HTTP
                // (PerformFileSystemUpdate returns false), the update becomes two steps: the
                // application image first, then the file system after a reboot.
                bool prepUpdateFromMpfs = Version < MinReleaseVersion;
                try {
                    prepUpdateFromMpfs = prepUpdateFromMpfs && !PerformFileSystemUpdate(cancel, ref released, baseFw);
                    byte[] image;
                    if (prepUpdateFromMpfs) {
                        image = fw.GetFirmwareImage();
                        ActivePrinter.Text = "Updating firmware (1/2)";
                    } else {
                        // Units with a file system, and units whose file system was just uploaded,
                        // take the full image in one upload.
                        image = fw.GetFullFirmwareImage();
                    }
                    if (overrideOEM) {
                        image = fw.GetOverrideFwImage(image);
                    }
                    // Yields the thread, then honours a pending cancel before the upload starts,
                    // so a cancelled run never touches the device.
                    Thread.Sleep(0);
                    if (cancel != null && cancel.WaitOne(0, false)) {
                        throw new CancelledException();
                    }
                    // Posts the image to fwupload.htm under the "fw_image" form field.
                    HttpResponseBlock response = HTTPWrapper.UploadFile(this, image, fw.FirmwareFileName, "fwupload.htm", formInputName: "fw_image");
                    // Set before the success check so that, during the following reboot and
                    // presence wait, ApiToken already returns the token that v2 firmware expects.
                    if (fw.Version.Major >= 2) {
                        _v1ToAPIUpdateInProgress = true;
                    }
                    // Success is recognised by "succeeded" anywhere in the page, ignoring case.
                    // Otherwise the text of the first h2 element becomes the error, or an empty
                    // string if there is none.
                    if (!response.Response.ToLowerInvariant().Contains("succeeded")) {
                        string error = Regex.Match(response.Response, "<h2>(.*)</h2>").Groups[1].Value;
                        throw new FenvaRexException(string.Format("Failed: {0}.", error), Address);
                    }
                } catch (IOException e) {
                    throw new IOException("Connection lost while uploading firmware.", e);
                }
                // For one-step updates the slot is given back before the reboot wait. Two-step
                // updates keep it until the file system upload is done.
                if (!prepUpdateFromMpfs && activeUpdaters != null && !released) {
                    activeUpdaters.Release();
                    released = true;
                }
                if (!Reboot(false)) {
                    throw new FenvaRexException(string.Format("Unit {0} failed to reboot after firmware update.", Address.Host), Address);
                }
                if (prepUpdateFromMpfs) {
                    ActivePrinter.Text = "Updating firmware (2/2)";
                    ActivePrinter.Mode = AnimationMode.Spinner;
                    // UploadFileSystem is passed the semaphore but hands null to UploadWebdata, so
                    // the slot is returned by the finally below rather than during the upload.
                    UploadFileSystem(activeUpdaters, cancel, baseFw, ref released);
                }
            } finally {
                if (!released && activeUpdaters != null) {
                    activeUpdaters.Release();
                    released = true;
                }
            }
            //Now that the intermediary firmware is updated to hybrid and reboots we need to make sure the device is up before 
            //the V2Conversion() continues.  For normal device updates it does not matter.
            if (fw.Version.Major >= 2) {
                // Firmware of major version 2 or higher gets 40 and 4 instead of 30 and 2 for the
                // presence wait.
                if (!WaitForDevicePresence(-1, 40, 4, true, false)) {
                    throw new FenvaRexException("Device did not reboot after firmware update.");
                }
            } else {
                if (!WaitForDevicePresence(-1, 30, 2, true, false)) {
                    throw new FenvaRexException("Device did not reboot after firmware update.");
                }
            }
        }

        private void PerformV2Update(ManualResetEvent cancel, BBFirmware fw, bool overrideOem) {
            // The override image is built with a null argument here, whereas the V1 path passes
            // the already chosen image.
            byte[] image = overrideOem ? fw.GetOverrideFwImage(null) : fw.GetFullFirmwareImage();
            PerformFirmwareUpdate(cancel, fw, false, image);
        }

        private void PerformUpdate(Semaphore activeUpdaters, ManualResetEvent cancel, BBFirmware fw, IList<NetworkCredential> originalCredentials, bool overrideOEM, out bool released, IList<IFirmware> baseFw = null, bool checkBlobVersion = true) {
            released = true;

            // Computed from the version before the update; the device's Version is re-read only by
            // the later steps.
            bool missingFileSystem = Version < MinReleaseVersion;
            // Guarantees a non-null base list: without one, a unit missing its file system throws,
            // and any other unit uses the target firmware as its own base.
            baseFw = CheckBaseFw(fw, baseFw, missingFileSystem);
            // Example: a base list headed by 3.1.0 or newer selects the V3 path. With a null list,
            // the target firmware itself decides.
            _v3UpdateProcess = baseFw[0].Version >= MinNewV3ProcessVersion;

            //if we were using an MPFS with a bad blob update and the device is now at proper fw we queue an update with the original fw to update blobs
            if (!_v3UpdateProcess && checkBlobVersion && fw.Version >= MinSafeBlobVersion && fw.EmbeddedPicFirmware.Count > 0 && Version < MinSafeBlobVersion) {
                // Example: a device at 2.0.0 getting 2.0.5 with embedded PIC firmware first runs
                // this inner update with checkBlobVersion false, which skips both this branch and
                // the component check, and then runs the outer update again.
                PerformUpdate(activeUpdaters, cancel, fw, originalCredentials, overrideOEM, out released, baseFw, false);
            }
            bool oemChanged = false;
            //Transition from v1 to v2 retained old credentials causing issues so subsequent version checks failed.
            if (activeUpdaters != null) {
                // Blocks until an update slot is free. From here the slot must be returned on
                // every exit, which the finally below handles.
                activeUpdaters.WaitOne();
                released = false;
            }
            ActivePrinter.Mode = AnimationMode.Spinner;
            ActivePrinter.Text = "Updating firmware";
            try {
                // When updating firmware on a blank unit authentication will fail so check for the unmodified factory credentials.
                if (overrideOEM)
                    if (originalCredentials == null || originalCredentials.Count == 0 ||
                        (originalCredentials.Count == 1 && originalCredentials[0].UserName == "")) {
                        Credentials = Factory.GetUnitHttpPasswords(this);
                        oemChanged = true;
                    }
                // Path choice: a missing file system on the V3 process uploads webdata when HTTP
                // is down, then uses V2; a missing file system otherwise uses V1; an intact unit
                // uses V1 for major version 1 and V2 for everything else.
                if (missingFileSystem) {
                    if (_v3UpdateProcess) {
                        PerformFileSystemUpdate(cancel, ref released, baseFw);
                        PerformV2Update(cancel, fw, overrideOEM);
                    } else {
                        //PerformV1Update() used for missing filesystems from the v3 process and units with v1 fws
                        PerformV1Update(activeUpdaters, cancel, fw, baseFw, overrideOEM, out released);
                    }
                    //When we update from "missing Filesystem" units OEM it determined by the "oeminfo" json page.
                } else {
                    if (Version.Major == 1) {
                        PerformV1Update(activeUpdaters, cancel, fw, baseFw, overrideOEM, out released);
                    } else {
                        PerformV2Update(cancel, fw, overrideOEM);
                    }
                }
                ActivePrinter.Text = "Gathering version data";
                ActivePrinter.Mode = AnimationMode.Spinner;
                // Compares the device's Version after the update with the firmware version;
                // firmware with the override version skips this.
                if (!Version.Equals(fw.Version) && !fw.Version.Equals(OverrideVersion)) {
                    throw new FenvaRexException(string.Format("Failed version check. Device should have {0}, found {1}", fw.Version, Version), Address);
                }

                if (Version >= MinOEMInfoFileVersion) {
                    CheckMpfsOemAgainstApiOem(fw, overrideOEM);
                }

                if (checkBlobVersion) {
                    // The countdown changes the printer, so the text and mode are saved and
                    // restored around it before unit data is refreshed.
                    string printText = ActivePrinter.Text;
                    AnimationMode printMode = ActivePrinter.Mode;
                    ActivePrinter.PrintWaitCountDown(2, "Waiting for data");
                    ActivePrinter.Mode = printMode;
                    ActivePrinter.Text = printText;
                    UpdateUnitData();
                    // Once unit data is refreshed, any component still older than a matching
                    // embedded header means the full image did not update it.
                    if (CheckPICUpdateStatus(0, fw) != PicUpdateStatus.NoneNeeded) {
                        List<ComponentVersionInfo> oldComponents = GetComponentInfo();

                        List<ComponentVersionInfo> upgradedComponents = new List<ComponentVersionInfo>();
                        // Each component is paired with every embedded header of the same type,
                        // compared ignoring case, that is newer. Example: component 1 of type rs2
                        // at 1.0 with an rs2 header at 1.2 yields "Component 1 (rs2): 1.0,
                        // expected 1.2."
                        foreach (var component in oldComponents) {
                            upgradedComponents.AddRange(
                                fw.EmbeddedPicFirmware
                                    .Where(header => string.Equals(header.ComponentType, component.Type, StringComparison.InvariantCultureIgnoreCase) &&
                                                     component.OldVersion < header.Version)
                                    .Select(firmware => new ComponentVersionInfo(component.Id, component.Type, component.OldVersion, firmware.Version))
                                );
                        }

                        StringBuilder message = new StringBuilder("Firmware update succeeded but component firmware was not updated:");
                        message.AppendLine();
                        foreach (var component in upgradedComponents) {
                            message.AppendLine();
                            message.AppendFormat("Component {0} ({1}): {2}, expected {3}.", component.Id, component.Type, component.OldVersion, component.NewVersion);
                        }
                        throw new FenvaRexException(message.ToString());
                    }
                }
                ActivePrinter.Text = string.Format("OK.  New version: {0}.", fw.Version);
            } catch {
                //Device did not reboot after BlackBird updated from v1 to v2 fw.  This will force the HTTP auth to be redone because 
                //the Black bird normally switches from Basic to Digest over a water break.  Once the conversion is restarted the 
                //unit will switch to Digest.
                MeasurementLookups = null;
                MeasurementTypes = null;
                // Rethrows the original exception unchanged after clearing the measurement caches.
                throw;
            } finally {
                if (oemChanged) {
                    // Only undoes the factory-credential swap made above; credentials changed
                    // elsewhere are left alone.
                    Credentials = originalCredentials;
                }
                ActivePrinter.Mode = AnimationMode.Static;
                if (!released && activeUpdaters != null) {
                    activeUpdaters.Release();
                    released = true;
                }
                _v1ToAPIUpdateInProgress = false;
            }
        }

        private static IList<IFirmware> CheckBaseFw(BBFirmware fw, IList<IFirmware> baseFw, bool missingFileSystem) {
            // An empty but non-null list is returned as is.
            if (baseFw == null) {
                if (missingFileSystem) {
                    throw new FenvaRexException("File System is missing or corrupted. Please contact Engineering");
                }
                baseFw = new List<IFirmware>() { fw };
            }
            return baseFw;
        }

        private bool PerformFileSystemUpdate(ManualResetEvent cancel, ref bool released, IList<IFirmware> baseFw) {
            // The file system is only uploaded when the unit does not answer HTTP. The return
            // value tells PerformV1Update whether that upload happened.
            if (!HttpAlive) {
                // Missing file system. Update it.
                ActivePrinter.Text = "Updating webdata";
                ActivePrinter.Mode = AnimationMode.Spinner;
                UploadFileSystem(null, cancel, baseFw, ref released);
                return true;
            }

            return false;
        }

        private void CheckMpfsOemAgainstApiOem(BBFirmware fw, bool overrideOEM) {
            // For all FW updates we should check to make sure the MPFS and API OEMs match up.
            if (!XmlData.Contains(-1)) {
                // Relies on entry -1 having been refreshed after the update.
                throw new FenvaRexException("No data available for OEM check.");
            }
            if (!XmlData[-1].Attributes.ContainsKey("oem")) {
                throw new FenvaRexException("No OEM data reported by API.");
            }
            string apiOem = XmlData[-1].Attributes["oem"].Value.ToUpperInvariant();

            // We want to get the actual OEM of the MPFS not just the firmware image.
            // We're getting clever and using the same JSON page that Network will update after it's finished bootstrapping
            HttpResponseBlock fsResponse = HTTPWrapper.SendGet(this, "/misc/msgStatic-oem.json", 2, null, 0, false);
            string fileSystemOem = string.Empty;
            if (fsResponse.Code == HttpStatusCode.OK) {
                Dictionary<string, Dictionary<string, string>> dict =
                    JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(fsResponse.Response);
                string manufacturer = null;
                try {
                    // Manufacturer names missing from MfgToOemDictionary, or a missing "info" or
                    // "manufacturer" key, end up as the wrapped exception. The message shows the
                    // name only if it was read.
                    manufacturer = dict["info"]["manufacturer"];
                    // Example: a manufacturer of "Tate" maps to "TAT", which matches an API oem
                    // attribute of "tat" once upper-cased.
                    fileSystemOem = MfgToOemDictionary[manufacturer];
                } catch (Exception e) {
                    throw new FenvaRexException(
                        string.Format("Could not match OEM \"{0}\" in MfgToOemDictionary.", manufacturer),
                        e);
                }
            }
            if (apiOem != fileSystemOem) {
                throw new FenvaRexException(string.Format("OEM mismatch after firmware update. API: \"{0}\" File System: \"{1}\"", apiOem, fileSystemOem));
            }
            // Only for non-override updates with firmware that is not override firmware: the API
            // OEM must also equal the firmware's OEM, ignoring case.
            if (!overrideOEM && fw.OEM != BBFirmware.OverrideOEM && apiOem != fw.OEM.ToUpperInvariant()) {
                throw new FenvaRexException(string.Format("OEM mismatch after firmware update. API: \"{0}\" File System: \"{1}\"", apiOem, fw.OEM));
            }
        }

        /// <summary>
        /// Looked for in the upload response, and also returned by UploadWebdata as its success
        /// value, which UploadFileSystem compares against.
        /// </summary>
        private const string MpfsUploadSuccess = "MPFS Update Successful";

        private string UploadWebdata(Semaphore activeUpdaters, ManualResetEvent cancel, BBFirmware fw, ref bool released) {
            string webdataResult;
            try {
                // The webdata image is passed through PicFirmware.DecodeFirmware before being
                // posted to "mpfsupload" under the form field "i".
                byte[] encodedFile = PicFirmware.DecodeFirmware(fw.GetWebdataImage(), 59);
                HttpResponseBlock response = HTTPWrapper.UploadFile(this, encodedFile, fw.FirmwareFileName, "mpfsupload", formInputName: "i");
                if (!response.Response.Contains(MpfsUploadSuccess)) {
                    // A failed upload returns "Failed: " followed by the text after "MPFS " inside
                    // the first bold element, rather than throwing.
                    string error = Regex.Match(response.Response, "<b>MPFS (.*)</b>").Groups[1].Value;
                    webdataResult = string.Format("Failed: {0}.", error);
                } else {
                    webdataResult = MpfsUploadSuccess;
                }
            } catch (IOException e) {
                throw new IOException("Connection lost while uploading webdata.", e);
            } catch (WebException ex) {
                // A WebException returns its message as the result, so UploadFileSystem treats it
                // as a failure and tries the next firmware.
                return ex.Message; //Means validation of the Webdata firmware failed.
            } finally {
                // Runs on every exit path, including the early return from the WebException
                // handler.
                if (activeUpdaters != null) {
                    activeUpdaters.Release();
                    released = true;
                }
            }
            return webdataResult;
        }

        private void UploadFileSystem(Semaphore activeUpdaters, ManualResetEvent cancel, IList<IFirmware> fw, ref bool released) {
            string result = null;
            // Tries the webdata of each base firmware in order and stops at the first success.
            // Example: with [3.2.0, 3.1.0], a failed 3.2.0 upload falls back to 3.1.0.
            for (int i = 0; i < fw.Count; i++) {
                result = UploadWebdata(null, cancel, (BBFirmware)fw[i], ref released);
                if (result.Equals(MpfsUploadSuccess)) {
                    return;
                }
            }
            // Reports the last result. With an empty list the result is still null, and the
            // message has nothing after "MPFS".
            throw new FenvaRexException(string.Format("Failed to upload MPFS {0}.", result));
        }

        /// <summary>
        /// Tries to retrieve the firmware for the components, no matter if they are out of date.
        /// </summary>
        /// <returns>List of version information about the components.</returns>
        private List<ComponentVersionInfo> GetComponentInfo() {
            // Ids start at 1 and increase while "component.N.type" exists. A gap ends the walk, so
            // component.4 is never read if component.3 is missing.
            int id = 1;
            List<ComponentVersionInfo> result = new List<ComponentVersionInfo>();
            string componentTypeName = string.Format("component.{0}.type", id);
            while (XmlData[-1].Attributes.ContainsKey(componentTypeName)) {
                string componentVersionName = string.Format("component.{0}.version", id);
                Sensor.AttributeValue componentVersion;
                VersionNumber version;
                try {
                    // A missing or unparsable version becomes 0.0, which is older than any real
                    // header and so counts as needing an update.
                    version = XmlData[-1].Attributes.TryGetValue(componentVersionName, out componentVersion) ? new VersionNumber(componentVersion.Value) : new VersionNumber("0.0");
                } catch (FormatException) {
                    version = new VersionNumber("0.0");
                }
                result.Add(
                    new ComponentVersionInfo(id, XmlData[-1].Attributes[componentTypeName].Value, version, version)
                );
                id++;
                componentTypeName = string.Format("component.{0}.type", id);
            }

            return result;
        }

        public override PicUpdateStatus UpdatePIC(int deviceNumber, bool allowOverride = false, string fileName = "~~~~") {
            // Components are only updated through the full firmware image, so this always points
            // the caller there.
            return PicUpdateStatus.UseFullFirmware;
        }

        /// <summary>
        /// Checks if the firmware given will update any of the components in this device.
        /// </summary>
        public override PicUpdateStatus CheckPICUpdateStatus(int deviceNumber, IFirmware firmware = null) {
            // Checks run in order: v1 units outside the V3 process need nothing; units reporting
            // no component version need nothing; a null firmware means none available; a
            // non-BlackBird firmware throws.
            if (Version.Major < 2 && !_v3UpdateProcess) {
                return PicUpdateStatus.NoneNeeded; //V1 devices don't need any updates
            }

            if (!XmlData[-1].Attributes.Keys.Any(s => s.Contains("component") && s.Contains("version"))) {
                return PicUpdateStatus.NoneNeeded;
            }
            if (firmware == null) {
                return PicUpdateStatus.NoneAvailable;
            }

            BBFirmware bbfw = firmware as BBFirmware;
            if (bbfw == null) {
                throw new FenvaRexException(string.Format("Expected {0}-Type firmware.", typeof(BBFirmware)));
            }

            // Needs the full image when any component has an embedded header of the same type,
            // compared ignoring case, with a newer version.
            if (GetComponentInfo().Any(component => bbfw.EmbeddedPicFirmware.Any(h => string.Equals(h.ComponentType, component.Type, StringComparison.InvariantCultureIgnoreCase) && component.OldVersion < h.Version))) {
                return PicUpdateStatus.UseFullFirmware;
            }

            return PicUpdateStatus.NoneNeeded;
        }

        public override bool Reboot(bool forceReboot) {
            ActivePrinter.Text = "Waiting for reboot";
            ActivePrinter.Mode = AnimationMode.Spinner;
            bool rebootSuccessful = true;
            try {
                if (forceReboot) {
                    // v1 units outside the V3 process reboot through a POST to reboot.htm; all
                    // others go through SendReboot.
                    if (Version.Major <= 1 && !_v3UpdateProcess) {
                        HTTPWrapper.SendPost(this, "reboot.htm", null, true, MinHttpTimeout, false, false, 0);
                    } else {
                        SendReboot();
                    }
                }
                // Clears the token unless told to keep it, so the next request has to obtain a new
                // one.
                if (!PreserveTokenOnReboot) {
                    ApiToken = null;
                }
                ActivePrinter.PrintWaitCountDown(12, "Waiting for reboot");
                ActivePrinter.Text = "Waiting for reboot";
                ActivePrinter.Mode = AnimationMode.Spinner;
                // Only v2+ or V3-process units are polled for presence. v1 units report success
                // after the fixed countdown alone.
                if (Version.Major >= 2 || _v3UpdateProcess) {
                    if (!WaitForDevicePresence(0, 60, 6, true, false)) {
                        rebootSuccessful = false;
                    }
                }
            } catch (Exception) {
                // Any exception marks the reboot as failed for the printer text, then propagates.
                rebootSuccessful = false;
                throw;
            } finally {
                ActivePrinter.Text = rebootSuccessful ? "OK" : "Failed to reboot";
                ActivePrinter.Mode = AnimationMode.Static;
            }
            return rebootSuccessful;
        }

        public override void RestoreDefaults() {
            // v2+ and V3-process units use the base implementation; only v1 units post to the
            // /config.htm form.
            if (Version.Major > 1 || _v3UpdateProcess) {
                base.RestoreDefaults();
                return;
            }
            List<PostVariable> variables = new List<PostVariable>();
            try {
                ActivePrinter.Text = "Executing";
                ActivePrinter.Mode = AnimationMode.Spinner;
                // Both values are plus-encoded button labels, so one POST restores network,
                // account and system defaults together.
                variables.Add("ip_def", "Restore+Network+and+Account+Default+Values");
                variables.Add("set_def", "Restore+System+Default+Values");
                HTTPWrapper.SendPost(this, "/config.htm", variables, true, 0, true, false, 0);
            } catch {
                ActivePrinter.Text = "Failed";
                throw;
            } finally {
                ActivePrinter.Mode = AnimationMode.Static;
            }
            ActivePrinter.Text = "OK";
        }
    }
}
