/*
 * Loads an OWL firmware package from a zip archive, classifies it as public or factory by the
 * entries it holds, and exposes its type, version and dates for sorting and for matching against
 * devices. The path constructor scans the archive once through DeterminePackageFormat, which
 * checks the header of each relevant entry and records the entries it accepts. It then hands off
 * to ProcessPublicFirmware or ProcessFactoryFirmware, which read the version from readme.txt or
 * oeminfo.txt. Image bytes are not kept from the scan: GetFirmwareImage and GetWebdataImage reopen
 * the archive on first use and cache the result under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FenvaRex.Devices;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware
{
	/// <summary>
	/// Every Equals overload here resolves to a CompareTo result of 0, so equality follows the
	/// ordering rules of the private CompareTo rather than object identity.
	/// </summary>
	internal class OwlFirmware : IFirmware, IComparable, IComparable<IFirmware>, IEquatable<IFirmware>, IEquatable<GDevice>, IComparable<GDevice>,
	                             IComparable<OwlFirmware>, IEquatable<OwlFirmware>, IComparable<OwlDevice>, IEquatable<OwlDevice>
	{
		#region Private fields

		/// <summary>
		/// Passed to each VersionNumber parsed in this class; PicFirmware passes the opposite value
		/// to the same constructor.
		/// </summary>
		internal const bool BetaLower = false;

		/// <summary>
		/// Date fields are 31 bytes long, so the headers read end at 32 + 31 = 63 bytes for factory
		/// webdata and 35 + 31 = 66 bytes for public firmware.
		/// </summary>
		private const int DateStringLength = 31;
		private const int FactoryDateStringOffset = 32;
		private const int PublicDateStringOffset = 35;

		/// <summary>
		/// Strips NUL padding from both ends of the fixed-width date fields so it does not end up
		/// in BuildDate.
		/// </summary>
		private static readonly char[] TrimChars = { (char)0 };

		/// <summary>
		/// Read-only map built once when the type initializes and exposed through OEMConversions.
		/// </summary>
		private static readonly IDictionary<string, string> FirmwareConversions = InitConversions();

		/// <summary>
		/// The entry fields record where each image sits in the archive; the byte arrays stay null
		/// until the matching Get...Image call loads them.
		/// </summary>
		private byte[] _firmwareFileBytes;
		private ZipEntry _firmwareFileEntry;
		private FileFormat _format;
		private byte[] _webdataFileBytes;
		private ZipEntry _webdataFileEntry;

		/// <summary>
		/// Separate locks let a firmware load and a webdata load run at the same time without
		/// waiting on each other.
		/// </summary>
		private readonly object _firmwareFileLock = new object();
		private readonly object _webdataFileLock = new object();

		#endregion

		#region Nested types

		/// <summary>
		/// Numeric values set the tie-break order in CompareTo: Unknown &lt; Public &lt; Factory.
		/// </summary>
		internal enum FileFormat
		{
			Unknown = 0,
			Public = 1,
			Factory = 2
		}

		#endregion

		#region Constructors

		/// <summary>
		/// The copy shares the entries and the webdata array reference with the source but starts
		/// with no firmware bytes, so its first GetFirmwareImage call reads the archive again;
		/// Version is built as a new VersionNumber.
		/// </summary>
		internal OwlFirmware(OwlFirmware fw)
		{
			SwType = fw.SwType;
			OEM = fw.OEM;
			CreateDate = fw.CreateDate;
			BuildDate = fw.BuildDate;
			Version = new DorteVel.VersionNumber(fw.Version);
			FirmwarePackageFile = fw.FirmwarePackageFile;
			_firmwareFileEntry = fw._firmwareFileEntry;
			_firmwareFileBytes = null;
			_webdataFileEntry = fw._webdataFileEntry;
			_webdataFileBytes = fw._webdataFileBytes;
			_format = fw._format;
		}

		internal OwlFirmware(String zipFileName)
		{
			_firmwareFileEntry = null;
			_firmwareFileBytes = null;
			_webdataFileEntry = null;
			_webdataFileBytes = null;
			if (File.Exists(zipFileName))
			{
				String buildTag = "";
				String buildDate = "";
				String readmeText = "";
				String oeminfoText = "";
				ZipEntry readmeFileEntry = null;
				ZipEntry oemInfoFileEntry = null;

				// Must be Unknown before the scan, because each entry test in
				// DeterminePackageFormat checks the format already chosen, and the first
				// recognized entry decides it.
				_format = FileFormat.Unknown;
				DeterminePackageFormat(zipFileName, ref buildTag, ref buildDate, ref readmeText, ref oeminfoText, ref readmeFileEntry,
				                       ref oemInfoFileEntry);
				// Unknown here means no entry in the archive matched any recognized name.
				if (_format == FileFormat.Public)
				{
					ProcessPublicFirmware(zipFileName, buildTag, readmeText, readmeFileEntry);
				}
				else if (_format == FileFormat.Factory)
				{
					ProcessFactoryFirmware(zipFileName, oemInfoFileEntry, oeminfoText);
				}
				else
				{
					throw new FormatException(String.Format("Invalid package format: {0}.", zipFileName));
				}

				// May be null when the header check that supplies the date failed; the public
				// firmware header supplies it for public packages and the webdata header for
				// factory ones.
				BuildDate = buildDate;
				FirmwarePackageFile = zipFileName;
			}
			else
			{
				throw new FileNotFoundException("File \"" + zipFileName + "\" does not exist.", zipFileName);
			}
		}

		#endregion

		#region Public properties

		internal static IDictionary<string, string> OEMConversions
		{
			get { return FirmwareConversions; }
		}

		/// <summary>
		/// Returns an empty string rather than null when no firmware entry was accepted.
		/// </summary>
		public string FirmwareFileName
		{
			get
			{
				if (null != _firmwareFileEntry)
				{
					return _firmwareFileEntry.Name;
				}
				return "";
			}
		}

		internal FileFormat FileType
		{
			get { return _format; }
		}

		#endregion

		#region Public methods

		public int CompareTo(OwlFirmware other)
		{
			return CompareTo(other.SwType, other.Version, other.CreateDate, other._format);
		}

		/// <summary>
		/// Orders by ordinal SwType, then Version, then CreateDate. Dates less than two minutes
		/// apart count as the same build and fall back to format: for example, 10:00:00 against
		/// 10:01:30 is 1.5 minutes, so Factory (2) against Public (1) gives a positive result.
		/// </summary>
		private int CompareTo(String swType, DorteVel.VersionNumber version, DateTime createDate, FileFormat format)
		{
			if (SwType != swType)
				return String.CompareOrdinal(SwType, swType);
			if (!Version.Equals(version))
				return Version.CompareTo(version);
			if (Math.Abs(CreateDate.Subtract(createDate).TotalMinutes) < 2.0)
				return _format.CompareTo(format);
			return CreateDate.CompareTo(createDate);
		}

		public bool Equals(OwlFirmware other)
		{
			return Equals(this, other);
		}

		#endregion

		#region Implementation of IFirmware

		public HardwareType HwType
		{
			get { return HardwareType.Owl; }
		}

		public String SwType { get; private set; }


		/// <summary>
		/// OEM of the firmware package.  This is set to the software type of the package.
		/// </summary>
		public String OEM { get; private set; }

		public DorteVel.VersionNumber Version { get; private set; }

		public String FirmwarePackageFile { get; private set; }

		public DateTime CreateDate { get; private set; }

		public String BuildDate { get; private set; }

		/// <summary>
		/// Only OwlFirmware is accepted; any other firmware type raises ArgumentException rather
		/// than returning an order.
		/// </summary>
		public int CompareTo(IFirmware other)
		{
			var castOther = other as OwlFirmware;
			if (null == castOther)
			{
				// Compare with other types of firmware is an error
				throw new ArgumentException(String.Format("Cannot compare {0}-type firmware to {1}-type firmware.", other.HwType, HwType));
			}
			return CompareTo(castOther);
		}

		/// <summary>
		/// A device that is not an OwlDevice always ranks this firmware below it (-1).
		/// </summary>
		public int CompareTo(GDevice other)
		{
			var castOther = other as OwlDevice;

			// Compare with other types of device is an error or newer
			if (null == castOther) return -1;
			return CompareTo(castOther);
		}

		/// <summary>
		/// Compares firmware version with the device 
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public int CompareTo(OwlDevice other)
		{
			// Takes only type and version from the device; passing this firmware's own date and
			// format makes the date gap zero, so matching type and version give 0.
			return CompareTo(other.SwType, other.Version, CreateDate, _format);
		}

		public bool Equals(IFirmware other)
		{
			if (!(other is OwlFirmware))
				return false;
			return Equals((OwlFirmware)other);
		}

		public bool Equals(GDevice other)
		{
			var castOther = other as OwlDevice;
			if (null == castOther)
				return false;
			return Equals(castOther);
		}

		/// <summary>
		/// True exactly when the device's type and version match this firmware's, as traced in
		/// CompareTo(OwlDevice).
		/// </summary>
		public bool Equals(OwlDevice other)
		{
			return (0 == CompareTo(other));
		}

		public override String ToString()
		{
			var bld = new StringBuilder();
			bld.AppendFormat("{0} {1}", SwType, Version);
			if (FileType == FileFormat.Factory)
			{
				bld.AppendFormat(" (Factory)");
			}
			return bld.ToString();
		}

		/// <summary>
		/// The cast throws InvalidCastException for any non-null object that is not an OwlFirmware.
		/// </summary>
		public int CompareTo(Object other)
		{
			// Null sorts first, as in the other firmware types.
			if (other == null)
				return 1;
			return CompareTo((OwlFirmware)other);
		}

		/// <summary>
		/// A null y gives false; x is dereferenced, so it must be non-null.
		/// </summary>
		public static bool Equals(OwlFirmware x, OwlFirmware y)
		{
			return y != null && x.CompareTo(y) == 0;
		}

		/// <summary>
        /// Convert a list of OWL firmware objects to a listof IFirmware objects.
		/// </summary>
		/// <param name="list">List of OWL firmware objects to convert</param>
		/// <returns>The converted list.</returns>
		public static List<IFirmware> ToListOfBase(List<OwlFirmware> list)
		{
			Converter<OwlFirmware, IFirmware> converter = ToBase;
			return list.ConvertAll(converter);
		}

		/// <summary>
		/// Double-checked lazy load: the unlocked test skips the lock once bytes exist, and the
		/// second test inside the lock stops two threads from both reading the archive.
		/// </summary>
		public byte[] GetFirmwareImage()
		{
			if (null == _firmwareFileEntry)
			{
				throw new NullReferenceException("No firmware.pkg file for firmware " + SwType + " in archive " + FirmwarePackageFile + ".");
			}
			if (null == _firmwareFileBytes)
			{
				lock (_firmwareFileLock)
				{
					if (null == _firmwareFileBytes)
					{
						byte[] temp = DorteVel.IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry);
						// The barrier keeps the array contents visible before the reference is
						// published, so a thread that skips the lock never sees a half-filled
						// array.
						System.Threading.Thread.MemoryBarrier();
						_firmwareFileBytes = temp;
					}
				}
			}
			return _firmwareFileBytes;
		}

		/// <summary>
		/// Same lazy pattern as GetFirmwareImage; public packages may have no webdata entry, in
		/// which case this throws.
		/// </summary>
		public byte[] GetWebdataImage()
		{
			if (null == _webdataFileEntry)
			{
				throw new NullReferenceException("No flashfile.bin file for firmware " + SwType + " in archive " + FirmwarePackageFile + ".");
			}
			if (null == _webdataFileBytes)
			{
				lock (_webdataFileLock)
				{
                    if (null == _webdataFileBytes)
					{
						byte[] temp = DorteVel.IO.ReadFileFromZip(FirmwarePackageFile, _webdataFileEntry);
						System.Threading.Thread.MemoryBarrier();
						_webdataFileBytes = temp;
					}
				}
			}
			return _webdataFileBytes;
		}

		/// <summary>
		/// Null and any object that is not an OwlFirmware are not equal to this firmware.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (!(obj is OwlFirmware))
				return false;
			return Equals((OwlFirmware)obj);
		}

		/// <summary>
		/// Built from SwType, Version and the factory marker in ToString, all of which objects that
		/// compare equal share.
		/// </summary>
		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		#endregion

		#region Helper methods

		private static IDictionary<string, string> InitConversions()
		{
			return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
														  {
															  { "DPS", "GEI" },
															  { "ODX", "GEI" },
															  { "GS2", "ODS" }
														  });
		}

		private static IFirmware ToBase(OwlFirmware from)
		{
			return from;
		}

		/// <summary>
		/// A factory package needs an oeminfo.txt, a firmware and a webdata entry, each of which
		/// passed its header check; any one missing raises FileNotFoundException.
		/// </summary>
		private void ProcessFactoryFirmware(string zipFileName, ZipEntry oemInfoFileEntry, string oemInfoText)
		{
			if (null == oemInfoFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find oeminfo.txt file in firmware package \"{0}\"", zipFileName));
			}
			if (null == _firmwareFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find release.elf.bin.pkg file in firmware package \"{0}\"",
															   zipFileName));
			}
			if (null == _webdataFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find flashfile.bin file in firmware package \"{0}\"", zipFileName));
			}

			// Takes a three-character tag, an optional word, and a dotted version: for example,
			// "ABC rel 1.12.3b" gives tag "ABC" and version "1.12.3b".
			Match m = Regex.Match(oemInfoText, @"(\w{3})\s*\w*\s+(\d\.\d+\.\d+\w*)", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				string buildTag = m.Groups[1].Value;

				SwType = DeviceUtils.DevToFwTranslations.ContainsKey(buildTag) ? DeviceUtils.DevToFwTranslations[buildTag] : buildTag;
				OEM = SwType;
				Version = new DorteVel.VersionNumber(m.Groups[2].Value, BetaLower);
				// CreateDate is the zip timestamp of the firmware entry, converted to local time.
				CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
			}
			else
			{
				throw new FenvaRexException("Could not determine OWL firmware type of \"" + zipFileName + "\".");
			}
		}

		/// <summary>
		/// A public package needs only readme.txt and a firmware entry; the webdata entry is
		/// optional here.
		/// </summary>
		private void ProcessPublicFirmware(string zipFileName, string buildTag, string readmeText, ZipEntry readmeFileEntry)
		{
			if (null == readmeFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find readme.txt file in firmware package \"{0}\"", zipFileName));
			}
			if (null == _firmwareFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find firmware.pkg file in firmware package \"{0}\"", zipFileName));
			}

			// The build tag comes from the first three bytes of the public firmware header and is
			// translated through DevToFwTranslations when a mapping exists.
			SwType = DeviceUtils.DevToFwTranslations.ContainsKey(buildTag) ? DeviceUtils.DevToFwTranslations[buildTag] : buildTag;
			OEM = SwType;

			// For example, "Version 2.10.4" in the readme yields "2.10.4".
			Match m = Regex.Match(readmeText, @"Version\s+(\d\.\d+\.\d+\w*)", RegexOptions.IgnoreCase);
			if (m.Success)
			{
				Version = new DorteVel.VersionNumber(m.Groups[1].Value, BetaLower);
				CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
			}
			else
			{
				throw new FormatException(String.Format("Could not determine {0} firmware type of \"{1}\".", HwType, zipFileName));
			}
		}

        private void DeterminePackageFormat(string zipFileName,
											ref string buildTag,
											ref string buildDate,
											ref string readmeText,
											ref string oeminfoText,
											ref ZipEntry readmeFileEntry,
											ref ZipEntry oemInfoFileEntry)
        {
            // ZipInputStream is forward-only, so each entry's header must be read while the scan
            // is positioned on that entry, and the data is not kept.
            using (var stream = new ZipInputStream(File.OpenRead(zipFileName)))
            {
                ZipEntry zipEntry;
                while (null != (zipEntry = stream.GetNextEntry()))
                {
                    string entryName = zipEntry.Name.ToLower();
                    // Each branch fires only for the first accepted entry of its kind and only
                    // while the format is still compatible, so names from the other format are
                    // ignored once a format is set.
                    if (null == _firmwareFileEntry && entryName.Contains("firmware.pkg") && _format != FileFormat.Factory)
                    {
                        // If the header check fails, the returned entry is null, but the format
                        // still becomes Public, so a later firmware.pkg entry can still be
                        // accepted.
                        _firmwareFileEntry = VerifyPublicFirmwareImage(stream, zipEntry, out buildTag, out buildDate);
                        _format = FileFormat.Public;
                    }
                    else if (null == readmeFileEntry && entryName.Contains("readme.txt") && _format != FileFormat.Factory)
                    {
                        readmeFileEntry = LoadFile(stream, zipEntry, out readmeText);
                        _format = FileFormat.Public;
                    }
                    else if (null == _firmwareFileEntry && entryName.Contains("release.elf.bin.pkg") && _format != FileFormat.Public)
                    {
                        _firmwareFileEntry = VerifyFactoryFirmwareImage(stream, zipEntry);
                        _format = FileFormat.Factory;
                    }
                    else if (null == _firmwareFileEntry && entryName.Contains("firmware.owl") && _format != FileFormat.Public)
                    {
                        _firmwareFileEntry = VerifyFactoryFirmwareImage(stream, zipEntry);
                        _format = FileFormat.Factory;
                    }
                    else if (null == _webdataFileEntry && entryName.Contains("flashfile.bin") && _format != FileFormat.Public)
                    {
                        _webdataFileEntry = VerifyFactoryWebdataImage(stream, zipEntry, out buildDate);
                        _format = FileFormat.Factory;
                    }
                    else if (null == oemInfoFileEntry && entryName.Contains("oeminfo.txt") && _format != FileFormat.Public)
                    {
                        oemInfoFileEntry = LoadFile(stream, zipEntry, out oeminfoText);
                        _format = FileFormat.Factory;
                    }
                }
            }
        }
		/// <summary>
		/// Returns the entry it was given and the text decoded as ASCII.
		/// </summary>
		private static ZipEntry LoadFile(ZipInputStream zis, ZipEntry ze, out string readmeText)
		{
			int totBytesRead = 0;
			// An entry written with its sizes in a descriptor after its data has no size here (-1),
			// so it is read to its end.
			if (ze.Size < 0)
			{
				readmeText = new StreamReader(zis, Encoding.ASCII, false).ReadToEnd();
				return ze;
			}
			// When the size is known, exactly that many bytes must arrive; a stream that ends
			// early raises IOException.
			byte[] readBuf = new byte[ze.Size];
			readmeText = null;
			while (totBytesRead < readBuf.Length)
			{
				int bytesRead = zis.Read(readBuf, totBytesRead, readBuf.Length - totBytesRead);
				if (bytesRead <= 0)
				{
					break;
				}
				totBytesRead += bytesRead;
			}
			if (totBytesRead != readBuf.Length)
			{
				throw new IOException(String.Format("Failed to read data from file \"{0}\"", ze.Name));
			}
			readmeText = Encoding.ASCII.GetString(readBuf);
			return ze;
		}

		/// <summary>
		/// Reads the first 63 bytes of the webdata entry; on a header match it returns the entry
		/// and takes BuildDate from bytes 32 to 62, and otherwise it returns null.
		/// </summary>
		private static ZipEntry VerifyFactoryWebdataImage(ZipInputStream zis, ZipEntry ze, out string buildDate)
		{
			var checkData = new byte[] { 0xde, 0xad, 0xfa, 0xce };
			int totBytesRead = 0;
			var hdrBuf = new byte[FactoryDateStringOffset + DateStringLength];
			buildDate = null;
			while (totBytesRead < hdrBuf.Length)
			{
				int bytesRead = zis.Read(hdrBuf, totBytesRead, hdrBuf.Length - totBytesRead);
				if (bytesRead <= 0)
				{
					break;
				}
				totBytesRead += bytesRead;
			}
			if (totBytesRead != hdrBuf.Length)
			{
				throw new IOException(String.Format("Failed to read header from webdata file \"{0}\"", ze.Name));
			}
			if (DorteVel.UtilExtensions.VerifyHeader(hdrBuf, checkData, 0))
			{
				buildDate = Encoding.ASCII.GetString(hdrBuf, FactoryDateStringOffset, DateStringLength).Trim(TrimChars);
				return ze;
			}
			return null;
		}

		/// <summary>
		/// Reads only as many bytes as the check table holds (10) and returns null when they do not
		/// match.
		/// </summary>
		private static ZipEntry VerifyFactoryFirmwareImage(ZipInputStream zis, ZipEntry ze)
		{
			var checkData = new byte[] { 0x4f, 0x57, 0x4c, 0x5f, 0x4d, 0x41, 0x4a, 0x49, 0x43, 0x4b };
			int totBytesRead = 0;
			var hdrBuf = new byte[checkData.Length];
			while (totBytesRead < hdrBuf.Length)
			{
				int bytesRead = zis.Read(hdrBuf, totBytesRead, hdrBuf.Length - totBytesRead);
				if (bytesRead <= 0)
				{
					break;
				}
				totBytesRead += bytesRead;
			}
			if (totBytesRead != hdrBuf.Length)
			{
				throw new IOException(String.Format("Failed to read header from firmware.pkg file \"{0}\"", ze.Name));
			}
			if (DorteVel.UtilExtensions.VerifyHeader(hdrBuf, checkData, 0))
			{
				return ze;
			}
			return null;
		}

		/// <summary>
		/// Reads 66 bytes; on a match the first three bytes become the build tag and bytes 35 to 65
		/// become the build date.
		/// </summary>
		private static ZipEntry VerifyPublicFirmwareImage(ZipInputStream zis, ZipEntry ze, out string buildTag, out string buildDate)
		{
			const int headerSize = 66;
			var checkData = new byte[] { 0xde, 0xad, 0xfa, 0xce };
			int totBytesRead = 0;
			var hdrBuf = new byte[headerSize];
			buildTag = null;
			buildDate = null;
			while (totBytesRead < hdrBuf.Length)
			{
				int bytesRead = zis.Read(hdrBuf, totBytesRead, hdrBuf.Length - totBytesRead);
				if (bytesRead <= 0)
				{
					break;
				}
				totBytesRead += bytesRead;
			}
			if (totBytesRead != hdrBuf.Length)
			{
				throw new IOException(String.Format("Failed to read header from firmware.pkg file \"{0}\"", ze.Name));
			}
			if (DorteVel.UtilExtensions.VerifyHeader(hdrBuf, checkData, 3))
			{
				buildTag = Encoding.ASCII.GetString(hdrBuf, 0, 3);
				buildDate = Encoding.ASCII.GetString(hdrBuf, PublicDateStringOffset, DateStringLength).Trim(TrimChars);
				return ze;
			}
			return null;
		}

		#endregion
	}
}
