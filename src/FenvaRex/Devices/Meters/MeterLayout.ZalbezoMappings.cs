/*
 * Builds four lookup tables that turn a device key of the form "prefix/model" into an EMLayout
 * value. Each table comes from its own private static method, which fills a new Dictionary with
 * Add calls and returns it as IDictionary. Keys use the prefixes DM16, DM48, EM8 or EM40. Several
 * keys can point to the same layout, but within one table a key may appear only once. Because each
 * method builds a fresh dictionary, the methods share no state and can be called in any order.
 */
using System.Collections.Generic;

namespace FenvaRex.Devices.Meters {
	partial class MeterLayout {

		/// <summary>
		/// Maps the DM16 and DM48 keys, whose models start with "GDM", to layouts. Dictionary.Add
		/// throws ArgumentException on a repeated key, so a new entry that copies an existing key
		/// anywhere in this method makes the whole call throw rather than overwrite.
		/// </summary>
		private static IDictionary<string, EMLayout> GenerateDMDeviceMappings() {
			// The default comparer is ordinal and case-sensitive, so a lookup must match the key
			// text exactly; for example "dm16/gdm1" would not find the "DM16/GDM1" entry.
			var result = new Dictionary<string, EMLayout>();

			result.Add("DM16/GDM1",			EMLayout.Layout_1);
			result.Add("DM16/GDM1-120",		EMLayout.Layout_1_120);
			result.Add("DM16/GDM1R",		EMLayout.Layout_1R);
			result.Add("DM16/GDM2",			EMLayout.Layout_2);
			result.Add("DM16/GDM2-14",		EMLayout.Layout_2_14);
			result.Add("DM16/GDM2P",		EMLayout.Layout_2P);
			result.Add("DM16/GDM2R",		EMLayout.Layout_2R);
			result.Add("DM16/GDM3",			EMLayout.Layout_3);
			result.Add("DM16/GDM3-AB",		EMLayout.Layout_3_AB);
			result.Add("DM16/GDM3-NE",		EMLayout.Layout_3NE);
			result.Add("DM16/GDM3P",		EMLayout.Layout_3P);
			result.Add("DM16/GDM3PN",		EMLayout.Layout_3PN);
			result.Add("DM16/GDM3P-120",	EMLayout.Layout_3P_120);
			result.Add("DM16/GDM4",			EMLayout.Layout_4);
			result.Add("DM16/GDM4P-120",	EMLayout.Layout_4P_120);
			result.Add("DM16/GDM4_3CT",		EMLayout.Layout_4_3CT);
			result.Add("DM16/GDM4PR",		EMLayout.Layout_4PR);
			result.Add("DM16/GDM5",			EMLayout.Layout_5);
			result.Add("DM16/GDM5-AB",		EMLayout.Layout_5_AB);
			result.Add("DM16/GDM6",			EMLayout.Layout_6);
			result.Add("DM16/GDM6-3CP",		EMLayout.Layout_6_3CP);
			result.Add("DM16/GDM7-15",		EMLayout.Layout_7_15);
			result.Add("DM16/GDM7-4B",		EMLayout.Layout_7_4B);
			result.Add("DM16/GDM8",			EMLayout.Layout_8G);
			result.Add("DM16/GDM8O",		EMLayout.Layout_8O);
			result.Add("DM16/GDM9",			EMLayout.Layout_9);
			result.Add("DM16/GDM9-6CP-120",	EMLayout.Layout_9_6CP_120);
			result.Add("DM16/GDM9-120",		EMLayout.Layout_9_120);
			result.Add("DM16/GDM11",		EMLayout.Layout_11);
			result.Add("DM16/GDM11-J", EMLayout.Layout_11J);
			result.Add("DM16/GDM15-80",		EMLayout.Layout_15_80);
			result.Add("DM16/GDM15-80W",	EMLayout.Layout_15_80W);
			result.Add("DM16/GDM15-120",	EMLayout.Layout_15_120);
			result.Add("DM16/GDM16",		EMLayout.Layout_16);
			// The FACTORY key maps to the same Layout_16 value as "DM16/GDM16". Values may repeat
			// freely; only keys must be unique.
			result.Add("DM16/GDM16-FACTORY",EMLayout.Layout_16);

			result.Add("DM48/GDM18",		EMLayout.Layout_18G);
			result.Add("DM48/GDM18-100",	EMLayout.Layout_18_100);
			result.Add("DM48/GDM21",		EMLayout.Layout_21G);
			result.Add("DM48/GDM21-32",		EMLayout.Layout_21_32);
			result.Add("DM48/GDM22",		EMLayout.Layout_22);
			result.Add("DM48/GDM22-30",		EMLayout.Layout_22_30);
			result.Add("DM48/GDM23-32",		EMLayout.Layout_23_32);
			result.Add("DM48/GDM23-80",		EMLayout.Layout_23_80);
			result.Add("DM48/GDM24",		EMLayout.Layout_24);
			result.Add("DM48/GDM24-60",		EMLayout.Layout_24_60);
			result.Add("DM48/GDM27-32",		EMLayout.Layout_27_32);
			result.Add("DM48/GDM27-3C",		EMLayout.Layout_27_3C);
			result.Add("DM48/GDM27-3CP",	EMLayout.Layout_27_3CP);
			result.Add("DM48/GDM27-3P",		EMLayout.Layout_27_3P);
			result.Add("DM48/GDM27-3PY",	EMLayout.Layout_27_3PY);
			result.Add("DM48/GDM27-3P-80",	EMLayout.Layout_27_3P_80);
			result.Add("DM48/GDM27-6CM",	EMLayout.Layout_27_6CM);
			result.Add("DM48/GDM27-60",		EMLayout.Layout_27_60);
			result.Add("DM48/GDM28",		EMLayout.Layout_28);
			result.Add("DM48/GDM29-32",		EMLayout.Layout_29_32);
			result.Add("DM48/GDM30-3C",		EMLayout.Layout_30_3C);
			result.Add("DM48/GDM30-3P",		EMLayout.Layout_30_3P);
			result.Add("DM48/GDM30-3P-80",	EMLayout.Layout_30_3P_120);
			result.Add("DM48/GDM31",		EMLayout.Layout_31);
			result.Add("DM48/GDM33",		EMLayout.Layout_33);
			result.Add("DM48/GDM33-3C",		EMLayout.Layout_33_3C);
			result.Add("DM48/GDM33-3C-2",	EMLayout.Layout_33_3C_2);
			result.Add("DM48/GDM33-3PY",	EMLayout.Layout_33_3PY);
			result.Add("DM48/GDM33-3PY-6A",	EMLayout.Layout_33_3PY_6A);
			result.Add("DM48/GDM33-60S",	EMLayout.Layout_33_60S);
			result.Add("DM48/GDM36-3CP",	EMLayout.Layout_36_3CP);
			result.Add("DM48/GDM48",		EMLayout.Layout_48);
			// As with the DM16 factory key, this entry shares Layout_48 with "DM48/GDM48".
			result.Add("DM48/GDM48-FACTORY", EMLayout.Layout_48);

			      // M16
			result.Add("DM16/GDM4-120", EMLayout.Layout_4_120);
			// These DM16 keys sit apart from the first DM16 block, but lookups do not depend on
			// where an entry is added. They must still differ from every earlier key: "DM16/GDM4P"
			// is distinct from "DM16/GDM4P-120" and "DM16/GDM4PR".
			result.Add("DM16/GDM4P", EMLayout.Layout_4P);
			result.Add("DM16/GDM5-120", EMLayout.Layout_5_120);
			result.Add("DM16/GDM7D", EMLayout.Layout_7D);
			result.Add("DM16/GDM8D", EMLayout.Layout_8D);

				  // M48
			result.Add("DM48/GDM13D",		EMLayout.Layout_13D);
			// These DM48 keys end in "D". They live in the same table as the earlier DM48 block,
			// so the same uniqueness rule applies across both groups.
			result.Add("DM48/GDM17D",		EMLayout.Layout_17D);
			result.Add("DM48/GDM18D",		EMLayout.Layout_18D);
			result.Add("DM48/GDM21D",		EMLayout.Layout_21D);
			result.Add("DM48/GDM25D",		EMLayout.Layout_25D);

			// The caller gets a mutable dictionary, but changes to it affect only that instance,
			// because each call builds a new one.
			return result;
		}
		/// <summary>
		/// Maps the EM8 and EM40 keys, whose models start with "GM", to layouts. Many models here
		/// match the DM table with "GM" in place of "GDM" and return the same value. For example,
		/// "EM8/GM2-14" and "DM16/GDM2-14" both give Layout_2_14. The EM8 prefix covers models up
		/// to GM8O, and EM40 covers GM9 onward.
		/// </summary>
		private static IDictionary<string, EMLayout> GenerateZalbezoEMDeviceMappings() {
			var result = new Dictionary<string, EMLayout>();

			result.Add("EM8/GM1",			EMLayout.Layout_1);
			result.Add("EM8/GM1-120",		EMLayout.Layout_1_120);
			result.Add("EM8/GM1R",			EMLayout.Layout_1R);
			result.Add("EM8/GM2",			EMLayout.Layout_2);
			result.Add("EM8/GM2-14",		EMLayout.Layout_2_14);
			result.Add("EM8/GM2P",			EMLayout.Layout_2P);
			result.Add("EM8/GM2R",			EMLayout.Layout_2R);
			result.Add("EM8/GM3",			EMLayout.Layout_3);
			result.Add("EM8/GM3-AB",		EMLayout.Layout_3_AB);
			result.Add("EM8/GM3-NE",		EMLayout.Layout_3NE);
			result.Add("EM8/GM3P",			EMLayout.Layout_3P);
			result.Add("EM8/GM3PN",			EMLayout.Layout_3PN);
			// Three keys, "EM8/GM3P-80", "EM8/GM3P-80-5" and "EM8/GM3P-120", all resolve to
			// Layout_3P_120.
			result.Add("EM8/GM3P-80",		EMLayout.Layout_3P_120);
			result.Add("EM8/GM3P-80-5",		EMLayout.Layout_3P_120);
			result.Add("EM8/GM3P-120",		EMLayout.Layout_3P_120);
			result.Add("EM8/GM4",			EMLayout.Layout_4);
			result.Add("EM8/GM4-120",		EMLayout.Layout_4_120);
			result.Add("EM8/GM4_3CT",		EMLayout.Layout_4_3CT);
			result.Add("EM8/GM4P",			EMLayout.Layout_4P);
			result.Add("EM8/GM4P-120",		EMLayout.Layout_4P_120);
			result.Add("EM8/GM4PR",			EMLayout.Layout_4PR);
			result.Add("EM8/GM5",			EMLayout.Layout_5);
			result.Add("EM8/GM5-120",		EMLayout.Layout_5_120);
			result.Add("EM8/GM5-AB",		EMLayout.Layout_5_AB);
			result.Add("EM8/GM6",			EMLayout.Layout_6);
			result.Add("EM8/GM6-3CP",		EMLayout.Layout_6_3CP);
			result.Add("EM8/GM7D",			EMLayout.Layout_7D);
			result.Add("EM8/GM7-4B",		EMLayout.Layout_7_4B);
			result.Add("EM8/GM7-15",		EMLayout.Layout_7_15);
			result.Add("EM8/GM7-3P4C",		EMLayout.Layout_7_3P4C);
			result.Add("EM8/GM8",			EMLayout.Layout_8G);
			result.Add("EM8/GM8D",			EMLayout.Layout_8D);
			result.Add("EM8/GM8O",			EMLayout.Layout_8O);
			result.Add("EM40/GM9",			EMLayout.Layout_9);
			result.Add("EM40/GM9-6CP-120",	EMLayout.Layout_9_6CP_120);
			result.Add("EM40/GM9-120",		EMLayout.Layout_9_120);
			result.Add("EM40/GM11",			EMLayout.Layout_11);
			result.Add("EM40/GM11-J",		EMLayout.Layout_11J);
			result.Add("EM40/GM13D",		EMLayout.Layout_13D);
			result.Add("EM40/GM15-80",		EMLayout.Layout_15_80);
			result.Add("EM40/GM15-80W",		EMLayout.Layout_15_80W);
			result.Add("EM40/GM15-120",		EMLayout.Layout_15_120);
			result.Add("EM40/GM17D",		EMLayout.Layout_17D);
			result.Add("EM40/GM18",			EMLayout.Layout_18G);
			result.Add("EM40/GM18-100",		EMLayout.Layout_18_100);
			result.Add("EM40/GM18D",		EMLayout.Layout_18D);
			result.Add("EM40/GM21",			EMLayout.Layout_21G);
			result.Add("EM40/GM21D",		EMLayout.Layout_21D);
			result.Add("EM40/GM21-32",		EMLayout.Layout_21_32);
			result.Add("EM40/GM22",			EMLayout.Layout_22);
			result.Add("EM40/GM22-30",		EMLayout.Layout_22_30);
			result.Add("EM40/GM23-80",		EMLayout.Layout_23_80);
			result.Add("EM40/GM24",			EMLayout.Layout_24);
			result.Add("EM40/GM24-60",		EMLayout.Layout_24_60);
			result.Add("EM40/GM25D",		EMLayout.Layout_25D);
			result.Add("EM40/GM27-32",		EMLayout.Layout_27_32);
			result.Add("EM40/GM27-3C",		EMLayout.Layout_27_3C);
			result.Add("EM40/GM27-3CP",		EMLayout.Layout_27_3CP);
			result.Add("EM40/GM27-3P",		EMLayout.Layout_27_3P);
			result.Add("EM40/GM27-3PY",		EMLayout.Layout_27_3PY);
			result.Add("EM40/GM27-6CM",		EMLayout.Layout_27_6CM);
			result.Add("EM40/GM27-3P-80",	EMLayout.Layout_27_3P_80);
			result.Add("EM40/GM27-60",		EMLayout.Layout_27_60);
			result.Add("EM40/GM28",			EMLayout.Layout_28);
			result.Add("EM40/GM29-32",		EMLayout.Layout_29_32);
			result.Add("EM40/GM30-3C",		EMLayout.Layout_30_3C);
			result.Add("EM40/GM30-3P",		EMLayout.Layout_30_3P);
			result.Add("EM40/GM30-3P-80",	EMLayout.Layout_30_3P_120);
			result.Add("EM40/GM31",			EMLayout.Layout_31);
			result.Add("EM40/GM33",			EMLayout.Layout_33);
			result.Add("EM40/GM33-3C",		EMLayout.Layout_33_3C);
			result.Add("EM40/GM33-3C-2",	EMLayout.Layout_33_3C_2);
			result.Add("EM40/GM33-3PY",		EMLayout.Layout_33_3PY);
			result.Add("EM40/GM33-3PY-6A",	EMLayout.Layout_33_3PY_6A);
			result.Add("EM40/GM33-60S",		EMLayout.Layout_33_60S);
			result.Add("EM40/GM36-3CP",		EMLayout.Layout_36_3CP);
			// "EM40/GM40" gives Layout_40, the same value the demo table returns for "EM40/DM40".
			result.Add("EM40/GM40",			EMLayout.Layout_40);
			
			// Each call returns a freshly filled table that is not shared with other callers.
			return result;
		}
		/// <summary>
		/// Maps eight "CPI" model keys under the EM8 and EM40 prefixes. Every value here also
		/// appears in the Zalbezo table, for example "EM8/CPI8" gives Layout_8G, as "EM8/GM8" does.
		/// </summary>
		private static IDictionary<string, EMLayout> GenerateSollenoEMDeviceMappings() {
			var result = new Dictionary<string, EMLayout>();

			result.Add("EM8/CPI1", EMLayout.Layout_1);
			result.Add("EM8/CPI2", EMLayout.Layout_2);
			result.Add("EM8/CPI3", EMLayout.Layout_3);
			result.Add("EM8/CPI6", EMLayout.Layout_6);
			result.Add("EM8/CPI8", EMLayout.Layout_8G);
			result.Add("EM40/CPI15-80", EMLayout.Layout_15_80);
			result.Add("EM40/CPI15-120", EMLayout.Layout_15_120);
			result.Add("EM40/CPI22", EMLayout.Layout_22);
			// Returns a new dictionary on each call, like the other generators.
			return result;
		}
		/// <summary>
		/// Holds only two demo keys. "EM8/DM8" gives Layout_8G and "EM40/DM40" gives Layout_40.
		/// Each generator fills its own dictionary, so a key string could appear in two methods
		/// without Add throwing.
		/// </summary>
		private static IDictionary<string, EMLayout> GenerateDemoEMDeviceMappings() {
			var result = new Dictionary<string, EMLayout>();

			result.Add("EM8/DM8",		EMLayout.Layout_8G);
			result.Add("EM40/DM40",		EMLayout.Layout_40);

			// Each call returns a new dictionary, so the caller owns this instance.
			return result;
		}
	}
}
