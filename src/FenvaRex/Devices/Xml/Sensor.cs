/*
 * Sensor holds one device's identity (name, id, type, index, availability) and four collections:
 * string attributes, numeric fields, outlets and relays. Attributes and fields get a display name
 * from the caller if given, else from GDevice.Factory.NiceNamesDictionary, else the raw key.
 * AddStandardAttributes, AddAttributesForData and AddAttributesForChildren all funnel into the two
 * single-attribute methods. AddAttribute throws on a key already present, while
 * AddOrReplaceAttribute overwrites it. Outlets and relays are appended only when the indexed list
 * does not already report them as contained.
 */
using System;
using System.Collections.Generic;
using DorteVel;
using Newtonsoft.Json.Linq;
using FenvaRex.Devices.JSON.Parse;

namespace FenvaRex.Devices.Xml
{
    [Serializable]
    class Sensor : IIndexable<int>
    {
        /// <summary>
        /// All collections are created here, so they are never null after construction. Type starts
        /// empty and Available starts true until AddStandardAttributes or a caller changes them.
        /// </summary>
        public Sensor(string name = "", string id = "", int index = 0)
        {
            Fields = new Dictionary<string, List<DeviceValue>>();
            Attributes = new Dictionary<string, AttributeValue>();
            Outlets = new IndexedList<int, Outlet>();
            Relays = new IndexedList<int, Relay>();

            Name = name;
            Id = id;
            Type = "";
            Index = index;
            Available = true;
        }
        public string Name { get; set; }
        public string Id { get; set; }
        public string Type { get; set; }
        public int Index { get; set; }
        public bool Available { get; set; }
        /// <summary>
        /// Each key maps to a list, so repeated AddField calls with one key pile up samples in call
        /// order instead of replacing earlier ones.
        /// </summary>
        public Dictionary<string, List<DeviceValue>> Fields { get; private set; }
        public Dictionary<string, AttributeValue> Attributes { get; private set; }

        public IndexedList<int, Outlet> Outlets { get; private set; }
        public IndexedList<int, Relay> Relays { get; private set; }

        public override string ToString()
        {
            // Fields.Count counts distinct keys, not samples. A sensor named "Probe" of type "T"
            // with 3 attributes and 2 field keys prints "Probe (T) A:3 F:2 O:0 R:0".
            return string.Format("{0} ({1}) A:{2} F:{3} O:{4} R:{5}", Name, Type, Attributes.Count, Fields.Count, Outlets.Count, Relays.Count);
        }

        /// <summary>
        /// Adds an attribute. The name is a lookup into the device factory for the key-value pairs that have nice names defined.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The attribute value.</param>
        public void AddAttribute(string key, string value, string niceName = null)
        {
            AttributeValue thisAttribute = new AttributeValue();
            thisAttribute.KeyValue = key;
            thisAttribute.Value = value;
            // Dictionary.Add below throws ArgumentException if the key already exists, so this
            // method suits first-time keys only.
            thisAttribute.NiceName = niceName ?? (GDevice.Factory.NiceNamesDictionary.ContainsKey(key) ? GDevice.Factory.NiceNamesDictionary[key] : key);
            Attributes.Add(key, thisAttribute);
        }

        public void AddOrReplaceAttribute(string key, string value, string niceName = null)
        {
            // The old entry is dropped before Add so the same key can be stored again without an
            // exception; the display name is resolved afresh rather than kept from the old entry.
            if (Attributes.ContainsKey(key))
                Attributes.Remove(key);

            AttributeValue thisAttribute = new AttributeValue();
            thisAttribute.KeyValue = key;
            thisAttribute.Value = value;
            thisAttribute.NiceName = niceName ?? (GDevice.Factory.NiceNamesDictionary.ContainsKey(key) ? GDevice.Factory.NiceNamesDictionary[key] : key);
            Attributes.Add(key, thisAttribute);
        }
        /// <summary>
        /// Adds the sensor field/sample information. The name is a lookup into the device factory for the key-value pairs that have nice names defined.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="min">The minimum value possible.</param>
        /// <param name="max">The maximum value possible.</param>
        /// <param name="value">The value measured.</param>
        public void AddField(string key, double min, double max, double value)
        {
            DeviceValue thisField = new DeviceValue();
            thisField.KeyValue = key;
            thisField.NiceName = (GDevice.Factory.NiceNamesDictionary.ContainsKey(key)) ? GDevice.Factory.NiceNamesDictionary[key] : key;
            thisField.Min = min;
            thisField.Max = max;
            thisField.Value = value;
            // Fields.Count is the number of distinct keys before this sample, not the sample's
            // position in its list. Adding "a", "b", then "a" again gives indexes 0, 1 and 2.
            thisField.Index = Fields.Count;
            // A sample with an empty key is built but silently discarded.
            if (thisField.KeyValue != string.Empty)
            {
                if (!Fields.ContainsKey(thisField.KeyValue))
                    Fields.Add(thisField.KeyValue, new List<DeviceValue>());
                Fields[thisField.KeyValue].Add(thisField);
            }
        }

        /// <summary>
        /// Same as the overload above except the caller's name is used as-is, with no dictionary
        /// lookup.
        /// </summary>
        public void AddField(string key, string name, double min, double max, double value)
        {
            DeviceValue thisField = new DeviceValue();
            thisField.KeyValue = key;
            thisField.NiceName = name;
            thisField.Min = min;
            thisField.Max = max;
            thisField.Value = value;
            thisField.Index = Fields.Count;
            if (thisField.KeyValue != string.Empty)
            {
                if (!Fields.ContainsKey(thisField.KeyValue))
                    Fields.Add(thisField.KeyValue, new List<DeviceValue>());
                Fields[thisField.KeyValue].Add(thisField);
            }
        }
        /// <summary>
        /// The caller's index replaces the distinct-key count, so several samples can share or skip
        /// index values.
        /// </summary>
        public void AddField(string key, string name, double min, double max, double value, int index)
        {
            DeviceValue thisField = new DeviceValue();
            thisField.KeyValue = key;
            thisField.NiceName = name;
            thisField.Min = min;
            thisField.Max = max;
            thisField.Value = value;
            thisField.Index = index;
            if (thisField.KeyValue != string.Empty)
            {
                if (!Fields.ContainsKey(thisField.KeyValue))
                    Fields.Add(thisField.KeyValue, new List<DeviceValue>());
                Fields[thisField.KeyValue].Add(thisField);
            }
        }
        /// <summary>
        /// Every attribute here goes through AddAttribute, so calling this twice on one sensor, or
        /// after any of these keys was added, throws on the duplicate key. Optional arguments left
        /// null add no attribute.
        /// </summary>
        public void AddStandardAttributes(string serNbr, string name, string type, bool available, int index, VersionNumber version = null, string oem = null, string numMainCts = null, string numAuxCts = null)
        {
            AddAttribute("id", serNbr);
            AddAttribute("name", name);
            AddAttribute("type", type);
            Type = type;
            if(version != null)
            {
                // A version yields two attributes: its string form and its BetaLower value.
                AddAttribute("version", version.ToString());
                AddAttribute("betaLower", version.BetaLower.ToString());
            }
            if (oem != null)
                AddAttribute("oem", oem);
            if (numMainCts != null)
                AddAttribute("num-main-cts", numMainCts);
            if (numAuxCts != null)
                AddAttribute("num-aux-cts", numAuxCts);
            // Convert.ToInt16 turns the bool into 1 or 0, so "available" is stored as "1" or "0".
            AddAttribute("available", Convert.ToInt16(available, CultureSettings.Culture).ToString());
            AddAttribute("index", index.ToString());
        }
        /// <summary>
        /// Keys are joined as path, dot, key; path "meter" and key "volts" give "meter.volts". A
        /// null or empty path uses the bare key. Existing keys are overwritten, and null data does
        /// nothing.
        /// </summary>
        public void AddAttributesForData(Dictionary<string, string> data, string path)
        {
            if (data == null) return;

            string sep = ".";
            if (string.IsNullOrEmpty(path))
            {
                path = "";
                sep = "";
            }

            foreach(var pair in data)
            {
                AddOrReplaceAttribute(string.Format("{0}{1}{2}", path, sep, pair.Key), pair.Value);
            }

        }
        /// <summary>
        /// A null token or a maxDepth of zero adds nothing. Otherwise the parsed dictionary is
        /// passed with an empty path, so its keys become attribute names unchanged.
        /// </summary>
        public void AddAttributesForChildren(JToken token, int pathStart, int maxDepth)
        {
            if (token == null || maxDepth == 0) return;
            var data = JsonDataParse.GetAttributesForChildren(token, pathStart, maxDepth, null);
            AddAttributesForData(data, "");
        }

        /// <summary>
        /// Adds the sensor outlet status information.
        /// </summary>
        /// <param name="number">The index number.</param>
        /// <param name="name">The outlet name.</param>
        /// <param name="status">The requested state of the outlet, On or Off.</param>
        /// <param name="feedback">The current state of the outlet, On or Off.</param>
        public void AddOutlet(int number, string name, Outlet.OutletState status, Outlet.OutletState feedback, Outlet.OutletState pending, int poaDelay)
        {
            // Reboot delay and duration start at zero and the power-on state at Last; the caller
            // only chooses the power-on delay.
            Outlet thisOutlet = new Outlet();
            thisOutlet.Num = number;
            thisOutlet.Name = name;
            thisOutlet.Status = status;
            thisOutlet.Feedback = feedback;
            thisOutlet.Pending = pending;
            thisOutlet.RebootDelay = 0;
            thisOutlet.RebootDuration = 0;
            thisOutlet.PoaState = Outlet.POAState.Last;
            thisOutlet.PoaDelay = poaDelay;

            // If the list already reports this outlet as contained, the new values are dropped; an
            // existing outlet is not updated.
            if (!Outlets.Contains(thisOutlet))
                Outlets.Add(thisOutlet);
        }

        /// <summary>
        /// Adds the sensor relay information.
        /// </summary>
        /// <param name="number">The index number.</param>
        /// <param name="name">The relay name.</param>
        /// <param name="status">The requested state of the relay, On or Off.</param>
        public void AddRelay(int number, string name, Relay.RelayState status)
        {
            Relay thisRelay = new Relay();
            thisRelay.Num = number;
            thisRelay.Name = name;
            thisRelay.Status = status;

            // As with outlets, a relay the list already reports as contained is skipped rather
            // than updated.
            if (!Relays.Contains(thisRelay))
                Relays.Add(thisRelay);
        }
        [Serializable]
        public struct DeviceValue
        {
            public string NiceName { get; set; }
            public string KeyValue { get; set; }
            public double Max { get; set; }
            public double Min { get; set; }
            public double Value { get; set; }
            public int Type { get; set; }
            public int Index { get; set; }
        }
        [Serializable]
        public struct AttributeValue
        {
            public string NiceName { get; set; }
            public string KeyValue { get; set; }
            public string Value { get; set; }
            public override string ToString()
            {
                // A key "id" with name "Serial" and value "42" prints "K:id N:Serial V:42".
                return string.Format("K:{0} N:{1} V:{2}", KeyValue, NiceName, Value);
            }
        }
    }
}
