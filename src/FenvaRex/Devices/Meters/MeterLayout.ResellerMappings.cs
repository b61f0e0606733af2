/*
 * Builds fixed lookup tables that turn a meter model string into an EMLayout value, with one table
 * per family of model codes. Every key is an "EM8/" or "EM40/" prefix followed by a model code.
 * Lookups must match that text exactly, because each Dictionary uses the default case-sensitive
 * ordinal string comparison. Each method is private and static, creates a new Dictionary on every
 * call, fills it with fixed entries and returns it through IDictionary, so no two calls share an
 * instance. Several different keys can resolve to the same layout.
 */
using System.Collections.Generic;

namespace FenvaRex.Devices.Meters
{
    internal partial class MeterLayout
    {
        /// <summary>
        /// Builds the largest table, which covers the GT codes under both prefixes. Dictionary.Add
        /// throws ArgumentException on a key that is already present, so adding a model string
        /// twice makes the whole method fail at run time instead of overwriting the earlier entry.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateZalbezoTechEMDeviceMappings()
        {
            var zalbezoTechEMDevice = new Dictionary<string, EMLayout>();
            // Most bare model numbers map to the layout with the same number and no suffix, while
            // a suffix in the key picks a suffixed layout. For example, "EM8/GT2" gives Layout_2
            // but "EM8/GT2-14" gives Layout_2_14, so stripping the suffix before a lookup yields a
            // different layout.
            zalbezoTechEMDevice.Add("EM8/GT1", EMLayout.Layout_1);
            zalbezoTechEMDevice.Add("EM8/GT1-120", EMLayout.Layout_1_120);
            zalbezoTechEMDevice.Add("EM8/GT1R", EMLayout.Layout_1R);
            zalbezoTechEMDevice.Add("EM8/GT2", EMLayout.Layout_2);
            zalbezoTechEMDevice.Add("EM8/GT2-14", EMLayout.Layout_2_14);
            zalbezoTechEMDevice.Add("EM8/GT2R", EMLayout.Layout_2R);
            zalbezoTechEMDevice.Add("EM8/GT3", EMLayout.Layout_3);
            zalbezoTechEMDevice.Add("EM8/GT3-AB", EMLayout.Layout_3_AB);
            zalbezoTechEMDevice.Add("EM8/GT3-NE", EMLayout.Layout_3NE);
            zalbezoTechEMDevice.Add("EM8/GT3P", EMLayout.Layout_3P);
            zalbezoTechEMDevice.Add("EM8/GT3PN", EMLayout.Layout_3PN);
            zalbezoTechEMDevice.Add("EM8/GT3P-80", EMLayout.Layout_3P_120); //GT3P-120 /GT3P-80 are the same, map them to Layout_3P_120
            zalbezoTechEMDevice.Add("EM8/GT3P-80-5", EMLayout.Layout_3P_120); //GT3P-120 / GT3P-80-5 are the same, map them to Layout_3P_120
            zalbezoTechEMDevice.Add("EM8/GT3P-120", EMLayout.Layout_3P_120); //GT3P-120 / GT3P-80-5 are the same, map them to Layout_3P_120
            zalbezoTechEMDevice.Add("EM8/GT4", EMLayout.Layout_4);
            zalbezoTechEMDevice.Add("EM8/GT4-120", EMLayout.Layout_4_120);
            // This key has an underscore before 3CT, unlike the hyphens used elsewhere, so a
            // lookup for "EM8/GT4-3CT" finds nothing. The PG table spells its matching key the
            // same way.
            zalbezoTechEMDevice.Add("EM8/GT4_3CT", EMLayout.Layout_4_3CT);
            zalbezoTechEMDevice.Add("EM8/GT4P", EMLayout.Layout_4P);
            zalbezoTechEMDevice.Add("EM8/GT4P-120", EMLayout.Layout_4P_120);
            zalbezoTechEMDevice.Add("EM8/GT4PR", EMLayout.Layout_4PR);
            zalbezoTechEMDevice.Add("EM8/GT5", EMLayout.Layout_5);
            zalbezoTechEMDevice.Add("EM8/GT5-120", EMLayout.Layout_5_120);
            zalbezoTechEMDevice.Add("EM8/GT5-AB", EMLayout.Layout_5_AB);
            zalbezoTechEMDevice.Add("EM8/GT6", EMLayout.Layout_6);
            zalbezoTechEMDevice.Add("EM8/GT6-3CP", EMLayout.Layout_6_3CP);
            zalbezoTechEMDevice.Add("EM8/GT7D", EMLayout.Layout_7D);
            zalbezoTechEMDevice.Add("EM8/GT7-4B", EMLayout.Layout_7_4B);
            zalbezoTechEMDevice.Add("EM8/GT7-15", EMLayout.Layout_7_15);
            zalbezoTechEMDevice.Add("EM8/GT7-3P4C", EMLayout.Layout_7_3P4C);
            // Here the bare number does not map to a plain layout. "EM8/GT8" gives Layout_8G, and
            // "EM40/GT18" and "EM40/GT21" likewise give the G layouts. The D and O letters in the
            // neighbouring keys pick the matching D and O layouts.
            zalbezoTechEMDevice.Add("EM8/GT8", EMLayout.Layout_8G);
            zalbezoTechEMDevice.Add("EM8/GT8D", EMLayout.Layout_8D);
            zalbezoTechEMDevice.Add("EM8/GT8O", EMLayout.Layout_8O);
            // From here on the keys carry the "EM40/" prefix, so "EM8/GT9" is not a key and a
            // lookup must use the prefix exactly as listed for each model.
            zalbezoTechEMDevice.Add("EM40/GT9", EMLayout.Layout_9);
            zalbezoTechEMDevice.Add("EM40/GT9-6CP-120", EMLayout.Layout_9_6CP_120);
            zalbezoTechEMDevice.Add("EM40/GT9-120", EMLayout.Layout_9_120);
            zalbezoTechEMDevice.Add("EM40/GT11", EMLayout.Layout_11);
            zalbezoTechEMDevice.Add("EM40/GT11-J", EMLayout.Layout_11J);
            zalbezoTechEMDevice.Add("EM40/GT13D", EMLayout.Layout_13D);
            zalbezoTechEMDevice.Add("EM40/GT15-80", EMLayout.Layout_15_80);
            zalbezoTechEMDevice.Add("EM40/GT15-80W", EMLayout.Layout_15_80W);
            zalbezoTechEMDevice.Add("EM40/GT15-120", EMLayout.Layout_15_120);
            zalbezoTechEMDevice.Add("EM40/GT17D", EMLayout.Layout_17D);
            zalbezoTechEMDevice.Add("EM40/GT18", EMLayout.Layout_18G);
            zalbezoTechEMDevice.Add("EM40/GT18-100", EMLayout.Layout_18_100);
            zalbezoTechEMDevice.Add("EM40/GT18D", EMLayout.Layout_18D);
            zalbezoTechEMDevice.Add("EM40/GT21", EMLayout.Layout_21G);
            zalbezoTechEMDevice.Add("EM40/GT21D", EMLayout.Layout_21D);
            zalbezoTechEMDevice.Add("EM40/GT21-32", EMLayout.Layout_21_32);
            zalbezoTechEMDevice.Add("EM40/GT22", EMLayout.Layout_22);
            zalbezoTechEMDevice.Add("EM40/GT22-30", EMLayout.Layout_22_30);
            zalbezoTechEMDevice.Add("EM40/GT23-80", EMLayout.Layout_23_80);
            zalbezoTechEMDevice.Add("EM40/GT24", EMLayout.Layout_24);
            zalbezoTechEMDevice.Add("EM40/GT24-60", EMLayout.Layout_24_60);
            zalbezoTechEMDevice.Add("EM40/GT25D", EMLayout.Layout_25D);
            zalbezoTechEMDevice.Add("EM40/GT27-32", EMLayout.Layout_27_32);
            zalbezoTechEMDevice.Add("EM40/GT27-3C", EMLayout.Layout_27_3C);
            zalbezoTechEMDevice.Add("EM40/GT27-3CP", EMLayout.Layout_27_3CP);
            zalbezoTechEMDevice.Add("EM40/GT27-3P", EMLayout.Layout_27_3P);
            zalbezoTechEMDevice.Add("EM40/GT27-3PY", EMLayout.Layout_27_3PY);
            zalbezoTechEMDevice.Add("EM40/GT27-3P-80", EMLayout.Layout_27_3P_80);
            zalbezoTechEMDevice.Add("EM40/GT27-60", EMLayout.Layout_27_60);
            zalbezoTechEMDevice.Add("EM40/GT28", EMLayout.Layout_28);
            zalbezoTechEMDevice.Add("EM40/GT29-32", EMLayout.Layout_29_32);
            zalbezoTechEMDevice.Add("EM40/GT30-3C", EMLayout.Layout_30_3C);
            zalbezoTechEMDevice.Add("EM40/GT30-3P", EMLayout.Layout_30_3P);
            zalbezoTechEMDevice.Add("EM40/GT30-3P-80", EMLayout.Layout_30_3P_120); //120 is more correct compared to 80 as it is no longer a CT/PT device hence it isnt reliant on the smaller range
            zalbezoTechEMDevice.Add("EM40/GT31", EMLayout.Layout_31);
            zalbezoTechEMDevice.Add("EM40/GT33", EMLayout.Layout_33);
            zalbezoTechEMDevice.Add("EM40/GT33-3C", EMLayout.Layout_33_3C);
            zalbezoTechEMDevice.Add("EM40/GT33-3C-2", EMLayout.Layout_33_3C_2);
            zalbezoTechEMDevice.Add("EM40/GT33-3PY", EMLayout.Layout_33_3PY);
            zalbezoTechEMDevice.Add("EM40/GT33-3PY-6A", EMLayout.Layout_33_3PY_6A);
            zalbezoTechEMDevice.Add("EM40/GT33-60S", EMLayout.Layout_33_60S);
            zalbezoTechEMDevice.Add("EM40/GT36-3CP", EMLayout.Layout_36_3CP);
            zalbezoTechEMDevice.Add("EM40/GT40", EMLayout.Layout_40);
            return zalbezoTechEMDevice;
        }

        /// <summary>
        /// Builds the table for SOLROTIA codes. These keys carry no variant letters, yet several
        /// map to lettered layouts, such as "EM8/SOLROTIA7" to Layout_7D and "EM40/SOLROTIA13" to
        /// Layout_13D.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateSraEMDeviceMappings()
        {
            var solrotiaEMDevice = new Dictionary<string, EMLayout>();
            solrotiaEMDevice.Add("EM8/SOLROTIA1", EMLayout.Layout_1);
            // The "-63" keys reuse the "_120" layouts: "EM8/SOLROTIA1-63" gives Layout_1_120, and
            // the 4-63 and 5-63 keys give Layout_4_120 and Layout_5_120. The number in a key is
            // not carried into the layout name, so each pairing can only be read from this table.
            solrotiaEMDevice.Add("EM8/SOLROTIA1-63", EMLayout.Layout_1_120);
            // The bare "2" key maps to Layout_2_14 rather than Layout_2, unlike "EM8/GT2" in the
            // GT table.
            solrotiaEMDevice.Add("EM8/SOLROTIA2", EMLayout.Layout_2_14);
            solrotiaEMDevice.Add("EM8/SOLROTIA3", EMLayout.Layout_3);
            solrotiaEMDevice.Add("EM8/SOLROTIA4", EMLayout.Layout_4);
            solrotiaEMDevice.Add("EM8/SOLROTIA4-63", EMLayout.Layout_4_120);
            solrotiaEMDevice.Add("EM8/SOLROTIA4P", EMLayout.Layout_4P);
            solrotiaEMDevice.Add("EM8/SOLROTIA5", EMLayout.Layout_5);
            solrotiaEMDevice.Add("EM8/SOLROTIA5-63", EMLayout.Layout_5_120);
            solrotiaEMDevice.Add("EM8/SOLROTIA6", EMLayout.Layout_6);
            solrotiaEMDevice.Add("EM8/SOLROTIA7", EMLayout.Layout_7D);
            solrotiaEMDevice.Add("EM8/SOLROTIA8", EMLayout.Layout_8D);
            solrotiaEMDevice.Add("EM40/SOLROTIA13", EMLayout.Layout_13D);
            solrotiaEMDevice.Add("EM40/SOLROTIA17", EMLayout.Layout_17D);
            solrotiaEMDevice.Add("EM40/SOLROTIA18", EMLayout.Layout_18D);
            solrotiaEMDevice.Add("EM40/SOLROTIA21", EMLayout.Layout_21D);
            solrotiaEMDevice.Add("EM40/SOLROTIA25", EMLayout.Layout_25D);
            return solrotiaEMDevice;
        }

        /// <summary>
        /// Returns three EM8 entries whose HM codes 2, 3 and 6 map straight to Layout_2, Layout_3
        /// and Layout_6, so any other HM string is absent from the result.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateRaltatraEMDeviceMappings()
        {
            var RaltatraEMDevice = new Dictionary<string, EMLayout>();
            RaltatraEMDevice.Add("EM8/HM2", EMLayout.Layout_2);
            RaltatraEMDevice.Add("EM8/HM3", EMLayout.Layout_3);
            RaltatraEMDevice.Add("EM8/HM6", EMLayout.Layout_6);
            return RaltatraEMDevice;
        }

        /// <summary>
        /// Returns a table with one entry: "EM8/IT8" maps to Layout_8G, the same value the GT table
        /// gives for "EM8/GT8".
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateItwEMDeviceMappings()
        {
            var cynezaEmDevice = new Dictionary<string, EMLayout>();
            cynezaEmDevice.Add("EM8/IT8", EMLayout.Layout_8G);
            return cynezaEmDevice;
        }

        /// <summary>
        /// Builds the table for OD codes. The three EM8 entries follow the same 2, 3, 6 pattern as
        /// the HM table, and the single EM40 entry reuses Layout_15_80, the layout of
        /// "EM40/GT15-80".
        /// </summary>
        private static IDictionary<string, EMLayout> GeneratePelleTroEMDeviceMappings()
        {
            var pelleTroEMDevice = new Dictionary<string, EMLayout>();
            pelleTroEMDevice.Add("EM8/OD2", EMLayout.Layout_2);
            pelleTroEMDevice.Add("EM8/OD3", EMLayout.Layout_3);
            pelleTroEMDevice.Add("EM8/OD6", EMLayout.Layout_6);
            pelleTroEMDevice.Add("EM40/OD15-80", EMLayout.Layout_15_80);
            return pelleTroEMDevice;
        }

        /// <summary>
        /// Builds the table for PG codes. Most of them share layouts with the GT table, but some
        /// layouts are used by no other table here: Layout_4O, Layout_5T, Layout_6_2F,
        /// Layout_19_32, Layout_22T, Layout_23_32 and Layout_31_32.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateGarbezoEMDeviceMappings()
        {
            var garbezoEmDevice = new Dictionary<string, EMLayout>();
            garbezoEmDevice.Add("EM8/PG1", EMLayout.Layout_1);
            garbezoEmDevice.Add("EM8/PG2", EMLayout.Layout_2);
            garbezoEmDevice.Add("EM8/PG2-14", EMLayout.Layout_2_14);
            garbezoEmDevice.Add("EM8/PG3", EMLayout.Layout_3);
            // Insertion order does not affect lookup results, only the key text does. Here 3PN is
            // added before 3P, the reverse of the GT table, and both tables give the same values
            // for those codes.
            garbezoEmDevice.Add("EM8/PG3PN", EMLayout.Layout_3PN);
            garbezoEmDevice.Add("EM8/PG3P", EMLayout.Layout_3P);
            garbezoEmDevice.Add("EM8/PG4", EMLayout.Layout_4);
            // As in the GT table, this key uses an underscore, so "EM8/PG4_3CT" must be looked up
            // with that exact spelling.
            garbezoEmDevice.Add("EM8/PG4_3CT", EMLayout.Layout_4_3CT);
            garbezoEmDevice.Add("EM8/PG4O", EMLayout.Layout_4O);
            garbezoEmDevice.Add("EM8/PG5T", EMLayout.Layout_5T);
            garbezoEmDevice.Add("EM8/PG6", EMLayout.Layout_6);
            garbezoEmDevice.Add("EM8/PG6-2F", EMLayout.Layout_6_2F);
            garbezoEmDevice.Add("EM8/PG8", EMLayout.Layout_8G);
            garbezoEmDevice.Add("EM40/PG9", EMLayout.Layout_9);
            garbezoEmDevice.Add("EM40/PG11", EMLayout.Layout_11);
            garbezoEmDevice.Add("EM40/PG19-32", EMLayout.Layout_19_32);
            garbezoEmDevice.Add("EM40/PG22T", EMLayout.Layout_22T);
            garbezoEmDevice.Add("EM40/PG23-32", EMLayout.Layout_23_32);
            garbezoEmDevice.Add("EM40/PG27-32", EMLayout.Layout_27_32);
            garbezoEmDevice.Add("EM40/PG31-32", EMLayout.Layout_31_32);
            return garbezoEmDevice;
        }

        /// <summary>
        /// Builds the table for PM codes. Every value also appears in the GT table under the same
        /// model number; for example, "EM40/PM15-120" and "EM40/GT15-120" both give Layout_15_120.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateJalsarixEMDeviceMappings()
        {
            var jalsarixEMDevice = new Dictionary<string, EMLayout>();
            jalsarixEMDevice.Add("EM8/PM1", EMLayout.Layout_1);
            jalsarixEMDevice.Add("EM8/PM2", EMLayout.Layout_2);
            jalsarixEMDevice.Add("EM8/PM3", EMLayout.Layout_3);
            jalsarixEMDevice.Add("EM8/PM6", EMLayout.Layout_6);
            jalsarixEMDevice.Add("EM40/PM15-80", EMLayout.Layout_15_80);
            jalsarixEMDevice.Add("EM40/PM15-120", EMLayout.Layout_15_120);
            jalsarixEMDevice.Add("EM40/PM22", EMLayout.Layout_22);
            return jalsarixEMDevice;
        }

        /// <summary>
        /// As in the SOLROTIA map, the plain "2" model maps to Layout_2_14.
        /// </summary>
        private static IDictionary<string, EMLayout> GenerateDpsEMDeviceMappings()
        {
            // Returns only two EM8 entries, with "EM8/ELMERA4" mapping to Layout_4. There is no
            // EM40 key, so a lookup for any EM40 ELMERA string finds nothing.
            var elmeraEMDevice = new Dictionary<string, EMLayout>();
            elmeraEMDevice.Add("EM8/ELMERA2", EMLayout.Layout_2_14);
            elmeraEMDevice.Add("EM8/ELMERA4", EMLayout.Layout_4);
            return elmeraEMDevice;
        }
    }
}
