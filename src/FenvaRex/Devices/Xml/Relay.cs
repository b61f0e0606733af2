/*
 * A serializable record of one relay's number, names, state, mode and hold, with
 * GetComparableValues building the same kind of keyed Sensor.AttributeValue dictionary as Outlet.
 * XmlExtensions adds two helpers for such dictionaries: SetValue replaces the value of an existing
 * key, and AddOrSetValue also creates missing entries.
 */
using System;
using System.Collections.Generic;
using DorteVel;

namespace FenvaRex.Devices.Xml {
	[Serializable()]
	internal class Relay : IIndexable<Int32> {

		/// <summary>
		/// UseFriendlyForComparable is not set here and stays false, so display names default to
		/// the "Relay {Num}" form.
		/// </summary>
		public Relay() {
			Num = 0;
			Name = "";
			Label = "";
			Status = RelayState.Deenergized;
			Mode = RelayMode.Control;
			Hold = RelayHold.Released;
			EnergizedName = "Energized";
			DeenergizedName = "De-energized";
		}

		public Boolean UseFriendlyForComparable { get; set; }
		public Int32 Num { get; set; }
		public String Name { get; set; }
		public String Label { get; set; }
		public RelayState Status { get; set; }
		public RelayMode Mode { get; set; }
		public RelayHold Hold { get; set; }
		public String EnergizedName { get; set; }
		public String DeenergizedName { get; set; }

		public Dictionary<String, Sensor.AttributeValue> GetComparableValues() {
			Dictionary<String, Sensor.AttributeValue> retValue = new Dictionary<String, Sensor.AttributeValue>();
			// For example, with Num 2 and the friendly flag off, the entries read "Relay 2 Mode",
			// "Relay 2 Hold" and so on.
			String ownName = UseFriendlyForComparable ? Name : String.Format("Relay {0}", Num);

			Sensor.AttributeValue av = new Sensor.AttributeValue();

			av.KeyValue = "num";
			av.NiceName = "Relay Number";
			av.Value = Convert.ToString(this.Num, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "name";
			av.NiceName = String.Format("{0} Name", ownName);
			av.Value = this.Name;
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "label";
			av.NiceName = String.Format("{0} Label", ownName);
			av.Value = this.Label;
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "status";
			av.NiceName = String.Format("{0} Status", ownName);
			// This is the enum member name ("Energized" or "Deenergized"), not the text held in
			// EnergizedName or DeenergizedName.
			av.Value = this.Status.ToString();
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "mode";
			av.NiceName = String.Format("{0} Mode", ownName);
			av.Value = this.Mode.ToString();
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "hold";
			av.NiceName = String.Format("{0} Hold", ownName);
			av.Value = this.Hold.ToString();
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "energized-name";
			av.NiceName = String.Format("{0} Energized Name", ownName);
			av.Value = this.EnergizedName;
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "deenergized-name";
			av.NiceName = String.Format("{0} De-energized Name", ownName);
			av.Value = this.DeenergizedName;
			retValue.Add(av.KeyValue, av);
			return retValue;
		}

		#region IIndexable<int> Members

		/// <summary>
		/// The relay number doubles as its index, as in Outlet.
		/// </summary>
		public int Index {
			get { return Num; }
		}

		public enum RelayState {
			Energized,
			Deenergized
		}

		public enum RelayMode {
			Control,
			Latching,
			Alarm,
			Manual,
			Unknown
		}

		public enum RelayHold {
			Released,
			Forced
		}
		#endregion
	}

	/// <summary>
	/// Extension methods for the Xml-related classes
	/// </summary>
	internal static class XmlExtensions {

		/// <summary>
		/// Adds or sets a value.
		/// </summary>
		/// <param name="dict">The dictionary.</param>
		/// <param name="key">The key.</param>
		/// <param name="newValue">The new value.</param>
		public static void AddOrSetValue(this IDictionary<String, Sensor.AttributeValue> dict, String key, String newValue) {
			// An existing key keeps its display name and only its value changes; a new key takes
			// its display name from GDevice.Factory.NiceNamesDictionary, or the key itself when no
			// entry is found there.
			if (dict.ContainsKey(key)) {
				dict.SetValue(key, newValue);
			} else {
				Sensor.AttributeValue attribute = new Sensor.AttributeValue();
				attribute.KeyValue = key;
				if (GDevice.Factory.NiceNamesDictionary.ContainsKey(key)) {
					attribute.NiceName = GDevice.Factory.NiceNamesDictionary[key];
				} else {
					attribute.NiceName = key;
				}
				attribute.Value = newValue;
				dict.Add(key, attribute);
			}
		}

		/// <summary>
		/// Sets the value within the current dictionary
		/// </summary>
		/// <param name="dict">The dictionary.</param>
		/// <param name="key">The key.</param>
		/// <param name="newValue">The new value.</param>
		public static void SetValue(this IDictionary<String, Sensor.AttributeValue> dict, String key, String newValue) {
			if (!dict.ContainsKey(key)) {
				// Only existing entries are updated; AddOrSetValue checks for the key first so it
				// never reaches this throw.
				throw new KeyNotFoundException(String.Format("Unknown key: '{0}'.", key));
			}

			// The entry is read, changed and stored back under the same key, so the update is kept
			// in the dictionary even if AttributeValue is a value type.
			Sensor.AttributeValue tmp = dict[key];
			tmp.Value = newValue;
			dict[key] = tmp;
		}
	}
}
