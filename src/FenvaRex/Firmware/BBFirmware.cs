#region Header
//
// Description:
//
//  This file contains the definition of a class used to represent a
//  blackbird firmware file along with information about that firmware.
#endregion

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Devices;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware
{
  /// <summary>
  /// Describes one firmware package read from a zip archive. The constructor scans the archive once
  /// and takes the first entry whose name looks like a firmware image. It decodes that entry's
  /// header to get the OEM tag, version and device type, and records where the firmware, webdata
  /// and PIC sections lie inside it. Packages without those sections are pre-production and take
  /// their version from a readme.txt in the archive instead. Only offsets, lengths and the zip
  /// entry are kept; each section's bytes are fetched on first request and cached behind its own
  /// lock. Ordering and equality go by OEM, software type, version, then creation time and package
  /// format.
  /// </summary>
  internal class BBFirmware : IFirmware, IComparable, IComparable<IFirmware>, IEquatable<IFirmware>,
                              IEquatable<GDevice>, IComparable<GDevice>, IComparable<BBFirmware>,
                              IEquatable<BBFirmware>, IComparable<BBDevice>, IEquatable<BBDevice>
  {
    /// <summary>
    /// Returns the same shared map instance on every call; it is built once by the static field
    /// initializer from InitOEMConversions.
    /// </summary>
    internal static IDictionary<string, string> OEMConversions
    {
      get { return FirmwareConversions; }
    }

    /// <summary>
    /// Returns the shared software-type map, built once by the static field initializer from
    /// InitSwConversions.
    /// </summary>
    internal static IDictionary<string, string> DeviceConversions
    {
      get { return SwTypeConversions; }
    }

    #region Private static constructor methods
    /// <summary>
    /// Builds the single-entry OEM map, wrapped in ReadOnlyDictionary and handed out only as an
    /// IDictionary.
    /// </summary>
    private static IDictionary<string, string> InitOEMConversions()
    {
      //  Scripting language supporting everything a txt file can do doesn't exist.
      //  So handle firmware OEM conversions here.
      return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
         {
            {"ITW", "GEI"}
         });
    }

    /// <summary>
    /// Builds the single-entry software-type map, wrapped the same way as the OEM map.
    /// </summary>
    private static IDictionary<string, string> InitSwConversions()
    {
      return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
         {
            {"BB1", "BB100"}
         });
    }
    #endregion

    #region Constructors, public
    /// <summary>
    /// Copies the identity, package path, format and section offsets of another instance. Every
    /// cached byte array stays null, so the copy fetches its own images on first use instead of
    /// sharing the other's buffers. The zip entry and the EmbeddedPicFirmware list reference are
    /// shared.
    /// </summary>
    internal BBFirmware(BBFirmware fw)
    {
      SwType = fw.SwType;
      OEM = fw.OEM;
      CreateDate = fw.CreateDate;
      Version = new VersionNumber(fw.Version);
      FirmwarePackageFile = fw.FirmwarePackageFile;
      _format = fw._format;
      _firmwareFileEntry = fw._firmwareFileEntry;
      _firmwareFileBytes = null;
      _firmwareFileLength = fw._firmwareFileLength;
      _webdataFileBytes = null;
      _webdataFileLength = fw._webdataFileLength;
      _webdataFileOffset = fw._webdataFileOffset;
      _picFirmwareBytes = null;
      _picFileLength = fw._picFileLength;
      _picFileOffset = fw._picFileOffset;
      EmbeddedPicFirmware = fw.EmbeddedPicFirmware;
    }

    /// <summary>
    /// Opens the package and fills every property, or throws. FileNotFoundException covers a
    /// missing path, a missing readme for non-release packages, or a missing firmware entry.
    /// FormatException covers a format or version that cannot be determined.
    /// </summary>
    internal BBFirmware(string zipFileName)
    {
      _firmwareFileEntry = null;
      _firmwareFileBytes = null;
      _format = FileFormat.Unknown;
      if (File.Exists(zipFileName))
      {
        string oemTag = "";
        string readmeText = "";
        string versionString = "";
        string swTag = "";
        var embeddedPics = new List<PicHeader>();
        ZipEntry readmeFileEntry = null;

        try
        {
          using (var zis = new ZipInputStream(File.OpenRead(zipFileName)))
          {
            ZipEntry ze;
            // ZipInputStream only moves forward, so every needed entry is taken in this single
            // pass, and the order of entries in the archive decides whether the readme is read.
            while ((ze = zis.GetNextEntry()) != null)
            {
              if (ze.IsDirectory)
                continue;
              // Names are lower-cased so the matches below ignore case; firstPart is the name
              // without any folder path.
              string fileName = ze.Name.ToLower();
              string fileExt = Path.GetExtension(fileName);
              string firstPart = Path.GetFileName(fileName);
              // Only the first matching entry is used; later firmware-like entries fall through to
              // the readme test.
              if (_firmwareFileEntry == null)
              {
                if ((firstPart.Contains("bb15") && fileExt.Equals(FirmwareFileExtension))
                    || (firstPart.Contains("bb100") && fileExt.Equals(FirmwareFileExtension))
                    || (firstPart.Contains("i02") && fileExt.Equals(FirmwareFileExtension))
                    || firstPart.Contains("firmware.bb") || firstPart.Contains("firmware.imd")
                    || firstPart.Contains("firmware.i02"))
                {
                  //  Firmware file in archive.
                  _firmwareFileEntry = VerifyFirmwareImage(zis, ze, embeddedPics, out oemTag, out  _firmwareFileLength,
                                                           out  _webdataFileOffset, out _webdataFileLength,
                                                           out _picFileOffset, out  _picFileLength, out swTag,
                                                           out versionString);
                  // A header without version text, or without a marker giving a positive length
                  // and webdata offset, marks the package as pre-production. An entry with no
                  // boundary marker returns an empty version and a webdata offset of 0, so it
                  // always lands here as PreProduction.
                  if (string.IsNullOrEmpty(versionString) || _firmwareFileLength <= 0 || _webdataFileOffset <= 0)
                    _format = FileFormat.PreProduction;
                  else
                    _format = FileFormat.Release;
                  continue;
                }
              }
              // The readme is read only while the package is not known to be Release. If it comes
              // before the firmware entry, the format is still Unknown and it is loaded; if it
              // follows a Release firmware entry, it is skipped. Contains matches anywhere in the
              // path, so a readme.txt in a subfolder also qualifies.
              if (null == readmeFileEntry
                  && fileName.Contains("readme.txt")
                  && _format != FileFormat.Release)
              {
                //  The readme.txt at the root of the arhive
                readmeFileEntry = LoadFile(zis, ze, out readmeText);
                continue;
              }
            }
          }
        }
        catch (FormatException ex)
        {
          // Only FormatException is wrapped, adding the hardware type and package path; IO errors
          // from reading the archive propagate unchanged.
          throw new FormatException(String.Format("Error in {0} firmware file \"{1}\":\r\n{2}",
                                                  HwType, zipFileName, ex.Message),
                                    ex);
        }
        // Unknown here means no entry matched the firmware name tests, since any match sets
        // PreProduction or Release.
        if (_format == FileFormat.Unknown)
          throw new FormatException(String.Format("Unknown {0} firmware package format in file: \"{1}\"", HwType,
                                                  zipFileName));
        else if (_format != FileFormat.Release && null == readmeFileEntry)
        {
          throw new FileNotFoundException(String.Format("Could not find readme.txt file in firmware package \"{0}\"",
                                                        zipFileName));
        }
        else if (null == _firmwareFileEntry)
        {
          throw new FileNotFoundException(
             String.Format("Could not find blackbird firmware file in firmware package \"{0}\"", zipFileName));
        }
        else
        {
          FirmwarePackageFile = zipFileName;
          // SwType is upper-cased with the invariant culture, so the stored value does not depend
          // on the letter case inside the image.
          SwType = swTag.ToUpperInvariant();
          OEM = oemTag;
          EmbeddedPicFirmware = embeddedPics.AsReadOnly();
          //  Having verified the readme, load some info from it
          if (_format != FileFormat.Release)
          {
            // Pre-production packages take their version from the readme, so text such as "Version
            // 1.02.3b" yields "1.02.3b". Only a single-digit major number matches. Without a match
            // the header version, empty for marker-less entries, is kept and leads to the
            // FormatException below.
            Match versionMatch = Regex.Match(readmeText, @"Version\s+(\d\.\d+\.\d+\w*)", RegexOptions.IgnoreCase);
            if (versionMatch.Success)
              versionString = versionMatch.Groups[1].Value;
          }
          if (!string.IsNullOrEmpty(versionString))
          {
            Version = new VersionNumber(versionString,
                                        true);
            // The creation date is the zip entry's timestamp converted to local time; comparisons
            // treat dates under two minutes apart as the same.
            CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
          }
          else
          {
            throw new FormatException(
               String.Format("Could not determine {0} firmware version of \"{1}\".", HwType, zipFileName));
          }
        }
      }
      else
      {
        throw new FileNotFoundException("File \"" + zipFileName + "\" does not exist.",
                                        zipFileName);
      }
    }
    #endregion

    #region Constructors, private
    /// <summary>
    /// Reads one entry's text as ASCII from the zip stream, which GetNextEntry must already have
    /// positioned at that entry; returns the entry so the caller can keep it.
    /// </summary>
    private static ZipEntry LoadFile(ZipInputStream zis, ZipEntry ze, out string readmeText)
    {
      int offset = 0;
      // An entry written with its sizes in a descriptor after its data has no size here (-1), so
      // it is read to its end.
      if (ze.Size < 0)
      {
        readmeText = new StreamReader(zis, System.Text.Encoding.ASCII, false).ReadToEnd();
        return ze;
      }
      var data = new byte[ze.Size];
      readmeText = null;
      // Read may return fewer bytes than asked, so the loop continues until the buffer is full or
      // no data is left; a short entry then throws IOException.
      while (offset < data.Length)
      {
        int bytesRead = zis.Read(data, offset, data.Length - offset);
        if (bytesRead <= 0)
          break;
        offset += bytesRead;
      }
      if (offset != data.Length)
      {
        throw new IOException(String.Format("Failed to read data from file \"{0}\"", ze.Name));
      }
      readmeText = System.Text.Encoding.ASCII.GetString(data);
      return ze;
    }

    /// <summary>
    /// Reads the whole firmware entry into memory and splits it at the boundary markers into
    /// firmware, webdata and PIC sections. Each section is decoded and checked. Their offsets and
    /// lengths within the raw entry are reported so the bytes can be fetched later without
    /// rescanning, and decoded PIC headers are appended to embeddedPics.
    /// </summary>
    private static ZipEntry VerifyFirmwareImage(ZipInputStream zis, ZipEntry ze, List<PicHeader> embeddedPics, out string oemTag, out int firmwareFileLength, out int webdataFileOffset, out int webdataFileLength, out int picFileOffset, out int picFileLength, out string deviceType, out string versionString)
    {
      //  Non-standard extract from the zip so that we can use ReadFileFromZip next time.
      int offset = 0;
      // The buffer is sized from the stream's length for the current entry; a short read raises
      // IOException rather than leaving zeros in the buffer.
      var binData = new byte[zis.Length];
      while (offset < binData.Length)
      {
        int bytesRead = zis.Read(binData, offset, binData.Length - offset);
        if (bytesRead <= 0)
          break;
        offset += bytesRead;
      }
      if (offset != binData.Length)
      {
        throw new IOException(String.Format("Failed to read header from firmware file \"{0}\"", ze.Name));
      }

      //  There may be a sub-image for the webdata reader in
      //  the bin file buffer. The firmware file ends right
      //  before the webdata sub-image starts.
      var markerOffsets = binData.Locate(System.Text.Encoding.ASCII.GetBytes(FirmwareBoundaryMarker));
      byte[] firmwareData = binData;

      //  Initialize outs to be a bit safer against random access with a random index
      webdataFileOffset = 0;
      webdataFileLength = 0;
      picFileOffset = 0;
      picFileLength = 0;

      if (markerOffsets.Length > 0)
      {
        //  Firmware files are prefixed with a "header" which needs decoding
        firmwareFileLength = markerOffsets[0];
        webdataFileOffset = markerOffsets[0] + (Encoding.ASCII.GetByteCount(FirmwareBoundaryMarker));
        //  If there is a firmware image in front of a webdata image,
        //  trim off the other images so that they do not affect device driver
        //  S32 encosding results.
        var hasPics = markerOffsets.Length > 1;
        if (hasPics)
        {
          // A second marker ends the webdata and starts the PIC section. With it at 5000 and an
          // offset of 1015, the webdata is 3985 bytes long and the PIC data starts at 5015 and
          // runs to the end of the buffer.
          webdataFileLength = markerOffsets[1] - webdataFileOffset;
          picFileOffset = markerOffsets[1] + (Encoding.ASCII.GetByteCount(FirmwareBoundaryMarker));
          picFileLength = binData.Length - picFileOffset;
        }
        else
        {
          // Without a second marker the webdata runs to the end of the entry and the PIC offset
          // and length stay 0.
          webdataFileLength = binData.Length - webdataFileOffset;
        }

        //  Grab the first (firmware) image
        firmwareData = new byte[firmwareFileLength];
        Array.Copy(binData, firmwareData, firmwareData.Length);
        // The decoded firmware replaces the raw copy, and the version and type text below come
        // from the decoded bytes. The reported offsets still refer to the raw entry.
        firmwareData = PicFirmware.VerifyAndDecode(firmwareData, out oemTag, out _);

        //#####  This section is unique to the BB firmware image  #####
        //  Image file is delimited ASCII; find the full delim-byte
        //  byte stream and convert full stream to strings.
        byte[] crlf = System.Text.Encoding.ASCII.GetBytes("\r\n");
        var dataDelims = firmwareData.Locate(crlf);
        // The version lies between the first and second CRLF and the device type between the
        // second and third; a ';' right after a CRLF is skipped as well. For "\r\n;1.02.3\r\n" the
        // step is 3 and the version is "1.02.3". The decoded header needs at least three CRLF
        // pairs.
        var delimStep = (firmwareData[dataDelims[0] + 2] == ';') ? 3 : 2;
        versionString = Encoding.ASCII.GetString(firmwareData,
                                                 (dataDelims[0] + delimStep),
                                                 (dataDelims[1] - dataDelims[0] - delimStep));
        delimStep = (firmwareData[dataDelims[1] + 2] == ';') ? 3 : 2;
        deviceType = Encoding.ASCII.GetString(firmwareData,
                                              (dataDelims[1] + delimStep),
                                              (dataDelims[2] - dataDelims[1] - (delimStep)));
        //##### ^^^ END ^^^ #####

        //  Webdata is delimited as for the firmware image.
        byte[] webData = new byte[webdataFileLength];
        Array.Copy(binData, webdataFileOffset, webData, 0, webData.Length);
        byte thisIdByte = 0;
        // The id byte produced while decoding the webdata is handed to the PIC decode below, so
        // the webdata must be decoded first even though its content is only checked for the MPFS
        // tag.
        webData = PicFirmware.DecodeFirmware(webData, out thisIdByte, 77, 13);
        //  Don't check version string as BB2 WebdataImg00.00.18 got released
        //  with a bad version number.
        var mpfsBeginPos = webData.Locate(Encoding.ASCII.GetBytes("MPFS"));
        // The decoded webdata must begin with the ASCII text MPFS; a missing tag or one at any
        // later position raises FormatException.
        if ((0 == mpfsBeginPos.Length) || (0 != mpfsBeginPos[0]))
          throw new FormatException("Invalid MPFS image.");

        // PIC headers are parsed only when a second marker left bytes after it.
        if (picFileLength > 0)
        {
          //  Non-zero pic component lengths implies there is a partial image in binData
          //  Pic index byte does vary across files and has found to never be zero.
          var picByteArray = new byte[picFileLength];
          Array.Copy(binData, picFileOffset, picByteArray, 0, picByteArray.Length);
          picByteArray = PicFirmware.DecodeFirmware(picByteArray, out thisIdByte, 58, thisIdByte);
          List<PicHeader> pics = ValidatePICSection(picByteArray);
          embeddedPics.AddRange(pics);
        }
      }
      else
      {
        // Without markers the whole entry is still checked to obtain the OEM tag, but its decoded
        // bytes are discarded. The empty version and type make the constructor treat the package
        // as pre-production.
        PicFirmware.VerifyAndDecode(binData, out oemTag, out _);
        firmwareFileLength = binData.Length;
        versionString = "";
        deviceType = "";
      }

      return ze; //  Return the ZipEntry for use in later stream access.
    }
    #endregion

    #region FormatEnum
    /// <summary>
    /// Unknown is held only while the constructor scans; a finished instance is PreProduction or
    /// Release. Member order sets the sort order used as the last tie-breaker in comparisons.
    /// </summary>
    private enum FileFormat
    {
      Unknown,
      PreProduction,
      Release
    }
    #endregion

    #region Public members
    public string FirmwareFileName
    {
      get
      {
        // An empty string stands in for null when there is no entry.
        return (_firmwareFileEntry == null) ? "" : _firmwareFileEntry.Name;
      }
    }

    /// <summary>
    /// Compares against another firmware's full identity, including its creation date and format.
    /// </summary>
    public int CompareTo(BBFirmware other)
    {
      return CompareTo(other.OEM, other.SwType, other.Version, other.CreateDate,
                       other._format);
    }
    #endregion

    #region Private members
    /// <summary>
    /// Each cached section has its own lock, so loading one section does not wait on another.
    /// GetFirmwareImage holds its lock while GetFullFirmwareImage takes the full-image lock, always
    /// in that order.
    /// </summary>
    private readonly object _fullFirmwareLock = new object();
    private readonly object _firmwareFileLock = new object();
    private readonly object _webdataFileLock = new object();
    private readonly object _picFileLock = new object();
    private byte[] _fullFirmwareBytes;
    private byte[] _firmwareFileBytes;
    private byte[] _webdataFileBytes;
    private byte[] _picFirmwareBytes;

    /// <summary>
    /// Offsets and lengths are relative to the start of the raw firmware entry; -1 is only the
    /// initializer value, because every constructor assigns them.
    /// </summary>
    private readonly int _webdataFileOffset = -1;
    private readonly int _picFileOffset = -1;

    private readonly int _firmwareFileLength = -1;
    private readonly int _webdataFileLength = -1;
    private readonly int _picFileLength = -1;

    private readonly FileFormat _format;
    private readonly ZipEntry _firmwareFileEntry;

    /// <summary>
    /// Orders by OEM, then software type, both case-insensitive in the configured culture, then
    /// version. Equal versions with dates under two minutes apart are ordered by format, so of two
    /// packages built 90 seconds apart the Release one sorts after the PreProduction one. Otherwise
    /// the earlier date sorts first.
    /// </summary>
    private int CompareTo(string oem, string swType, VersionNumber version, DateTime createDate, FileFormat format)
    {
      if (OEM != oem)
      {
        return String.Compare(OEM,
                              oem,
                              CultureSettings.Culture,
                              CompareOptions.IgnoreCase);
      }
      if (SwType != swType)
      {
        return String.Compare(SwType,
                              swType,
                              CultureSettings.Culture,
                              CompareOptions.IgnoreCase);
      }
      if (!Version.Equals(version))
      {
        return Version.CompareTo(version);
      }
      if (Math.Abs(CreateDate.Subtract(createDate).TotalMinutes) < 2)
      {
        return _format.CompareTo(format);
      }
      return CreateDate.CompareTo(createDate);
    }

    /// <summary>
    /// Delegates to the static Equals, which requires a zero comparison.
    /// </summary>
    public bool Equals(BBFirmware other)
    {
      return Equals(this, other);
    }


    public HardwareType HwType
    {
      get { return HardwareType.BlackBird; }
    }

    public string SwType { get; private set; }

    public string OEM { get; private set; }

    public VersionNumber Version { get; private set; }

    public string FirmwarePackageFile { get; private set; }

    public DateTime CreateDate { get; private set; }

    /// <summary>
    /// Only firmware of this class can be ordered against; any other IFirmware raises
    /// ArgumentException.
    /// </summary>
    public int CompareTo(IFirmware other)
    {
      var blackbird = other as BBFirmware;
      if (null == blackbird)
      {
        throw new ArgumentException(string.Format("Cannot compare {0}-type firmware to {1}-type firmware.",
                                                  other.HwType, HwType));
      }
      return CompareTo(blackbird);
    }

    /// <summary>
    /// Other IFirmware types are simply unequal, unlike CompareTo, which throws for them.
    /// </summary>
    public bool Equals(IFirmware other)
    {
      if (!(other is BBFirmware))
        return false;
      return this.Equals((BBFirmware) other);
    }

    /// <summary>
    /// A device of another class is unequal; a BBDevice is equal when its OEM, software type and
    /// version match.
    /// </summary>
    public bool Equals(GDevice other)
    {
      var blackbird = other as BBDevice;
      if (blackbird == null)
      {
        return false;
      }
      return this.Equals(blackbird);
    }

    public bool Equals(BBDevice other)
    {
      return CompareTo(other) == 0;
    }

    /// <summary>
    /// Any non-BBDevice, including null, returns -1.
    /// </summary>
    public int CompareTo(GDevice other)
    {
      var blackbird = other as BBDevice;
      if (blackbird == null)
      {
        return -1;
      }
      return CompareTo(blackbird);
    }

    /// <summary>
    /// Passing this firmware's own date and format makes the date and format steps compare equal to
    /// themselves. The result then depends on OEM, software type and version only.
    /// </summary>
    public int CompareTo(BBDevice other)
    {
      return CompareTo(other.OEM, other.SwType, other.Version, CreateDate, _format);
    }

    /// <summary>
    /// Joins OEM, SwType and Version with spaces; GetHashCode hashes this text.
    /// </summary>
    public override string ToString()
    {
      return String.Format("{0} {1} {2}",
                           OEM, SwType, Version);
    }

    public int CompareTo(object other)
    {
      // Null sorts first, as in the other firmware types.
      if (other == null)
        return 1;
      return CompareTo((BBFirmware) other);
    }

    /// <summary>
    /// A null y is never equal; otherwise equality is a zero result from CompareTo, so date and
    /// format take part.
    /// </summary>
    public static bool Equals(BBFirmware x, BBFirmware y)
    {
      return y != null && x.CompareTo(y) == 0;
    }

    private static string FirmwareFileExtension = ".firmware";

    private static readonly IDictionary<string, string> FirmwareConversions = InitOEMConversions();
    private static readonly IDictionary<string, string> SwTypeConversions = InitSwConversions();

    /// <summary>
    /// True only for the exact, case-sensitive OEM text in OverrideOEM; GetOverrideFwImage returns
    /// such images unchanged.
    /// </summary>
    public bool IsOverride
    {
      get { return (OEM == OverrideOEM); }
    }

    /// <summary>
    /// Builds a new list holding the same instances typed as IFirmware, since a list of the derived
    /// type cannot be used as a list of the interface.
    /// </summary>
    public static List<IFirmware> ToListOfBase(List<BBFirmware> list)
    {
      Converter<BBFirmware, IFirmware> convert = ToBase;
      return list.ConvertAll<IFirmware>(convert);
    }

    /// <summary>
    /// Fetches the whole entry through IO.ReadFileFromZip with its full size at offset 0, then
    /// caches the result. The check outside the lock skips locking after the first load, and the
    /// check inside stops two threads from both loading. The barrier before publishing keeps
    /// another thread from seeing the reference before the array contents.
    /// </summary>
    public byte[] GetFullFirmwareImage()
    {
      if (null == _firmwareFileEntry)
      {
        throw new NullReferenceException("No firmware file for firmware " + SwType + " in archive " +
                                         FirmwarePackageFile + ".");
      }
      if (_fullFirmwareBytes == null)
      {
        lock (_fullFirmwareLock)
        {
          if (_fullFirmwareBytes == null)
          {
            var newArray = IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry, _firmwareFileEntry.Size, 0L);
            Thread.MemoryBarrier();
            _fullFirmwareBytes = newArray;
          }
        }
      }
      return _fullFirmwareBytes;
    }

    /// <summary>
    /// For pre-production packages this returns the same array as the full image, so a change to
    /// one shows in the other. Release packages get a copy of the first _firmwareFileLength bytes,
    /// the section before the first marker.
    /// </summary>
    public byte[] GetFirmwareImage()
    {
      if (null == _firmwareFileEntry)
      {
        throw new NullReferenceException(String.Format("No firmware file for firmware {0} in archive {1}.",
                                                       SwType, FirmwarePackageFile));
      }
      if (_firmwareFileBytes == null)
      {
        lock (_firmwareFileLock)
        {
          if (_firmwareFileBytes == null)
          {
            byte[] newArray = null;
            if (_format == FileFormat.PreProduction)
            {
              newArray = GetFullFirmwareImage();
            }
            else if (_format == FileFormat.Release)
            {
              newArray = new byte[_firmwareFileLength];
              Array.Copy(GetFullFirmwareImage(), newArray, _firmwareFileLength);
            }
            Thread.MemoryBarrier();
            _firmwareFileBytes = newArray;
          }
        }
      }
      return _firmwareFileBytes;
    }

    /// <summary>
    /// Release packages fetch the webdata section with the offset and length recorded at load time
    /// and cache it as the full image does; for other formats the field is returned without any
    /// load.
    /// </summary>
    public byte[] GetWebdataImage()
    {
      if (null == _firmwareFileEntry)
      {
        throw new NullReferenceException(String.Format("No web data in archive {0}.", FirmwarePackageFile));
      }
      if (FileFormat.Release != _format)
        return _webdataFileBytes;

      if (_webdataFileBytes == null)
      {
        lock (_webdataFileLock)
        {
          if (_webdataFileBytes == null)
          {
            var newArray = IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry,
                                              _webdataFileLength, _webdataFileOffset);
            Thread.MemoryBarrier();
            _webdataFileBytes = newArray;
          }
        }
      }
      return _webdataFileBytes;
    }

    /// <summary>
    /// Release packages fetch the PIC section with the offset and length recorded at load time; for
    /// other formats the field is returned without any load.
    /// </summary>
    public byte[] GetPicImages()
    {
      if (null == _firmwareFileEntry)
      {
        throw new NullReferenceException("No PIC data in archive " + FirmwarePackageFile + ".");
      }
      if (_format != FileFormat.Release)
        return _picFirmwareBytes;

      if (_picFirmwareBytes == null)
      {
        lock (_picFileLock)
        {
          if (_picFirmwareBytes == null)
          {
            var newArray = IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry,
                                              _picFileLength, _picFileOffset);
            Thread.MemoryBarrier();
            _picFirmwareBytes = newArray;
          }
        }
      }
      return _picFirmwareBytes;
    }

    /// <summary>
    /// Holds the headers parsed from the PIC section at load time; it is empty when the entry had
    /// no second marker.
    /// </summary>
    public IList<PicHeader> EmbeddedPicFirmware { get; private set; }
    #endregion


    #region Constants
    /// <summary>
    /// Separates the sections inside a release firmware entry; its ASCII byte count is added to
    /// each marker offset to find where the next section starts.
    /// </summary>
    internal const string FirmwareBoundaryMarker = "\r\n----ROSAS--\r\n";
    /// <summary>
    /// Bytes that GetOverrideFwImage writes at offsets 1 to 3 of a full image.
    /// </summary>
    private static readonly byte[] OverrideOEMEncoding = new byte[] { (byte)'[', (byte)'k', (byte)'x' };
    internal const string OverrideOEM = "ALL";
    internal const bool BetaLower = true;

    #endregion

    public override bool Equals(object obj)
    {
      // Null and foreign types are not equal to this firmware.
      if (obj == null)
        return false;
      if (!(obj is BBFirmware))
        return false;
      return this.Equals((BBFirmware)obj);
    }

    public override int GetHashCode()
    {
      return ToString().GetHashCode();
    }

    /// <summary>
    /// Parses the decoded PIC section. It starts with a 12-byte header of checksum, magic token and
    /// total length, followed by 26-byte records. Each record holds a 16-byte ASCII name, major and
    /// minor bytes, and a 32-bit offset and length, read little-endian by BinaryReader. Any header
    /// mismatch throws FormatException.
    /// </summary>
    private static List<BBFirmware.PicHeader> ValidatePICSection(byte[] picData)
    {
      var resultantArray = new List<PicHeader>();

      //  The header has tons of weird offsets and fields that require
      //  the reader to be configured just so.
      using (var ms = new System.IO.MemoryStream(picData))
      {
        using (var br = new System.IO.BinaryReader(ms))
        {
          // Checksum
          var checksum = br.ReadUInt32();
          //  Recalculate checksum
          var adlerSum = new Adler32();
          //  Update the Adler32 sum, starting after the checksum.
          adlerSum.Update(new ArraySegment<byte>(picData, 4, picData.Length - 4));
          var newSum = ((uint) (adlerSum.Value));
          if (checksum != newSum)
          {
            throw new FormatException(String.Format("Bad checksum. Read 0x{0:X4}, expected 0x{1:X4}", checksum,
                                                    newSum));
          }

          //  Magic Token: 0xF005BA11
          var magicNumber = br.ReadUInt32();
          if (magicNumber != 0xF005BA11)
          {
            throw new FormatException(String.Format("Bad magic token. Read 0x{0:X4}, expected 0x{1:X4}",
                                                    magicNumber, 0xF005BA11));
          }

          //  Length
          var picDataLength = br.ReadUInt32();
          // The stored length covers the whole decoded array, header included; for two records
          // that is 12 + 2 × 26 = 64 bytes.
          if (picDataLength != picData.Length)
          {
            throw new FormatException(String.Format("Bad total length. Read {0}, expected {1}",
                                                    picDataLength, picData.Length));
          }

          // Need to loop here as there can be multiple images in a single update byte array.
          while (br.BaseStream.Position < br.BaseStream.Length)
          {
            //  Component Type
            var componentTypeBytes = br.ReadBytes(16);
            // NUL padding is removed before trimming, so a name padded with zeros to 16 bytes
            // keeps only its text.
            var componentType = System.Text.Encoding.ASCII.GetString(componentTypeBytes).Replace("\0",
                                                                                                  String.Empty).Trim();

            //  Version
            var major = br.ReadByte();
            var minor = br.ReadByte();
            var offset = br.ReadUInt32();
            var length = br.ReadUInt32();

            if (0 >= length)
            {
              break;
            }
            var version = new VersionNumber(major, minor, true);
            var newPic = new PicHeader(version, componentType, length, offset);
            resultantArray.Add(newPic);
          }
        }
      }
      return resultantArray;
    }

    /// <summary>
    /// Immutable description of one PIC component record, holding the values read from that record.
    /// </summary>
    public struct PicHeader
    {
      public VersionNumber Version { get; private set; }
      public string ComponentType { get; private set; }
      public uint Length { get; private set; }
      public uint Offset { get; private set; }

      /// <summary>
      /// Chaining to this() lets the auto-properties be assigned inside a struct constructor.
      /// </summary>
      public PicHeader(VersionNumber version, string type, uint length, uint offset) : this()
      {
        Version = version;
        ComponentType = type;
        Length = length;
        Offset = offset;
      }
    }

    /// <summary>
    /// Identity upcast used as the ConvertAll converter.
    /// </summary>
    private static IFirmware ToBase(BBFirmware from)
    {
      return from;
    }

    /// <summary>
    /// Takes a standard Blackbird firmware image (BBIFirmware01.00.04.firmware)
    /// and converts it to return a "hacked" image that can be used as an override
    /// on non-production hardware.
    /// </summary>
    /// <param name="image">Full firmware image to be converted.
    /// Optional; if not supplied, GetFullFirmwareImage() is used.
    /// </param>
    /// <returns>Byte array containing the override firmware image.</returns>
    internal byte[] GetOverrideFwImage(byte[] image = null)
    {
      // A supplied image is used as given instead of the cached full image.
      image = image ?? GetFullFirmwareImage();
      if (IsOverride)
      {
        // Override firmware comes back as the same array, not a copy.
        return image;
      }
      // Other images are copied first, so neither the caller's array nor the cache changes; only
      // bytes 1 to 3 of the result differ.
      var newImage = new byte[image.Length];
      Array.Copy(image, newImage, newImage.Length);
      Array.Copy(OverrideOEMEncoding, 0, newImage, 1, OverrideOEMEncoding.Length);
      return newImage;
    }
  }
}
