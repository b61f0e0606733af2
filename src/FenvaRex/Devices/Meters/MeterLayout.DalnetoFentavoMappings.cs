/*
 * Builds lookup tables that map device strings, each an EM8/ or EM40/ prefix, a slash and a code,
 * to EMLayout values for MeterLayout. Each of the five private static methods returns a new
 * Dictionary filled by a collection initializer, one table per device family. None of them reads
 * or writes shared state, so they can be called in any order and any number of times. Many strings
 * can point to one layout, within a table and across tables: EM8/PVQ1, EM8/RM1, EM8/XM1 and
 * EM8/ST1 all give Layout_1. In every table, EM8 keys go with layouts numbered 1 through 8 and
 * EM40 keys with layouts numbered 9 through 40.
 */
namespace FenvaRex.Devices.Meters
{
    using System.Collections.Generic;

    internal partial class MeterLayout
    {
        /// <summary>
        /// Maps PVQ codes to layouts, and suffixes after the base number select variant layouts, so
        /// "EM40/PVQ27-3PY" gives Layout_27_3PY. A plain "EM40/PVQ27" has no entry at all, so a
        /// lookup of that exact string finds nothing here even though several PVQ27 variants are
        /// listed.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateDalnetoEMDeviceMappings()
        {
            // The collection initializer calls Add for each pair, so a repeated key string would
            // throw ArgumentException every time this method runs; a new entry needs a string not
            // already present. Keys use the default string comparer, which is ordinal and
            // case-sensitive, so "em8/pvq1" would not match "EM8/PVQ1".
            return new Dictionary<string, EMLayout> {
                { "EM8/PVQ1", EMLayout.Layout_1 },
                { "EM8/PVQ1-120", EMLayout.Layout_1_120 },
                { "EM8/PVQ1R", EMLayout.Layout_1R },
                { "EM8/PVQ2", EMLayout.Layout_2 },
                { "EM8/PVQ2-14", EMLayout.Layout_2_14 },
                { "EM8/PVQ2P", EMLayout.Layout_2P },
                { "EM8/PVQ2R", EMLayout.Layout_2R },
                { "EM8/PVQ3", EMLayout.Layout_3 },
                { "EM8/PVQ3-AB", EMLayout.Layout_3_AB },
                { "EM8/PVQ3-NE", EMLayout.Layout_3NE },
                { "EM8/PVQ3P", EMLayout.Layout_3P },
                { "EM8/PVQ3P-80", EMLayout.Layout_3P_120 },
                { "EM8/PVQ3P-80-5", EMLayout.Layout_3P_120 },
                { "EM8/PVQ3P-120", EMLayout.Layout_3P_120 },
                { "EM8/PVQ4", EMLayout.Layout_4 },
                { "EM8/PVQ4-120", EMLayout.Layout_4_120 },
                { "EM8/PVQ4P", EMLayout.Layout_4P },
                { "EM8/PVQ4P-120", EMLayout.Layout_4P_120 },
                { "EM8/PVQ4PR", EMLayout.Layout_4PR },
                { "EM8/PVQ5", EMLayout.Layout_5 },
                { "EM8/PVQ5-120", EMLayout.Layout_5_120 },
                { "EM8/PVQ5-AB", EMLayout.Layout_5_AB },
                { "EM8/PVQ6", EMLayout.Layout_6 },
                { "EM8/PVQ6-3CP", EMLayout.Layout_6_3CP },
                { "EM8/PVQ7D", EMLayout.Layout_7D },
                { "EM8/PVQ7-15", EMLayout.Layout_7_15 },
                { "EM8/PVQ7-3P4C", EMLayout.Layout_7_3P4C },
                { "EM8/PVQ8", EMLayout.Layout_8G },
                { "EM8/PVQ8D", EMLayout.Layout_8D },
                { "EM40/PVQ9", EMLayout.Layout_9 },
                { "EM40/PVQ9-6CP-120", EMLayout.Layout_9_6CP_120 },
                { "EM40/PVQ9-120", EMLayout.Layout_9_120 },
                { "EM40/PVQ11", EMLayout.Layout_11 },
                { "EM40/PVQ11-J", EMLayout.Layout_11J },
                { "EM40/PVQ13D", EMLayout.Layout_13D },
                { "EM40/PVQ15-80", EMLayout.Layout_15_80 },
                { "EM40/PVQ15-80W", EMLayout.Layout_15_80W },
                { "EM40/PVQ15-120", EMLayout.Layout_15_120 },
                { "EM40/PVQ17D", EMLayout.Layout_17D },
                { "EM40/PVQ18", EMLayout.Layout_18G },
                { "EM40/PVQ18-100", EMLayout.Layout_18_100 },
                { "EM40/PVQ18D", EMLayout.Layout_18D },
                { "EM40/PVQ21", EMLayout.Layout_21G },
                { "EM40/PVQ21D", EMLayout.Layout_21D },
                { "EM40/PVQ21-32", EMLayout.Layout_21_32 },
                { "EM40/PVQ22", EMLayout.Layout_22 },
                { "EM40/PVQ22-30", EMLayout.Layout_22_30 },
                { "EM40/PVQ23-80", EMLayout.Layout_23_80 },
                { "EM40/PVQ24", EMLayout.Layout_24 },
                { "EM40/PVQ24-60", EMLayout.Layout_24_60 },
                { "EM40/PVQ25D", EMLayout.Layout_25D },
                { "EM40/PVQ27-32", EMLayout.Layout_27_32 },
                { "EM40/PVQ27-3C", EMLayout.Layout_27_3C },
                { "EM40/PVQ27-3CP", EMLayout.Layout_27_3CP },
                { "EM40/PVQ27-3P", EMLayout.Layout_27_3P },
                { "EM40/PVQ27-3PY", EMLayout.Layout_27_3PY },
                { "EM40/PVQ27-6CM", EMLayout.Layout_27_6CM },
                { "EM40/PVQ27-3P-80", EMLayout.Layout_27_3P_80 },
                { "EM40/PVQ27-60", EMLayout.Layout_27_60 },
                { "EM40/PVQ28", EMLayout.Layout_28 },
                { "EM40/PVQ29-32", EMLayout.Layout_29_32 },
                { "EM40/PVQ30-3C", EMLayout.Layout_30_3C },
                { "EM40/PVQ30-3P", EMLayout.Layout_30_3P },
                { "EM40/PVQ30-3P-80", EMLayout.Layout_30_3P_120 },
                { "EM40/PVQ31", EMLayout.Layout_31 },
                { "EM40/PVQ33", EMLayout.Layout_33 },
                { "EM40/PVQ33-3C", EMLayout.Layout_33_3C },
                { "EM40/PVQ33-3C-2", EMLayout.Layout_33_3C_2 },
                { "EM40/PVQ33-3PY", EMLayout.Layout_33_3PY },
                { "EM40/PVQ33-3PY-6A", EMLayout.Layout_33_3PY_6A },
                { "EM40/PVQ33-60S", EMLayout.Layout_33_60S },
                { "EM40/PVQ36-3CP", EMLayout.Layout_36_3CP },
                { "EM40/PVQ40", EMLayout.Layout_40 }
            };
        }

        /// <summary>
        /// Covers RM codes for only a few layout numbers, namely 1, 2, 3 and 6 under EM8 and 22 and
        /// 28 under EM40. A string such as "EM8/RM4" therefore has no entry, even though Layout_4
        /// exists and is reached through the PVQ and XM tables.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateQuavavanEMDeviceMappings()
        {
            // Each call allocates a separate instance, so a caller that adds to or removes from
            // the returned IDictionary changes only its own copy and not the result of later
            // calls.
            return new Dictionary<string, EMLayout> {
                { "EM8/RM1", EMLayout.Layout_1 },
                { "EM8/RM2", EMLayout.Layout_2 },
                { "EM8/RM3", EMLayout.Layout_3 },
                { "EM8/RM6", EMLayout.Layout_6 },
                { "EM40/RM22", EMLayout.Layout_22 },
                { "EM40/RM28", EMLayout.Layout_28 }
            };
        }

        /// <summary>
        /// Maps BSO codes onto layouts the other tables also use: "EM40/BSO33-3PY" gives
        /// Layout_33_3PY, the same value that "EM40/PVQ33-3PY" and "EM40/XM33-3PY" give, so a
        /// device found through this table shares its layout with those newer entries.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateLegacyFentavoEMDeviceMappings()
        {
            // Only four strings are listed, two under EM8 and two under EM40; any other BSO code
            // finds no entry in this table.
            return new Dictionary<string, EMLayout> {
                { "EM8/BSO3", EMLayout.Layout_3 },
                { "EM8/BSO6", EMLayout.Layout_6 },
                { "EM40/BSO33", EMLayout.Layout_33 },
                { "EM40/BSO33-3PY", EMLayout.Layout_33_3PY }
            };
        }

        /// <summary>
        /// Mirrors the PVQ table entry for entry, with XM in place of PVQ, in the same order and
        /// with the same layouts; "EM40/XM18" and "EM40/PVQ18" both give Layout_18G. Where a base
        /// code has a D variant, the plain code maps to the G layout and the D code to the D
        /// layout, so "EM8/XM8" gives Layout_8G and "EM8/XM8D" gives Layout_8D.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateFentavoEMDeviceMappings()
        {
            // Keys are matched whole, slash and suffix included; nothing here trims, splits or
            // matches by prefix, so "EM8/XM3P-80-5" needs its own entry to be found.
            return new Dictionary<string, EMLayout> {
                { "EM8/XM1", EMLayout.Layout_1 },
                { "EM8/XM1-120", EMLayout.Layout_1_120 },
                { "EM8/XM1R", EMLayout.Layout_1R },
                { "EM8/XM2", EMLayout.Layout_2 },
                { "EM8/XM2-14", EMLayout.Layout_2_14 },
                { "EM8/XM2P", EMLayout.Layout_2P },
                { "EM8/XM2R", EMLayout.Layout_2R },
                { "EM8/XM3", EMLayout.Layout_3 },
                { "EM8/XM3-AB", EMLayout.Layout_3_AB },
                { "EM8/XM3-NE", EMLayout.Layout_3NE },
                { "EM8/XM3P", EMLayout.Layout_3P },
                { "EM8/XM3P-80", EMLayout.Layout_3P_120 },
                { "EM8/XM3P-80-5", EMLayout.Layout_3P_120 },
                { "EM8/XM3P-120", EMLayout.Layout_3P_120 },
                { "EM8/XM4", EMLayout.Layout_4 },
                { "EM8/XM4-120", EMLayout.Layout_4_120 },
                { "EM8/XM4P", EMLayout.Layout_4P },
                { "EM8/XM4P-120", EMLayout.Layout_4P_120 },
                { "EM8/XM4PR", EMLayout.Layout_4PR },
                { "EM8/XM5", EMLayout.Layout_5 },
                { "EM8/XM5-120", EMLayout.Layout_5_120 },
                { "EM8/XM5-AB", EMLayout.Layout_5_AB },
                { "EM8/XM6", EMLayout.Layout_6 },
                { "EM8/XM6-3CP", EMLayout.Layout_6_3CP },
                { "EM8/XM7D", EMLayout.Layout_7D },
                { "EM8/XM7-15", EMLayout.Layout_7_15 },
                { "EM8/XM7-3P4C", EMLayout.Layout_7_3P4C },
                { "EM8/XM8", EMLayout.Layout_8G },
                { "EM8/XM8D", EMLayout.Layout_8D },
                { "EM40/XM9", EMLayout.Layout_9 },
                { "EM40/XM9-6CP-120", EMLayout.Layout_9_6CP_120 },
                { "EM40/XM9-120", EMLayout.Layout_9_120 },
                { "EM40/XM11", EMLayout.Layout_11 },
                { "EM40/XM11-J", EMLayout.Layout_11J },
                { "EM40/XM13D", EMLayout.Layout_13D },
                { "EM40/XM15-80", EMLayout.Layout_15_80 },
                { "EM40/XM15-80W", EMLayout.Layout_15_80W },
                { "EM40/XM15-120", EMLayout.Layout_15_120 },
                { "EM40/XM17D", EMLayout.Layout_17D },
                { "EM40/XM18", EMLayout.Layout_18G },
                { "EM40/XM18-100", EMLayout.Layout_18_100 },
                { "EM40/XM18D", EMLayout.Layout_18D },
                { "EM40/XM21", EMLayout.Layout_21G },
                { "EM40/XM21D", EMLayout.Layout_21D },
                { "EM40/XM21-32", EMLayout.Layout_21_32 },
                { "EM40/XM22", EMLayout.Layout_22 },
                { "EM40/XM22-30", EMLayout.Layout_22_30 },
                { "EM40/XM23-80", EMLayout.Layout_23_80 },
                { "EM40/XM24", EMLayout.Layout_24 },
                { "EM40/XM24-60", EMLayout.Layout_24_60 },
                { "EM40/XM25D", EMLayout.Layout_25D },
                { "EM40/XM27-32", EMLayout.Layout_27_32 },
                { "EM40/XM27-3C", EMLayout.Layout_27_3C },
                { "EM40/XM27-3CP", EMLayout.Layout_27_3CP },
                { "EM40/XM27-3P", EMLayout.Layout_27_3P },
                { "EM40/XM27-3PY", EMLayout.Layout_27_3PY },
                { "EM40/XM27-6CM", EMLayout.Layout_27_6CM },
                { "EM40/XM27-3P-80", EMLayout.Layout_27_3P_80 },
                { "EM40/XM27-60", EMLayout.Layout_27_60 },
                { "EM40/XM28", EMLayout.Layout_28 },
                { "EM40/XM29-32", EMLayout.Layout_29_32 },
                { "EM40/XM30-3C", EMLayout.Layout_30_3C },
                { "EM40/XM30-3P", EMLayout.Layout_30_3P },
                { "EM40/XM30-3P-80", EMLayout.Layout_30_3P_120 },
                { "EM40/XM31", EMLayout.Layout_31 },
                { "EM40/XM33", EMLayout.Layout_33 },
                { "EM40/XM33-3C", EMLayout.Layout_33_3C },
                { "EM40/XM33-3C-2", EMLayout.Layout_33_3C_2 },
                { "EM40/XM33-3PY", EMLayout.Layout_33_3PY },
                { "EM40/XM33-3PY-6A", EMLayout.Layout_33_3PY_6A },
                { "EM40/XM33-60S", EMLayout.Layout_33_60S },
                { "EM40/XM36-3CP", EMLayout.Layout_36_3CP },
                { "EM40/XM40", EMLayout.Layout_40 }
            };
        }

        /// <summary>
        /// Lists ST codes only under the EM8 prefix, for the same four layout numbers the RM table
        /// uses there: 1, 2, 3 and 6.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateSTEMDeviceMappings()
        {
            // No EM40 string appears in this table, so any "EM40/ST" code finds no entry here.
            return new Dictionary<string, EMLayout> {
                { "EM8/ST1", EMLayout.Layout_1 },
                { "EM8/ST2", EMLayout.Layout_2 },
                { "EM8/ST3", EMLayout.Layout_3 },
                { "EM8/ST6", EMLayout.Layout_6 }
            };
        }
    }
}
