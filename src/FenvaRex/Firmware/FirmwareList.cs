/*
 * Scans a directory tree for firmware archives, works out which device family each file belongs to
 * from the names of the entries inside it, and caches the resulting firmware objects in nested
 * dictionaries per family. ProcessDirectory walks folders and hands .zip files to
 * ProcessFirmwareZipFile and matching .firmware files to the gzip/tar classifier or straight to
 * Add. Add routes each object by its hardware type string to a typed overload that keeps every
 * bucket deduplicated and sorted. Lookups go through GetAllFirmware, which may swap in a
 * conversion key's list through GetConversionFirmware, and GetNewestFirmware then applies
 * inclusive version bounds. A separate static table of built-in PIC images is built once at type
 * load, can be extended with AddPicCode, and is searched by FindNewestPicFirmware.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using FenvaRex.Devices;
using FenvaRex.Devices.Meters;
using FenvaRex.Devices.Xml;
using GALVITEC;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using NLog;
using FenvaRex.Firmware;
using FenvaRex.Properties;

// ReSharper disable once CheckNamespace
namespace FenvaRex.Firmware
{
    /// <summary>
    /// Each instance holds one scan's cache of firmware files. The PIC table and its lookup methods
    /// are static and shared by every instance.
    /// </summary>
    internal class FirmwareList
    {
        /// <summary>
        /// Both extensions are used as "*" + extension search patterns. The .firmware extension is
        /// also the suffix that marks firmware entries inside a zip.
        /// </summary>
        private const string       ZipFileExt      = ".zip";
        private const string       FirmwareFileExt = ".firmware";
        /// <summary>
        /// These labels are matched as substrings of file names. In ProcessDirectory the match is
        /// case-sensitive on the raw name. In the zip path the entry name is lowercased first, so
        /// these lowercase labels still match there.
        /// </summary>
        private const string       QuetzalProductLabel = "r04";
        private const string       QuetzalHardwareLabel= "armel";
        private const string       RavenProductLabel   = "r05";
        /// <summary>
        /// A loose .firmware file counts as a Raven override image only if its name starts with the
        /// product name and also contains the override label. Other .firmware names that lack the
        /// Quetzal labels are ignored without being recorded.
        /// </summary>
        private const string       RavenProductName    = "raven";
        private const string       OverrideLabel       = "override-ovm";
        private static readonly Logger Logger          = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Version 0.00 does three jobs. As a minimum version it lets any reported version pass. As
        /// a maximum version, FindNewestPicFirmware treats it as "no upper limit". It is also the
        /// sorted-list key for the bootloader-mode PIC entries.
        /// </summary>
        private static readonly VersionNumber bootloaderVersion = new VersionNumber("0.00", true);

        /// <summary>
        /// Built once by InitPicCodeDict when the type is initialised, and later grown by
        /// AddPicCode. Several keys point at the same SortedList instance, so an entry added under
        /// one name also shows up under its alias names.
        /// </summary>
        private static readonly IDictionary<string, SortedList<VersionNumber, PicFirmware>> PicCodes = InitPicCodeDict();

        /// <summary>
        /// Initialize a new instance of FirmwareList.
        /// </summary>
        /// <param name="path">Path to firmware files.</param>
        public FirmwareList(string path = "")
        {
            // Every collection is created empty so that Empty, Clear and the lookups work before
            // any scan has run. The constructor only stores Path; it does not scan anything.
            EMFirmware = new Dictionary<string, Dictionary<string, List<IFirmware>>>();
            DigiFirmware = new Dictionary<string, List<IFirmware>>();
            OwlFirmware = new Dictionary<string, List<IFirmware>>();
            QuetzalFirmware = new Dictionary<string, Dictionary<string, List<IFirmware>>>();
            BlackBirdFirmware = new Dictionary<string, Dictionary<string, List<IFirmware>>>();
            RavenFirmware = new Dictionary<string, Dictionary<string, List<IFirmware>>>();
            PartnerFirmware = new Dictionary<HardwareType, Dictionary<string, List<IFirmware>>>();
            SkippedFiles = new List<SettableKeyValuePair<FileInfo, string>>();

            Path = path;
        }

        /// <summary>
        /// Cached EM firmware.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<IFirmware>>> EMFirmware { get; private set; }

        /// <summary>
        /// Cached Digi/irDX firmware.
        /// </summary>
        public Dictionary<string, List<IFirmware>> DigiFirmware { get; private set; }

        /// <summary>
        /// Cached Owl firmware.
        /// </summary>
        public Dictionary<string, List<IFirmware>> OwlFirmware { get; private set; }

        /// <summary>
        /// Cached Quetzal firmware. OEM-SWType-versions
        /// </summary>
        public Dictionary<string, Dictionary<string, List<IFirmware>>> QuetzalFirmware { get; private set; }

        /// <summary>
        /// Cached BlackBird firmware.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<IFirmware>>> BlackBirdFirmware { get; private set; }

        /// <summary>
        /// Cached Raven firmware.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<IFirmware>>> RavenFirmware { get; private set; }

        /// <summary>
        /// Cached partner firmware.
        /// </summary>
        public Dictionary<HardwareType, Dictionary<string, List<IFirmware>>> PartnerFirmware { get; private set; }

        /// <summary>
        /// List of firmwares that were skipped and why.
        /// </summary>
        public IList<SettableKeyValuePair<FileInfo, string>> SkippedFiles { get; private set; }

        /// <summary>
        /// No firmware in cache?
        /// </summary>
        public bool Empty
        {
            get
            {
                // Only the family dictionaries are counted. SkippedFiles is not, so a scan that
                // only skipped files still reports Empty. The Add overloads only create a bucket
                // when they are about to put an item into it, so a non-zero count means at least
                // one firmware is present.
                return EMFirmware.Count == 0 && DigiFirmware.Count == 0 && OwlFirmware.Count == 0 &&
                       BlackBirdFirmware.Count == 0 && QuetzalFirmware.Count == 0 && RavenFirmware.Count == 0 &&
                       PartnerFirmware.Count == 0;
            }
        }

        /// <summary>
        /// Path of searched directory.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// OEM that we can flash to a Gridmanager device.
        /// </summary>
        public static string DmOem => "GDM";

        /// <summary>
        /// Version of the lowest firmware bootloader we can run.
        /// If a firmware has a lower min version than this, we use this instead.
        /// </summary>
        public static VersionNumber BootloaderVersion => bootloaderVersion;


#region Init Firmware List

        /// <summary>
        /// Each PIC family gets a normal-mode entry keyed by its version and usually a
        /// bootloader-mode entry keyed by 0.00. The bootloader-mode entry has minimum 0.00, so it
        /// matches a device reporting any version up to the image version. Some entries list a
        /// maximum of their own; elsewhere the maximum is 0.00, which means unbounded. Alias names
        /// share one list.
        /// </summary>
        private static IDictionary<string, SortedList<VersionNumber, PicFirmware>> InitPicCodeDict()
        {
            var ret = new Dictionary<string, SortedList<VersionNumber, PicFirmware>>();

            // In strict mode the SUPERGOOS/WXGOOS entries need MinVersion <= v <= Version. With
            // both set to 6.03, only a device already at 6.03 matches. GSE1, with minimum 0.00,
            // matches any device from 0.00 to 6.03.
            var gooseVersion = new VersionNumber("6.03", true);
            var superGoose   = new SortedList<VersionNumber, PicFirmware>(1);
            var wxGoose      = new SortedList<VersionNumber, PicFirmware>(1);
            var gooseBoot    = new SortedList<VersionNumber, PicFirmware>(1);

            superGoose.Add(gooseVersion,
                new PicFirmware("SUPERGOOS", gooseVersion, gooseVersion, bootloaderVersion, Resources.PIC_RSE_V603));
            wxGoose.Add(gooseVersion,
                new PicFirmware("WXGOOS", gooseVersion, gooseVersion, bootloaderVersion, Resources.PIC_RSE_V603));
            // The bootloader entry reports the real image version, 6.03, but is keyed by 0.00.
            // Adding another 0.00-keyed entry to this list would throw from SortedList.Add.
            gooseBoot.Add(bootloaderVersion,
                new PicFirmware("GSE1", gooseVersion, bootloaderVersion, bootloaderVersion, Resources.PIC_RSE_V603));

            ret.Add("SUPERGOOS"                           ,superGoose);
            ret.Add("CLIM-THLFSA3-DB"                     ,superGoose);
            ret.Add("WXGOOS"                              ,wxGoose);
            ret.Add("CLIM-THLFSA3"                        ,wxGoose);
            ret.Add("GSE1"                                ,gooseBoot);

            // The output PIC accepts devices from 1.02 to 1.03 in strict mode. For example, a
            // device at 1.02 passes min 1.02 <= 1.02 and version 1.03 >= 1.02, so it receives the
            // 1.03 image.
            var outputVersion    = new VersionNumber("1.03", true);
            var outputMinVersion = new VersionNumber("1.02", true);
            var outputGoose      = new SortedList<VersionNumber, PicFirmware>(1);
            var outputBoot       = new SortedList<VersionNumber, PicFirmware>(1);

            // This list is keyed by the minimum version 1.02 rather than the image version 1.03,
            // unlike most other families. The key only orders entries within the list.
            outputGoose.Add(outputMinVersion,
                new PicFirmware("OUTPUT-GOOSE", outputVersion, outputMinVersion, bootloaderVersion, Resources.PIC_RSO_V103));
            outputBoot.Add(bootloaderVersion,
                new PicFirmware("GOBA", outputVersion, bootloaderVersion, bootloaderVersion, Resources.PIC_RSO_V103));

            ret.Add("OUTPUT-GOOSE"                        ,outputGoose);
            ret.Add("CLIM-REL-TA6-DB"                     ,outputGoose);
            ret.Add("GOBA"                                ,outputBoot);

            // Example for the DM entry: a device at 2.50 gets 3.04, because 2.01 <= 2.50 <= 3.04.
            // A device at 3.10 gets nothing in strict mode, because 3.04 >= 3.10 fails. With
            // allowOverride it does match, because the version check is dropped and the maximum is
            // the unbounded sentinel.
            var dmVersion    = new VersionNumber("3.04", true);
            var dmMinVersion = new VersionNumber("2.01", true);
            var dmSimple     = new SortedList<VersionNumber, PicFirmware>(1);
            var dmThermal    = new SortedList<VersionNumber, PicFirmware>(1);

            dmThermal.Add(dmVersion,
                new PicFirmware("DM", dmVersion, dmMinVersion, bootloaderVersion, Resources.PIC_DM_V304));
            dmSimple.Add(bootloaderVersion,
                new PicFirmware("DMD1", dmVersion, bootloaderVersion, bootloaderVersion, Resources.PIC_DM_V304));

            // The GDevice overload of GetNewestPicFirmware maps type attributes beginning DM16 or
            // DM48 onto this "DM" key.
            ret.Add("DM"                                  ,dmThermal);
            ret.Add("DMD1"                                ,dmSimple);

            // Here the minimum and image version are both 1.00, so in strict mode only a device
            // already at 1.00 matches 1-WIRE-TESTER. T1AA accepts anything from 0.00 to 1.00.
            var testerVersion    = new VersionNumber("1.00", true);
            var testerMinVersion = new VersionNumber("1.00", true);
            var digiTester       = new SortedList<VersionNumber, PicFirmware>(1);
            var oneWireTester    = new SortedList<VersionNumber, PicFirmware>(1);

            oneWireTester.Add(testerVersion,
                new PicFirmware("1-WIRE-TESTER", testerVersion, testerMinVersion, bootloaderVersion, Resources.PIC_OWT_V100));
            digiTester.Add(bootloaderVersion,
                new PicFirmware("T1AA", testerVersion, bootloaderVersion, bootloaderVersion, Resources.PIC_OWT_V100));

            ret.Add("1-WIRE-TESTER"                       ,oneWireTester);
            ret.Add("T1AA"                                ,digiTester);

            // This family has no bootloader-mode alias; only the IOEXPANDER name resolves.
            var ioeVersion    = new VersionNumber("1.11", true);
            var ioeMinVersion = new VersionNumber("1.11", true);
            var ioExpander    = new SortedList<VersionNumber, PicFirmware>(1);

            ioExpander.Add(ioeVersion,
                new PicFirmware("IOEXPANDER", ioeVersion, ioeMinVersion, bootloaderVersion, Resources.PIC_IOE_V111));

            ret.Add("IOEXPANDER"                          ,ioExpander);

            // The normal-mode host entry accepts devices from 4.02 up to 5.00 in strict mode. The
            // OEHA bootloader name accepts 0.00 up to 5.00.
            var hostVersion    = new VersionNumber("5.00", true);
            var hostMinVersion = new VersionNumber("4.02", true);
            var ecHostNorev    = new SortedList<VersionNumber, PicFirmware>(1);
            var ecHost         = new SortedList<VersionNumber, PicFirmware>(1);

            ecHostNorev.Add(hostVersion,
                new PicFirmware("ODS-EC", hostVersion, hostMinVersion, bootloaderVersion, Resources.PIC_EC_HOST_V500_SN));
            ecHost.Add(bootloaderVersion,
                new PicFirmware("OEHA", hostVersion, bootloaderVersion, bootloaderVersion, Resources.PIC_EC_HOST_V500_SN));

            ret.Add("ODS-EC"                              ,ecHostNorev);
            ret.Add("OEHA"                                ,ecHost);

            // The fan entry accepts devices from 2.01 up to 3.00 in strict mode. OFEA accepts 0.00
            // up to 3.00.
            var fanVersion    = new VersionNumber("3.00", true);
            var fanMinVersion = new VersionNumber("2.01", true);
            var ecFanNorev    = new SortedList<VersionNumber, PicFirmware>(1);
            var ecFan         = new SortedList<VersionNumber, PicFirmware>(1);

            ecFanNorev.Add(fanVersion,
                new PicFirmware("ODS-FAN", fanVersion, fanMinVersion, bootloaderVersion, Resources.PIC_EC_FAN_V300));
            ecFan.Add(bootloaderVersion,
                new PicFirmware("OFEA", fanVersion, bootloaderVersion, bootloaderVersion, Resources.PIC_EC_FAN_V300));

            ret.Add("ODS-FAN"                             ,ecFanNorev);
            ret.Add("OFEA"                                ,ecFan);

            // RCM-DELTA holds two images in one list: a 5.x line capped at 5.99, and a 6.x line
            // whose maximum is the unbounded sentinel. A device at 6.02 fails the 5.06 entry (5.06
            // >= 6.02 is false). It matches the 6.06 entry: 6.00 <= 6.02, 6.06 >= 6.02, and the
            // maximum is the sentinel.
            var     rcm5Version    = new VersionNumber("5.06", true);
            var     rcm5MinVersion = new VersionNumber("5.00m", true);
            var     rcm5MaxVersion = new VersionNumber("5.99", true);
            var     rcm6Version    = new VersionNumber("6.06", true);
            var     rcm6MinVersion = new VersionNumber("6.00", true);
            // BootloaderVersion returns the same object as bootloaderVersion. Since this maximum
            // equals the sentinel, the 6.x line has no upper limit.
            var     rcm6MaxVersion = BootloaderVersion;
            var     rcmDeltaO      = new SortedList<VersionNumber, PicFirmware>(2);
            var     rcmDelta5      = new SortedList<VersionNumber, PicFirmware>(1);
            var     rcmDelta6      = new SortedList<VersionNumber, PicFirmware>(1);

            rcmDeltaO.Add(rcm5Version,
                    new PicFirmware("RCM-DELTA", rcm5Version, rcm5MinVersion, rcm5MaxVersion, Resources.PIC_RCM_DELTA_V506));
            rcmDeltaO.Add(rcm6Version,
                    new PicFirmware("RCM-DELTA", rcm6Version, rcm6MinVersion, rcm6MaxVersion, Resources.PIC_RCM_DELTA_V606));
            // The bootloader names are split by major line. MdGA carries the 5.99 cap, while MdHA
            // carries the unbounded maximum.
            rcmDelta5.Add(bootloaderVersion,
                    new PicFirmware("MdGA", rcm5Version, bootloaderVersion, rcm5MaxVersion, Resources.PIC_RCM_DELTA_V506));
            rcmDelta6.Add(bootloaderVersion,
                    new PicFirmware("MdHA", rcm6Version, bootloaderVersion, rcm6MaxVersion, Resources.PIC_RCM_DELTA_V606));

            // POW-SWI-250-DB shares the two-entry list, so it sees both the 5.x and the 6.x image.
            ret.Add("RCM-DELTA"                           ,rcmDeltaO);
            ret.Add("POW-SWI-250-DB"                      ,rcmDeltaO);
            ret.Add("MdGA"                                ,rcmDelta5);
            ret.Add("MdHA"                                ,rcmDelta6);

            return ret;
        }

        /// <summary>
        /// Registers an extra PIC image in the shared static table, so the change affects every
        /// later lookup in the process.
        /// </summary>
        public static void AddPicCode(string picName, VersionNumber version, VersionNumber minVersion, VersionNumber maxVersion, byte[] firmwareData)
        {
            // The name is uppercased before both the key check and the insert. A name differing
            // only in case from an existing uppercase key lands in that key's list.
            picName = picName.ToUpperInvariant();

            // A null minimum becomes 0.00, which lets any device version pass the lower bound.
            if (minVersion == null)
            {
                minVersion = bootloaderVersion;
            }

            // A null maximum becomes 0.00, which FindNewestPicFirmware reads as "no upper limit".
            if (maxVersion == null)
            {
                maxVersion = bootloaderVersion;
            }

            var pic = new PicFirmware(picName, version, minVersion, maxVersion, firmwareData);

            // An existing key, including an alias that shares a list, is reused. The new image
            // therefore also becomes visible under the other names pointing at that list.
            if (!PicCodes.ContainsKey(picName))
            {
                PicCodes.Add(picName, new SortedList<VersionNumber, PicFirmware>());
            }

            // SortedList.Add throws ArgumentException if this name already has an entry at the
            // same version, including version 0.00 in the bootloader lists.
            PicCodes[picName].Add(version, pic);
        }
        #endregion

#region Firmware Getters
        /// <summary>
        /// Get the newest firmware between two versions.
        /// If either version is not set or are equal, the collection is checked for that version.
        /// </summary>
        /// <param name="fws">List of firmwares to check.</param>
        /// <param name="minVersion">Minimum version (inclusive) required.</param>
        /// <param name="maxVersion">Maximum version (inclusive) required.</param>
        /// <returns></returns>
        public static IFirmware GetNewestFirmware(IList<IFirmware> fws, VersionNumber minVersion = null, VersionNumber maxVersion = null)
        {
            // A null list is rejected with an explicit exception. An empty list returns null
            // before the bounds are checked, so an inverted range on an empty list does not throw.
            if (fws == null)
            {
                throw new NullReferenceException("Null IFirmware list passed to GetNewestFirmware.");
            }

            if (fws.Count == 0)
            {
                return null;
            }

            // The order check only runs when both bounds are given; one null bound just leaves
            // that side open.
            if (minVersion != null && maxVersion != null && minVersion > maxVersion)
            {
                throw new FenvaRexException(string.Format("MinVersion {0} > MaxVersion {1}", minVersion, maxVersion));
            }

            // The Where filters are deferred and composed, so each firmware is tested against both
            // bounds in a single pass. For versions 1.0, 1.2 and 2.0 with min 1.1 and max 1.5,
            // only 1.2 survives and is returned.
            var fw = fws.AsEnumerable();

            if (minVersion != null)
            {
                fw = fw.Where(f => f.Version >= minVersion);
            }

            if (maxVersion != null)
            {
                fw = fw.Where(f => f.Version <= maxVersion);
            }

            // The ordering uses the firmware objects' own comparison, the same one List.Sort uses
            // in the Add overloads, rather than the Version property alone. FirstOrDefault yields
            // null when the bounds remove everything.
            return fw.OrderByDescending(f => f).FirstOrDefault();
        }

        /// <summary>
        /// Return a list of firmware containing the minimum version. These should be flashed in this order.
        /// </summary>
        /// <param name="firmwareList">List of firmwares to check.</param>
        /// <param name="minVersion">Minimum version (inclusive) required.</param>
        /// <returns>List of firmware in descending order or null.</returns>
        public static IList<IFirmware> GetMinFirmware(IList<IFirmware> firmwareList, VersionNumber minVersion)
        {
            // A null list and a null minimum are rejected before filtering. The method never
            // returns null: it returns either a non-empty list or throws.
            if (firmwareList == null)
            {
                throw new NullReferenceException("Null firmware list passed to GetMinFirmware.");
            }

            if (minVersion == null)
            {
                throw new FenvaRexException("MinVersion not set");
            }

            // This keeps versions at or below minVersion, newest first. For 1.0, 1.5 and 2.0 with
            // minVersion 1.5, the result is [1.5, 1.0]. With minVersion 0.9 nothing is left, and
            // the check below throws.
            var req = firmwareList.Where(fw => fw.Version <= minVersion).OrderByDescending(fw => fw.Version).ToList();

            if (req == null || !req.Any())
            {
                throw new FenvaRexException(string.Format("MinVersion {0} firmware not found", minVersion));
            }

            return req;
        }
#endregion

#region FindFirmware
        /// <summary>
        /// There is a potential that any directory could contain hundreds of firmware files,
        /// reading each just to determine its type could take hundreds of milliseconds on older processors.
        /// Thus, the contents are cached so that they do not have to be continually parsed, instead using a cache of
        /// firmware version, type & OEM (as applicable), and location.
        /// </summary>
        /// <param name="p">Progress bar updater.</param>
        /// <param name="di">Directory to search in for firmware.</param>
        /// <param name="maxScanDepth">Max depth to search for subfolders.</param>
        /// <param name="findingFirmware">Prevents re-search while search is being done.</param>
        /// <returns>List of firmware.</returns>
        public static FirmwareList FindFirmware(GuiUpdater p, DirectoryInfo di, int maxScanDepth,
                                                Mutex findingFirmware)
        {
            FirmwareList fwl;
            try
            {
                // Any caller passing the same Mutex waits here until the other scan finishes.
                // Mutex ownership is per thread, so the release in the finally block happens on
                // the thread that acquired it.
                findingFirmware.WaitOne();

                // Each call builds a fresh list, so results never merge with an earlier scan.
                fwl = new FirmwareList(di.FullName);
                p.Mode = AnimationMode.Spinner;
                p.Text = "Processing files";
                fwl.ProcessDirectory(p, di, maxScanDepth);
                // Sleep(0) gives up the remainder of the time slice so other threads, such as the
                // UI, can run.
                Thread.Sleep(0);
            }
            finally
            {
                // The progress display is reset and the mutex released even when scanning throws.
                // The exception still propagates, and fwl is not returned.
                p.Mode = AnimationMode.Static;
                p.Text = "Done processing";
                findingFirmware.ReleaseMutex();
            }

            return fwl;
        }


        /// <summary>
        /// Subfolders are processed before this folder's own files, so deeper files reach Add
        /// first. A later duplicate is only logged.
        /// </summary>
        private void ProcessDirectory(GuiUpdater p, DirectoryInfo di, int maxScanDepth)
        {

            // The depth is decremented per level and recursion stops at 0. With depth 2, the root,
            // its children and its grandchildren are scanned. Depth 0 scans only the root. A
            // negative value never reaches 0, so the whole tree is walked.
            if (maxScanDepth != 0)
            {
                foreach (var diSub in di.EnumerateDirectories())
                {
                    ProcessDirectory(p, diSub, maxScanDepth - 1);
                }
            }

            // Every zip is classified from its entry names. Files that are not valid archives are
            // recorded in SkippedFiles inside ProcessFirmwareZipFile.
            foreach (var fi in di.EnumerateFiles(string.Format("*{0}", ZipFileExt)))
            {
                ProcessFirmwareZipFile(p, fi);
                Thread.Sleep(0);
            }

            foreach (var fi in di.EnumerateFiles(string.Format("*{0}", FirmwareFileExt)))
            {
                // The Quetzal test runs first, so a name containing "r04" or "armel" goes to the
                // gzip/tar path even if it also looks like a Raven override.
                if (fi.Name.Contains(QuetzalProductLabel) || fi.Name.Contains(QuetzalHardwareLabel))
                {
                    ProcessFirmwareGZipFile(p, fi);
                }
                else if (fi.Name.StartsWith(RavenProductName) && fi.Name.Contains(OverrideLabel))
                {
                    // Raven override files are added directly without opening them; the
                    // RavenFirmware constructor does the parsing.
                    Add(new RavenFirmware(fi.FullName));
                }
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Process each file in the .gz file. Parse out the firmware data until we find one we recognize.
        /// -------------------------------------------------------------------------------------------
        /// Throws FileNotFoundException.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="fileName">Firmware file to process.</param>
        public void ProcessFirmwareGZipFile(GuiUpdater p, string fileName)
        {
            // FileInfo creation does not touch the disk. A missing file surfaces from
            // File.OpenRead inside the FileInfo overload.
            ProcessFirmwareGZipFile(p, new FileInfo(fileName));
        }
        /// <summary>
        /// Process each file in the .zip archive. Parse out the firmware data until we find one we recognize.
        /// -------------------------------------------------------------------------------------------
        /// Throws FileNotFoundException.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="fileName">Firmware file to process.</param>
        public void ProcessFirmwareZipFile(GuiUpdater p, string fileName)
        {
            // Convenience entry point for a single archive outside a directory scan; it writes
            // into this instance's cache.
            ProcessFirmwareZipFile(p, new FileInfo(fileName));
        }
        /// <summary>
        /// Treats the .firmware file as a gzip-compressed tar archive and reads entry headers until
        /// a Quetzal marker appears. Exceptions from reading a malformed archive are not caught
        /// here and propagate to the caller, rather than being recorded in SkippedFiles.
        /// </summary>
        public void ProcessFirmwareGZipFile(GuiUpdater p, FileInfo fi)
        {
            p.Text = string.Format("Processing file: {0}", fi.Name);
            var             devtype = HardwareType.Unknown;
            GZipStream      gsInput = null;
            TarInputStream  gsTar = null;

            try
            {
                gsInput = new GZipStream(File.OpenRead(fi.FullName), CompressionMode.Decompress);
                // IsStreamOwner = false stops the tar reader from closing the gzip stream, which
                // the finally block closes itself. Disposing the GZipStream also closes the
                // FileStream it wraps.
                gsTar = new TarInputStream(gsInput){IsStreamOwner = false};
                TarEntry entry;

                // The loop stops at the first marker or at the end of the archive. A file with no
                // marker leaves devtype Unknown and adds nothing.
                while (devtype == HardwareType.Unknown && (entry = gsTar.GetNextEntry()) != null)
                {
                    // Names are lowercased, so the marker match is case-insensitive. The markers
                    // are matched as substrings, so they may appear anywhere in the entry path.
                    var name = entry.Name.ToLowerInvariant();

                    if (name.Contains("blob.enc", StringComparison.InvariantCulture) ||
                        name.Contains("fw.rc", StringComparison.InvariantCulture) ||
                        name.Contains("hash.sig", StringComparison.InvariantCulture))
                    {
                        devtype = HardwareType.Quetzal;
                    }
                }
            }
            finally
            {
                if (gsTar != null)
                {
                    gsTar.Close();
                    gsTar.Dispose();
                }

                if (gsInput != null)
                {
                    gsInput.Close();
                    gsInput.Dispose();
                }
            }

            // Only Quetzal is handled. An unrecognised file is neither added nor recorded as
            // skipped.
            switch (devtype.HwType)
            {
                case "Quetzal":
                    Add(new QuetzalFirmware(fi.FullName));
                    break;
            }
        }

        /// <summary>
        /// Walks the zip's entries until one identifies the device family, then builds that
        /// family's firmware object from the whole archive. The first entry that matches any rule
        /// wins, so entry order inside the archive decides mixed archives.
        /// </summary>
        private void ProcessFirmwareZipFile(GuiUpdater p, FileInfo fi)
        {
            p.Text = string.Format("Processing file: {0}", fi.Name);
            var devtype = HardwareType.Unknown;

            try
            {
                using (var zfile = new ZipInputStream(File.OpenRead(fi.FullName)))
                {
                    while (devtype == HardwareType.Unknown)
                    {
                        var entry = zfile.GetNextEntry();
                        if (entry == null)
                            break;

                        // Directory entries cannot identify a family and are passed over.
                        if (entry.IsDirectory)
                            continue;

                        var name = entry.Name.ToLowerInvariant();

                        // Entries ending in .firmware are classified by product label, with the
                        // BlackBird labels checked first. For example, "bb100_r04.firmware"
                        // becomes BlackBird, not Quetzal. A .firmware entry that matches no label
                        // leaves devtype Unknown, and scanning continues with the next entry.
                        if (name.EndsWith(FirmwareFileExt))
                        {
                            if (name.Contains("bb15", StringComparison.InvariantCulture) ||
                                name.Contains("bb015", StringComparison.InvariantCulture) ||
                                name.Contains("bb100", StringComparison.InvariantCulture) ||
                                name.Contains("i02", StringComparison.InvariantCulture))
                            {
                                devtype = HardwareType.BlackBird;
                            }
                            else if (name.Contains(QuetzalProductLabel, StringComparison.InvariantCulture))
                            {
                                devtype = HardwareType.Quetzal;
                            }
                            else if (name.Contains(RavenProductLabel, StringComparison.InvariantCulture))
                            {
                                devtype = HardwareType.Raven;
                            }
                        }
                        else if (name.Contains("firmware.bb", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.BlackBird;
                        }
                        else if (name.Contains("firmware.imd", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.BlackBird;
                        }
                        else if (name.Contains("firmware.i02", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.BlackBird;
                        }
                        else if (name.Contains("firmware.pkg", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.Owl;
                        }
                        else if (name.Contains("firmware.owl", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.Owl;
                        }
                        else if (name.Contains("release.elf.bin.pkg", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.Owl;
                        }
                        else if (name.Contains("flashfile.bin", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.Owl;
                        }
                        else if (name.Contains("oeminfo.txt", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.Owl;
                        }
                        else if (name.Contains("firmware.img", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.EM;
                        }
                        else if (name.Contains("webdata.bin", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.EM;
                        }
                        else if (name.Contains("firmware.em2", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.EM;
                        }
                        else if (name.Contains("bn2", StringComparison.InvariantCulture)
                                 && name.Contains("webdata", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.EM;
                        }
                        else if (name.Contains("image.bin", StringComparison.InvariantCulture))
                        {
                            devtype = HardwareType.Digi;
                        }
                    }
                }
            }
            catch (ZipException ze)
            {
                Logger.Error("Error in file: {0}", fi.FullName);
                SkippedFiles.Add(new SettableKeyValuePair<FileInfo, string>(fi, ze.Message));
                for (Exception e = ze; e != null;  e = e.InnerException)
                {
                    Logger.Error(e);
                }
            }

            // Execution reaches this switch after a caught error too, with devtype at whatever
            // value it held when the error occurred. The firmware constructors re-open and parse
            // the archive, and their exceptions are not caught here.
            switch (devtype.HwType)
            {
                case "EM":
                    Add(new EMFirmware(fi.FullName));
                    break;
                case "BlackBird":
                    Add(new BBFirmware(fi.FullName));
                    break;
                case "Owl":
                    Add(new OwlFirmware(fi.FullName));
                    break;
                case "Digi":
                    Add(new DigiFirmware(fi.FullName));
                    break;
                case "Quetzal":
                    Add(new QuetzalFirmware(fi.FullName));
                    break;
                case "Raven":
                    Add(new RavenFirmware(fi.FullName));
                    break;
            }
        }

        /// <summary>
        /// Remove all objects from the FirmwareList instance.
        /// </summary>
        public void Clear()
        {
            // Only the firmware dictionaries are emptied; SkippedFiles and Path keep their values.
            EMFirmware.Clear();
            DigiFirmware.Clear();
            OwlFirmware.Clear();
            QuetzalFirmware.Clear();
            BlackBirdFirmware.Clear();
            RavenFirmware.Clear();
            PartnerFirmware.Clear();
        }

        /// <summary>
        /// Add the firmware files to the cache.
        /// </summary>
        /// <param name="fwList">Firmware list to add.</param>
        public void AddRange(IEnumerable<IFirmware> fwList)
        {
            // Each item goes through the same dispatch and duplicate check as scanned files, so an
            // item already present is logged and not added again.
            foreach (var fw in fwList)
            {
                Add(fw);
            }
        }

        private void Add(IFirmware fw)
        {

            // The casts select the typed private overloads below; without them this call would
            // resolve back to this method. If an object's HwType string does not match its runtime
            // class, the cast throws InvalidCastException.
            switch (fw.HwType.HwType)
            {
                case "EM":
                    Add((EMFirmware)fw);
                    break;
                case "Digi":
                    Add((DigiFirmware)fw);
                    break;
                case "Owl":
                    Add((OwlFirmware)fw);
                    break;
                case "Quetzal":
                    Add((QuetzalFirmware) fw);
                    break;
                // QRaven and Raven firmware share the OEM/SwType buckets of RavenFirmware.
                // GetRavenFirmwareList separates them again by exact HwType.
                case "QRaven":
                case "Raven":
                    Add((RavenFirmware)fw);
                    break;
                case "BlackBird":
                    Add((BBFirmware)fw);
                    break;
                // Any other hardware type, including names not listed here, goes to the partner
                // cache keyed by the HardwareType value itself.
                default:
                    AddPartnerFw(fw);
                    break;
            }
        }

        /// <summary>
        /// Get all firmware that belongs to the device type.
        /// <para />
        /// Throws NullReferenceException and DorteVel.GoodVersionTypeException.
        /// </summary>
        /// <param name="unit">Unit to be flashed.</param>
        /// <returns>Sorted list if found with the least recent object at index 0, else, null.</returns>
        public List<IFirmware> GetAllFirmware(GDevice unit)
        {
            // This forwards the device's OEM, software type, hardware type and current version. A
            // null unit throws NullReferenceException here.
            return GetAllFirmware(unit.OEM, unit.SwType, unit.HwType, unit.Version);
        }


        /// <summary>
        /// Get a list of firmware. There are cases where firmware is also applicable to other devices.
        /// Fringe/SOVA3/Remora are all really EM units. EM meters supersede Digi/irDX units, etc.
        /// <para />
        /// Throws NullReferenceException and DorteVel.GoodVersionTypeException.
        /// </summary>
        /// <param name="swType">The device's PIC type.</param>
        /// <param name="hwType">The device's product type.</param>
        /// <param name="currentVersion">The device's firmware version.</param>
        /// <param name="oem">The device's OEM.</param>
        /// <returns>Sorted list if found with the least recent object at index 0, else, null.</returns>
        public List<IFirmware> GetAllFirmware(string oem, string swType, HardwareType hwType,
                                              VersionNumber currentVersion)
        {
            // "QRaven" and "Raven" both go to the Raven lookup, where Add stores both.
            switch (hwType.HwType)
            {
                // Except for EM, which builds a new list, and the Quetzal and Raven filters, which
                // build new lists, the list returned is the one stored in the cache. Changing it
                // changes the cache.
                case "EM":
                    return GetEMFirmwareList(swType, hwType, currentVersion);
                case "Digi":
                    return GetDigiFirmwareList(swType, hwType, currentVersion);
                case "Owl":
                    return GetOwlFirmwareList(swType, hwType, currentVersion);
                case "Quetzal":
                    return GetQuetzalFirmwareList(oem, swType, hwType, currentVersion);
                case "QRaven":
                case "Raven":
                    return GetRavenFirmwareList(oem, swType, hwType, currentVersion);
                case "BlackBird":
                    return GetBlackBirdFirmwareList(oem, swType, hwType, currentVersion);
                default:
                    if (PartnerFirmware.ContainsKey(hwType) && PartnerFirmware[hwType].ContainsKey(swType))
                    {
                        // Partner lookups have no conversions or version filtering. The exact
                        // cached bucket is returned.
                        return PartnerFirmware[hwType][swType];
                    }
                    break;
            }
            // The method never returns null here: an unknown type or a missing key gives a new
            // empty list.
            return new List<IFirmware>();
        }

        /// <summary>
        /// EM buckets are keyed by the OEM and firmware name obtained from ParseOEMandSWType, not
        /// by the raw swType string.
        /// </summary>
        private List<IFirmware> GetEMFirmwareList(string swType, HardwareType hwType, VersionNumber currentVersion)
        {
            var fws = new List<IFirmware>();
            var fwInfo = FenvaRex.Firmware.EMFirmware.ParseOEMandSWType(swType);

            if (EMFirmware.ContainsKey(fwInfo.OEM) && EMFirmware[fwInfo.OEM].ContainsKey(fwInfo.FirmwareName))
            {
                // The results are copied into a new list, so the caller does not hold the cached
                // bucket.
                fws.AddRange(EMFirmware[fwInfo.OEM][fwInfo.FirmwareName]);
            }

            // If the firmware name has a conversion target, that target is parsed the same way.
            // Its list replaces the direct results when its newest version is at least as new.
            if (FenvaRex.Firmware.EMFirmware.OEMConversions.ContainsKey(fwInfo.FirmwareName))
            {
                var compFwInfo = FenvaRex.Firmware.EMFirmware.ParseOEMandSWType(FenvaRex.Firmware.EMFirmware.OEMConversions[fwInfo.FirmwareName]);
                fws = GetConversionFirmware(compFwInfo.OEM, compFwInfo.FirmwareName, hwType, currentVersion, fws);
            }
            return fws;
        }

        private List<IFirmware> GetDigiFirmwareList(string swType, HardwareType hwType, VersionNumber currentVersion)
        {
            var fws = new List<IFirmware>();

            // Digi buckets are keyed by swType alone; the OEM plays no part in Digi lookups.
            if (DigiFirmware.ContainsKey(swType))
            {
                fws = DigiFirmware[swType];
            }

            if (FenvaRex.Firmware.DigiFirmware.OEMConversions.ContainsKey(swType))
            {
                var compatOem = FenvaRex.Firmware.DigiFirmware.OEMConversions[swType];
                // The conversion value is passed as both OEM and swType. Only the swType matters,
                // because the recursive Digi lookup ignores the OEM.
                fws = GetConversionFirmware(compatOem, compatOem, hwType, currentVersion, fws);
            }

            return fws;
        }

        private List<IFirmware> GetOwlFirmwareList(string swType, HardwareType hwType, VersionNumber currentVersion)
        {
            var fws = new List<IFirmware>();

            // Owl buckets are keyed by swType alone. The conversion below follows the same pattern
            // as Digi: the mapped value acts as the new swType key.
            if (OwlFirmware.ContainsKey(swType))
            {
                fws = OwlFirmware[swType];
            }

            if (FenvaRex.Firmware.OwlFirmware.OEMConversions.ContainsKey(swType))
            {
                var compatOem = FenvaRex.Firmware.OwlFirmware.OEMConversions[swType];
                fws = GetConversionFirmware(compatOem, compatOem, hwType, currentVersion, fws);
            }

            return fws;
        }

        private List<IFirmware> GetQuetzalFirmwareList(string oem, string swType, HardwareType hwType, VersionNumber currentVersion)
        {
            var fws = new List<IFirmware>();

            // Quetzal uses a two-level OEM then swType lookup. Without currentVersion, the whole
            // cached bucket is returned unfiltered.
            if (QuetzalFirmware.ContainsKey(oem) && QuetzalFirmware[oem].ContainsKey(swType))
            {
                fws = QuetzalFirmware[oem][swType];

                // Quetzal firmware can only flash the exact version or higher,
                // to avoid flashing for a different OEM
                if (currentVersion != null)
                {
                    // Entries that are not QuetzalFirmware are dropped. The rest are copied into a
                    // new list, so the cached bucket keeps all its entries.
                    fws = fws.Where(fw =>
                        {
                            var qw = fw as QuetzalFirmware;
                            if (qw == null)
                            {
                                return false;
                            }

                            // Because && binds tighter than ||, this reads as: keep any image not
                            // older than the device, or else a Root-type image when both the
                            // device and the image are at or above
                            // QuetzalDevice.MinDowngradeVersion.
                            return !(qw.Version < currentVersion) ||
                                   qw.FirmwareType == FenvaRex.Firmware.QuetzalFirmware.FwType.Root &&
                                   currentVersion >= QuetzalDevice.MinDowngradeVersion &&
                                   qw.Version >= QuetzalDevice.MinDowngradeVersion;
                        }).ToList();
                }
            }

            if (FenvaRex.Firmware.QuetzalFirmware.KeyConversions.ContainsKey(swType))
            {
                // Doing it this way to allow for updates that change the OEM
                var compatOem = FenvaRex.Firmware.QuetzalFirmware.KeyConversions[swType];
                // The OEM stays the same and only the swType is swapped. The recursive lookup
                // passes currentVersion, so the converted list gets the same downgrade filter
                // before it is compared.
                fws = GetConversionFirmware(oem, compatOem, hwType, currentVersion, fws);
            }

            return fws;
        }

        private List<IFirmware> GetRavenFirmwareList(string oem, string swType, HardwareType hwType, VersionNumber currentVersion)
        {
            var fws = new List<IFirmware>();

            // Raven has no conversion table; only the exact OEM and swType bucket is considered.
            if (RavenFirmware.ContainsKey(oem) && RavenFirmware[oem].ContainsKey(swType))
            {
                fws = RavenFirmware[oem][swType];

                if (currentVersion != null)
                {
                    // The filter runs only when currentVersion is given. Without a version, Raven
                    // and QRaven images stored in the same bucket are returned together.
                    fws = fws.Where(fw =>
                        {
                            var ravenFw = fw as RavenFirmware;
                            if (ravenFw == null || ravenFw.HwType != hwType)
                            {
                                return false;
                            }

                            return true;
                        }).ToList();
                }
            }

            return fws;
        }

        private List<IFirmware> GetBlackBirdFirmwareList(string oem, string swType, HardwareType hwType, VersionNumber currentVersion)
        {
            var fws = new List<IFirmware>();

            // The direct bucket is tried first. The OEM and device conversions below can each
            // replace it in turn, and the last accepted replacement wins.
            if (BlackBirdFirmware.ContainsKey(oem) && BlackBirdFirmware[oem].ContainsKey(swType))
            {
                fws = BlackBirdFirmware[oem][swType];
            }

            if (BBFirmware.OEMConversions.ContainsKey(oem))
            {
                // The OEM conversion swaps in the mapped OEM and keeps the original swType.
                fws = GetConversionFirmware(BBFirmware.OEMConversions[oem], swType, hwType, currentVersion, fws);
            }

            if (BBFirmware.DeviceConversions.ContainsKey(swType))
            {
                // The device conversion keeps the original OEM, not the one converted above, and
                // swaps in the mapped swType.
                fws = GetConversionFirmware(oem, BBFirmware.DeviceConversions[swType], hwType, currentVersion, fws);
            }

            // The override OEM's bucket is used only when the direct and converted lookups all
            // came back empty.
            if (fws.Count == 0 && BlackBirdFirmware.ContainsKey(BBFirmware.OverrideOEM) && BlackBirdFirmware[BBFirmware.OverrideOEM].ContainsKey(swType))
            {
                fws = BlackBirdFirmware[BBFirmware.OverrideOEM][swType];
            }

            return fws;
        }

        /// <summary>
        /// Looks up the converted OEM and swType through GetAllFirmware with the same hardware type
        /// and current version, so conversion rules apply recursively. The converted list replaces
        /// origList whole, without merging, when the original is empty or the converted list's
        /// newest version is at least as new. For example, original newest 2.3 against converted
        /// newest 2.5 picks the converted list, and so does a tie at 2.3 against 2.3.
        /// </summary>
        private List<IFirmware> GetConversionFirmware(string newOem, string newSwType, HardwareType hwType, VersionNumber currentVersion, List<IFirmware> origList)
        {
            try
            {
                var compFwList = GetAllFirmware(newOem, newSwType, hwType, currentVersion);
                // No bounds are passed, so the static overload cannot throw its min/max exception
                // here. It returns null only for an empty list.
                var newFw      = GetNewestFirmware(compFwList, null, null);
                IFirmware curFw = null;

                if (newFw == null)
                {
                    // Nothing under the conversion key leaves the original list untouched.
                    return origList;
                }

                if (origList.Count > 0)
                {
                    curFw = GetNewestFirmware(origList, null, null);
                }

                if (curFw == null || newFw.Version >= curFw.Version)
                {
                    origList = compFwList;
                }
            }
            catch (ArgumentException)
            {
                // This is not a critical error. This means we have nothing compatible to fallback on.
            }
            return origList;
        }

        /// <summary>
        /// Get the newest available firmware for a certain device including any
        /// compatible downgrades.
        /// <para />
        /// Throws NullReferenceException. argument.
        /// </summary>
        /// <returns>Last Firmware object in list.</returns>
        public IFirmware GetNewestFirmware(GDevice unit)
        {
            // No version bounds are applied; only currentVersion reaches the lookup, where it
            // affects Quetzal and Raven filtering.
            return GetNewestFirmware(unit.OEM, unit.SwType, unit.HwType, unit.Version, null, null);
        }

        /// <summary>
        /// Get the newest available firmware for a certain device including any
        /// compatible downgrades. Min and Max version bounds are inclusive.
        /// <para />
        /// Throws NullReferenceException.
        /// </summary>
        /// <param name="swType">The device's PIC type.</param>
        /// <param name="hwType">The device's product type.</param>
        /// <param name="currentVersion">The desired minimum version to flash.</param>
        /// <param name="minVersion">The lowest version to flash.</param>
        /// <param name="maxVersion">The highest version to flash.</param>
        /// <param name="oem">The device's OEM.</param>
        /// <returns>Last Firmware object in list.</returns>
        public IFirmware GetNewestFirmware(string oem, string swType, HardwareType hwType, VersionNumber currentVersion, VersionNumber minVersion, VersionNumber maxVersion)
        {
            // Unknown is rejected up front rather than falling into the partner branch of
            // GetAllFirmware.
            if (hwType == HardwareType.Unknown)
            {
                throw new ArgumentOutOfRangeException("hwType", "Unknown hardware type: " + hwType);
            }

            // currentVersion only feeds GetAllFirmware's per-family filters; minVersion and
            // maxVersion are the bounds applied to the result.
            var fws = GetAllFirmware(oem, swType, hwType, currentVersion);

            if (fws == null)
            {
                throw new NullReferenceException("Null Firmware list returned to GetNewestFirmware.");
            }

            // An empty result returns null before the bounds are validated, so a bad range only
            // throws when firmware exists.
            if (fws.Count == 0)
            {
                return null;
            }

            if (minVersion != null && maxVersion != null && minVersion > maxVersion)
            {
                throw new FenvaRexException(string.Format("MinVersion {0} > MaxVersion {1}", minVersion, maxVersion));
            }

            return GetNewestFirmware(fws, minVersion, maxVersion);
        }
        /// <summary>
        /// Get the newest available firmware for a certain pic type/version.
        /// </summary>
        /// <returns></returns>
        internal static PicFirmware GetNewestPicFirmware(string picType, VersionNumber currentVersion = null,
                                                         bool allowOverride = false, IDictionary<string, SortedList<VersionNumber, PicFirmware>> picCodes = null)
        {
            // A null or empty PIC type throws. Unlike the GDevice overload, the name is not
            // uppercased, so it must match the table key exactly.
            if (string.IsNullOrEmpty(picType))
            {
                throw new FenvaRexException("Cannot find PIC firmware. No PIC type given.");
            }

            // A custom table can be passed in; otherwise the shared static table is used.
            if (picCodes == null)
                picCodes = PicCodes;
            // With no version, 0.00 is used, so only entries with a 0.00 minimum can match in
            // strict mode. "GSE1" finds its 6.03 image, while "SUPERGOOS" finds nothing because
            // 6.03 <= 0.00 fails.
            if (currentVersion == null)
                currentVersion = BootloaderVersion;

            return FindNewestPicFirmware(picType, currentVersion, allowOverride, picCodes);
        }
        internal static PicFirmware GetNewestPicFirmware(GDevice unit, int deviceNum = 0,
                                                         bool allowOverride = false, IDictionary<string, SortedList<VersionNumber, PicFirmware>> picCodes = null)
        {
            // The PIC type comes from the device entry chosen by deviceNum. An empty device table,
            // an absent entry and an unavailable entry each throw a different exception.
            if (unit.XmlData.Count == 0)
            {
                throw new IndexOutOfRangeException(
                    string.Format("No devices available. Cannot determine PIC type for device {0}.",    deviceNum));
            }

            var dev = unit.XmlData.ItemOrDefault(deviceNum);

            if (dev == null)
            {
                throw new IndexOutOfRangeException(
                       string.Format("Device {0} not present. Cannot determine PIC type.", deviceNum));
            }

            if (!dev.Available)
            {
                throw new FenvaRexException(
                         string.Format("Device {0} is not available. Cannot determine PIC type.", deviceNum));
            }

            if (picCodes == null)
                picCodes = PicCodes;

            Sensor.AttributeValue av;
            string                swType;

            // The type attribute is uppercased, and DM16 or DM48 variants are collapsed to "DM" so
            // they find the shared DM entry.
            if (dev.Attributes.ContainsKey("type"))
            {
                av     = dev.Attributes["type"];
                swType = av.Value.ToUpperInvariant();

                if (swType.StartsWith("DM16") || swType.StartsWith("DM48"))
                {
                    swType = "DM";
                }
            }
            else
            {
                throw new KeyNotFoundException(
                      string.Format("Type attribute not found for device {0}. Cannot determine PIC type.", deviceNum));
            }

            // The beta flag defaults to true and is only replaced when a betaLower attribute is
            // present. Convert.ToBoolean throws FormatException for text other than true or false.
            var fwIsBeta = true;
            VersionNumber picVersion;

            // For device 0, the PIC version comes from the pversion attribute of the entry at key
            // -1, not from the device entry itself.
            if (deviceNum == 0 && unit.XmlData.Contains(-1) && unit.XmlData[-1].Attributes.ContainsKey("pversion"))
            {
                if (unit.XmlData[-1].Attributes.ContainsKey("betaLower"))
                {
                    av     = unit.XmlData[-1].Attributes["betaLower"];
                    fwIsBeta = Convert.ToBoolean(av.Value);
                }

                av        = unit.XmlData[-1].Attributes["pversion"];
                picVersion = new VersionNumber(av.Value, fwIsBeta);
            }
            else if (deviceNum > 0 && dev.Attributes.ContainsKey("version"))
            {
                if (unit.XmlData[deviceNum].Attributes.ContainsKey("betaLower"))
                {
                    av     = unit.XmlData[deviceNum].Attributes["betaLower"];
                    fwIsBeta = Convert.ToBoolean(av.Value);
                }

                av        = dev.Attributes["version"];
                picVersion = new VersionNumber(av.Value, fwIsBeta);
            }
            else
            {
                // Device 0 without a pversion at key -1, or a higher device without a version
                // attribute, ends here. A negative deviceNum also always ends here, because
                // neither branch above accepts it.
                throw new KeyNotFoundException(
                      string.Format("No PIC version available for device {0}.", deviceNum));
            }

            return FindNewestPicFirmware(swType, picVersion, allowOverride, picCodes);
        }
        #endregion

#region Add Firmware
        /// <summary>
        /// An unknown PIC type returns null rather than throwing. A match needs MinVersion &lt;=
        /// picVersion, and either picVersion &lt;= MaxVersion or MaxVersion equal to the 0.00
        /// sentinel.
        /// </summary>
        private static PicFirmware FindNewestPicFirmware(string swType, VersionNumber picVersion,
                                                         bool allowOverride, IDictionary<string, SortedList<VersionNumber, PicFirmware>> picCodes)
        {
            PicFirmware picFw = null;

            if (picCodes.ContainsKey(swType))
            {
                if (allowOverride)
                {
                    // allowOverride drops the Version >= picVersion test, so a device already
                    // newer than the stored image can still be matched. For example, an RCM device
                    // at 6.20 gets the 6.06 image.
                    picFw = picCodes[swType].Find(a => a.Value.MinVersion <= picVersion &&
                                                       (a.Value.MaxVersion >= picVersion ||
                                                        a.Value.MaxVersion == bootloaderVersion)).Value;
                }
                else
                {
                    // Strict mode also requires the image to be at least the device's version, so
                    // only upgrades or the same version are offered.
                    picFw = picCodes[swType].Find(
                        a => a.Value.MinVersion <= picVersion && a.Value.Version >= picVersion &&
                             (a.Value.MaxVersion >= picVersion || a.Value.MaxVersion == bootloaderVersion))
                                            .Value;
                }
            }

            return picFw;
        }

        private void Add(DigiFirmware fw)
        {
            // Digi buckets are created on first use, keyed by swType.
            if (!DigiFirmware.ContainsKey(fw.SwType))
            {
                DigiFirmware.Add(fw.SwType, new List<IFirmware>());
            }
            // Duplicate detection uses List.Contains, which follows the firmware type's equality.
            // Sorting after every insert keeps each bucket ordered by the firmware comparison,
            // which the lookups and GetNewestFirmware rely on.
            if (!DigiFirmware[fw.SwType].Contains(fw))
            {
                DigiFirmware[fw.SwType].Add(fw);
                DigiFirmware[fw.SwType].Sort();
            }
            else
            {
                Logger.Info("Already have {0} firmware: {1}", HardwareType.Digi, fw);
            }
        }

        private void Add(QuetzalFirmware fw)
        {
            // Quetzal firmware is bucketed by OEM and then swType, matching the two-level lookup
            // in GetQuetzalFirmwareList.
            if (!QuetzalFirmware.ContainsKey(fw.OEM))
            {
                QuetzalFirmware.Add(fw.OEM, new Dictionary<string, List<IFirmware>>());
            }

            if (!QuetzalFirmware[fw.OEM].ContainsKey(fw.SwType))
            {
                QuetzalFirmware[fw.OEM].Add(fw.SwType, new List<IFirmware>());
            }

            if (!QuetzalFirmware[fw.OEM][fw.SwType].Contains(fw))
            {
                QuetzalFirmware[fw.OEM][fw.SwType].Add(fw);
                QuetzalFirmware[fw.OEM][fw.SwType].Sort();
            }
            else
            {
                Logger.Info("Already have {0} firmware: {1}", HardwareType.Quetzal, fw);
            }
        }

        private void Add(RavenFirmware fw)
        {
            // Raven and QRaven images with the same OEM and swType land in one bucket; the lookup
            // filters them by hardware type.
            if (!RavenFirmware.ContainsKey(fw.OEM))
            {
                RavenFirmware.Add(fw.OEM, new Dictionary<string, List<IFirmware>>());
            }

            if (!RavenFirmware[fw.OEM].ContainsKey(fw.SwType))
            {
                RavenFirmware[fw.OEM].Add(fw.SwType, new List<IFirmware>());
            }

            if (!RavenFirmware[fw.OEM][fw.SwType].Contains(fw))
            {
                RavenFirmware[fw.OEM][fw.SwType].Add(fw);
                RavenFirmware[fw.OEM][fw.SwType].Sort();
            }
            else
            {
                Logger.Info("Already have {0} firmware: {1}", HardwareType.Raven, fw);
            }
        }

        private void Add(OwlFirmware fw)
        {
            // Owl firmware is bucketed by swType only, matching GetOwlFirmwareList.
            if (!OwlFirmware.ContainsKey(fw.SwType))
            {
                OwlFirmware.Add(fw.SwType, new List<IFirmware>());
            }

            if (!OwlFirmware[fw.SwType].Contains(fw))
            {
                OwlFirmware[fw.SwType].Add(fw);
                OwlFirmware[fw.SwType].Sort();
            }
            else
            {
                Logger.Info("Already have {0} firmware: {1}", HardwareType.Owl, fw);
            }
        }

        private void Add(BBFirmware fw)
        {

            // BlackBird buckets include the override OEM's bucket, which GetBlackBirdFirmwareList
            // uses as a last resort.
            if (!BlackBirdFirmware.ContainsKey(fw.OEM))
            {
                BlackBirdFirmware.Add(fw.OEM, new Dictionary<string, List<IFirmware>>());
            }

            if (!BlackBirdFirmware[fw.OEM].ContainsKey(fw.SwType))
            {
                BlackBirdFirmware[fw.OEM].Add(fw.SwType, new List<IFirmware>());
            }

            if (!BlackBirdFirmware[fw.OEM][fw.SwType].Contains(fw))
            {
                BlackBirdFirmware[fw.OEM][fw.SwType].Add(fw);
                BlackBirdFirmware[fw.OEM][fw.SwType].Sort();
            }
            else
            {
                Logger.Info("Already have {0} firmware: {1}", HardwareType.BlackBird, fw);
            }
        }

        private void Add(EMFirmware fw)
        {
            // An EM image at major version 2 or above whose OEM equals its swType is not stored as
            // is. One copy is built per OEM returned by MeterLayout.GetAvailableOEMFirmware, and
            // each copy goes through this method again.
            if (fw.Version.Major >= 2 && fw.OEM == fw.SwType)
            {
                // Call Add on all EM units that use the same firmware/PIC.
                var oems = MeterLayout.GetAvailableOEMFirmware(fw.OEM);
                foreach (var oem in oems)
                {
                    Add(new EMFirmware(fw, MeterLayout.GetEMOEMData(oem, fw.OEM)));
                }

                // The generic image itself is never stored; only the per-OEM copies can reach the
                // buckets.
                return;
            }

            // EM buckets are keyed by OEM and then swType, the same keys GetEMFirmwareList gets
            // from ParseOEMandSWType.
            if (!EMFirmware.ContainsKey(fw.OEM))
            {
                EMFirmware.Add(fw.OEM, new Dictionary<string, List<IFirmware>>());
            }

            if (!EMFirmware[fw.OEM].ContainsKey(fw.SwType))
            {
                EMFirmware[fw.OEM].Add(fw.SwType, new List<IFirmware>());
            }

            if (!EMFirmware[fw.OEM][fw.SwType].Contains(fw))
            {
                EMFirmware[fw.OEM][fw.SwType].Add(fw);
                EMFirmware[fw.OEM][fw.SwType].Sort();
            }
            else
            {
                Logger.Info("Already have {0} firmware: {1}", HardwareType.EM, fw);
            }
        }

        private void AddPartnerFw(IFirmware fw)
        {
            // Partner firmware is keyed by the HardwareType value and then swType, which is
            // exactly what the default branch of GetAllFirmware reads back.
            if (!PartnerFirmware.ContainsKey(fw.HwType))
            {
                PartnerFirmware.Add(fw.HwType, new Dictionary<string, List<IFirmware>>());
            }

            if (!PartnerFirmware[fw.HwType].ContainsKey(fw.SwType))
            {
                PartnerFirmware[fw.HwType].Add(fw.SwType, new List<IFirmware>());
            }

            if (!PartnerFirmware[fw.HwType][fw.SwType].Contains(fw))
            {
                PartnerFirmware[fw.HwType][fw.SwType].Add(fw);
                PartnerFirmware[fw.HwType][fw.SwType].Sort();
            }
            else
            {
                Logger.Info("Already have {0} firmware: {1}", fw.HwType, fw);
            }
        }

        #endregion
    }
}
