/*
 * Wraps one Quetzal firmware package file. The package is either a gzip-compressed tar or a zip
 * holding such a tar in its first entry whose name contains ".firmware". The constructor keeps the
 * tar entries for the info file, its signature, the hash signature and the encrypted blob. It then
 * parses the info file's KEY=VALUE lines into OEM, version, firmware type, signing key, build,
 * revision and PIC list. Comparison and equality with other firmware or devices all run through
 * one private field-by-field CompareTo. The image bytes are read on first request and cached under
 * a lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using FenvaRex.Devices;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Tar;
using ICSharpCode.SharpZipLib.Zip;
using ZipFile = ICSharpCode.SharpZipLib.Zip.ZipFile;

namespace FenvaRex.Firmware
{
	/// <summary>
	/// Provides a wrapper for a firmware packaged file
	/// </summary>
	internal class QuetzalFirmware : IFirmware, IComparable, IComparable<IFirmware>, IEquatable<IFirmware>, IEquatable<GDevice>, IComparable<GDevice>, IComparable<QuetzalFirmware>, IEquatable<QuetzalFirmware>, IComparable<QuetzalDevice>, IEquatable<QuetzalDevice>
	{
		internal const bool BetaLower = true;

		internal enum FwType
		{
			Unknown,
			Root,
			App
		}

		/// <summary>
		/// Releas and Factor share the values 1 and 2 with Release and Factory, so an info file
		/// FW_SEC of either spelling parses to the same key.
		/// </summary>
		internal enum SigningKey
		{
			Unknown = 0,
			Release = 1,
			[Description("Release")]
			Releas = 1,
			Factory = 2,
			[Description("Factory")]
			Factor = 2
		}
		private readonly bool _isWrappedInZipFile;

		private byte[] _firmwareFileBytes;

		private readonly ZipEntry _zipWrapperFirmwareEntry;

		private readonly TarEntry _firmwareFileEntry;

		private readonly object _firmwareFileLock = new object();

		private SigningKey _signingKey;

		private readonly TarEntry _infoFileEntry, _infoFileSigEntry, _fwHashSigEntry;

		private FwType _fwType;

		private string _revId;

		private string _buildId;

		private List<string> _picFirmware;

		private static readonly IDictionary<string, string> KeyMappings = InitMappings();
		/// <summary>
		/// Builds a read-only table with one entry, mapping the name Unknown to the Release key's
		/// description; it is exposed through KeyConversions.
		/// </summary>
		private static IDictionary<string, string> InitMappings()
		{
			return new ReadOnlyDictionary<string, string>(
				new Dictionary<string, string>
					{
						{"Unknown", SigningKey.Release.GetEnumDescription()}
					}
				);
		}
		/// <summary>
		/// Copies every parsed field and shares the same zip and tar entries, but copies the PIC
		/// list into a new list and leaves the cached image empty, so the copy reads its own bytes
		/// on first GetFirmwareImage. Passing a key other than Unknown overrides the signing key,
		/// which changes SwType, ordering and ToString.
		/// </summary>
		internal QuetzalFirmware(QuetzalFirmware fw, SigningKey newKey = SigningKey.Unknown)
		{
			_isWrappedInZipFile = fw._isWrappedInZipFile;
			_zipWrapperFirmwareEntry = fw._zipWrapperFirmwareEntry;

			CreateDate = fw.CreateDate;
			Version = new VersionNumber(fw.Version);
			OEM = fw.OEM;

			_buildId = fw._buildId;
			_revId = fw._revId;
			_fwType = fw._fwType;
			_buildId = fw._buildId;
			_picFirmware = fw._picFirmware == null ? null : new List<string>(fw._picFirmware);
			FirmwarePackageFile = fw.FirmwarePackageFile;
			_firmwareFileEntry = fw._firmwareFileEntry;
			_firmwareFileBytes = null;
			_infoFileEntry = fw._infoFileEntry;
			_infoFileSigEntry = fw._infoFileSigEntry;
			_fwHashSigEntry = fw._fwHashSigEntry;
			if (newKey == SigningKey.Unknown)
			{
				_signingKey = fw._signingKey;
			}
			else
			{
				_signingKey = newKey;
			}
		}

		/// <summary>
		/// Opens and scans the package once and keeps only entry metadata plus the info file text;
		/// all streams are closed before VerifyFirmware runs, so a missing part surfaces as an
		/// exception from this constructor.
		/// </summary>
		internal QuetzalFirmware(string firmwarePackageName)
		{
			_infoFileEntry = null;
			_infoFileSigEntry = null;
			_fwHashSigEntry = null;
			_firmwareFileEntry = null;

			_firmwareFileBytes = null;
			string infoFile = null;

			if (File.Exists(firmwarePackageName))
			{
				_signingKey = SigningKey.Unknown;
				Stream fileData = null;
				ZipFile zipFile = null;
				try
				{
					if (firmwarePackageName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
					{
						_isWrappedInZipFile = true;
						// The zip file owns the package file, so closing it in the finally block is
						// what releases the file.
						zipFile = new ZipFile(firmwarePackageName) { IsStreamOwner = true };
						// Only the first matching entry is used; the lowercase test means
						// ".FIRMWARE" also matches, and with no match the constructor throws
						// before any stream is opened.
						foreach (ZipEntry entry in zipFile)
						{
							if (entry.Name.ToLowerInvariant().Contains(".firmware"))
							{
								_zipWrapperFirmwareEntry = entry;
								break;
							}
						}
						if (_zipWrapperFirmwareEntry == null)
						{
							throw new FileNotFoundException(string.Format("Unable to find firmware image file in {0}.", firmwarePackageName));
						}
						fileData = zipFile.GetInputStream(_zipWrapperFirmwareEntry);
					}
					else
					{
						fileData = File.OpenRead(firmwarePackageName);
					}

					using (var gzstream = new GZipStream(fileData, CompressionMode.Decompress))
					{
						using (var input = new TarInputStream(gzstream))
						{
							// The tar reader does not own the gzip stream, so its disposal is left
							// to the surrounding using block.
							input.IsStreamOwner = false;
							TarEntry entry;
							while ((entry = input.GetNextEntry()) != null)
							{
								string itemName = entry.Name.ToLower();

								// Entry names are matched by substring after lowercasing, and a
								// later matching entry replaces an earlier one. "fw.rc" is tested
								// first, so such a name ending in ".sig" counts as the info
								// signature, not the hash signature.
								if (itemName.Contains("fw.rc", StringComparison.InvariantCulture))
								{
									if (itemName.EndsWith(".sig", StringComparison.InvariantCulture))
									{
										_infoFileSigEntry = entry;
									}
									else
									{
										_infoFileEntry = entry;
										using (var contents = new MemoryStream((int)entry.Size))
										{
											input.CopyEntryContents(contents);
											// GetBuffer can return more bytes than were written,
											// so the decode is bounded by the stream length.
											infoFile = Encoding.ASCII.GetString(contents.GetBuffer(), 0, (int)contents.Length);
										}
									}
								}
								else if (itemName.Contains("hash.sig", StringComparison.InvariantCulture))
								{
									_fwHashSigEntry = entry;
								}
								else if (itemName.Contains("blob.enc", StringComparison.InvariantCulture))
								{
									// The blob's tar modification time becomes CreateDate, which
									// the comparison uses as its last tie-breaker.
									_firmwareFileEntry = entry;
									CreateDate = _firmwareFileEntry.ModTime;
								}
							}
						}
					}
				}
				finally
				{
					if (fileData != null)
					{
						fileData.Close();
						fileData.Dispose();
					}
					if (zipFile != null)
					{
						zipFile.Close();
					}
				}
				FirmwarePackageFile = firmwarePackageName;
				VerifyFirmware(infoFile);
			}
			else
			{
				throw new FileNotFoundException(string.Format("File \"{0}\" does not exist.", firmwarePackageName), firmwarePackageName);
			}
		}

		/// <summary>
		/// Requires all four tar entries and the info text, throwing otherwise, then fills the
		/// properties from the text. Keys are matched case-sensitively, unknown keys are ignored,
		/// and a repeated key overwrites the earlier value except PIC, which accumulates.
		/// </summary>
		private void VerifyFirmware(string infoFile)
		{
			if (_firmwareFileEntry == null)
			{
				throw new FileNotFoundException(string.Format("Could not find firmware file in {0} firmware {1}.", HwType, FirmwarePackageFile));
			}

			if (_fwHashSigEntry == null)
			{
				throw new FileNotFoundException(string.Format("Could not find firmware signature in {0} firmware {1}.", HwType, FirmwarePackageFile));
			}

			if (_infoFileEntry == null)
			{
				throw new FileNotFoundException(string.Format("Could not find firmware info file in {0} firmware {1}.", HwType, FirmwarePackageFile));
			}
			if (_infoFileSigEntry == null)
			{
				throw new FileNotFoundException(string.Format("Could not find firmware info signature in {0} firmware {1}.", HwType, FirmwarePackageFile));
			}
			if (infoFile == null)
			{
				throw new NullReferenceException(string.Format("No data for info file in {0} firmware {1}.", HwType, FirmwarePackageFile));
			}

			// Lines that do not split into exactly two parts on '=' are skipped, so a value
			// containing '=' is dropped entirely.
			foreach (string[] kvp in from dataLine in infoFile.Split('\n') select dataLine.Split('=') into kvp where kvp.Length == 2 select kvp)
			{
				kvp[1] = kvp[1].Trim('\'');
				string key = kvp[0];
				switch (key)
				{
					case "OEM_TAG":
						// Keeps at most three characters, upper-cased: OEM_TAG='abcd' becomes
						// "ABC" after the quotes are trimmed.
						OEM = kvp[1].Substring(0, Math.Min(3, kvp[1].Length)).ToUpperInvariant();
						break;
					case "OEM_VER":
						Version = new VersionNumber(kvp[1], true);
						break;
					case "FW_TYPE":
						if (!Enum.TryParse(kvp[1], true, out _fwType))
						{
							_fwType = FwType.Unknown;
						}
						break;
					case "FW_SEC":
						// Parsing ignores case, so "factory" and "Factor" both give Factory; an
						// unparseable value resets the key to Unknown.
						if (!Enum.TryParse(kvp[1], true, out _signingKey))
						{
							_signingKey = SigningKey.Unknown;
						}
						break;
					case "APP_BUILD":
						_buildId = kvp[1];
						break;
					case "APP_REV_ID":
						_revId = kvp[1];
						break;
					case "PIC":
						// PIC can be a list of space separated values
						string[] pics = kvp[1].Split(' ');
						if (pics.Length != 0 && _picFirmware == null)
						{
							_picFirmware = new List<string>();
						}
						// Values already present are not added again: "a b a" yields [a, b], and a
						// later PIC line appends only new values.
						foreach (string pic in pics)
						{
							if (!_picFirmware.Contains(pic))
							{
								_picFirmware.Add(pic);
							}
						}
						break;
				}
			}
		}

		internal static IDictionary<string, string> KeyConversions
		{
			get { return KeyMappings; }
		}

		public string FirmwareFileName
		{
			get
			{
				// The package path takes precedence; the tar entry name is only used when no path
				// is set.
				if (!string.IsNullOrWhiteSpace(FirmwarePackageFile))
				{
					return FirmwarePackageFile;
				}
				return _firmwareFileEntry == null ? string.Empty : _firmwareFileEntry.Name;
			}
		}
		internal FwType FirmwareType
		{
			get { return _fwType; }
		}

		internal SigningKey FileType
		{
			get { return _signingKey; }
		}

		/// <summary>
		/// A missing or non-numeric APP_BUILD gives 0: "1234" yields 1234, "12a" yields 0.
		/// </summary>
		internal int BuildId
		{
			get
			{
				int buildId;
				if (!int.TryParse(_buildId ?? "0", out buildId))
				{
					buildId = 0;
				}
				return buildId;
			}
		}

		public int CompareTo(QuetzalFirmware other)
		{
			return CompareTo(other.OEM, other.SwType, other.BuildId, other.Version, other.FirmwareType, other.CreateDate);
		}

		/// <summary>
		/// Orders by OEM, then SwType (both ordinal), then build, version, firmware type and
		/// creation date, returning at the first difference.
		/// </summary>
		private int CompareTo(string oem, string swType, int buildId, VersionNumber version, FwType firmwareType, DateTime createDate)
		{
			if (OEM != oem)
			{
				return string.CompareOrdinal(OEM, oem);
			}
			if (SwType != swType)
			{
				return string.CompareOrdinal(SwType, swType);
			}
			// The build test is skipped when this instance's own build equals
			// RavenMigrationFirmwareBuild, so the other side's build is not checked for that
			// value.
			if (BuildId != buildId && BuildId != QuetzalDevice.RavenMigrationFirmwareBuild)
			{
				return BuildId.CompareTo(buildId);
			}
			if (!Version.Equals(version))
			{
				return Version.CompareTo(version);
			}
			int typeRetVal = FirmwareType.CompareTo(firmwareType);
			if (typeRetVal != 0)
			{
				return typeRetVal;
			}
			// Dates within two minutes count as equal: 10:00:00 against 10:01:30 gives 0, while
			// 10:00 against 10:03 falls through and gives a negative result.
			if (Math.Abs(CreateDate.Subtract(createDate).TotalMinutes) < 2.0)
			{
				return 0;
			}
			return CreateDate.CompareTo(createDate);
		}

		public bool Equals(QuetzalFirmware other)
		{
			return Equals(this, other);
		}

		public HardwareType HwType
		{
			get { return HardwareType.Quetzal; }
		}

		public string SwType
		{
			get { return _signingKey.GetEnumDescription(); }
		}

		public string OEM { get; private set; }

		public VersionNumber Version { get; private set; }

		public string FirmwarePackageFile { get; private set; }

		public DateTime CreateDate { get; private set; }

		/// <summary>
		/// The first call reads the whole package file from disk. For a zip package it then
		/// extracts the wrapped firmware entry from those bytes, and later calls return the cached
		/// array.
		/// </summary>
		public byte[] GetFirmwareImage()
		{
			if (_isWrappedInZipFile && _zipWrapperFirmwareEntry == null)
			{
				throw new NullReferenceException("No zip entry file for firmware " + OEM + " in archive " + FirmwarePackageFile + ".");
			}
			if (_firmwareFileEntry == null)
			{
				throw new NullReferenceException("No firmware.pkg file for firmware " + OEM + " in archive " + FirmwarePackageFile + ".");
			}
			// Double-checked locking: the unlocked test avoids the lock once the array is cached,
			// and the second test inside the lock stops two threads from both loading it.
			if (_firmwareFileBytes == null)
			{
				lock (_firmwareFileLock)
				{
					if (_firmwareFileBytes == null)
					{
						byte[] firmwareImage = IO.ReadFileFromDisk(FirmwarePackageFile);
						if (_isWrappedInZipFile)
						{
							using (var ms = new MemoryStream(firmwareImage))
							{
								firmwareImage = IO.ReadFileFromZip(ms, _zipWrapperFirmwareEntry, _zipWrapperFirmwareEntry.Size);
							}
						}
						// The barrier orders the array's writes before the field assignment, so a
						// thread passing the unlocked check sees a completed array.
						System.Threading.Thread.MemoryBarrier();
						_firmwareFileBytes = firmwareImage;
					}
				}
			}
			return _firmwareFileBytes;
		}

		#region IComparable<IFirmware>

		/// <summary>
		/// Firmware of any other concrete type cannot be ordered against this one and raises
		/// ArgumentException.
		/// </summary>
		public int CompareTo(IFirmware other)
		{
			var castOther = other as QuetzalFirmware;
			if (castOther == null)
			{
				throw new ArgumentException(string.Format("Cannot compare {0}-type firmware to {1}-type firmware.", other.HwType, HwType));
			}
			return CompareTo(castOther);
		}

		#endregion
		#region IComparable<GDevice>

		/// <summary>
		/// Any device that is not a QuetzalDevice sorts as greater than this firmware.
		/// </summary>
		public int CompareTo(GDevice other)
		{
			var castOther = other as QuetzalDevice;
			if (castOther == null) { return -1; }
			return CompareTo(castOther);
		}

		#endregion
		#region IComparable<QuetzalDevice>

		/// <summary>
		/// This firmware's own type and date are passed in place of the device's, so those steps
		/// always tie and the result depends on OEM, SwType, build and version alone.
		/// </summary>
		public int CompareTo(QuetzalDevice other)
		{
			return CompareTo(other.OEM, other.SwType, other.BuildId, other.Version, FirmwareType, CreateDate);
		}

		#endregion

		#region IEquatable<IFirmware>

		public bool Equals(IFirmware other)
		{
			if (!(other is QuetzalFirmware)) { return false; }
			return Equals((QuetzalFirmware)other);
		}

		#endregion
		#region IEquatable<GDevice>

		public bool Equals(GDevice other)
		{
			var castOther = other as QuetzalDevice;
			if (castOther == null) { return false; }
			return Equals(castOther);
		}

		#endregion
		#region IEquatable<QuetzalDevice>

		/// <summary>
		/// As a result, a device equals this firmware when OEM, SwType, build and version match.
		/// </summary>
		public bool Equals(QuetzalDevice other)
		{
			return CompareTo(other) == 0;
		}

		#endregion

		public override string ToString()
		{
			var retVal = new StringBuilder();
			retVal.AppendFormat("{0} {1}", OEM, Version);
			if (FileType == SigningKey.Factory)
			{
				retVal.AppendFormat(" (Factory)");
			}
			if (FirmwareType == FwType.Root)
			{
				retVal.AppendFormat(" (Root)");
			}
			return retVal.ToString();
		}

		public int CompareTo(object other)
		{
			// Null sorts first, as in the other firmware types.
			if (other == null) { return 1; }
			return CompareTo((QuetzalFirmware)other);
		}

		public static bool Equals(QuetzalFirmware x, QuetzalFirmware y)
		{
			// Equality is a zero comparison, so two packages created within two minutes of each
			// other with the same fields are equal.
			return y != null && x.CompareTo(y) == 0;
		}

		/// <summary>
		/// Returns a new list holding the same instances typed as IFirmware.
		/// </summary>
		public static List<IFirmware> ToListOfBase(List<QuetzalFirmware> list)
		{
			Converter<QuetzalFirmware, IFirmware> converter = ToBase;
			return list.ConvertAll(converter);
		}



		public override bool Equals(object obj)
		{
			if (!(obj is QuetzalFirmware))
			{
				return false;
			}
			return Equals((QuetzalFirmware)obj);
		}

		/// <summary>
		/// The hash comes from the display text, so it depends on OEM, version, the Factory key and
		/// the Root type.
		/// </summary>
		public override int GetHashCode()
		{
			return ToString().GetHashCode();
		}

		private static IFirmware ToBase(QuetzalFirmware from)
		{
			return from;
		}
	}
}
