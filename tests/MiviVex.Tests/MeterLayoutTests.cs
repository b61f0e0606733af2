using System;
using System.IO;
using System.Linq;
using System.Text;
using FenvaRex;
using FenvaRex.Devices;
using FenvaRex.Devices.Meters;
using Xunit;

namespace MiviVex.Tests
{
    /// <summary>
    /// The OEM data image that EMDevice uploads as oemdata.bin, and the lookups behind it.
    /// </summary>
    public class MeterLayoutTests
    {
        // Offsets follow GetEMBinary's field widths: 5 header bytes, the version word, then the
        // fixed-width tables; the firmware name sits at 905, the company name at 3501 and the
        // flags end at 3663.
        [Theory]
        [InlineData(1, new byte[] { 0x00, 0x01 })]
        [InlineData(2, new byte[] { 0x02, 0x00 })]
        [InlineData(3, new byte[] { 0x03, 0x00 })]
        public void EMBinaryHasTheWritersLayout(int formatNumber, byte[] version)
        {
            var format = (MeterLayout.EMBinaryFormat)formatNumber;
            byte[] bin = MeterLayout.GetEMOEMData("EM8/GT1", "GT").GetEMBinary(format);

            Assert.Equal(new byte[] { (byte)'O', (byte)'E', (byte)'M', 0, 1 }, bin.Take(5));
            Assert.Equal(version, bin.Skip(5).Take(2));
            Assert.Equal("EM8/GT1\0", Encoding.ASCII.GetString(bin, 905, 8));
            Assert.Equal("Northwind Power\0", Encoding.ASCII.GetString(bin, 3501, 16));
            Assert.Equal(0, (bin.Length - 5) % 64);
            Assert.True(bin.Skip(bin.Length - 20).All(b => b == 0xFF));
            if (format == MeterLayout.EMBinaryFormat.V1)
            {
                // V1 ends at the flags: padding follows at once.
                Assert.Equal(0xFF, bin[3663]);
            }
            else
            {
                // The 16-byte extended enterprise ID, then for V3 ten bytes of packed CT types.
                Assert.Equal(new byte[] { 0x04, 0x01 }, bin.Skip(3663).Take(2));
                int end = format == MeterLayout.EMBinaryFormat.V3 ? 3663 + 16 + 10 : 3663 + 16;
                Assert.Equal(0xFF, bin[end]);
                Assert.NotEqual(0xFF, bin[end - 1]);
            }
        }

        [Fact]
        public void LEDCodesArePaddedWithBlanks()
        {
            var ms = new MemoryStream();
            new BinaryWriter(ms).Write(new[] { new MeterLayout.LEDDisplayCode("12") }, 3, true);

            Assert.Equal(new byte[] { 0xBB, 0x68 }.Concat(Enumerable.Repeat((byte)0xFF, 10)), ms.ToArray());
        }

        [Fact]
        public void OEMDataErrorsNameTheirCause()
        {
            Assert.Equal("Unknown OEM: ZZ.",
                Assert.Throws<FenvaRexException>(() => MeterLayout.GetEMOEMData("EM8/ZZ1", "ZZ")).Message);
            Assert.Equal("No layout information for software type: EM8/GT999.",
                Assert.Throws<FenvaRexException>(() => MeterLayout.GetEMOEMData("EM8/GT999", "GT")).Message);

            CompanySpecificInfo.Companies.Add("NOMAP", new CompanySpecificInfo());
            try
            {
                Assert.Equal("No device mappings found for OEM: NOMAP.",
                    Assert.Throws<FenvaRexException>(() => MeterLayout.GetEMOEMData("EM8/NOMAP1", "NOMAP")).Message);
            }
            finally
            {
                CompanySpecificInfo.Companies.Remove("NOMAP");
            }
        }
    }
}
