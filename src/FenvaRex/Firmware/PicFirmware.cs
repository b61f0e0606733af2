/*
 * Holds a PIC firmware image with its software type and version range, and reads such images from
 * files. LoadFromFile reads the whole file, and GenerateFirmwareList runs VerifyAndDecode over it
 * to collect the type and version headers. Each distinct type becomes a PicFirmware that shares
 * the same byte array. VerifyAndDecode first undoes the rolling XOR that DecodeFirmware applies
 * when the data does not start with a plain ';' or ':', then checks the header line, each ':'
 * record's checksum and the record count. Instances compare by type, then version, then minimum
 * version, then maximum version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using FenvaRex.Devices;
using DorteVel;
using DorteVel.Collections.Generic;

namespace FenvaRex.Firmware
{
    internal class PicFirmware : IComparable<PicFirmware>, IEquatable<PicFirmware>
    {
        #region Internal properties
		/// <summary>
		/// Passed to every VersionNumber parsed in this class; OwlFirmware passes the opposite
		/// value.
		/// </summary>
		internal const bool BetaLower = true;

        /// <summary>
        /// Starting XOR mask, also the step added after each byte: the first bytes are XORed with
        /// 0x0D, 0x1A, 0x27 and so on, wrapping as a byte.
        /// </summary>
        private const byte CryptoStartMask = 0x0D;
        private readonly byte[] _firmwareFileBytes;

        /// <summary>
        /// These names are matched against header types and feed the alias map;
        /// RCDelta6621BootloaderString, RCDeltaPicString and RCDeltaCloakString also decide
        /// IsSlowBootloader.
        /// </summary>
        internal const string RsoPicString = "OUTPUT-GOOSE";
        internal const string RsoCloakString = "CLIM-REL-TA6-DB";
        internal const string RsePicString = "SUPERGOOS";
        internal const string RseCloakString = "CLIM-THLFSA3-DB";
        internal const string RsebPicString = "WXGOOS";
        internal const string RsebCloakString = "CLIM-THLFSA3";
        internal const string EcHostPicString = "ODS-EC";
        internal const string EcFanPicString = "ODS-FAN";
        internal const string RseBootloaderString = "GSE1";
        internal const string RsoBootloaderString = "GOBA";
        internal const string DmBootloaderString = "DMD1";
        internal const string OwtBootloaderString = "T1AA";
        internal const string EcHostBootloaderString = "OEHA";
        internal const string EcFanBootloaderString = "OFEA";

        internal const string DmPicString = "DM";
        internal const string OwtPicString = "1-WIRE-TESTER";
        internal const string IoePicString = "IOEXPANDER";
        internal const string RCMShortName = "RCM";
        internal const string RCMLCSlavePicString = "RCM-LC";
        internal const string RCMLCSlaveBootloaderString = "RmAA";
        internal const string RCUShortName = "RCU";
        internal const string RCULCSlavePicString = "RCU-LC";
        internal const string RCULCSlaveBootloaderString = "RuAA";
        internal const string RCOShortName = "RCO";
        internal const string RCONSSlavePicString = "RCO-NS";
        internal const string RCONSSlaveBootloaderString = "RoAA";
        internal const string RCDeltaPicString = "RCM-DELTA";
        internal const string RCDeltaCloakString = "POW-SWI-250-DB";
        internal const string RCDelta6622BootloaderString = "MdGA";
        internal const string RCDelta6621BootloaderString = "MdHA";

        /// <summary>
        /// Maps a found header type to an extra type that GenerateFirmwareList lists with the same
        /// version; it is read-only once built.
        /// </summary>
        private static readonly IDictionary<string, string> PICAliases = InitPicAliases();
        
        private static IDictionary<string, string> InitPicAliases()
        {
            return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
															{
                                                              {"DM48", DmPicString},
                                                              {"DM16", DmPicString},
                                                              {RsePicString, RseCloakString},
                                                              {RsebPicString, RsebCloakString},
                                                              {RsoPicString, RsoCloakString},
                                                              {RCMLCSlavePicString, RCMShortName},
                                                              {RCULCSlavePicString, RCUShortName},
                                                              {RCONSSlavePicString, RCOShortName},
                                                              {RCDeltaPicString, RCDeltaCloakString}
                                                          });
        }

		#endregion

        #region Implementation of IFirmware

        public DorteVel.VersionNumber Version { get; private set; }

        public String SwType { get; private set; }

        /// <summary>
        /// This token means the PIC is for all OEM's.  This is not to be displayed to the user.  It is used internally only.
        /// </summary>
        public String OEM { [System.Diagnostics.DebuggerStepThrough] get { return "ALL"; } }

        /// <summary>
        /// Returns the current time on every read, not a stored value.
        /// </summary>
        public DateTime CreateDate { [System.Diagnostics.DebuggerStepThrough] get { return System.DateTime.Now; } }

        public String FirmwarePackageFile { [System.Diagnostics.DebuggerStepThrough] get { return ""; } }

        /// <summary>
        /// Lowest Cloak from for OB1/Cloak3
        /// </summary>
        public DorteVel.VersionNumber MinVersion { get; private set; }
        
        /// <summary>
        /// Highest Cloak for OB1/Cloak3
        /// </summary>
        public DorteVel.VersionNumber MaxVersion { get; private set; }

        /// <summary>
        /// Computed once in the constructor from SwType and Version.
        /// </summary>
        public bool IsSlowBootloader { get; private set; }
        #endregion

        #region Implementation of IComparable<PicFirmware>
        /// <summary>
        /// Uses culture-sensitive String.CompareTo for the type, unlike the ordinal comparison in
        /// OwlFirmware.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public int CompareTo(PicFirmware other)
        {
			if (SwType == other.SwType)
			{
				if (Version == other.Version)
				{
					if (MinVersion == other.MinVersion)
					{
						return MaxVersion.CompareTo(other.MaxVersion);
					}
					return MinVersion.CompareTo(other.MinVersion);
				}
				return Version.CompareTo(other.Version);
			}
			return SwType.CompareTo(other.SwType);
        }

        [System.Diagnostics.DebuggerStepThrough]
        public int CompareTo(object other)
        {
            // The cast throws InvalidCastException for an object that is not a PicFirmware.
            return CompareTo((PicFirmware) other);
        }
        #endregion

        #region Implementation of IEquatable<PicFirmware>
        [System.Diagnostics.DebuggerStepThrough]
        public bool Equals(PicFirmware other)
        {
            return Equals(this, other);
        }

        [System.Diagnostics.DebuggerStepThrough]
        public static bool Equals(PicFirmware x, PicFirmware y)
        {
            return x.CompareTo(y) == 0;
        }
        #endregion

        /// <summary>
        /// Provides useful identifying information for a firmware object
        /// </summary>
        /// <returns>Firmware name and firmware version.</returns>
        [System.Diagnostics.DebuggerStepThrough]
        public override string ToString()
        {
			return String.Format("{0} {1}", SwType, Version);
        }

        #region Constructor
        [System.Diagnostics.DebuggerStepThrough]
        public PicFirmware(String swType, DorteVel.VersionNumber versionNumber, DorteVel.VersionNumber minVersion, DorteVel.VersionNumber maxVersion, byte[] firmwareData)
        {
			// Validates every argument except maxVersion, which may be null.
			if (String.IsNullOrEmpty(swType))
            {
				throw new ArgumentException("Null or empty swType passed to PicFirmware.", "swType");
            }
	        if (versionNumber == null)
		    {
                throw new ArgumentNullException("versionNumber", "Null version passed to PicFirmware.");
		    }
            if (minVersion == null)
            {
                throw new ArgumentNullException("minVersion", "Null minimum version passed to PicFirmware.");
            }
            if (null == firmwareData || 0 == firmwareData.Length)
		    {
                throw new ArgumentException("Null or empty firmwareData passed to PicFirmware.", "firmwareData");
		    }

			SwType = swType;
			Version = versionNumber;
			MinVersion = minVersion;
			MaxVersion = maxVersion;
			// Must run after SwType and Version are assigned, because UseSlowBootloader reads
			// both.
			IsSlowBootloader = UseSlowBootloader();
            _firmwareFileBytes = firmwareData;
        }
        /// <summary>
        /// RCDelta6621BootloaderString is always slow; RCDeltaPicString and RCDeltaCloakString are
        /// slow only at major version 6 (so 6.2.0 is slow and 5.9.1 is not); every other type is
        /// not.
        /// </summary>
        private bool UseSlowBootloader()
        {
			switch (SwType)
			{
				case RCDelta6621BootloaderString:
					return true;
				case RCDeltaPicString:
				case RCDeltaCloakString:
					return 6 == Version.Major;
				default:
					return false;
			}
        }

        #endregion

        /// <summary>
        /// Load firmware from a PIC firmware file.  Load firmware error checks the input.
        /// </summary>
        /// <param name="fileName">Name of firmware file to load.</param>
        /// <exception cref="FenvaRexException">Thrown when the firmware could not be loaded.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the fileName is null or empty.</exception>
        internal static IDictionary<string, SortedList<DorteVel.VersionNumber, PicFirmware>> LoadFromFile(String fileName)
        {
            BinaryReader br = null;
            FileStream fs = null;
            byte[] firmwareData = null;
            try
            {
                // The whole file is read into memory in one call; the (int) cast limits it to
                // files under 2 GB.
                fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                br = new BinaryReader(fs, Encoding.ASCII);
                firmwareData = br.ReadBytes((int)fs.Length);
            }
            catch (IOException e)
            {
                //We are being lazy here; take the stack trace and exception, embed in a new exception.  Newer code should
                //make the information available in a better manner.
                throw new FenvaRexException(String.Format("Unable to open PIC firmware '{0}'.", fileName), e);
            }
            finally
            {
                if (null != br)
                {
                    br.Close();
                }
                if (null != fs)
                {
                    fs.Close();
                }
            }

			// Make a list of sw-type/version pairs
			string hardwareType;
			// Also yields the type named in the first header line, which is listed before any
			// found header.
			IList<SettableKeyValuePair<string, DorteVel.VersionNumber>> fwList = GenerateFirmwareList(firmwareData, out hardwareType);

            // Populate a dictionary of SwType -> Sorted List of Version->PicFirmware
			IDictionary<string, SortedList<DorteVel.VersionNumber, PicFirmware>> picList =
                new Dictionary<string, SortedList<DorteVel.VersionNumber, PicFirmware>>(fwList.Count + 1);

			// Uppercased so it matches the uppercased keys checked in the loop below.
			hardwareType = hardwareType.ToUpperInvariant();

            // Add Bootloader
            if (fwList.Count > 0)
            {
				// The type named in the first header line is also listed, using the first found
				// version. If the same name appears again among the found headers, the loop below
				// keeps this first entry.
				picList.Add(hardwareType, new SortedList<DorteVel.VersionNumber, PicFirmware>());
                // Filling in the min/max versions wrong here, but the version numbers are really bad for the Bootloaders of RS gen (3.0.1.0, etc.).
                // Traditionally, the bootloaders are 0.3.x and 0.4.x (and always have been)
				picList[hardwareType].Add(FirmwareList.BootloaderVersion,
                                          new PicFirmware(hardwareType, fwList[0].Value, FirmwareList.BootloaderVersion,
                                                          FirmwareList.BootloaderVersion, firmwareData));
            }

			// Each type gets a one-item list keyed by BootloaderVersion, and every PicFirmware
			// holds the same firmwareData array; an empty fwList returns an empty dictionary.
			foreach (SettableKeyValuePair<string, DorteVel.VersionNumber> pair in fwList)
            {
				 // A type listed already, twice or through a shared alias, keeps its first entry.
				 if (picList.ContainsKey(pair.Key.ToUpperInvariant()))
				 {
					 continue;
				 }
				 // Keys are uppercased here because alias targets are added to fwList without
				 // being uppercased.
				 picList.Add(pair.Key.ToUpperInvariant(), new SortedList<DorteVel.VersionNumber, PicFirmware>(1));
				 picList[pair.Key.ToUpperInvariant()].Add(FirmwareList.BootloaderVersion,
														  new PicFirmware(pair.Key.ToUpperInvariant(), pair.Value, FirmwareList.BootloaderVersion,
																		  FirmwareList.BootloaderVersion, firmwareData));
            }

            return picList;
        }

		/// <summary>
		/// Splits each found header at its first run of spaces: "ABC 1.2.3" gives type "ABC" and
		/// version "1.2.3"; headers without a second part are skipped.
		/// </summary>
		private static IList<SettableKeyValuePair<string, DorteVel.VersionNumber>> GenerateFirmwareList(byte[] firmwareData, out string header)
        {
			IList<SettableKeyValuePair<string, DorteVel.VersionNumber>> retVal = new List<SettableKeyValuePair<string, DorteVel.VersionNumber>>();

            IList<string> foundHeaders = new List<string>();
            int fileLineCount;
            VerifyAndDecode(firmwareData, out header, out fileLineCount, foundHeaders);
            foreach (string foundHeader in foundHeaders)
            {
                String[] components = foundHeader.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (2 == components.Length)
                {
					string foundType = components[0].ToUpperInvariant();
					string foundVersion = components[1];
					retVal.Add(foundType, new DorteVel.VersionNumber(foundVersion, BetaLower));
					if (PICAliases.ContainsKey(foundType))
					{
						// An aliased type gets a second pair with the same version, so one header
						// can produce two types.
						retVal.Add(PICAliases[foundType], new DorteVel.VersionNumber(foundVersion, BetaLower));
					}
                }
            }
            return retVal;
        }

        /// <summary>
        /// Get the low-level firmware file image (that will be written to a device)
        /// </summary>
        /// <returns>The low-level firmware file image (without any conversions or error detection/recovery)</returns>
		[System.Diagnostics.DebuggerStepThrough]
        public byte[] GetFirmwareImage()
        {
            return _firmwareFileBytes;
        }

        /// <summary>
        /// Verify that the firmware is (at least) a valid PIC file and decode it.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="fileLineCount"></param>
        /// <returns></returns>
        internal byte[] VerifyAndDecode(out string header, out int fileLineCount)
        {
            // Runs the static check on this instance's own bytes without collecting headers.
            return VerifyAndDecode(_firmwareFileBytes, out header, out fileLineCount, null);            
        }

        internal static byte[] VerifyAndDecode(byte[] firmwareData, out string header, out int fileLineCount, IList<string> foundHeaders = null)
        {
            // Decoding happens before any checks, so encoded and plain files take the same
            // validation path.
            byte[] firmwareBytes = DecodeFirmware(firmwareData, (byte)';');
            if (firmwareBytes[0] != ';')
            {
                throw new FormatException(String.Format("Invalid PIC firmware: Missing leading ';' got: {0}", firmwareBytes[0]));
            }
            if (null != foundHeaders)
            {
                foundHeaders.Clear();
            }

            MemoryStream stream = null;
            StreamReader reader = null;
            int lines = 0;
            try
            {
                stream = new MemoryStream(firmwareBytes);
                reader = new StreamReader(stream);
                string line = reader.ReadLine();
                if (null == line)
                {
                    throw new FormatException("Unable to read firmware header line.");
                }
                // Matches lines such as "; ABC-120", giving header "ABC" and an expected record
                // count of 120.
                Match m = Regex.Match(line, @";\s{0,1}(\w+)[-\s](\d+)");
                if (m.Success)
                {
                    if (!int.TryParse(m.Groups[2].Value, out fileLineCount))
                    {
                        throw new FormatException(String.Format("Invalid PIC firmware: Invalid line count.  Got '{0}'",
                                                                m.Groups[2].Value));
                    }
                    header = m.Groups[1].Value;
                }
                else
                {
                    throw new FormatException("Unable to parse firmware header line.");
                }
                line = reader.ReadLine();
                while (null != line)
                {
                    // Blank lines are skipped without counting them as records.
                    if (0 == line.Length)
                    {
                        line = reader.ReadLine();
                        continue;
                    }
                    if (':' == line[0])
                    {
                        lines++;
                    }
                    else if (';' == line[0])
                    {
                        // A ';' line whose second character is 'P' ends the scan; lines after it
                        // are not read or counted.
                        if ('P' == line[1])
                        {
                            break;
                        }
                        if (null != foundHeaders)
                        {
                            // Strips the ';', surrounding spaces and double quotes before the
                            // header is stored.
                            foundHeaders.Add(line.Substring(1).Trim().Trim(new[] { '"' }));
                        }
                        line = reader.ReadLine();
                        continue;
                    }
                    else
                    {
                        throw new FormatException(String.Format("Bad line: {0}", line));
                    }
                    // Adds the hex byte pairs after ':' up to the last two characters, which must
                    // equal (byte)(0x100 - sum): for ":01FF", the sum is 0x01, the expected value
                    // is 0xFF, so the line passes; a sum of 0 expects 00.
                    byte sum = 0;
                    for (int i = 1; i < (line.Length - 2); i += 2)
                    {
                        sum += DorteVel.HexEncoding.HexToByte(line.Substring(i, 2));
                    }
                    if (DorteVel.HexEncoding.HexToByte(line.Substring(line.Length - 2, 2)) != (byte)(0x100 - sum))
                    {
                        throw new FormatException(String.Format(
                            "Invalid PIC firmware: Bad checksum on line {0}.  Got '{1}', expected '{2:X2}'", lines,
                            line.Substring(line.Length - 2, 2), (byte)(0x100 - sum)));
                    }
                    line = reader.ReadLine();
                }
            }
            finally
            {
                if (null != reader)
                {
                    reader.Close();
                }
                if (null != stream)
                {
                    stream.Close();
                }
            }
            // Only ':' record lines count toward this total, which must equal the number in the
            // header line exactly.
            if (lines != fileLineCount)
            {
                throw new FormatException(String.Format("Invalid PIC firmware: Bad line count.  Expected {0} lines, found {1}.",
                                                        fileLineCount, lines));
            }
            return firmwareBytes;
        }

        /// <summary>
        /// Input that already starts with startByte or ':' comes back as the same array, with
        /// cryptoMask left at startMask; otherwise a new array is filled byte by byte with the
        /// rolling mask.
        /// </summary>
        internal static byte[] DecodeFirmware(byte[] firmwareBytes, out byte cryptoMask, byte startByte, byte startMask = CryptoStartMask)
        {
            cryptoMask = startMask;
            byte[] convertedBytes = new byte[firmwareBytes.Length];
            if (firmwareBytes[0] == startByte || firmwareBytes[0] == ':')
            {
                //No encoding required
                return firmwareBytes;
            }
            for (int i = 0; i < firmwareBytes.Length; i++)
            {
                convertedBytes[i] = (byte)(firmwareBytes[i] ^ cryptoMask);
                cryptoMask += CryptoStartMask;
            }
            return convertedBytes;
        }

        /// <summary>
        /// Uses the default starting mask and discards the final mask value.
        /// </summary>
        internal static byte[] DecodeFirmware(byte[] firmwareBytes, byte startByte = (byte)';')
        {
            return DecodeFirmware(firmwareBytes, out _, startByte);
        }
    }

}
