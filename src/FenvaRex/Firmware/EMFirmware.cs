using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using FenvaRex.Devices;
using FenvaRex.Devices.Meters;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware
{
	/// <summary>
	/// Firmware read from one EM meter zip package. A 1.x package holds firmware.img and
	/// webdata.bin, a 2.x package firmware.em2 and a webdata .bn2 file. Version and software type
	/// come from the build tag inside the firmware image, the same "@@@version@@@type@@@" tag that
	/// the unit reports over FTP.
	/// </summary>
	internal class EMFirmware : IFirmware, IComparable, IComparable<IFirmware>, IEquatable<IFirmware>, IEquatable<GDevice>, IComparable<GDevice>,
	                            IComparable<EMFirmware>, IEquatable<EMFirmware>
	{
		#region Private fields

		/// <summary>
		/// EMDevice parses the unit's version with the default, so the firmware does the same.
		/// </summary>
		internal const bool BetaLower = false;

		/// <summary>
		/// The pattern EMDevice uses on the unit's build tag, stopping at the tag's end.
		/// </summary>
		private static readonly Regex BuildTag = new Regex(@"@@@(\d\.\d\d+?\S{0,})@@@(\S.+?)@@@");

		/// <summary>
		/// A software type that no OEM's meter table holds, such as "EM40/SC9", names its OEM by
		/// the letters after the slash.
		/// </summary>
		private static readonly Regex SwTypeOEM = new Regex(@"^[^/]+/([A-Za-z]+)");

		private static readonly IDictionary<string, string> FirmwareConversions =
			new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

		private byte[] _firmwareFileBytes;
		private readonly ZipEntry _firmwareFileEntry;
		private byte[] _webdataFileBytes;
		private readonly ZipEntry _webdataFileEntry;

		private readonly object _firmwareFileLock = new object();
		private readonly object _webdataFileLock = new object();

		#endregion

		#region Nested types

		/// <summary>
		/// Result of ParseOEMandSWType: the OEM code and the software type it was read from.
		/// </summary>
		internal struct OEMandSWType
		{
			public string OEM { get; set; }
			public string FirmwareName { get; set; }
		}

		#endregion

		#region Constructors

		/// <summary>
		/// Copy of a shared 2.x base image made for one meter layout: the software type becomes the
		/// layout's firmware name, the OEM stays that of the base image. The images are shared.
		/// </summary>
		internal EMFirmware(EMFirmware fw, MeterLayout layout)
		{
			SwType = layout.FirmwareName;
			OEM = fw.OEM;
			CreateDate = fw.CreateDate;
			Version = new VersionNumber(fw.Version);
			FirmwarePackageFile = fw.FirmwarePackageFile;
			_firmwareFileEntry = fw._firmwareFileEntry;
			_firmwareFileBytes = fw._firmwareFileBytes;
			_webdataFileEntry = fw._webdataFileEntry;
			_webdataFileBytes = fw._webdataFileBytes;
		}

		/// <summary>
		/// Finds the firmware and webdata entries, then reads the build tag from the firmware image.
		/// Throws FileNotFoundException if the file or an entry is missing, FormatException if the
		/// image has no build tag.
		/// </summary>
		internal EMFirmware(string zipFileName)
		{
			if (!File.Exists(zipFileName))
			{
				throw new FileNotFoundException("File \"" + zipFileName + "\" does not exist.", zipFileName);
			}

			using (var stream = new ZipInputStream(File.OpenRead(zipFileName)))
			{
				ZipEntry zipEntry;
				while (null != (zipEntry = stream.GetNextEntry()))
				{
					string entryName = zipEntry.Name.ToLowerInvariant();
					if (null == _firmwareFileEntry && (entryName.Contains("firmware.img") || entryName.Contains("firmware.em2")))
					{
						_firmwareFileEntry = zipEntry;
					}
					else if (null == _webdataFileEntry &&
					         (entryName.Contains("webdata.bin") || (entryName.Contains("bn2") && entryName.Contains("webdata"))))
					{
						_webdataFileEntry = zipEntry;
					}
				}
			}

			if (null == _firmwareFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find firmware image in firmware package \"{0}\"", zipFileName));
			}
			if (null == _webdataFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find webdata file in firmware package \"{0}\"", zipFileName));
			}

			FirmwarePackageFile = zipFileName;
			Match m = BuildTag.Match(Encoding.ASCII.GetString(IO.ReadFileFromZip(zipFileName, _firmwareFileEntry)));
			if (!m.Success)
			{
				throw new FormatException(String.Format("Could not determine {0} firmware type of \"{1}\".", HwType, zipFileName));
			}

			Version = new VersionNumber(m.Groups[1].Value, BetaLower);
			SwType = m.Groups[2].Value;
			// A base image names only its OEM, so its OEM and software type are the same.
			OEM = SwType.Contains("/") ? ParseOEMandSWType(SwType).OEM : SwType;
			CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
		}

		#endregion

		#region Public properties

		internal static IDictionary<string, string> OEMConversions
		{
			get { return FirmwareConversions; }
		}

		public string FirmwareFileName
		{
			get { return _firmwareFileEntry == null ? "" : _firmwareFileEntry.Name; }
		}

		public string WebdataFileName
		{
			get { return _webdataFileEntry == null ? "" : _webdataFileEntry.Name; }
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Splits a software type such as "EM8/GT3P-80" into its OEM ("GT") and the firmware
		/// name under which the firmware list keeps it (the whole type). Throws FormatException
		/// when the type names no OEM.
		/// </summary>
		internal static OEMandSWType ParseOEMandSWType(string swType)
		{
			// The OEM whose meter table holds the type, as SRA holds "EM8/SOLROTIA1".
			string oem = MeterLayout.EMDeviceMappings.Where(t => t.Value.ContainsKey(swType ?? "")).Select(t => t.Key).FirstOrDefault();
			Match m = SwTypeOEM.Match(swType ?? "");
			if (oem == null && !m.Success)
			{
				throw new FormatException(String.Format("Cannot determine OEM of software type \"{0}\".", swType));
			}
			return new OEMandSWType { OEM = oem ?? m.Groups[1].Value.ToUpperInvariant(), FirmwareName = swType };
		}

		public int CompareTo(EMFirmware other)
		{
			return CompareTo(other.OEM, other.SwType, other.Version, other.CreateDate);
		}

		/// <summary>
		/// Orders by OEM, software type (ordinal), version, then create date; dates less than 2
		/// minutes apart count as equal.
		/// </summary>
		private int CompareTo(string oem, string swType, VersionNumber version, DateTime createDate)
		{
			if (OEM != oem)
				return String.CompareOrdinal(OEM, oem);
			if (SwType != swType)
				return String.CompareOrdinal(SwType, swType);
			if (!Version.Equals(version))
				return Version.CompareTo(version);
			if (Math.Abs(CreateDate.Subtract(createDate).TotalMinutes) < 2.0)
				return 0;
			return CreateDate.CompareTo(createDate);
		}

		public bool Equals(EMFirmware other)
		{
			return other != null && CompareTo(other) == 0;
		}

		#endregion

		#region Implementation of IFirmware

		public HardwareType HwType
		{
			get { return HardwareType.EM; }
		}

		public string SwType { get; private set; }

		public string OEM { get; private set; }

		public VersionNumber Version { get; private set; }

		public string FirmwarePackageFile { get; private set; }

		public DateTime CreateDate { get; private set; }

		public int CompareTo(IFirmware other)
		{
			var castOther = other as EMFirmware;
			if (null == castOther)
			{
				throw new ArgumentException(String.Format("Cannot compare {0}-type firmware to {1}-type firmware.", other.HwType, HwType));
			}
			return CompareTo(castOther);
		}

		/// <summary>
		/// Any device that is not an EMDevice compares as -1. The device has no create date, so
		/// only OEM, type and version count.
		/// </summary>
		public int CompareTo(GDevice other)
		{
			var castOther = other as EMDevice;
			if (null == castOther) return -1;
			return CompareTo(castOther.OEM, castOther.SwType, castOther.Version, CreateDate);
		}

		public int CompareTo(Object other)
		{
			return CompareTo((EMFirmware)other);
		}

		public bool Equals(IFirmware other)
		{
			return Equals(other as EMFirmware);
		}

		public bool Equals(GDevice other)
		{
			return other is EMDevice && CompareTo(other) == 0;
		}

		public override string ToString()
		{
			return String.Format("{0} {1} {2}", OEM, SwType, Version);
		}

		/// <summary>
		/// Reads the image out of the zip on first call only; concurrent callers share one read.
		/// </summary>
		public byte[] GetFirmwareImage()
		{
			if (null == _firmwareFileBytes)
			{
				lock (_firmwareFileLock)
				{
					if (null == _firmwareFileBytes)
					{
						byte[] temp = IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry);
						System.Threading.Thread.MemoryBarrier();
						_firmwareFileBytes = temp;
					}
				}
			}
			return _firmwareFileBytes;
		}

		/// <summary>
		/// Same lazy, locked load as GetFirmwareImage, for the webdata file.
		/// </summary>
		public byte[] GetWebdataImage()
		{
			if (null == _webdataFileBytes)
			{
				lock (_webdataFileLock)
				{
					if (null == _webdataFileBytes)
					{
						byte[] temp = IO.ReadFileFromZip(FirmwarePackageFile, _webdataFileEntry);
						System.Threading.Thread.MemoryBarrier();
						_webdataFileBytes = temp;
					}
				}
			}
			return _webdataFileBytes;
		}

		#endregion
	}
}
