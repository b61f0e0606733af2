/*
 * Loads a firmware package, either a bare .firmware file or a .zip archive holding one, reads the
 * JSON header line at the start of the image, and exposes the platform, type, OEM code and version
 * it names. The constructor opens a stream on the image and hands it to ExtractFirmwareHeaderData,
 * which reads up to the first CRLF and parses that text; the constructor then closes the stream
 * and any archive. The image bytes are read later and cached by GetFirmwareImage, which reopens
 * the package from its stored path and, for archives, uses the zip entry remembered during
 * construction. Comparison and equality order firmware by OEM, type, version and then create date,
 * and the same ordering is applied against device objects so a package can be matched to a device.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using FenvaRex.Devices;
using DorteVel;
using Newtonsoft.Json;
using System.Text;

namespace FenvaRex.Firmware
{
    /// <summary>
    /// Every comparison and equality route, whether against object, IFirmware, GDevice or
    /// RavenFirmware, ends in the four-field CompareTo(string, string, VersionNumber, DateTime).
    /// </summary>
    internal class RavenFirmware : IFirmware, IComparable, IComparable<IFirmware>, IEquatable<IFirmware>, IEquatable<GDevice>, IComparable<GDevice>, IComparable<RavenFirmware>, IEquatable<RavenFirmware>
    {
        /// <summary>
        /// Throws FileNotFoundException for a missing path, ArgumentException for any extension
        /// other than .zip or .firmware (matched case-insensitively), and InvalidDataException from
        /// header reading or parsing; on success HwType, SwType, OEM and Version are all set.
        /// </summary>
        internal RavenFirmware(string firmwarePackageName)
        {
            _firmwareFileBytes = null;
            if (File.Exists(firmwarePackageName))
            {
                FirmwarePackageFile = firmwarePackageName;

                // Declared outside the try so the finally block can close whatever was opened even
                // when header parsing throws; zipFile is only assigned on the archive path.
                Stream firmwareStream = null;
                ZipFile zipFile = null;
                try
                {
                    //Get a Stream on the firmware image
                    if (firmwarePackageName.EndsWith(ZipFileExt, StringComparison.OrdinalIgnoreCase))
                    {
                        // The archive path also sets IsWrappedInZipFile, CreateDate and the
                        // remembered zip entry as side effects.
                        firmwareStream = GetFirmwareImageAsIoStream(firmwarePackageName, out zipFile);
                    }
                    else if (firmwarePackageName.EndsWith(FirmwareFileExt, StringComparison.OrdinalIgnoreCase))
                    {
                        // A bare .firmware file leaves CreateDate at default(DateTime) and
                        // FirmwareFileName empty, because no zip entry supplies them.
                        firmwareStream = File.OpenRead(firmwarePackageName);
                    }
                    else
                    {
                        throw new ArgumentException(string.Format("Firmware file {0} must be a .ZIP archive or .firmware file.", firmwarePackageName));
                    }

                    //Extract firmware info
                    ExtractFirmwareHeaderData(firmwareStream);
                    if (!ValidateFirmwareInfo(_parsedFwHeader))
                    {
                        throw new ArgumentException(string.Format("Firmware file {0} does not seem to be a valid Raven firmware file.", firmwarePackageName));
                    }
                }
                finally
                {
                    if (firmwareStream != null)
                    {
                        firmwareStream.Close();
                    }
                    firmwareStream?.Dispose();
                    // Closing the ZipFile also closes its underlying file, because IsStreamOwner
                    // is set when the archive is opened.
                    zipFile?.Close();
                }
            }
            else
            {
                throw new FileNotFoundException(string.Format("File \"{0}\" does not exist.", firmwarePackageName), firmwarePackageName);
            }

            this.FirmwarePackageFile = firmwarePackageName;
        }

        private bool ValidateFirmwareInfo(Dictionary<string, string> parsedFwInfo)
        {
            return true;
        }

        private void ExtractFirmwareHeaderData(Stream firmwareFileStream)
        {
            string headerString = GetFirmwareHeader(firmwareFileStream);
            ParseFwHeader(headerString);
        }

        private string GetFirmwareHeader(Stream fileStream)
        {
            var count = 0;            
            bool foundEot = false;
            StringBuilder headerSb = new StringBuilder();

            while (!foundEot)
            {
                // ReadByte returns -1 at end of stream, which casts to char.MaxValue, so end of
                // stream is treated as failure; a raw 0xFF byte casts to 255 and is rejected as
                // well.
                char c = (char)fileStream.ReadByte();
                // The count test is reached only when the byte is neither value, and it throws
                // once MaxHeaderSize bytes (1,048,576) have been read without finding CRLF.
                if (c == 255 || c == char.MaxValue || ++count >= MaxHeaderSize)
                {
                    throw new InvalidDataException(String.Format("Unable to extract header info from {0}", this.FirmwarePackageFile));
                }

                // Only CR immediately followed by LF ends the header, and neither of those bytes
                // is kept; a CR followed by anything else is appended together with that next
                // byte. Example: the bytes {"a":"b"}\r\n yield {"a":"b"}.
                if (c == '\r')
                {
                    char d = (char)fileStream.ReadByte(); count++;
                    if (d == '\n')
                    {
                        foundEot = true;
                        continue;
                    }
                    else
                    {
                        headerSb.Append(c);
                        c = d;
                    }
                }

                headerSb.Append(c);
            }

            return headerSb.ToString();
        }

        private void ParseFwHeader(string headerString)
        {
            // The header must be a JSON object whose values deserialize as strings; the four keys
            // checked below are required.
            _parsedFwHeader = JsonConvert.DeserializeObject<Dictionary<string, string>>(headerString);
                      
            if (!_parsedFwHeader.ContainsKey(FwKeyPlatform))
            {
                throw new InvalidDataException(string.Format("Firmware header missing \"{0}\" key.", FwKeyPlatform));
            }
            // Platform values other than the two known strings do not fail; they produce
            // HardwareType.Unknown.
            switch (_parsedFwHeader[FwKeyPlatform])
            {
                case FwQuetzalPlatform:
                    this.HwType = HardwareType.QRaven;
                    break;
                case FwRavenPlatform:
                    this.HwType = HardwareType.Raven;
                    break;
                default:
                    this.HwType = HardwareType.Unknown;
                    break;
            }

            if (!_parsedFwHeader.ContainsKey(FwKeyType))
            {
                throw new InvalidDataException(string.Format("Firmware header missing \"{0}\" key.", FwKeyType));
            }
            this.SwType = _parsedFwHeader[FwKeyType];

            if (!_parsedFwHeader.ContainsKey(FwKeyOem))
            {
                throw new InvalidDataException(string.Format("Firmware header missing \"{0}\" key.", FwKeyOem));
            }
            // OEM holds the mapped three-letter code, not the header text.
            this.OEM = GetOEMMapping(_parsedFwHeader[FwKeyOem]);

            if (!_parsedFwHeader.ContainsKey(FwKeyVersion))
            {
                throw new InvalidDataException(string.Format("Firmware header missing \"{0}\" key.", FwKeyVersion));
            }
            this.Version = new VersionNumber(_parsedFwHeader[FwKeyVersion], true);
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "Tate" falls through to "UNK".
        /// </summary>
        private string GetOEMMapping(string lcOemName)
        {
            switch (lcOemName)
            {
                case "fentavo":
                    return "BEL";
                case "zalbezo":
                    return "GEI";
                case "dalneto":
                    return "PAN";
                case "syrelia":
                    return "SIE";
                case "tate":
                    return "TAT";
                default:
                    return "UNK";
            }
        }
           
        /// <summary>
        /// Picks the first entry whose lower-cased name contains ".firmware" anywhere, not only as
        /// a suffix; the entry is kept so GetFirmwareImage can find it again after the archive has
        /// been closed.
        /// </summary>
        private Stream GetFirmwareImageAsIoStream(string firmwarePackageName, out ZipFile zipInFile)
        {
            zipInFile = new ZipFile(firmwarePackageName);
            zipInFile.IsStreamOwner = true;
            foreach (ZipEntry zipEntry in zipInFile)
            {
                if (zipEntry.Name.ToLowerInvariant().Contains(RavenFirmware.FirmwareFileExt))
                {
                    this._zipWrapperFirmwareEntry = zipEntry;
                    this.IsWrappedInZipFile = true;
                    this.CreateDate = zipEntry.DateTime;
                    break;
                }
            }

            // No matching entry means the package cannot be used, so construction fails here.
            if (this._zipWrapperFirmwareEntry == null)
            {
                throw new FileNotFoundException(String.Format("Unable to find firmware image file in {0}.", firmwarePackageName));
            }

            return zipInFile.GetInputStream(this._zipWrapperFirmwareEntry);
        }

        /// <summary>
        /// Double-checked locking: the first caller under the lock loads and caches the bytes, and
        /// later callers return the cached array without locking. The same array instance is
        /// returned on every call, so a caller that modifies it modifies the cache.
        /// </summary>
        public byte[] GetFirmwareImage()
        {
            if (this.IsWrappedInZipFile && this._zipWrapperFirmwareEntry == null)
            {
                throw new NullReferenceException("No zip entry file for firmware " + this.OEM + " in archive " + this.FirmwarePackageFile + ".");
            }

            if (_firmwareFileBytes == null)
            {
                lock (_firmwareFileLock)
                {
                    if (_firmwareFileBytes == null)
                    {
                        // The package is read again from its stored path, so the file must still
                        // exist when this first runs, not only at construction.
                        var fileBytes = IO.ReadFileFromDisk(this.FirmwarePackageFile, -1, 0);
                        if (this.IsWrappedInZipFile)
                        {
                            using (var msFile = new MemoryStream(fileBytes))
                            {
                                // For archives, the package bytes are wrapped in a MemoryStream
                                // and passed together with the entry remembered at construction
                                // and that entry's Size.
                                fileBytes = IO.ReadFileFromZip(msFile, _zipWrapperFirmwareEntry, _zipWrapperFirmwareEntry.Size, 0);
                            }
                        }

                        //visibility barriers; just for safety        
                        Thread.MemoryBarrier();
                        this._firmwareFileBytes = fileBytes;
                    }
                }

                return _firmwareFileBytes;
            }

            //visibility of object guaranteed because of the membarrier above
            return this._firmwareFileBytes;
        }

        public HardwareType HwType { get; private set; }
        public string SwType { get; private set; }
        public string OEM { get; private set; }
        public VersionNumber Version { get; private set; }
        public DateTime CreateDate { get; private set; }
        public string FirmwarePackageFile { get; private set; }
        /// <summary>
        /// Name of the image entry inside the archive, or an empty string for a bare .firmware
        /// file.
        /// </summary>
        public string FirmwareFileName
        {
            get
            {
                if (this._zipWrapperFirmwareEntry == null)
                {
                    return String.Empty;
                }

                return this._zipWrapperFirmwareEntry.Name;
            }
        }

        /// <summary>
        /// Gives the OEM code and the version separated by one space.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat("{0} {1}", this.OEM, this.Version);
            return sb.ToString();
        }

        /// <summary>
        /// Null sorts before this instance; a non-null argument that is not an IFirmware makes the
        /// cast throw InvalidCastException.
        /// </summary>
        public int CompareTo(object that)
        {
            if (that == null) { return 1; }
            return CompareTo((IFirmware)that);
        }

        /// <summary>
        /// Only another RavenFirmware can be ordered against this one; any other IFirmware throws
        /// ArgumentException naming both hardware types.
        /// </summary>
        public int CompareTo(IFirmware that)
        {
            var thatImpl = that as RavenFirmware;
            if (thatImpl == null)
            {
                throw new ArgumentException(String.Format("Cannot compare {0}-type firmware to {1}-type firmware.", that.HwType, this.HwType));
            }
            return CompareTo(thatImpl);
        }

        /// <summary>
        /// Null or any IFirmware other than RavenFirmware gives false rather than throwing.
        /// </summary>
        public bool Equals(IFirmware that)
        {
            var thatImpl = that as RavenFirmware;
            return thatImpl != null && this.Equals(thatImpl);
        }

        /// <summary>
        /// A device that is neither RavenDevice nor QRavenDevice gives -1, so this firmware orders
        /// before it.
        /// </summary>
        public int CompareTo(GDevice that)
        {
            var thatImpl = that as RavenDevice;
            if (thatImpl != null) { return CompareTo(thatImpl); }
            var thatQ = that as QRavenDevice;
            if (thatQ != null) { return CompareTo(thatQ); }
            return -1;
        }

        public int CompareTo(QRavenDevice other)
        {
            // This firmware's own CreateDate is passed, so the date step always sees a zero
            // difference and a device comparison rests on OEM, type and version alone.
            return this.CompareTo(other.OEM, other.SwType, other.Version, this.CreateDate);
        }

        public int CompareTo(RavenDevice other)
        {
            return this.CompareTo(other.OEM, other.SwType, other.Version, this.CreateDate);
        }

        public bool Equals(GDevice that)
        {
            var thatImpl = that as RavenDevice;
            if (thatImpl != null) { return this.Equals(thatImpl); }
            var thatQDev = that as QRavenDevice;
            return thatQDev != null && this.Equals(thatQDev);
        }

        /// <summary>
        /// Equality with a device means the device ordering returns 0, that is, OEM, type and
        /// version all match.
        /// </summary>
        public bool Equals(QRavenDevice that)
        {
            Contract.Requires(that != null);
            return this.CompareTo(that) == 0;
        }

        public bool Equals(RavenDevice that)
        {
            Contract.Requires(that != null);
            return this.CompareTo(that) == 0;
        }

        public int CompareTo(RavenFirmware that)
        {
            return this.CompareTo(that.OEM, that.SwType, that.Version, that.CreateDate);
        }

        /// <summary>
        /// The fields are compared in the order OEM, type, version and date, and the first one that
        /// differs decides. OEM and type use ordinal order, so "BEL" sorts before "GEI". Dates less
        /// than two minutes apart count as equal: 10:00 against 10:01:30 gives 0, while 10:00
        /// against 10:03 gives a negative result.
        /// </summary>
        public int CompareTo(string oem, string swType, VersionNumber version, DateTime createDate)
        {
            if (this.OEM != oem) { return String.CompareOrdinal(this.OEM, oem); }
            if (this.SwType != swType) { return String.CompareOrdinal(this.SwType, swType); }
            if (!this.Version.Equals(version)) { return this.Version.CompareTo(version); }
            if (Math.Abs(this.CreateDate.Subtract(createDate).TotalMinutes) < 2) { return 0; }
            return this.CreateDate.CompareTo(createDate);
        }

        /// <summary>
        /// Null gives false; otherwise the instances are equal when the four-field comparison
        /// returns 0, including the two-minute date tolerance.
        /// </summary>
        public bool Equals(RavenFirmware that)
        {
            return that != null && this.CompareTo(that) == 0;
        }

        private bool IsWrappedInZipFile { get; set; }
        /// <summary>
        /// Set only when a matching archive entry is found; stays null for bare .firmware files.
        /// </summary>
        private ZipEntry _zipWrapperFirmwareEntry;
        /// <summary>
        /// Cached image bytes, filled on the first call to GetFirmwareImage and guarded by
        /// _firmwareFileLock during that load.
        /// </summary>
        private byte[] _firmwareFileBytes;
        private readonly object _firmwareFileLock = new object();
        /// <summary>
        /// Raw header key/value pairs as parsed by ParseFwHeader, kept after construction.
        /// </summary>
        private Dictionary<string, string> _parsedFwHeader;

        private const string FirmwareFileExt = ".firmware";

        private const string ZipFileExt = ".zip";

        /// <summary>
        /// Upper bound on bytes scanned for the header's terminating CRLF, here 1,048,576.
        /// </summary>
        private const int MaxHeaderSize = 1 * 1024 * 1024;
        private const string FwKeyVersion = "version";
        private const string FwKeyPlatform = "platform";
        private const string FwQuetzalPlatform = "quetzal";
        private const string FwRavenPlatform = "raven";
        private const string FwKeyType = "type";
        private const string FwKeyOem = "oem";

        internal static bool BetaLower { get; } = true;
    }
}
