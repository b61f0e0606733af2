using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FenvaRex.Devices;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware
{
	/// <summary>
	/// Firmware read from one Digi/irDX zip package holding image.bin. Version and software type
	/// come from the build tag inside the image, the same "@@@version@@@type@@@" tag that the unit
	/// reports over FTP.
	/// </summary>
	internal class DigiFirmware : IFirmware, IComparable, IComparable<IFirmware>, IEquatable<IFirmware>, IEquatable<GDevice>, IComparable<GDevice>,
	                              IComparable<DigiFirmware>, IEquatable<DigiFirmware>
	{
		#region Private fields

		/// <summary>
		/// DigiDevice parses the unit's version with betaLower false, so the firmware does the same.
		/// </summary>
		internal const bool BetaLower = false;

		/// <summary>
		/// The pattern DigiDevice uses on the unit's build tag, stopping at the tag's end.
		/// </summary>
		private static readonly Regex BuildTag = new Regex(@"@@@(\d\.\d\d+?\S{0,})@@@(\S.+?)@@@");

		private static readonly IDictionary<string, string> FirmwareConversions =
			new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());

		private byte[] _firmwareFileBytes;
		private readonly ZipEntry _firmwareFileEntry;

		private readonly object _firmwareFileLock = new object();

		#endregion

		#region Constructors

		/// <summary>
		/// Finds image.bin and reads its build tag. Throws FileNotFoundException if the file or the
		/// entry is missing, FormatException if the image has no build tag.
		/// </summary>
		internal DigiFirmware(string zipFileName)
		{
			if (!File.Exists(zipFileName))
			{
				throw new FileNotFoundException("File \"" + zipFileName + "\" does not exist.", zipFileName);
			}

			using (var stream = new ZipInputStream(File.OpenRead(zipFileName)))
			{
				ZipEntry zipEntry;
				while (null == _firmwareFileEntry && null != (zipEntry = stream.GetNextEntry()))
				{
					if (zipEntry.Name.ToLowerInvariant().Contains("image.bin"))
					{
						_firmwareFileEntry = zipEntry;
					}
				}
			}

			if (null == _firmwareFileEntry)
			{
				throw new FileNotFoundException(String.Format("Could not find image.bin file in firmware package \"{0}\"", zipFileName));
			}

			FirmwarePackageFile = zipFileName;
			Match m = BuildTag.Match(Encoding.ASCII.GetString(IO.ReadFileFromZip(zipFileName, _firmwareFileEntry)));
			if (!m.Success)
			{
				throw new FormatException(String.Format("Could not determine {0} firmware type of \"{1}\".", HwType, zipFileName));
			}

			Version = new VersionNumber(m.Groups[1].Value, BetaLower);
			SwType = m.Groups[2].Value;
			OEM = SwType;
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

		#endregion

		#region Public methods

		public int CompareTo(DigiFirmware other)
		{
			return CompareTo(other.SwType, other.Version, other.CreateDate);
		}

		/// <summary>
		/// Orders by software type (ordinal), version, then create date; dates less than 2 minutes
		/// apart count as equal.
		/// </summary>
		private int CompareTo(string swType, VersionNumber version, DateTime createDate)
		{
			if (SwType != swType)
				return String.CompareOrdinal(SwType, swType);
			if (!Version.Equals(version))
				return Version.CompareTo(version);
			if (Math.Abs(CreateDate.Subtract(createDate).TotalMinutes) < 2.0)
				return 0;
			return CreateDate.CompareTo(createDate);
		}

		public bool Equals(DigiFirmware other)
		{
			return other != null && CompareTo(other) == 0;
		}

		#endregion

		#region Implementation of IFirmware

		public HardwareType HwType
		{
			get { return HardwareType.Digi; }
		}

		public string SwType { get; private set; }

		/// <summary>
		/// OEM of the firmware package. This is set to the software type of the package.
		/// </summary>
		public string OEM { get; private set; }

		public VersionNumber Version { get; private set; }

		public string FirmwarePackageFile { get; private set; }

		public DateTime CreateDate { get; private set; }

		public int CompareTo(IFirmware other)
		{
			var castOther = other as DigiFirmware;
			if (null == castOther)
			{
				throw new ArgumentException(String.Format("Cannot compare {0}-type firmware to {1}-type firmware.", other.HwType, HwType));
			}
			return CompareTo(castOther);
		}

		/// <summary>
		/// Any device that is not a DigiDevice compares as -1. The device has no create date, so
		/// only type and version count.
		/// </summary>
		public int CompareTo(GDevice other)
		{
			var castOther = other as DigiDevice;
			if (null == castOther) return -1;
			return CompareTo(castOther.SwType, castOther.Version, CreateDate);
		}

		public int CompareTo(Object other)
		{
			return CompareTo((DigiFirmware)other);
		}

		public bool Equals(IFirmware other)
		{
			return Equals(other as DigiFirmware);
		}

		public bool Equals(GDevice other)
		{
			return other is DigiDevice && CompareTo(other) == 0;
		}

		public override string ToString()
		{
			return String.Format("{0} {1}", SwType, Version);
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

		#endregion
	}
}
