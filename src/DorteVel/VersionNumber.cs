/*
 * Holds a version as major, minor and revision numbers plus a text suffix and a release-candidate
 * number, parses it from text, prints it back with a leading "v", and orders versions. A Minor or
 * Rev of -1 marks an absent part. Three notions of sameness coexist: CompareTo and the instance
 * IEqualityComparer methods are loose (a Rev of -1 on the left acts as a wildcard and suffix case
 * is ignored), Equals and == compare every field exactly, and VersionNumberComparer compares every
 * field but ignores suffix case.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace DorteVel {
   /// <summary>
   /// Hold and compare a version number.
   /// </summary>
   [Serializable]
   internal class VersionNumber : IComparable<VersionNumber>, IEquatable<VersionNumber>, IEqualityComparer<VersionNumber> {
      
      /// <summary>
      /// Sentinel ReleaseCandidate value for a version that is not a candidate, so a candidate
      /// numbered 0 cannot be told apart from none.
      /// </summary>
      private const int NotReleaseCandidate = 0;

      /// <summary>
      /// Shared comparer for hash-based collections that need every field to match except suffix
      /// case, unlike the loose Equals(x, y) on instances.
      /// </summary>
      public static IEqualityComparer<VersionNumber> VersionNumberComparer { get; } = new VersionNumberEqualityComparer();

      public int Major { get; set; }
      public int Minor { get; set; }
      public int Rev { get; set; }
      public string BetaRev { get; set; }
      /// <summary>
      /// When set, ToString prints Minor and Rev with two digits, so 5 shows as "05".
      /// </summary>
      public bool ZeroPad { get; set; }
      public bool BetaLower { get; set; }
      public int ReleaseCandidate { get; set; }

      public VersionNumber(int major, int minor, bool betaLower = false) {
         Major = major;
         Minor = minor;
         Rev = -1;
         BetaRev = string.Empty;
         ZeroPad = false;
         BetaLower = betaLower;
         ReleaseCandidate = NotReleaseCandidate;
      }
      /// <summary>
      /// ReleaseCandidate is not assigned here and keeps the int default 0, which is
      /// NotReleaseCandidate.
      /// </summary>
      public VersionNumber(int major, int minor, string betaRev, bool zeroPad, bool betaLower = false) {
         Major = major;
         Minor = minor;
         Rev = -1;
         BetaRev = betaRev;
         ZeroPad = zeroPad;
         BetaLower = betaLower;
      }
      public VersionNumber(int major, int minor, int revision, bool zeroPad, bool betaLower = false) {
         Major = major;
         Minor = minor;
         Rev = revision;
         BetaRev = "";
         ZeroPad = zeroPad;
         BetaLower = betaLower;
         ReleaseCandidate = NotReleaseCandidate;
      }
      public VersionNumber(int major, int minor, int revision, string betaRev, bool zeroPad, bool betaLower = false) {
         Major = major;
         Minor = minor;
         Rev = revision;
         BetaRev = betaRev;
         ZeroPad = zeroPad;
         BetaLower = betaLower;
         ReleaseCandidate = NotReleaseCandidate;
      }

      /// <summary>
      /// Creates a version number for a release candidate with a revision number
      /// </summary>
      public VersionNumber(int major, int minor, int revision, int releaseCandidate) {
         Major = major;
         Minor = minor;
         Rev = revision;
         BetaRev = string.Empty;
         ZeroPad = false;
         BetaLower = false;
         ReleaseCandidate = releaseCandidate;
      }

      public VersionNumber(VersionNumber v) {
         Major = v.Major;
         Minor = v.Minor;
         Rev = v.Rev;
         BetaRev = v.BetaRev;
         ZeroPad = v.ZeroPad;
         BetaLower = v.BetaLower;
         ReleaseCandidate = v.ReleaseCandidate;
      }

      /// <summary>
      /// Parses a version string of the form "2", "2.99z", "2.18", "2.18x", "2.18.1" or "2.18.1-rc1".
      /// </summary>
      public VersionNumber(string version, bool betaLower = false) {
         // Unanchored, so leading text such as "v" is skipped. After three numbers, "-rc" puts its
         // number in group "rc"; any other suffix lands in group "beta".
         Match revStringMatch = Regex.Match(version, @"(\d+)\.(\d+)\.(\d+)(?(?=-rc)-rc(?<rc>\d+)|(?<beta>[\w-~]*))");
         BetaLower = betaLower;
         if(revStringMatch.Success) {
            // Convert.ToInt32 throws OverflowException when a digit run exceeds the int range.
            Major = Convert.ToInt32(revStringMatch.Groups[1].Value);
            Minor = Convert.ToInt32(revStringMatch.Groups[2].Value);
            Rev = Convert.ToInt32(revStringMatch.Groups[3].Value);
            // For "2.18.1-rc1" group rc holds "1" and beta is empty; for "2.18.1b" rc is empty, so
            // ReleaseCandidate stays NotReleaseCandidate and BetaRev becomes "b".
            ReleaseCandidate = revStringMatch.Groups["rc"].Length == 0 ? NotReleaseCandidate : Convert.ToInt32(revStringMatch.Groups["rc"].Value);
            BetaRev = revStringMatch.Groups["beta"].Value;
            // Only a part below 10 written with more than one digit sets ZeroPad: "2.05.3" sets
            // it, while "2.18.1" and "2.5.3" do not.
            ZeroPad = ((Minor < 10 && revStringMatch.Groups[2].Length > 1) || (Rev < 10 && revStringMatch.Groups[3].Length > 1));
            return;
         }
         // Reached only without three dot-separated numbers: "2.18x" gives Major 2, Minor 18,
         // BetaRev "x" and no revision; here and in the later branches ReleaseCandidate keeps its
         // default 0.
         Match majorMinor = Regex.Match(version, @"(\d+)\.(\d+)(\w*)");
         if(majorMinor.Success) {
            Major = Convert.ToInt32(majorMinor.Groups[1].Value);
            Minor = Convert.ToInt32(majorMinor.Groups[2].Value);
            BetaRev = majorMinor.Groups[3].Value;            
            Rev = -1;
            ZeroPad = (Minor < 10 && majorMinor.Groups[2].Length > 1);
            return;
         } 
         // Catches a number, a dot and a part that does not start with a digit, such as "2.x",
         // which becomes Major 2 with BetaRev "x" and no minor.
         Match floatOnly = Regex.Match(version, @"(\d+)\.(\w+)");
         if(floatOnly.Success) {
            Major = Convert.ToInt32(floatOnly.Groups[1].Value);
            BetaRev = floatOnly.Groups[2].Value;
            Minor = -1;
            Rev = -1;
            return;
         }
         // A bare number such as "2" gives Major 2 only; text with no digit at all reaches the
         // FormatException.
         Match intOnly = Regex.Match(version, @"(\d+)");
         if(intOnly.Success) {
            Major = Convert.ToInt32(intOnly.Groups[1].Value);
            BetaRev = string.Empty;
            Minor = -1;
            Rev = -1;
            return;
         }
         throw new FormatException(string.Format("Invalid version: {0}", version));
      }

      /// <summary>
      /// Output mirrors the parser, so (2, 18, 1, rc 1) prints "v2.18.1-rc1", which the string
      /// constructor reads back to the same numbers after skipping the "v".
      /// </summary>
      public override string ToString() {
         var sb = new StringBuilder();
         if(Rev == -1) {
            if(Minor == -1) {
               sb.AppendFormat("v{0:D}.{1}", Major, BetaRev);
            }
            else {
               if(ZeroPad) {
                  sb.AppendFormat("v{0:D}.{1:D2}{2}", Major, Minor, BetaRev);
               }
               else {
                  sb.AppendFormat("v{0:D}.{1:D}{2}", Major, Minor, BetaRev);
               }
            }
         }
         else {
            // ZeroPad is tested before ReleaseCandidate, so a zero-padded version prints its
            // suffix and no "-rc" part; when Rev is -1 the candidate number is never printed.
            if(ZeroPad) {
               sb.AppendFormat("v{0:D}.{1:D2}.{2:D2}{3}", Major, Minor, Rev, BetaRev);
            }
            else if(ReleaseCandidate != NotReleaseCandidate) {
               sb.AppendFormat("v{0:D}.{1:D}.{2:D}-rc{3:D}", Major, Minor, Rev, ReleaseCandidate);
            }
            else {
               sb.AppendFormat("v{0:D}.{1:D}.{2:D}{3}", Major, Minor, Rev, BetaRev);
            }
         }
         return sb.ToString();
      }

      /// <summary>
      /// Orders by Major, then Minor, then Rev, then candidate number, then suffix compared
      /// ordinally ignoring case, each tie passing to the next field.
      /// </summary>
      public int CompareTo(VersionNumber other) {
         if(Major == other.Major) {
            if(Minor == other.Minor) {
               // A Rev of -1 on this instance matches any revision of other, and the test is on
               // this side only: 2.18 against 2.18.5 goes on to the later fields, while 2.18.5
               // against 2.18 compares 5 with -1.
               if(Rev == other.Rev || Rev == -1) {
                  if(ReleaseCandidate == other.ReleaseCandidate) {
                     // With BetaLower and either suffix empty, the operands are swapped so the
                     // plain version ranks higher: this "2.18" against other "2.18x" gives
                     // Compare("x", "") > 0, while without BetaLower it gives Compare("", "x") <
                     // 0.
                     if(BetaLower && (string.IsNullOrEmpty(other.BetaRev) || string.IsNullOrEmpty(BetaRev)))
                        return string.Compare(other.BetaRev, BetaRev, StringComparison.OrdinalIgnoreCase);
                     return string.Compare(BetaRev, other.BetaRev, StringComparison.OrdinalIgnoreCase);
                  }
                  // Reached only when the two candidate numbers differ.
                  return CompareReleaseCandidates(ReleaseCandidate, other.ReleaseCandidate);
                  
               }
               return Rev.CompareTo(other.Rev);
            }
            return Minor.CompareTo(other.Minor);
         }
         return Major.CompareTo(other.Major);
      }

      /// <summary>
      /// Decided by this instance's BetaLower: against a non-candidate, a candidate ranks lower
      /// when BetaLower is set and higher otherwise, so 2.18.1-rc1 against 2.18.1 gives 1 by
      /// default; two candidates compare by number.
      /// </summary>
      private int CompareReleaseCandidates(int thisRc, int thatRc) {
         if(thatRc == NotReleaseCandidate) {
            return BetaLower ? -1 : 1;
         }
         if(thisRc == NotReleaseCandidate) {
            return BetaLower ? 1 : -1;
         }
         return thisRc.CompareTo(thatRc);
      }

      /// <summary>
      /// All four ordering operators delegate to CompareTo and share its wildcard and case-blind
      /// suffix, while == uses exact Equals: 2.18.1a and 2.18.1A satisfy both &lt;= and &gt;= yet
      /// are not ==.
      /// </summary>
      public static bool operator <(VersionNumber x, VersionNumber y) {
         return x.CompareTo(y) < 0;
      }

      public static bool operator >(VersionNumber x, VersionNumber y) {
         return x.CompareTo(y) > 0;
      }

      public static bool operator <=(VersionNumber x, VersionNumber y) {
         return x.CompareTo(y) <= 0;
      }

      public static bool operator >=(VersionNumber x, VersionNumber y) {
         return x.CompareTo(y) >= 0;
      }

      /// <summary>
      /// Every field must match, BetaRev by ordinal case-sensitive comparison and ZeroPad included,
      /// so versions parsed from "2.05" and "2.5" differ here though CompareTo returns 0 for them.
      /// </summary>
      public bool Equals(VersionNumber other) {
         if(ReferenceEquals(other, null))
            return false;
         if(ReferenceEquals(this, other))
            return true;
         return Major == other.Major
                && Minor == other.Minor
                && Rev == other.Rev
                && string.Equals(BetaRev, other.BetaRev)
                && ZeroPad == other.ZeroPad
                && BetaLower == other.BetaLower
                && ReleaseCandidate == other.ReleaseCandidate;
      }

      public override bool Equals(object obj) {
         if(ReferenceEquals(obj, null))
            return false;
         if(ReferenceEquals(this, obj))
            return true;
         // An exact type test, so an instance of a derived type never equals a VersionNumber here.
         if(obj.GetType() != typeof(VersionNumber))
            return false;
         return Equals((VersionNumber)obj);
      }

      /// <summary>
      /// IEqualityComparer member built on the loose CompareTo, unlike the exact Equals overloads.
      /// </summary>
      public bool Equals(VersionNumber x, VersionNumber y) {
         return x.CompareTo(y) == 0;
      }
      public static bool operator ==(VersionNumber x, VersionNumber y) {
         if(ReferenceEquals(x, null) && ReferenceEquals(y, null)) return true;
         if(ReferenceEquals(x, null) || ReferenceEquals(y, null)) return false;
         return x.Equals(y);
      }

      public static bool operator !=(VersionNumber x, VersionNumber y) {
         if(ReferenceEquals(x, null) && ReferenceEquals(y, null)) return false;
         if(ReferenceEquals(x, null) || ReferenceEquals(y, null)) return true;
         return !x.Equals(y);
      }

      /// <summary>
      /// Multiply-and-xor over the same seven fields that Equals compares, so exactly equal
      /// versions hash alike; unchecked lets the products wrap on overflow.
      /// </summary>
      public override int GetHashCode() {
         unchecked {
            int v = Major;
            v = (v * 397) ^ Minor;
            v = (v * 397) ^ Rev;
            v = (v * 397) ^ (BetaRev != null ? BetaRev.GetHashCode() : 0);
            v = (v * 397) ^ ZeroPad.GetHashCode();
            v = (v * 397) ^ BetaLower.GetHashCode();
            v = (v * 397) ^ ReleaseCandidate;
            return v;
         }
      }

      /// <summary>
      /// Hashes only the fields that Equals(x, y) always compares: ZeroPad, BetaLower and the case of
      /// BetaRev are left out, and so is Rev, since a Rev of -1 on x matches any revision.
      /// </summary>
      public int GetHashCode(VersionNumber versionNumber) {
         unchecked {
            int v = versionNumber.Major;
            v = (v * 397) ^ versionNumber.Minor;
            v = (v * 397) ^ (versionNumber.BetaRev != null ? StringComparer.OrdinalIgnoreCase.GetHashCode(versionNumber.BetaRev) : 0);
            return (v * 397) ^ versionNumber.ReleaseCandidate;
         }
      }

      /// <summary>
      /// Compares fields exactly like Equals, except that BetaRev uses the invariant culture
      /// ignoring case; GetHashCode hashes BetaRev with that same comparer, so versions it calls
      /// equal get equal hashes.
      /// </summary>
      private sealed class VersionNumberEqualityComparer : IEqualityComparer<VersionNumber> {
         public bool Equals(VersionNumber x, VersionNumber y) {
            if(ReferenceEquals(x, y))
               return true;
            if(ReferenceEquals(x, null))
               return false;
            if(ReferenceEquals(y, null))
               return false;
            if(x.GetType() != y.GetType())
               return false;
            return x.Major == y.Major && x.Minor == y.Minor && x.Rev == y.Rev && string.Equals(x.BetaRev, y.BetaRev, StringComparison.InvariantCultureIgnoreCase) && x.ZeroPad == y.ZeroPad && x.BetaLower == y.BetaLower && x.ReleaseCandidate == y.ReleaseCandidate;
         }

         public int GetHashCode(VersionNumber obj) {
            unchecked {
               var v = obj.Major;
               v = (v * 397) ^ obj.Minor;
               v = (v * 397) ^ obj.Rev;
               v = (v * 397) ^ (obj.BetaRev != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj.BetaRev) : 0);
               v = (v * 397) ^ obj.ZeroPad.GetHashCode();
               v = (v * 397) ^ obj.BetaLower.GetHashCode();
               v = (v * 397) ^ obj.ReleaseCandidate;
               return v;
            }
         }
      }
   }
}
