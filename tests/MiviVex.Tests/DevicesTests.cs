/*
 * Tests device detection and device-side logic against a StandInUnit HTTP server on loopback. Each
 * test that needs a unit calls Detect, which takes a free port, starts the server with a chosen
 * console-id, OEM and version, and runs GDevice.Factory.DetermineHwType on an untyped GDevice. The
 * running server is kept in _unit so Dispose can close it, and a folder made for each test
 * instance holds the firmware packages written by Package. Other tests give data.xml text straight
 * to XmlDataParse, or check QuetzalDevice.IsKnownHttpResponse without any server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorteVel.Exceptions;
using FenvaRex;
using FenvaRex.Devices;
using FenvaRex.Devices.Xml.Parse;
using FenvaRex.Firmware;
using RenroTor;
using StandIn;
using Xunit;

namespace MiviVex.Tests
{
    /// <summary>
    /// Detection as UpdaterMainWindow.ProcessUnit runs it: an unknown device from the address list goes
    /// through GDevice.Factory.DetermineHwType against a stand-in unit on loopback.
    /// </summary>
    public class DevicesTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
        /// deletes it with its contents.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "devtest-" + Guid.NewGuid().ToString("N"));
        private StandInUnit _unit;

        public DevicesTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Tests that never call Detect leave _unit null.
            _unit?.Dispose();
            Directory.Delete(_dir, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // that StandInUnit can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts a stand-in unit and detects it as the Start job does.</summary>
        private GDevice Detect(string consoleId, string oem, string version, ManualResetEvent cancel = null)
        {
            int port = FreePort();
            _unit = new StandInUnit(port, consoleId, oem, version);
            // The address and port of the server, no second argument and an empty credential
            // array. DetermineHwType returns the typed device, such as QRavenDevice or OwlDevice,
            // that the tests inspect. An unset event lets detection run to its end.
            var unknown = new GDevice(new NetworkLocation("127.0.0.1", port), null, new NetworkCredential[0]);
            return GDevice.Factory.DetermineHwType(unknown, cancel ?? new ManualResetEvent(false));
        }

        /// <summary>A QRaven package: one JSON header line, then the image.</summary>
        private string Package(string oem, string version, string platform = "quetzal")
        {
            string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".firmware");
            // A JSON header line whose type "release" is the SwType a detected JSON unit reports,
            // then CRLF and the image bytes.
            File.WriteAllText(path, "{\"platform\":\"" + platform + "\",\"type\":\"release\",\"oem\":\"" + oem + "\",\"version\":\"" + version + "\"}\r\nIMAGE");
            return path;
        }

        [Theory]
        [InlineData("rq")]
        [InlineData("r")]
        public void JsonFamilyIsDetectedWithOemSwTypeAndVersion(string consoleId)
        {
            GDevice unit = Detect(consoleId, "tat", "5.1.0");

            Assert.IsType<QRavenDevice>(unit);
            Assert.Equal(GDevice.UnitDataFormat.JSON, unit.DataFormat);
            // The OEM is expected upper-cased from "tat", and the version is expected printed with
            // a leading "v".
            Assert.Equal("TAT", unit.OEM);
            Assert.Equal("release", unit.SwType);
            Assert.Equal("v5.1.0", unit.Version.ToString());

            // appCfg.json is of the later format, so the types come from meastypes.json.
            Assert.True(unit.UpdateUnitData(false));
            Assert.Equal("Temperature", unit.MeasurementTypes["temp"].Name);
        }

        /// <summary>
        /// A restarting unit answers its first reads with API code 5000, or with other error codes,
        /// before it gives data again.
        /// </summary>
        [Theory]
        [InlineData(5000, 1)]
        [InlineData(2000, 3)]
        public void WaitForDevicePresenceWaitsOutApiErrorsOfARestartingUnit(int retCode, int replies)
        {
            GDevice unit = Detect("rq", "TAT", "5.1.0");
            // Each queued code makes one /api read answer with that retCode and "Busy" instead of
            // data. With three codes of 2000, data comes only on the fourth read.
            for (var i = 0; i < replies; i++)
            {
                _unit.BusyRetCodes.Enqueue(retCode);
            }

            // The wait must return true, and the next line checks that it went on reading until
            // every queued code was used.
            Assert.True(unit.WaitForDevicePresence(-1, 2, 2));
            Assert.Empty(_unit.BusyRetCodes);
        }

        [Fact]
        public void DataXmlFamilyIsDetectedWithOemSwTypeAndVersion()
        {
            // Any console-id other than "rq" or "r" makes the server answer data.xml, so "chh"
            // takes the XML path. Here the SwType is expected to equal the OEM.
            GDevice unit = Detect("chh", "XYZ", "3.2.1");

            Assert.IsType<OwlDevice>(unit);
            Assert.Equal(GDevice.UnitDataFormat.XML, unit.DataFormat);
            Assert.Equal("XYZ", unit.OEM);
            Assert.Equal("XYZ", unit.SwType);
            Assert.Equal("v3.2.1", unit.Version.ToString());
        }

        /// <summary>
        /// ProcessUnit prints any exception's message on the unit's row, except ArgumentNullException,
        /// which it shows in a message box.
        /// </summary>
        [Fact]
        public void UnknownUnreachableOrCancelledUnitsEndInAnExceptionWithAMessage()
        {
            // "zzz" belongs to no known family, and the exception message must name that
            // console-id.
            var unknown = Assert.Throws<FenvaRexException>(() => Detect("zzz", "TAT", "1.0.0"));
            Assert.Contains("zzz", unknown.Message);
            _unit.Dispose();

            // A free port that nothing listens on, so the HTTP read fails.
            var nobody = new GDevice(new NetworkLocation("127.0.0.1", FreePort()), null, null);
            var unreachable = Assert.Throws<HTTP.HTTPException>(() => GDevice.Factory.DetermineHwType(nobody, new ManualResetEvent(false)));
            Assert.Contains("Unable to collect unit data", unreachable.Message);

            // An event that is already set makes detection throw CancelledException.
            Assert.Throws<CancelledException>(() => Detect("rq", "TAT", "5.1.0", new ManualResetEvent(true)));
        }

        [Fact]
        public void DeviceMatchesFirmwareByOemSwTypeAndVersion()
        {
            GDevice unit = Detect("rq", "TAT", "5.1.0");
            var newer = new RavenFirmware(Package("tate", "5.2.0"));
            var same = new RavenFirmware(Package("tate", "5.1.0"));
            var otherOem = new RavenFirmware(Package("fentavo", "5.1.0"));

            // The unit's 5.1.0 is older than the 5.2.0 package, so CompareTo gives -1. Equals
            // holds for the "tate" 5.1.0 package but not for the "fentavo" one.
            Assert.Equal(-1, unit.CompareTo(newer));
            Assert.True(unit.Equals(same));
            Assert.False(unit.Equals(otherOem));

            var list = new FirmwareList();
            list.AddRange(new IFirmware[] { newer, otherOem });
            Assert.Same(newer, Assert.Single(list.GetAllFirmware(unit)));

            // Adding the same firmware twice keeps one copy. A package whose platform is "raven"
            // instead of "quetzal" is refused with FormatException.
            unit.AddFirmware(new IFirmware[] { newer, newer });
            Assert.Single(unit.AvailableFirmware);
            Assert.Throws<FormatException>(() => unit.AddFirmware(new IFirmware[] { new RavenFirmware(Package("tate", "5.2.0", "raven")) }));
        }

        /// <summary>
        /// data.xml as UpdateUnitData parses it: a self-closing devices, outlets or device element
        /// leaves the element after it to be read in its turn.
        /// </summary>
        [Theory]
        [InlineData("<devices/><outlets><outlet num=\"1\"/></outlets>", 1, 1, 0)]
        [InlineData("<outlets/><relays><relay num=\"1\"/></relays>", 1, 0, 1)]
        [InlineData("<devices><device index=\"0\" available=\"1\"/><device index=\"1\" available=\"1\"><field key=\"t\" value=\"1\"/></device></devices>", 3, 0, 0)]
        public void SelfClosingElementsInDataXmlLoseNothingAfterThem(string body, int sensors, int outlets, int relays)
        {
            // Each body is wrapped in a server element. The tuple compares the entry count with
            // the outlets and relays held by the entry at key -1.
            var data = XmlDataParse.Parse(new MemoryStream(Encoding.UTF8.GetBytes("<server console-id=\"chh\">" + body + "</server>")));

            Assert.Equal((sensors, outlets, relays), (data.Count, data[-1].Outlets.Count, data[-1].Relays.Count));
        }

        [Theory]
        [InlineData(HttpStatusCode.ServiceUnavailable, true)]
        [InlineData(HttpStatusCode.NotFound, false)]
        public void IsKnownHttpResponseListsTheCodesOfARestartingUnit(HttpStatusCode code, bool known)
        {
            // 503 Service Unavailable is expected to be known and 404 Not Found not.
            Assert.Equal(known, QuetzalDevice.IsKnownHttpResponse(code));
        }
    }
}
