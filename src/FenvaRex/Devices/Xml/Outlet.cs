/*
 * A serializable record of one outlet's readings, switching settings, power-on action and
 * calibration gains. GetComparableValues flattens these into a dictionary of
 * Sensor.AttributeValue. Each entry pairs a fixed key with a display name and a text value, and
 * the display names are prefixed by either the outlet's Name or "Outlet {Num}". Index returns Num,
 * so outlets are addressed by their number through IIndexable<Int32>.
 */
using System;
using System.Collections.Generic;
using DorteVel;

namespace FenvaRex.Devices.Xml {
	[Serializable()]
	internal class Outlet : IIndexable<Int32> {

		public enum OutletState { On, Off, Delay, Unknown }
		/// <summary>
		/// Each member's value is the character code of a digit, so casting it to char gives that
		/// digit; for example, (char)POAState.On is '2'.
		/// </summary>
		public enum POAState { On = (Int32)'2', Off = (Int32)'1', Last = (Int32)'4' }

		/// <summary>
		/// Every property gets a defined starting value: empty strings, zero readings and delays,
		/// Off for all three states, Last for the power-on action, and -1 for every gain.
		/// </summary>
		public Outlet() {
			UseFriendlyForComparable = false;
			Num = 0;
			Name = "";
			Url = "";
			Volts = 0;
			Amps = 0;
			KWh = 0;
			Watts = 0;
			Status = OutletState.Off;
			Feedback = OutletState.Off;
			Pending = OutletState.Off;
			PowerOnDelay = 0;
			PowerDownDelay = 0;
			RebootDelay = 0;
			RebootDuration = 0;
			Group = "";
			PoaState = POAState.Last;
			PoaDelay = 0;
			// A fresh outlet therefore reports each gain as "-1.0000" from GetComparableValues
			// until the gain is set.
			VoltsRmsGain = -1;
			VoltsInstGain = -1;
			Amps60HzGain = -1;
			Amps50HzGain = -1;
			Power60HzGain = -1;
			Power50HzGain = -1;
		}

		public Boolean UseFriendlyForComparable { get; set; }
		public Int32 Num { get; set; }
		public String Name { get; set; }
		public String Url { get; set; }
		public Double Volts { get; set; }
		public Double Amps { get; set; }
		public Double KWh { get; set; }
		public Int32 Watts { get; set; }
		public OutletState Status { get; set; }
		public OutletState Feedback { get; set; }
		public OutletState Pending { get; set; }
		public Int32 PowerOnDelay { get; set; }
		public Int32 PowerDownDelay { get; set; }
		public Int32 RebootDelay { get; set; }
		public Int32 RebootDuration { get; set; }
		public String Group { get; set; }
		public POAState PoaState { get; set; }
		public Int32 PoaDelay { get; set; }
		public Double VoltsRmsGain { get; set; }
		public Double VoltsInstGain { get; set; }
		public Double Amps60HzGain { get; set; }
		public Double Amps50HzGain { get; set; }
		public Double Power60HzGain { get; set; }
		public Double Power50HzGain { get; set; }

		public Dictionary<String, Sensor.AttributeValue> GetComparableValues() {
			Dictionary<String, Sensor.AttributeValue> retValue = new Dictionary<String, Sensor.AttributeValue>();
			// With UseFriendlyForComparable false and Num 3, display names read "Outlet 3
			// Voltage", "Outlet 3 Group" and so on; when it is true, the Name text is used in
			// place of "Outlet 3".
			String ownName = UseFriendlyForComparable ? Name : String.Format("Outlet {0}", Num);
			Sensor.AttributeValue av = new Sensor.AttributeValue();

			// Outlet data
			av.KeyValue = "num";
			// Only this entry has a display name without the outlet prefix.
			av.NiceName = "Outlet Number";
			av.Value = Convert.ToString(this.Num, CultureSettings.Culture);
			// Dictionary.Add throws on a repeated key, so each key string in this method must stay
			// unique.
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "name";
			av.NiceName = String.Format("{0} Name", ownName);
			av.Value = this.Name;
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "url";
			av.NiceName = String.Format("{0} Url", ownName);
			av.Value = this.Url;
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "voltage";
			av.NiceName = String.Format("{0} Voltage", ownName);
			av.Value = Convert.ToString(this.Volts, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "amps";
			av.NiceName = String.Format("{0} Amps", ownName);
			av.Value = Convert.ToString(this.Amps, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			// "current" repeats the Amps value under a second key, and "energy" and "realPower"
			// below do the same for KWh and Watts, so each reading can be found under either key.
			av.KeyValue = "current";
			av.NiceName = String.Format("{0} Current", ownName);
			av.Value = Convert.ToString(this.Amps, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "kwatthrs";
			av.NiceName = String.Format("{0} kWh", ownName);
			av.Value = Convert.ToString(this.KWh, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "energy";
			av.NiceName = String.Format("{0} Energy", ownName);
			av.Value = Convert.ToString(this.KWh, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "watts";
			av.NiceName = String.Format("{0} Watts", ownName);
			av.Value = Convert.ToString(this.Watts, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "realPower";
			av.NiceName = String.Format("{0} Real Power", ownName);
			av.Value = Convert.ToString(this.Watts, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "status";
			av.NiceName = String.Format("{0} Status", ownName);
			// Enum ToString gives the member name, so the value is one of "On", "Off", "Delay" or
			// "Unknown".
			av.Value = this.Status.ToString();
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "feedback";
			av.NiceName = String.Format("{0} Feedback", ownName);
			av.Value = this.Feedback.ToString();
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "pending";
			av.NiceName = String.Format("{0} Pending", ownName);
			av.Value = this.Pending.ToString();
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "power-up-delay";
			av.NiceName = String.Format("{0} Power-On Delay", ownName);
			av.Value = Convert.ToString(this.PowerOnDelay, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "power-down-delay";
			av.NiceName = String.Format("{0} Power-Off Delay", ownName);
			av.Value = Convert.ToString(this.PowerDownDelay);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "reboot-delay";
			av.NiceName = String.Format("{0} Reboot Delay", ownName);
			av.Value = Convert.ToString(this.RebootDelay, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "reboot-duration";
			av.NiceName = String.Format("{0} Reboot Duration", ownName);
			av.Value = Convert.ToString(this.RebootDuration, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "group";
			av.NiceName = String.Format("{0} Group", ownName);
			av.Value = this.Group;
			retValue.Add(av.KeyValue, av);


			av = new Sensor.AttributeValue();
			av.KeyValue = "poa-action";
			av.NiceName = String.Format("{0} Power-On Action", ownName);
			// Maps the three named PoaState members to text; a value outside them matches no case
			// and leaves Value as a new AttributeValue holds it, while the entry is still added.
			switch (this.PoaState) {
			case POAState.Last:
				av.Value = "Last";
				break;
			case POAState.Off:
				av.Value = "Off";
				break;
			case POAState.On:
				av.Value = "On";
				break;
			}
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "poa-delay";
			av.NiceName = String.Format("{0} Power-On Action Delay", ownName);
			av.Value = Convert.ToString(this.PoaDelay, CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			// The gain keys use capitalised, hyphenated names, unlike the lower-case keys above;
			// lookups must use this exact casing.
			av.KeyValue = "Volts-RMS-Gain";
			av.NiceName = String.Format("{0} Volts RMS Gain", ownName);
			// The gains are formatted to four decimals with the invariant culture, like the other
			// values, so 1.5 becomes "1.5000" on every machine.
			av.Value = VoltsRmsGain.ToString("F4", CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "Volts-Inst-Gain";
			av.NiceName = String.Format("{0} Volts Instantaneous Gain", ownName);
			av.Value = this.VoltsInstGain.ToString("F4", CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "Amps-60Hz-Gain";
			av.NiceName = String.Format("{0} Amps 60Hz Gain", ownName);
			av.Value = this.Amps60HzGain.ToString("F4", CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "Amps-50Hz-Gain";
			av.NiceName = String.Format("{0} Amps 50Hz Gain", ownName);
			av.Value = this.Amps50HzGain.ToString("F4", CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "Pwr-60Hz-Gain";
			av.NiceName = String.Format("{0} Power 60Hz Gain", ownName);
			av.Value = this.Power60HzGain.ToString("F4", CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);

			av = new Sensor.AttributeValue();
			av.KeyValue = "Pwr-50Hz-Gain";
			av.NiceName = String.Format("{0} Power 50Hz Gain", ownName);
			av.Value = this.Power50HzGain.ToString("F4", CultureSettings.Culture);
			retValue.Add(av.KeyValue, av);
			return retValue;
		}

		#region IIndexable<int> Members

		/// <summary>
		/// The outlet number doubles as the index, so two outlets with the same Num share an index.
		/// </summary>
		public int Index {
			get { return Num; }
		}

		#endregion
	}
}
