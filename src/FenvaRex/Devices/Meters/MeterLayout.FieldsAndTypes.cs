using System;
using System.IO;
using System.Collections.Generic;

using DorteVel;

using NLog;

namespace FenvaRex.Devices.Meters
{
    #region MeterLayout
    /// <summary>
    /// This class represents a data structure that is stored on the meter.  It contains configuration/data
    /// including a 2 byte identifier, UTF-8 name of the meter, priority of the meter, sampling cycles, and 
    /// CT count.  All meter layouts should derive from this one.
    /// </summary>
    internal partial class MeterLayout
    {
        #region Fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Every member starts blank (zeros, empty strings, blank LED codes) at the widths that
        // GetEMBinary and GetDMBinary write, so a new MeterLayout gives a well-formed binary.
        public int MainCount;
        public int AuxCount;
        public int GroupCount;
        public byte[] CTPrintOrder = new byte[40];
        public byte[] CTtoChannelMap = new byte[40];
        public byte[] ChannelGroupNameIndex = new byte[40];
        public byte[] CTType = new byte[5];
        public CTTypeEnum[] NewCTType = new CTTypeEnum[40];
        public byte[] GroupBreaks = new byte[16];
        public System.Drawing.Color[] GroupBgColors = new System.Drawing.Color[16];
        public System.Drawing.Color[] GroupTitleColors = new System.Drawing.Color[16];
        public System.Drawing.Color[] ChannelBgColors = new System.Drawing.Color[40];
        public string[] GroupNames = Blanks(16);
        public string[] MainChannelNames = Blanks(8);
        public byte[] XmlMaxAmps = new byte[40];
        public string[] XmlFieldName = Blanks(40);
        public string[] ChannelFriendlies = Blanks(40);
        public string[] OutletWebNames = Blanks(32);
        public LEDDisplayCode[] LEDDisplayCodes = Array.ConvertAll(new int[48], i => new LEDDisplayCode());
        public string FirmwareName = "";
        public string FirmwareType = "";
        public string DefDevFriendly = "";
        public string IndexPageNameTitle = "";
        public string DisplayPageMainsTitle = "";
        public CompanySpecificInfo CompanyInfo;
        private EMFlags1 Flags1;
        private EMFlags2 Flags2;

        public byte[] DMCTType = new byte[12];
        public byte[] DMCTPrintOrder = new byte[48];
        public byte[] DMChannelGroupNameIndex = new byte[48];
        public string[] DMXmlFieldName = Blanks(48);
        public string[] DMChannelFriendlies = Blanks(48);
        public string[] DMOutletWebNames = Blanks(48);
        public string[] DMCSVOutletWebNames = Blanks(48);
        public string DMFirmwareName = "";
        public string DMFirmwareType = "";
        public string DMDefDevFriendly = "";
        public byte DMFlags;
        #endregion // Fields

        private static string[] Blanks(int count)
        {
            return Array.ConvertAll(new int[count], i => "");
        }

        #region Layout Maps

        /// <summary>
        /// Meter layouts by product code.  "Some/sample-23" -> "SomeLayout"
        /// </summary>
        private static readonly IDictionary<string, MeterLayout> EMLayouts = new Dictionary<string, MeterLayout>();

        /// <summary>
        /// Meter layouts for each product code, grouped into sets of device mappings.
        /// </summary>
        internal static readonly IDictionary<string, IDictionary<string, EMLayout>> EMDeviceMappings =
            GenerateEMDeviceMappings();

        private static IDictionary<string, EMLayout> GenerateSyreliaEMDeviceMappings()
        {
            // Several product codes can share one layout, as the three SC3P variants with -80,
            // -80-5 and -120 all do. The keys must stay unique or the collection initializer
            // throws when the class first loads.
            var devices = new Dictionary<string, EMLayout>
                {
                    {"EM8/SC1", EMLayout.Layout_1},
                    {"EM8/SC1-120", EMLayout.Layout_1_120},
                    {"EM8/SC1R", EMLayout.Layout_1R},
                    {"EM8/SC2", EMLayout.Layout_2},
                    {"EM8/SC2-14", EMLayout.Layout_2_14},
                    {"EM8/SC2P", EMLayout.Layout_2P},
                    {"EM8/SC2R", EMLayout.Layout_2R},
                    {"EM8/SC3", EMLayout.Layout_3},
                    {"EM8/SC3-AB", EMLayout.Layout_3_AB},
                    {"EM8/SC3-NE", EMLayout.Layout_3NE},
                    {"EM8/SC3P", EMLayout.Layout_3P},
                    {"EM8/SC3P-80", EMLayout.Layout_3P_120},
                    {"EM8/SC3P-80-5", EMLayout.Layout_3P_120},
                    {"EM8/SC3P-120", EMLayout.Layout_3P_120},
                    {"EM8/SC4", EMLayout.Layout_4},
                    {"EM8/SC4-120", EMLayout.Layout_4_120},
                    {"EM8/SC4P", EMLayout.Layout_4P},
                    {"EM8/SC4P-120", EMLayout.Layout_4P_120},
                    {"EM8/SC4PR", EMLayout.Layout_4PR},
                    {"EM8/SC5", EMLayout.Layout_5},
                    {"EM8/SC5-120", EMLayout.Layout_5_120},
                    {"EM8/SC5-AB", EMLayout.Layout_5_AB},
                    {"EM8/SC6", EMLayout.Layout_6},
                    {"EM8/SC6-3CP", EMLayout.Layout_6_3CP},
                    {"EM8/SC7D", EMLayout.Layout_7D},
                    {"EM8/SC7-15", EMLayout.Layout_7_15},
                    {"EM8/SC7-3P4C", EMLayout.Layout_7_3P4C},
                    {"EM8/SC8", EMLayout.Layout_8G},
                    {"EM8/SC8D", EMLayout.Layout_8D},
                    {"EM8/SC8O", EMLayout.Layout_8O}
                };
            // A new dictionary is built on every call, so callers may change what they get back
            // without affecting other callers.
            return devices;
        }
        #endregion // Layout Maps

        #region Meter Types
        /// <summary>
        /// Represents the the possible types of meters that meter layouts can be
        /// applied to.
        /// </summary>
        [Flags]
        public enum MeterType
        {
            /// <summary>
            /// A breaker box "EM" energy monitor.
            /// </summary>
            EM = 0x1,
            /// <summary>
            /// An "Dimmer Module" energy monitor.
            /// </summary>
            DM = 0x2
        }
        #endregion // Meter Types

        #region CT Type Definitions
        /// <summary>
        /// Represents the different types of readings that Current Tranformers (CT) can give.
        /// 1000mA -> 50mV, 2500mA -> 50mV, 1000mA -> 100mV
        /// </summary>
        public enum CTTypeEnum
        {
            /// <summary>
            /// These CTs are normal current transformers.  We need readings of over 700A because they're on the service feeds (400A max).
            /// 50mV is the operative voltage reading.
            /// </summary>
            CT_1000,

            /// <summary>
            /// These CTs are normal current transformers.  We need readings of over 1000A because they're on the service feeds (400A max).
            /// 50mV is the operative voltage reading.
            /// </summary>
            CT_2500,

            /// <summary>
            /// These CTs are Ground Fault Circuit Interrupt.  They are used on the stove, dryer, etc to detect Relative Differential Current (RDC - Current in - Current out) based fault conditions.
            /// 100mV is the operative voltage reading.
            /// </summary>
            GFCI_1000
        }
        #endregion // CT Type Definitions

        #region Format Versions
        /// <summary>
        /// Versions of Energy Monitor Data layout.
        /// </summary>
        public enum EMBinaryFormat
        {
            /// <summary>
            /// These explicit values give the format number of each layout version, so they must
            /// not be renumbered.
            /// </summary>
            V1 = 1,
            V2 = 2,
            V3 = 3,
        }

        /// <summary>
        /// Versions of Dimmer Module Data layout.
        /// </summary>
        public enum DMBinaryFormat
        {
            /// <summary>
            /// These members take implicit values starting at 0, so inserting a new member in the
            /// middle shifts the value of every member after it.
            /// </summary>
            Web,
            OwlData,
            OwlFactory,
            PICConfig,
            SerialData,
            File,
        }
        #endregion // Format Versions

        #region EM Flags
        /// <summary>
        /// First set of option flags of an Energy Monitor layout.
        /// </summary>
        [Flags]
        private enum EMFlags1 : byte
        {
            /// <summary>
            /// Each flag takes one bit of the first option byte.
            /// </summary>
            LegacySNMP = 0x01, ShowFriendly = 0x02, ShowOutletNum = 0x04, ShowName = 0x08,
            Unused1 = 0x10, Unused2 = 0x20, Unused3 = 0x40, Unused4 = 0x80
        }

        /// <summary>
        /// Second set of option flags of an Energy Monitor layout.
        /// </summary>
        [Flags]
        private enum EMFlags2 : byte
        {
            Unused1 = 0x01, Unused2 = 0x02, Unused3 = 0x04, Unused4 = 0x08,
            Unused5 = 0x10, Unused6 = 0x20, Unused7 = 0x40, Unused8 = 0x80
        }
        #endregion // EM Flags

        #region EM Layouts
        /// <summary>
        /// The known Energy Monitor layouts.
        /// </summary>
        internal enum EMLayout
        {
            Layout_1,
            Layout_1_120,
            Layout_1R,
            Layout_2,
            Layout_2_14,
            Layout_2P,
            Layout_2R,
            Layout_3,
            Layout_3_AB,
            Layout_3NE,
            Layout_3P,
            Layout_3PN,
            Layout_3P_120,
            Layout_4,
            Layout_4O,
            Layout_4_120,
            Layout_4_3CT,
            Layout_4P,
            Layout_4P_120,
            Layout_4PR,
            Layout_5,
            Layout_5_120,
            Layout_5_AB,
            Layout_5T,
            Layout_6,
            Layout_6_2F,
            Layout_6_3CP,
            Layout_7D,
            Layout_7_4B,
            Layout_7_15,
            Layout_7_3P4C,
            Layout_8D,
            Layout_8G,
            Layout_8O,
            Layout_9,
            Layout_9_6CP_120,
            Layout_9_120,
            Layout_11,
            Layout_11J,
            Layout_13D,
            Layout_15_80,
            Layout_15_80W,
            Layout_15_120,
            Layout_16,
            Layout_17D,
            Layout_18D,
            Layout_18G,
            Layout_18_100,
            Layout_19_32,
            Layout_21D,
            Layout_21G,
            Layout_21_32,
            Layout_22,
            Layout_22T,
            Layout_22_30,
            Layout_23_32,
            Layout_23_80,
            Layout_24,
            Layout_24_60,
            Layout_25D,
            Layout_27_32,
            Layout_27_3C,
            Layout_27_3CP,
            Layout_27_3P,
            Layout_27_3PY,
            Layout_27_3P_80,
            Layout_27_6CM,
            Layout_27_60,
            Layout_28,
            Layout_29_32,
            Layout_30_3C,
            Layout_30_3P,
            Layout_30_3P_120,
            Layout_31,
            Layout_31_32,
            Layout_33,
            Layout_33_3C,
            Layout_33_3C_2,
            Layout_33_3PY,
            Layout_33_3PY_6A,
            Layout_33_60S,
            Layout_36_3CP,
            Layout_40,
            Layout_48
        }
        #endregion // EM Layouts

        #region Display Codes

        /// <summary>
        /// A set of possible character encodings used by the LED display on the top of the meters.
        /// </summary>
        internal enum LEDChars : byte
        {
            /// <summary>
            /// Every value is the raw byte sent for one digit. I_DIG has the same value as ONE_DIG,
            /// so a reverse lookup from byte to name is ambiguous.
            /// </summary>
            NO_DIG = 0xFF, ZERO_DIG = 0xA0, ONE_DIG = 0xBB, TWO_DIG = 0x68, THREE_DIG = 0x2A, FOUR_DIG = 0x33, FIVE_DIG = 0x26, SIX_DIG = 0x24, SEVEN_DIG = 0xBA,
            EIGHT_DIG = 0x20, NINE_DIG = 0x32, A_DIG = 0x30, B_DIG = 0x25, C_DIG = 0xE4, LC_DIG = 0x6D, D_DIG = 0x29, E_DIG = 0x64, F_DIG = 0x74, H_DIG = 0x31, I_DIG = 0xBB,
            L_DIG = 0xE5, N_DIG = 0x3D, P_DIG = 0x70, R_DIG = 0x7D, T_DIG = 0x65, U_DIG = 0xA1, O_DIG = 0x2D, DASH_DIG = 0x7F, UNDERSCORE_DIG = 0xEF
        }

        /// <summary>
        /// A set of segments that the LEDChars control.
        /// </summary>
        [Flags]
        private enum LEDSegments : byte
        {
            /// <summary>
            /// These are single-bit masks for the segments inside an LEDChars byte.
            /// </summary>
            A_SEG = 0x01, E_SEG = 0x02, B_SEG = 0x04, F_SEG = 0x08, D_SEG = 0x10, C_SEG = 0x40, G_SEG = 0x80, DP_SEG = 0x20
        }

        /// <summary>
        /// A representation of an LED Display code on the meters.  Shows LED segment characters.
        /// Each character is mapped to the segments that get turned on in the LED character.
        /// </summary>
        internal class LEDDisplayCode
        {
            public LEDDisplayCode(LEDChars d1, LEDChars d2, LEDChars d3, LEDChars d4)
            {
                Digit1 = d1;
                Digit2 = d2;
                Digit3 = d3;
                Digit4 = d4;
            }

            /// <summary>
            /// Blank positions become NO_DIG (0xFF), so "12" fills Digit1 and Digit2 from the text
            /// and Digit3 and Digit4 with NO_DIG. A null code throws on the Length check, and any
            /// character the map lacks throws FormatException partway through.
            /// </summary>
            public LEDDisplayCode(string code)
            {
                // At most four characters fit on the display. Longer text is rejected rather than
                // cut short, so an empty string gives four blanks.
                if (code.Length > 4)
                {
                    throw new FormatException(String.Format("LED Display code {0} contains more than 4 characters.",
                                                            code));
                }

                //Fill with the characters that are up
                int i = 0;
                for (; i < code.Length; ++i)
                {
                    // The text fills the display from the left, one LED character per digit in
                    // order.
                    WriteToDigit(i, GetLEDCharFromChar(code[i]));
                }

                //Fill the rest with blanks
                for (; i < 4; ++i)
                {
                    // Any positions the text leaves open are blanked, so all four digits are
                    // always set.
                    WriteToDigit(i, GetLEDCharFromChar(' '));
                }
            }

            /// <summary>
            /// Initializes a new empty <see cref="LEDDisplayCode"/>.
            /// </summary>
            public LEDDisplayCode()
            {
                // An empty code shows nothing, with every digit set to NO_DIG.
                Digit1 = Digit2 = Digit3 = Digit4 = LEDChars.NO_DIG;
            }

            public LEDChars Digit1 { get; set; }
            public LEDChars Digit2 { get; set; }
            public LEDChars Digit3 { get; set; }
            public LEDChars Digit4 { get; set; }

            /// <summary>
            /// Given a character, will return the LED character for the display code to send to the PIC.
            /// </summary>
            /// <param name="c">Character to convert into an LED character.</param>
            /// <returns>The LED character that corresponds with the given character.</returns>
            private static LEDChars GetLEDCharFromChar(char c)
            {
                // The map is case-sensitive because a seven-segment digit can draw only one of the
                // two cases for most letters. Only the cases listed here are accepted, so 'a' or
                // 's' throws.
                switch (c)
                {
                    case ' ':
                        return LEDChars.NO_DIG;
                    case '0':
                        return LEDChars.ZERO_DIG;
                    case '1':
                        return LEDChars.ONE_DIG;
                    case '2':
                        return LEDChars.TWO_DIG;
                    case '3':
                        return LEDChars.THREE_DIG;
                    case '4':
                        return LEDChars.FOUR_DIG;
                    case '5':
                    // 'S' shares the five pattern because the two look the same on a seven-segment
                    // digit.
                    case 'S':
                        return LEDChars.FIVE_DIG;
                    case '6':
                        return LEDChars.SIX_DIG;
                    case '7':
                        return LEDChars.SEVEN_DIG;
                    case '8':
                        return LEDChars.EIGHT_DIG;
                    case '9':
                        return LEDChars.NINE_DIG;
                    case 'A':
                        return LEDChars.A_DIG;
                    case 'b':
                        return LEDChars.B_DIG;
                    case 'C':
                        return LEDChars.C_DIG;
                    case 'c':
                        return LEDChars.LC_DIG;
                    case 'd':
                        return LEDChars.D_DIG;
                    case 'E':
                        return LEDChars.E_DIG;
                    case 'F':
                        return LEDChars.F_DIG;
                    case 'H':
                        return LEDChars.H_DIG;
                    case 'I': //Capital I doesn't have a character, make it look 1
                        return LEDChars.ONE_DIG;
                    case 'L':
                        return LEDChars.L_DIG;
                    case 'n':
                        return LEDChars.N_DIG;
                    case 'P':
                        return LEDChars.P_DIG;
                    case 'r':
                        return LEDChars.R_DIG;
                    case 't':
                        return LEDChars.T_DIG;
                    case 'u':
                        return LEDChars.U_DIG;
                    case 'o':
                        return LEDChars.O_DIG;
                    // A capital 'O' reuses the zero pattern, while a lower-case 'o' has its own
                    // smaller pattern.
                    case 'O':
                        return LEDChars.ZERO_DIG;
                    case '-':
                        return LEDChars.DASH_DIG;
                    case '_':
                        return LEDChars.UNDERSCORE_DIG;
                    default:
                        throw new FormatException(String.Format("Cannot display character '{0}' on LED.", c));
                }
            }

            /// <summary>
            /// Writes character to given digit of the LED display.
            /// </summary>
            /// <param name="digit">Digit of LED display to write to [0, 3].</param>
            /// <param name="code">Character to write to LED display.</param>
            private void WriteToDigit(int digit, LEDChars code)
            {
                // Indexes outside 0 to 3 are ignored without any error, so the caller must keep
                // within four digits.
                switch (digit)
                {
                    case 0:
                        Digit1 = code;
                        return;
                    case 1:
                        Digit2 = code;
                        return;
                    case 2:
                        Digit3 = code;
                        return;
                    case 3:
                        Digit4 = code;
                        return;
                    default:
                        return;
                }
            }
        }
        #endregion // Display Codes
    }
    #endregion // MeterLayout

    #region MeterExtensions
    /// <summary>
    /// Extensions to the object to do common operations relevant for working with echnage protocol.
    /// </summary>
    internal static class MeterExtensions
    {
        /// <summary>
        /// Write an array of <see cref="MeterLayout.LEDDisplayCode"/> to a stream.
        /// </summary>
        /// <param name="bw">Stream to send LED codes to.</param>
        /// <param name="codes">LED codes to send.</param>
        /// <param name="maxLength">Maximum number of codes to send.</param>
        /// <param name="padToMax">If enabled, blanks will be sent for any unused LED Codes so that maxLength codes are sent.</param>
        [System.Diagnostics.DebuggerStepThrough]
        internal static void Write(this BinaryWriter bw, MeterLayout.LEDDisplayCode[] codes, int maxLength, bool padToMax)
        {
            // Both arguments are checked before anything is written, so a null argument never
            // leaves a partial record in the stream.
            if (bw == null)
            {
                throw new NullReferenceException("Null BinaryWriter passed to Write.");
            }

            if (codes == null)
            {
                throw new NullReferenceException("Null LEDDisplayCode[] passed to Write.");
            }

            int i = 0;
            // Each code takes four bytes in the order Digit1 to Digit4. Codes beyond maxLength are
            // dropped, and a null element in the array throws partway through the write.
            for (; i < codes.Length && i < maxLength; ++i)
            {
                bw.Write((byte)codes[i].Digit1);
                bw.Write((byte)codes[i].Digit2);
                bw.Write((byte)codes[i].Digit3);
                bw.Write((byte)codes[i].Digit4);
            }

            if (padToMax)
            {
                // The padding picks up at the index where the copy loop stopped. With three codes
                // and maxLength 5, two padded slots follow the 12 code bytes, so 20 bytes are
                // written in all.
                for (; i < maxLength; ++i)
                {
                    // Each padded slot is four NO_DIG (0xFF) bytes, the same blanks the string
                    // constructor produces.
                    bw.Write((byte)MeterLayout.LEDChars.NO_DIG, 4);
                }
            }
        }
    }
    #endregion // MeterExtensions
}
