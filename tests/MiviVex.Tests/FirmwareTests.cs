/*
 * Builds firmware packages of every family in a temp folder for each test and checks how the
 * library reads them. The checks cover FirmwareList.FindFirmware filing files into its per-family
 * tables, header parsing in the firmware classes, equality and copying, version bounds, and the
 * updater window's tree of available firmware. The builders in the first region write zip, tar.gz
 * or plain files whose names and entries select the family. Scan then reads the folder at a given
 * depth with GuiUpdater.DummyPrinter. Piped rewrites a zip so that entry sizes follow the data, to
 * test how such packages are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorteVel;
using FenvaRex;
using FenvaRex.Devices;
using FenvaRex.Firmware;
using GALVITEC;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using Updater;
using Xunit;

namespace MiviVex.Tests
{
    /// <summary>
    /// Firmware packages are made by the tests in a temp folder and read back through FirmwareList
    /// as the program does on Firmware > Reload.
    /// </summary>
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// xUnit makes one instance for each test, so no test sees another test's packages, and
        /// Dispose removes the folder recursively.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fwtest-" + Guid.NewGuid().ToString("N"));

        public FirmwareTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        #region Package builders

        private string Zip(string name, params (string Entry, byte[] Data)[] entries)
        {
            string path = Path.Combine(_dir, name);
            // The name may hold a subfolder, as "copy/digi.zip" does, so that folder is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zos = new ZipOutputStream(File.Create(path)))
            {
                foreach (var e in entries)
                {
                    // Size is set before the entry is opened, so the local header carries it in
                    // front of the data.
                    zos.PutNextEntry(new ZipEntry(e.Entry) { Size = e.Data.Length });
                    zos.Write(e.Data, 0, e.Data.Length);
                    zos.CloseEntry();
                }
            }
            return path;
        }

        /// <summary>
        /// Reporting CanSeek false keeps ZipOutputStream from going back to patch headers. An entry
        /// whose sizes are unknown then gets them in a data descriptor after its data.
        /// </summary>
        private class OneWay : MemoryStream
        {
            public override bool CanSeek => false;
        }

        /// <summary>
        /// Writes a package again as a pipe would: each entry, or only the one named, gets its sizes in a
        /// descriptor after its data; the others are stored with their sizes in front.
        /// </summary>
        private static string Piped(string path, string only = null)
        {
            var pipe = new OneWay();
            using (var zip = new ZipFile(path))
            using (var zos = new ZipOutputStream(pipe))
            {
                foreach (ZipEntry e in zip)
                {
                    // Entries made from a bare name get descriptors. The others are stored
                    // uncompressed with Size, CompressedSize and Crc copied from the source, so
                    // their headers are complete before the data.
                    zos.PutNextEntry(only == null || only == e.Name ? new ZipEntry(e.Name)
                        : new ZipEntry(e.Name) { CompressionMethod = CompressionMethod.Stored, Size = e.Size, CompressedSize = e.Size, Crc = e.Crc });
                    zip.GetInputStream(e).CopyTo(zos);
                }
            }
            // ToArray still returns the bytes after the ZipOutputStream has closed the
            // MemoryStream, and they replace the original file.
            File.WriteAllBytes(path, pipe.ToArray());
            return path;
        }

        private static byte[] Ascii(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        /// <summary>An image holding the "@@@version@@@type@@@" build tag among other bytes.</summary>
        private static byte[] Tagged(string version, string swType)
        {
            // For example, Tagged("1.05", "WXG") gives bytes 0, 1, 2, then the ASCII
            // "@@@1.05@@@WXG@@@", then 0 and 0xFF.
            return new byte[] { 0, 1, 2 }.Concat(Ascii("@@@" + version + "@@@" + swType + "@@@")).Concat(new byte[] { 0, 0xFF }).ToArray();
        }

        private string EmV1(string name, string version, string swType)
        {
            // EM version 1 uses the entry names firmware.img and webdata.bin, while EmV2 below
            // uses firmware.em2 and webdata.bn2.
            return Zip(name, ("firmware.img", Tagged(version, swType)), ("webdata.bin", new byte[] { 1, 2, 3 }));
        }

        private string EmV2(string name, string version, string swType)
        {
            return Zip(name, ("firmware.em2", Tagged(version, swType)), ("webdata.bn2", new byte[] { 1, 2, 3 }));
        }

        private string Digi(string name, string version, string swType)
        {
            return Zip(name, ("image.bin", Tagged(version, swType)));
        }

        /// <summary>Public Owl package: 66-byte firmware.pkg header (tag, marker at 3, date at 35) and a readme.</summary>
        private string Owl(string name, string tag, string version)
        {
            // The header starts zeroed. The tag goes at 0, and the four marker bytes then
            // overwrite offsets 3 to 6, so only a tag of three characters survives whole. The
            // readme line "Version x" carries the version.
            var header = new byte[66];
            Ascii(tag).CopyTo(header, 0);
            new byte[] { 0xde, 0xad, 0xfa, 0xce }.CopyTo(header, 3);
            Ascii("2020-01-02").CopyTo(header, 35);
            return Zip(name, ("firmware.pkg", header), ("readme.txt", Ascii("Owl firmware\r\nVersion " + version + "\r\n")));
        }

        /// <summary>Pre-production BlackBird package: a plain PIC-coded image whose header names the OEM.</summary>
        private string BlackBird(string name, string entry, string oem, string version)
        {
            // The image is one comment line, ";" with the OEM and a number, then the Intel HEX
            // end-of-file record. The version comes only from the readme.
            return Zip(name, (entry, Ascii(";" + oem + " 1\r\n:00000001FF\r\n")), ("readme.txt", Ascii("Version " + version + "\r\n")));
        }

        /// <summary>Quetzal package: gzip-compressed tar with the info file, both signatures and the image.</summary>
        private string Quetzal(string name, string oemTag, string version)
        {
            string path = Path.Combine(_dir, name);
            // fw.rc holds shell-style assignments with the OEM tag and version. The two signature
            // files and blob.enc hold only placeholder bytes.
            var entries = new[]
            {
                ("fw.rc", Ascii("OEM_TAG='" + oemTag + "'\nOEM_VER='" + version + "'\nFW_SEC='Release'\nFW_TYPE='App'\n")),
                ("fw.rc.sig", new byte[] { 1 }),
                ("hash.sig", new byte[] { 2 }),
                ("blob.enc", new byte[] { 3, 4 })
            };
            using (var tar = new TarOutputStream(new GZipOutputStream(File.Create(path)), Encoding.ASCII))
            {
                foreach (var (entry, data) in entries)
                {
                    // Each size is set before PutNextEntry because the tar header in front of the
                    // data records it.
                    var te = TarEntry.CreateTarEntry(entry);
                    te.Size = data.Length;
                    tar.PutNextEntry(te);
                    tar.Write(data, 0, data.Length);
                    tar.CloseEntry();
                }
            }
            return path;
        }

        /// <summary>QRaven override file: one JSON header line, then the image.</summary>
        private string QRaven(string name, string oem, string version, string platform = "quetzal")
        {
            string path = Path.Combine(_dir, name);
            // A header line with type "qr", CRLF, then two image bytes. The platform defaults to
            // "quetzal", and GetAllFirmwareFindsTheDevicesFirmware passes "raven".
            File.WriteAllBytes(path, Ascii("{\"platform\":\"" + platform + "\",\"type\":\"qr\",\"oem\":\"" + oem + "\",\"version\":\"" + version + "\"}\r\n").Concat(new byte[] { 9, 9 }).ToArray());
            return path;
        }

        private FirmwareList Scan(int depth = 0)
        {
            // The depth bounds how far below _dir the scan goes; SamePackageFoundTwiceIsKeptOnce
            // passes -1 to reach its copy subfolder.
            return FirmwareList.FindFirmware(GuiUpdater.DummyPrinter, new DirectoryInfo(_dir), depth, new Mutex());
        }

        #endregion

        [Fact]
        public void ReloadSortsOnePackageOfEachFamilyAndSkipsBadFiles()
        {
            QRaven("raven-qr-override-ovm.firmware", "zalbezo", "5.1.0");
            Quetzal("r04-app.firmware", "zalbezo", "1.2.3");
            BlackBird("bb.zip", "bb15-main.firmware", "BBX", "1.02.3");
            Owl("owl.zip", "BEL", "3.4.5");
            EmV1("em.zip", "1.48", "EM8/GT1");
            Digi("digi.zip", "1.23", "IRDX");
            // A .firmware file that is no package is expected to be neither listed nor skipped,
            // while broken.zip, which is not a zip, is expected to be the only skipped file.
            File.WriteAllText(Path.Combine(_dir, "notes.firmware"), "not a package this scan reads");
            File.WriteAllText(Path.Combine(_dir, "broken.zip"), "not a zip");

            FirmwareList fwl = Scan();

            // The QRaven file made with "zalbezo" is expected under OEM "GEI" and type "qr", and
            // the Quetzal package under "ZAL".
            Assert.Equal("qr", fwl.RavenFirmware["GEI"].Keys.Single());
            Assert.Equal(HardwareType.QRaven, fwl.RavenFirmware["GEI"]["qr"].Single().HwType);
            Assert.Equal(new VersionNumber("1.2.3", true), fwl.QuetzalFirmware["ZAL"].Values.Single().Single().Version);
            Assert.Equal(new VersionNumber("1.02.3", true), fwl.BlackBirdFirmware["BBX"].Values.Single().Single().Version);
            Assert.Equal(new VersionNumber("3.4.5"), fwl.OwlFirmware["BLD"].Single().Version);
            // EM type "EM8/GT1" is filed under OEM "GT", keyed again by its full type.
            Assert.Equal(new VersionNumber("1.48"), fwl.EMFirmware["GT"]["EM8/GT1"].Single().Version);
            Assert.Equal(new VersionNumber("1.23"), fwl.DigiFirmware["IRDX"].Single().Version);
            Assert.Empty(fwl.PartnerFirmware);
            Assert.Equal("broken.zip", fwl.SkippedFiles.Single().Key.Name);
        }

        [Fact]
        public void ViewAvailableListsThePackagesByGenerationAndTheSkippedFile()
        {
            QRaven("raven-qr-override-ovm.firmware", "zalbezo", "5.1.0");
            EmV1("em.zip", "1.48", "EM8/GT1");
            File.WriteAllText(Path.Combine(_dir, "broken.zip"), "not a zip");
            string[] generations = null, em = null, skipped = null;
            // The window and its icon get null logo and icon.
            using (var window = new UpdaterMainWindow(new UpdaterConfig("MiviVex", "MiviVex", null, null)))
            {
                // The non-public Firmware property is set by reflection so the window shows this
                // scan.
                typeof(UpdaterMainWindow).GetProperty("Firmware", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(window, Scan());
                // The callback is registered before the menu handler runs. It reads the tree once
                // the form appears, then closes the form so the handler can return.
                UpdaterTests.WhenShown<GMDevGUI.Forms.FirmwareTreeForm>(f =>
                {
                    TreeNode root = UpdaterTests.Find<TreeView>(f, "firmwareTree").Nodes[0];
                    generations = root.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                    // The path goes Current-Only, then OEM GT, then type EM8/GT1, then its first
                    // child, whose children name the package files.
                    em = root.Nodes["Current-Only"].Nodes["GT"].Nodes["EM8/GT1"].Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                    skipped = root.Nodes["Skipped"].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
                    f.Close();
                });
                // The private menu handler is invoked by reflection with a null sender, as a menu
                // click would call it.
                typeof(UpdaterMainWindow).GetMethod("viewAvailableToolStripMenuItem_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { null, EventArgs.Empty });
            }

            // Each group's text is its name with a count. The QRaven 5.1.0 package is under "v5",
            // and the node keyed "Skipped" reads "Skipped Files (1)".
            Assert.Equal(new[] { "v5 (1)", "Current-Only (1)", "Skipped Files (1)" }, generations);
            Assert.Equal("em.zip", em[0]);
            // A skipped file is listed by its full path.
            Assert.Equal(new[] { Path.Combine(_dir, "broken.zip") }, skipped);
        }

        [Fact]
        public void HeadersGiveVersionOemAndType()
        {
            var raven = new RavenFirmware(QRaven("raven-a-override-ovm.firmware", "fentavo", "5.2.1"));
            var quetzal = new QuetzalFirmware(Quetzal("r04-b.firmware", "abcd", "2.0.1"));
            var owl = new OwlFirmware(Owl("owl.zip", "SPO", "3.1.0"));
            var bb = new BBFirmware(BlackBird("bb.zip", "firmware.bb", "ZZQ", "1.00.7"));
            var em = new EMFirmware(EmV2("em.zip", "2.15b", "EM40/SC9"));
            var digi = new DigiFirmware(Digi("digi.zip", "1.05", "WXG"));

            Assert.Equal(("BEL", new VersionNumber("5.2.1", true)), (raven.OEM, raven.Version));
            Assert.Equal("ABC", quetzal.OEM);
            // The tag "SPO" is expected to give "SPK" as both SwType and OEM.
            Assert.Equal(("SPK", "SPK"), (owl.SwType, owl.OEM));
            Assert.Equal(("ZZQ", new VersionNumber("1.00.7", true)), (bb.OEM, bb.Version));
            // "EM40/SC9" is expected to give OEM "SC", as "EM8/GT1" gives "GT" elsewhere.
            Assert.Equal(("SC", "EM40/SC9", new VersionNumber("2.15b")), (em.OEM, em.SwType, em.Version));
            Assert.Equal(("firmware.em2", "webdata.bn2"), (em.FirmwareFileName, em.WebdataFileName));
            Assert.Equal(("WXG", "WXG", "image.bin"), (digi.SwType, digi.OEM, digi.FirmwareFileName));
            // GetFirmwareImage returns the bytes of image.bin unchanged, tag and all.
            Assert.Equal(Tagged("1.05", "WXG"), digi.GetFirmwareImage());
        }

        [Fact]
        public void EntryNamesDecideTheFamily()
        {
            // A ".firmware" entry with a BlackBird marker is BlackBird even when it also holds "r04".
            BlackBird("a.zip", "bb15-r04.firmware", "BBA", "1.00.1");
            // Webdata first: the first recognised entry decides, here EM.
            Zip("b.zip", ("webdata.bin", new byte[] { 1 }), ("firmware.img", Tagged("1.50", "EM8/CPI2")));
            // Nothing recognised: ignored, not skipped.
            Zip("c.zip", ("readme.txt", Ascii("hello")));

            FirmwareList fwl = Scan();

            Assert.True(fwl.BlackBirdFirmware.ContainsKey("BBA"));
            Assert.True(fwl.EMFirmware["CPI"].ContainsKey("EM8/CPI2"));
            // c.zip, which has no recognised entry, must not show up in SkippedFiles either.
            Assert.Empty(fwl.SkippedFiles);
        }

        /// <summary>Stands in for a pipe: a zip streamed into it keeps each entry's sizes after its data.</summary>
        private sealed class Unseekable : MemoryStream
        {
            public override bool CanSeek => false;
        }

        [Fact]
        public void StreamedPackageIsListed()
        {
            var zip = new Unseekable();
            // IsStreamOwner is false so the MemoryStream stays open. Entries get only names, so
            // their sizes go into descriptors.
            using (var zos = new ZipOutputStream(zip) { IsStreamOwner = false })
            {
                foreach (var (entry, data) in new[] { ("firmware.em2", Tagged("2.15b", "EM40/SC9")), ("webdata.bn2", new byte[] { 1, 2, 3 }) })
                {
                    // No CloseEntry is called, because each PutNextEntry and the final dispose
                    // finish the open entry.
                    zos.PutNextEntry(new ZipEntry(entry));
                    zos.Write(data, 0, data.Length);
                }
            }
            File.WriteAllBytes(Path.Combine(_dir, "em.zip"), zip.ToArray());

            FirmwareList fwl = Scan();

            Assert.Empty(fwl.SkippedFiles);
            Assert.True(fwl.EMFirmware["SC"].ContainsKey("EM40/SC9"));
        }

        [Fact]
        public void SamePackageFoundTwiceIsKeptOnce()
        {
            Digi("digi.zip", "1.23", "IRDX");
            Digi("copy/digi.zip", "1.23", "IRDX");
            Digi("copy/older.zip", "1.10", "IRDX");

            // -1 lets the scan reach the copy subfolder. The same package found at two paths must
            // appear once, and older.zip once.
            List<IFirmware> list = Scan(-1).DigiFirmware["IRDX"];

            // The list is expected in rising version order, 1.10 then 1.23.
            Assert.Equal(new[] { new VersionNumber("1.10"), new VersionNumber("1.23") }, list.Select(f => f.Version));
        }

        [Fact]
        public void GetNewestFirmwareKeepsInsideInclusiveBounds()
        {
            IList<IFirmware> fws = new[] { "1.10", "1.20", "1.30" }
                .Select(v => (IFirmware)new DigiFirmware(Digi("d" + v + ".zip", v, "IRDX"))).ToList();

            // With no bounds the newest is 1.30. A lower bound of 1.20 still gives 1.30.
            Assert.Same(fws[2], FirmwareList.GetNewestFirmware(fws));
            Assert.Same(fws[2], FirmwareList.GetNewestFirmware(fws, new VersionNumber("1.20")));
            // With 1.15 to 1.20 the result is fws[1], 1.20 itself, so the upper bound includes its
            // own value.
            Assert.Same(fws[1], FirmwareList.GetNewestFirmware(fws, new VersionNumber("1.15"), new VersionNumber("1.20")));
            // No package reaches 1.40, so the result is null.
            Assert.Null(FirmwareList.GetNewestFirmware(fws, new VersionNumber("1.40"), null));
            // A lower bound of 1.30 above an upper bound of 1.10 throws.
            Assert.Throws<FenvaRexException>(() => FirmwareList.GetNewestFirmware(fws, new VersionNumber("1.30"), new VersionNumber("1.10")));
        }

        [Fact]
        public void GetAllFirmwareFindsTheDevicesFirmware()
        {
            // A 2.x EM base image (OEM == type) is listed once for every layout of its OEM.
            EmV2("em-base.zip", "2.15", "GT");
            // Types whose letters are not their OEM's code are filed under the OEM whose table holds them.
            EmV1("sra.zip", "1.40", "EM8/SOLROTIA1");
            EmV1("dps.zip", "1.40", "EM8/ELMERA2");
            Quetzal("r04-old.firmware", "zalbezo", "1.0.0");
            Quetzal("r04-new.firmware", "zalbezo", "1.2.0");
            QRaven("raven-r-override-ovm.firmware", "zalbezo", "5.1.0", "raven");
            FirmwareList fwl = Scan();

            // A GT device on EM8/GT1 at 2.10 gets the 2.15 base image, reported with the device's
            // own type. The next line checks that the base image has no key of its own.
            List<IFirmware> em = fwl.GetAllFirmware("GT", "EM8/GT1", HardwareType.EM, new VersionNumber("2.10"));
            Assert.Equal(("GT", "EM8/GT1", new VersionNumber("2.15")), (em.Single().OEM, em.Single().SwType, em.Single().Version));
            Assert.False(fwl.EMFirmware["GT"].ContainsKey("GT"));
            // Only three OEM keys are expected, with SRA and DPS coming from the two layouts
            // above.
            Assert.Equal(new[] { "DPS", "GT", "SRA" }, fwl.EMFirmware.Keys.OrderBy(k => k));
            Assert.Single(fwl.GetAllFirmware("GT", "EM8/GT3P-80", HardwareType.EM, new VersionNumber("2.10")));
            Assert.Single(fwl.GetAllFirmware("SRA", "EM8/SOLROTIA1", HardwareType.EM, new VersionNumber("1.30")));
            Assert.Single(fwl.GetAllFirmware("DPS", "EM8/ELMERA2", HardwareType.EM, new VersionNumber("1.30")));
            // A layout no package serves gets nothing, even with a null version.
            Assert.Empty(fwl.GetAllFirmware("GT", "EM8/NOPE1", HardwareType.EM, null));

            // Quetzal units are offered only their own version or newer.
            string swType = fwl.QuetzalFirmware["ZAL"].Keys.Single();
            // With a null version both Quetzal packages, 1.0.0 and 1.2.0, are offered. At 1.1.0
            // only 1.2.0 is.
            Assert.Equal(2, fwl.GetAllFirmware("ZAL", swType, HardwareType.Quetzal, null).Count);
            Assert.Equal(new VersionNumber("1.2.0", true), fwl.GetAllFirmware("ZAL", swType, HardwareType.Quetzal, new VersionNumber("1.1.0", true)).Single().Version);

            // Plain Raven firmware is offered to Raven units.
            Assert.Equal(HardwareType.Raven, fwl.GetAllFirmware("GEI", "qr", HardwareType.Raven, new VersionNumber("5.0.0", true)).Single().HwType);
        }

        [Fact]
        public void CopiesEqualTheirSourceAndNullOrOtherObjectsDoNot()
        {
            var bb = new BBFirmware(BlackBird("bb.zip", "firmware.bb", "ZZQ", "1.00.7"));
            var owl = new OwlFirmware(Owl("owl.zip", "SPO", "3.1.0"));
            var quetzal = new QuetzalFirmware(Quetzal("r04-b.firmware", "abcd", "2.0.1"));
            // The copy constructors take an existing object. The checks below compare OEM, image
            // bytes, equality and the Owl build date with the source.
            var bbCopy = new BBFirmware(bb);
            var owlCopy = new OwlFirmware(owl);

            Assert.Equal("ZZQ", bbCopy.OEM);
            Assert.Equal(bb.GetFirmwareImage(), bbCopy.GetFirmwareImage());
            Assert.True(bb.Equals(bbCopy));
            // The build date is the ASCII written at header offset 35.
            Assert.Equal(("SPK", "2020-01-02"), (owlCopy.OEM, owlCopy.BuildDate));
            foreach (object fw in new object[] { bb, owl, quetzal })
            {
                // Neither null nor a string, even one equal to the OEM, may equal a firmware
                // object.
                Assert.False(fw.Equals(null));
                Assert.False(fw.Equals("SPK"));
            }
        }

        [Fact]
        public void EntriesWithSizesAfterTheirDataAreReadAndShortOnesRejected()
        {
            // A pipe-written package: the readme's size is known only after its data.
            Assert.Equal(new VersionNumber("3.1.0"), new OwlFirmware(Piped(Owl("owl.zip", "SPO", "3.1.0"))).Version);
            // Only the readme is rewritten with a descriptor. The image keeps its sizes in front.
            Assert.Equal("BBR", new BBFirmware(Piped(BlackBird("bb.zip", "firmware.bb", "BBR", "1.00.2"), "readme.txt")).OEM);

            // The first entry declares 100 bytes but holds fewer: the load ends with an error.
            foreach (string path in new[] { Zip("readme-first.zip", ("readme.txt", Ascii("Version 1.00.1\r\n")), ("firmware.bb", Ascii(";BBS 1\r\n:00000001FF\r\n"))),
                                            BlackBird("image-first.zip", "firmware.bb", "BBS", "1.00.1") })
            {
                // Offset 22 of the first local file header is the low byte of its uncompressed
                // size in the ZIP format, so 100 here declares 100 bytes.
                byte[] zip = File.ReadAllBytes(Piped(path));
                zip[22] = 100;
                File.WriteAllBytes(path, zip);
                // The load runs on a task bounded to 10 seconds, so a read that never ends fails
                // the test instead of hanging it.
                var load = Task.Run(() => Record.Exception(() => new BBFirmware(path)));
                Assert.True(load.Wait(10000), path);
                Assert.IsType<IOException>(load.Result);
            }
        }

        [Fact]
        public void ZipWrappedPackagesAreClosedOnceRead()
        {
            // Each package is wrapped in a zip whose names start with the family prefix. The
            // "none" zip holds no image, so both constructors throw FileNotFoundException for it.
            string quetzal = Zip("r04-q.zip", ("r04-q.firmware", File.ReadAllBytes(Quetzal("q.tgz", "zalbezo", "1.0.0"))));
            string raven = Zip("r05-r.zip", ("r05-r.firmware", File.ReadAllBytes(QRaven("r.bin", "zalbezo", "5.0.0"))));
            string none = Zip("r04-none.zip", ("readme.txt", Ascii("no image")));

            Assert.Equal("ZAL", new QuetzalFirmware(quetzal).OEM);
            Assert.Equal("GEI", new RavenFirmware(raven).OEM);
            Assert.Throws<FileNotFoundException>(() => new QuetzalFirmware(none));
            Assert.Throws<FileNotFoundException>(() => new RavenFirmware(none));
            // Each file is opened for exclusive read-write access, which checks that the
            // constructors left no handle open.
            foreach (string path in new[] { quetzal, raven, none })
                File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void PicFileListsEachTypeOnce()
        {
            // The first line's type comes again below, and DM48 and DM16 share the alias DM.
            string file = Path.Combine(_dir, "dm.hex");
            // "DM48" appears twice, and the test expects DM48 and DM16 to share the alias "DM".
            File.WriteAllText(file, ";DM48 0\r\n;DM48 1.00\r\n;DM16 1.00\r\n");

            var pics = PicFirmware.LoadFromFile(file);

            // Each type is listed once, and the alias once as its own key.
            Assert.Equal(new[] { "DM", "DM16", "DM48" }, pics.Keys.OrderBy(k => k));
            // Asked for "DM" at 1.00, the newest firmware is expected to be version 1.00.
            Assert.Equal(new VersionNumber("1.00", true), FirmwareList.GetNewestPicFirmware("DM", new VersionNumber("1.00", true), false, pics).Version);
        }
    }
}
