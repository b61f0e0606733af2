/*
 * Turns a device's JSON API reply, read from a stream, into an indexed list of sensors. The first
 * entry holds server information built from the reply's conf and sys sections, and one entry
 * follows for each device under dev. Parse runs the steps in a fixed order: HandleConf, then
 * HandleSys, then HandleDevs. Each device token is then handed to the measurement, outlet,
 * analog-port and relay readers, which fill that device's fields, outlets and relays. The
 * measurement lookup and type dictionaries are passed down unchanged to every reader. Attribute
 * keys are JSON paths trimmed at a start offset, and GetAttributesForChildren shows how such paths
 * become dotted keys.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using FenvaRex.Devices.Xml;
using DorteVel;
using DorteVel.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using NLog;

#endregion

namespace FenvaRex.Devices.JSON.Parse
{
    /// <summary>
    /// Contains methods for parsing PM devices that output JSON.
    /// </summary>
    /// <remarks>
    /// This class turns the JSON API response of a device into sensors, outlets,
    /// analog ports and relays.
    /// </remarks>
    internal static class JsonDataParse
    {
        #region  Public Methods and Extensions

        /// <summary>
        /// Creates an array of sensors from the specified JSON data.
        /// </summary>
        /// <param name="jsonData">The data containing the JSON device information.</param>
        /// <param name="measurementLookups">A translation dictionary for verbose to abbreviated measurements.</param>
        /// <param name="measurementTypes">A collection of valid measurement types and their attribues.</param>
        /// <returns>An array of sensors, including the server information.</returns>
        public static IndexedList<int, Sensor> Parse(Stream jsonData, IDictionary<string, string> measurementLookups, IDictionary<string, MeasType> measurementTypes)
        {
            Logger.Debug("----------------Parsing JSON data.----------------");
            IndexedList<int, Sensor> sensors = new IndexedList<int, Sensor>();
            
            // The reader is closed in the finally block. By default, closing a JsonTextReader also
            // closes the StreamReader and the caller's stream, so the stream cannot be reused
            // after Parse returns.
            JsonReader reader = new JsonTextReader(new StreamReader(jsonData));
            // Null dictionaries become empty read-only ones, so the readers below can call
            // ContainsKey without null checks. With an empty type dictionary, every measurement
            // takes the unknown-type path and gets a derived range.
            if (measurementLookups == null)
            {
                measurementLookups = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
            }

            if (measurementTypes == null)
            {
                measurementTypes = new ReadOnlyDictionary<string, MeasType>(new Dictionary<string, MeasType>());
            }
            
            try
            {
                // Any JsonException raised from here on is caught below and rethrown with an
                // "Error in API response" prefix, including those thrown by the outlet state
                // converters deep inside HandleDevs. Other exception types, such as a
                // FormatException from int.Parse, pass through unwrapped.
                JToken document = JToken.ReadFrom(reader);
                // A reply with no values, such as {}, yields an empty list that does not even hold
                // the server entry.
                if (document.HasValues)
                {
                    // The server entry is added before the data check, but when that check throws
                    // the list is never returned.
                    Sensor serverInfo = new Sensor("Server Information", "-1", -1);
                    sensors.Add(serverInfo);

                    // A reply with no "data" key, such as an error reply, is no unit data.
                    if (document["data"] == null)
                    {
                        throw new JsonException("No data in the response.");
                    }

                    // A data section without sys is treated as the sys section itself and wrapped
                    // as data.sys. The rebuilt document holds nothing else, so data.conf and
                    // data.dev become null, and HandleConf and HandleDevs return at once.
                    if (document["data"]["sys"] == null)
                    {
                        document =
                        new JObject(
                            new JProperty("data", 
                                new JObject(
                                    new JProperty("sys", document["data"])
                                ))
                            );
                    }


                    // Order matters: conf and sys attributes must be on the server entry before
                    // the copies below look for platform and network.ethernet.macAddr.
                    serverInfo.HandleConf(document["data"]["conf"]);

                    serverInfo.HandleSys(document["data"]["sys"]);

                    // Devices are appended after the server entry, so the list is never empty when
                    // HandleDevs needs the highest existing index for a device with a null order.
                    sensors.HandleDevs(document["data"]["dev"], measurementLookups, measurementTypes);

                    // Process server attributes to match XML API's
                    if (serverInfo.Attributes.ContainsKey("platform") && !serverInfo.Attributes.ContainsKey("console-id"))
                    {
                        serverInfo.AddAttribute("console-id", serverInfo.Attributes["platform"].Value, null);
                    }

                    if (serverInfo.Attributes.ContainsKey("network.ethernet.macAddr") && !serverInfo.Attributes.ContainsKey("mac-address"))
                    {
                        serverInfo.AddAttribute("mac-address", serverInfo.Attributes["network.ethernet.macAddr"].Value, null);
                    }
                }                
            }
            catch (JsonException e)
            {
                // The original exception is kept as InnerException, so its message and stack
                // remain available behind the prefixed message.
                JsonException eparsing = new JsonException(string.Format("Error in API response: {0}", e.Message), e);
                Logger.Error(eparsing);
                throw eparsing;
            }
            finally
            {
                reader.Close();
                Logger.Debug("----------------Done parsing XML data.----------------");
            }

            return sensors;
        }

        /// <summary>
        /// Gets a dictionary of string values from the leaf children of a JSON token.
        /// </summary>
        /// <param name="token">
        /// The JSON token from which to pull information.
        /// </param>
        /// <param name="pathStart">
        /// The starting position of the base path to remove
        /// </param>
        /// <param name="maxDepth">
        /// The maximum depth to parse for child attributes.
        /// <para>This is one based, not zero based.  Using the value 1 means that just the direct child attribute values will be read.</para>
        /// <para>Use a negative number to indicate you want unlimited depth, i.e. go on until there are no more children</para>
        /// </param>
        /// <param name="filter">
        /// An optional filter delegate to transform paths and/or attribute values during the search process.
        /// </param>
        /// <returns>A Dictionary of &lt;Path, Value&gt;</returns>
        public static Dictionary<string, string> GetAttributesForChildren(this JToken token, int pathStart, int maxDepth, FilterDelegate filter = null)
        {
            var ret = new Dictionary<string, string>();

            // A null token or a zero depth gives an empty dictionary, not null. A negative depth
            // is decremented on each level and never reaches zero, so the walk runs all the way to
            // the leaves.
            if (token == null || maxDepth == 0)
            {
                return ret;
            }

            GetAttributesForChildren(token, ret, pathStart, maxDepth, filter);
            return ret;
        }

        /// <summary>
        /// Depth is spent once per token level, and an object property counts as a level apart from
        /// its value. With maxDepth 2, {"a":1} gives key a; with maxDepth 1 the property is entered
        /// with depth 0 and nothing is read. Each further nested object costs two more levels.
        /// </summary>
        private static void GetAttributesForChildren(this JToken token, Dictionary<string, string> dict, int pathStart, int maxDepth, FilterDelegate filter = null)
        {
            if (token == null || maxDepth == 0)
            {
                return;
            }

            foreach (JToken child in token.Children())
            {
                // A token with no children is a leaf. This includes an empty object or array,
                // which is stored as its text {} or [].
                if (child.HasValues)
                {
                    child.GetAttributesForChildren(dict, pathStart, maxDepth - 1, filter);
                }
                else
                {
                    // pathStart must not exceed the child's path length or Substring throws.
                    // Passing the parent path length plus one drops the parent path and its dot,
                    // so data.sys.x with the offset for data.sys gives x.
                    string key = child.Path.Substring(pathStart);
                    string value = child.ToString();

                    if(filter != null)
                    {
                        // The filter sees the key before bracket rewriting and may replace both
                        // the key and the value.
                        filter(ref key, ref value);
                    }
                    
                    // Bracket segments become dotted ones: list[0].x turns into list.0.x, and a
                    // quoted name in brackets keeps its quotes after the dot. The Add below throws
                    // if two leaves end with the same key after filtering and rewriting.
                    key = System.Text.RegularExpressions.Regex.Replace(key, @"\[(.+?)\]", ".$1");

                    // Append result to result dictionary
                    dict.Add(key, value);
                }
            }
        }


        #endregion

        #region Private Methods

        /// <summary>
        /// Convert Pending State to Outlet State
        /// </summary>
        /// <param name="outletState"></param>
        /// <returns></returns>
        private static Outlet.OutletState ToPendingState(this string outletState)
        {
            // Returns the state an outlet is heading to: rebootoff and off2on end On, while
            // rebooton and on2off end Off. The input must not be null, and any unlisted word
            // throws a JsonException, which Parse wraps.
            outletState = outletState.ToLowerInvariant();

            switch (outletState)
            {
                case "rebootoff":                         
                case "off2on":                            
                case "on":                                
                    return Outlet.OutletState.On;
                case "rebooton":                          
                case "on2off":                            
                case "off":                               
                    return Outlet.OutletState.Off;
                case "unavailable":                       
                    return Outlet.OutletState.Delay;
                case "unknown":                           
                    return Outlet.OutletState.Unknown;
            }

            throw new JsonException(string.Format("Unknown Outlet State: {0}", outletState));
        }

        /// <summary>
        /// Converts an unparsed Outlet State to a valid Outlet State enum value
        /// </summary>
        /// <param name="outletState">
        /// The Outlet State
        /// </param>
        /// <returns>
        /// The parsed Outlet State enum value
        /// </returns>
        private static Outlet.OutletState ToOutletState(this string outletState)
        {
            // Unlike ToPendingState, every transitional word maps to Delay here. So off2on gives
            // Status Delay while Pending is On, and unavailable reports Unknown here but Delay as
            // the pending state.
            outletState = outletState.ToLowerInvariant();

            switch (outletState)
            {
                case "on":                           
                    return Outlet.OutletState.On;
                case "off":
                    return Outlet.OutletState.Off;
                case "rebootoff":
                case "off2on":
                case "rebooton":
                case "on2off":
                    return Outlet.OutletState.Delay;
                case "unavailable":
                case "unknown":
                    return Outlet.OutletState.Unknown;
            }

            throw new JsonException(string.Format("Unknown Outlet State: {0}", outletState));
        }

        /// <summary>
        /// Converts an unparsed POA state to a valid POA State enum value
        /// </summary>
        /// <param name="poaState">
        /// The POA state
        /// </param>
        /// <returns>
        /// The POA State enum value
        /// </returns>
        private static Outlet.POAState ToPOAState(this string poaState)
        {
            // Lower-casing makes the match ignore case; any word other than on, off or last throws
            // a JsonException.
            poaState = poaState.ToLowerInvariant();

            switch (poaState)
            {
                case "on":
                    return Outlet.POAState.On;
                case "off":
                    return Outlet.POAState.Off;
                case "last":
                    return Outlet.POAState.Last;
            }

            throw new JsonException(string.Format("Unknown POA State: {0}", poaState));
        }
        /// <summary>
        /// Only conf.network.ethernet is read, and nothing is added when network is missing or has
        /// no values. The offset is the conf path plus its dot, so trimming
        /// data.conf.network.ethernet.macAddr from it, as GetAttributesForChildren does, gives
        /// network.ethernet.macAddr, the key Parse checks afterwards.
        /// </summary>
        private static void HandleConf(this Sensor serverInfo, JToken confToken)
        {
            if (confToken == null)
            {
                return;
            }

            var networkConf = confToken["network"];
            if (networkConf != null && networkConf.HasValues)
            {
                serverInfo.AddAttributesForChildren(networkConf["ethernet"], confToken.Path.Length + 1, -1);
            }
        }

        /// <summary>
        /// All three calls share one offset, so every key is relative to sys, such as component.…
        /// or state.…. By GetAttributesForChildren's depth counting, 2 reaches only direct scalar
        /// properties, which is why the first call skips the nested component and state objects.
        /// With 4, the component call reaches the scalars inside each object under component.
        /// </summary>
        private static void HandleSys(this Sensor serverInfo, JToken sysToken)
        {
            if (sysToken == null)
            {
                return;
            }

            serverInfo.AddAttributesForChildren(
                sysToken, 
                sysToken.Path.Length + 1, 
                2);

            serverInfo.AddAttributesForChildren(
                sysToken["component"], 
                sysToken.Path.Length + 1, 
                4);

            serverInfo.AddAttributesForChildren(
                sysToken["state"],
                sysToken.Path.Length + 1, 
                2);
        }

        /// <summary>
        /// Each property of dev is one device, and its property name becomes the device id. A
        /// device without an order key is skipped entirely. A device that has one must also carry
        /// label, type, state and name, plus one of entity, entities or analog.
        /// </summary>
        private static void HandleDevs(
            this IndexedList<int, Sensor> sensors,
            JToken devToken,
            IDictionary<string, string> measurementLookups,
            IDictionary<string, MeasType> measurementTypes)
        {
            if (devToken == null)
            {
                return;
            }

            var devices = devToken.Children<JProperty>();

            foreach (var dev in devices)
            {
                var sensor = new Sensor("", "", 0);
                var info = dev.Value;

                sensor.Id = dev.Name;
                var idx = info["order"];

                if(idx != null) {
                    int? index = idx.Value<int?>();
                    // A null order places the device after the highest index so far: with existing
                    // indexes 0 and 3 it gets 4. Parse always adds the server entry first, so the
                    // zero branch is not reached on that path.
                    if (index != null)
                    {
                        sensor.Index = index.Value;
                    }
                    else if (sensors.Count > 0)
                    {
                        sensor.Index = sensors.Max(s => s.Index) + 1;
                    }
                    else
                    {
                        sensor.Index = 0;
                    }

                    sensor.Name = info["label"].Value<string>();
                    sensor.Type = info["type"].Value<string>();
                    // Only the exact lower-case state normal counts as available.
                    sensor.Available = info["state"].Value<string>() == "normal";

                    sensor.AddStandardAttributes(
                        sensor.Id,
                        sensor.Name,
                        sensor.Type,
                        sensor.Available,
                        sensor.Index);

                    // By GetAttributesForChildren's depth counting, depth 2 stores the device's
                    // direct scalar properties under keys relative to the device, such as label or
                    // type.
                    sensor.AddAttributesForChildren(
                        info, 
                        info.Path.Length + 1, 
                        2);

                    // Reassigning devices leaves the outer loop unchanged, because that loop took
                    // its enumerator when it began. The first present of entity, entities or
                    // analog is used, so analog entries are read here as measurements and again
                    // below as analog ports.
                    devices = (info["entity"] ?? info["entities"] ?? info["analog"])
                        .Children<JProperty>();

                    foreach (var entity in devices)
                    {
                        // Enumerating a JProperty yields its single value, so each entity's object
                        // is passed with the device path as base, giving keys such as entity.0.x.
                        foreach (var insideEntity in entity)
                        {
                            insideEntity.GetMeasurements(info.Path, sensor, measurementLookups, measurementTypes);
                        }
                    }

                    // Measurements on the device object itself get keys with no prefix.
                    info.GetMeasurements(info.Path, sensor, measurementLookups, measurementTypes);

                    sensor.HandleOutlets(info["outlet"], measurementLookups, measurementTypes);

                    sensor.HandleAnalogPorts(info["analog"], measurementLookups, measurementTypes);

                    sensor.HandleRelays(info["relay"], measurementLookups, measurementTypes);

                    sensors.Add(sensor);
                }
            }
        }

        /// <summary>
        /// The measurement key is the last dotted segment of the token path, relay here, and it
        /// selects the type used for default relay names. Each property under it is a zero-based
        /// relay index whose value is read by GetRelay.
        /// </summary>
        private static void HandleRelays(this Sensor device, JToken relayToken, IDictionary<string, string> measurementLookups, IDictionary<string, MeasType> measurementTypes)
        {
            if (relayToken == null)
            {
                return;
            }

            var measKeyIdx = relayToken.Path.LastIndexOf('.');
            var measurementKey = relayToken.Path.Substring(measKeyIdx + 1);

            var indexes = relayToken.Children<JProperty>();
            foreach (var index in indexes)
            {
                var i = index.Name;
                var relayInfos = index.Children<JToken>();
                foreach (var relayInfo in relayInfos)
                {
                    relayInfo.GetRelay(device, measurementKey, i, measurementTypes, measurementLookups);
                }
            }
        }

        /// <summary>
        /// index must be integer text, otherwise int.Parse throws a FormatException that Parse does
        /// not wrap. Index 1 becomes relay number 2, and Hold starts as Released.
        /// </summary>
        private static void GetRelay(this JToken relayInfo, Sensor device, string relayKey, string index, IDictionary<string, MeasType> measurementTypes, IDictionary<string, string> measurementLookups)
        {
            if (relayInfo == null)
            {
                return;
            }

            var relay = new Relay();
            relay.Num = int.Parse(index) + 1;
            relay.Hold = Relay.RelayHold.Released;

            var children = relayInfo.Children<JProperty>();
            foreach (var child in children)
            {
                var type = child.Name;
                switch (type)
                {
                    // name and label each fill the other only while it is blank. With both
                    // present, each keeps its own value in either order, and one alone sets both.
                    case "name":
                        relay.Name = child.Value.Value<string>();
                        if (string.IsNullOrWhiteSpace(relay.Label))
                        {
                            relay.Label = relay.Name;
                        }
                        break;
                    case "label":
                        relay.Label = child.Value.Value<string>();
                        if (string.IsNullOrWhiteSpace(relay.Name))
                        {
                            relay.Name = relay.Label;
                        }
                        break;
                    case "onLabel":
                        relay.EnergizedName = child.Value.Value<string>();
                        break;
                    case "offLabel":
                        relay.DeenergizedName = child.Value.Value<string>();
                        break;
                    case "state":
                        // Only the exact string on counts as energized; every other value,
                        // including null, counts as deenergized.
                        relay.Status = child.Value.Value<string>() == "on"
                            ? Relay.RelayState.Energized : Relay.RelayState.Deenergized;
                        break;
                    case "mode":
                        var mode = child.Value.Value<string>();
                        Relay.RelayMode modeEnum;
                        // Names match regardless of case. Enum.TryParse also accepts numeric text,
                        // and any failure gives Unknown.
                        if (Enum.TryParse(mode, true, out modeEnum))
                        {
                            relay.Mode = modeEnum;
                        }
                        else
                        {
                            relay.Mode = Relay.RelayMode.Unknown;
                        }
                        break;
                }
            }

            // A relay left without a name is named after the type under the relay key plus its
            // number, such as "<type name> 2" for index 1, and its label follows.
            if (string.IsNullOrWhiteSpace(relay.Name) && measurementTypes.ContainsKey(relayKey))
            {
                relay.Name = string.Format("{0} {1}", measurementTypes[relayKey].Name, relay.Num);
                relay.Label = relay.Name;
            }

            device.Relays.Add(relay);
        }

        /// <summary>
        /// Works like HandleRelays: the last path segment, analog here, is the type key, and each
        /// numbered property holds one port for GetAnalogPort.
        /// </summary>
        private static void HandleAnalogPorts(this Sensor device, JToken analogToken, IDictionary<string, string> measurementLookups, IDictionary<string, MeasType> measurementTypes)
        {
            if (analogToken == null)
            {
                return;
            }

            var measKeyIdx = analogToken.Path.LastIndexOf('.');
            var measurementKey = analogToken.Path.Substring(measKeyIdx + 1);

            var indexes = analogToken.Children<JProperty>();
            foreach (var index in indexes)
            {
                var i = index.Name;
                var analogInfos = index.Children<JToken>();
                foreach (var analogInfo in analogInfos)
                {
                    analogInfo.GetAnalogPort(device, measurementKey, i, measurementTypes, measurementLookups);
                }
            }
        }

        private static void GetAnalogPort(this JToken analogInfo, Sensor device, string analogKey, string index, IDictionary<string, MeasType> measurementTypes, IDictionary<string, string> measurementLookups)
        {
            if(analogInfo == null) {
                return;
            }

            // The name, type and value keys must be present. A JSON null type or value becomes the
            // text null, and a null value parses to NaN below.
            var name = analogInfo["name"].Value<string>();
            var measType = analogInfo["type"].Value<string>() ?? "null";
            var rawValue = analogInfo["value"].Value<string>() ?? "null";

            // A closed ("off") reading is 1, an open ("on") reading is 99.
            
            double analogValue;
            if (!double.TryParse(rawValue, out analogValue))
            {
                switch (rawValue.ToLowerInvariant())
                {
                    case "off":
                        analogValue = 1;
                        break;
                    case "on":
                        analogValue = 99;
                        break;
                    case "null":
                    default:
                        analogValue = double.NaN;
                        break;
                }
            }

            double minValue;
            double maxValue;
            // A known type supplies the range and a default name. An unnamed port is called "<type
            // name> <index+1>", but only when index is numeric.
            if (measurementTypes.ContainsKey(analogKey))
            {
                var measTypeInfo = measurementTypes[analogKey];

                if (string.IsNullOrWhiteSpace(name))
                {
                    int intIndex;
                    if (int.TryParse(index, out intIndex))
                    {
                        name = string.Format("{0} {1}", measTypeInfo.Name, intIndex + 1);
                    }
                }

                minValue = measTypeInfo.Min;
                maxValue = measTypeInfo.Max;
            }
            else
            {
                // Without a known type, the range is widened to fit twice the reading: 60 gives 0
                // to 120, and -5 gives -10 to 100. A NaN reading makes both bounds NaN, because
                // Math.Min and Math.Max return NaN.
                minValue = Math.Min(0, analogValue*2);
                maxValue = Math.Max(100, analogValue*2);
            }

            // Explicit min and max in the reply override both the type's range and the derived
            // one.
            if (analogInfo["min"] != null)
            {
                minValue = analogInfo["min"].Value<double>();
            }

            if (analogInfo["max"] != null)
            {
                maxValue = analogInfo["max"].Value<double>();
            }

            // The key joins the type key and port index, as in analog.0, and the label reads "name
            // (type)". The current field count is passed last, so each port comes after the fields
            // already added.
            device.AddField(string.Format("{0}.{1}", analogKey, index),
                            string.Format("{0} ({1})", name, measType), minValue, maxValue, analogValue,
                            device.Fields.Count);
        }

        /// <summary>
        /// Each property under outlet is a zero-based index whose object describes one outlet.
        /// Index 0 becomes outlet 1, and a non-numeric index makes int.Parse throw.
        /// </summary>
        private static void HandleOutlets(this Sensor device, JToken outletToken, IDictionary<string, string> measurementLookups, IDictionary<string, MeasType> measurementTypes)
        {
            if(outletToken == null) {
                return;
            }

            var indexes = outletToken.Children<JProperty>();

            foreach (var index in indexes)
            {
                var outlets = index.Children<JObject>();

                foreach (var outletInfo in outlets)
                {
                    var outlet = new Outlet();
                    outlet.Num = int.Parse(index.Name) + 1;
                    // -1 marks a delay the reply did not report; only keys present below replace
                    // it.
                    outlet.PoaDelay = -1;
                    outlet.PowerDownDelay = -1;
                    outlet.PowerOnDelay = -1;
                    outlet.RebootDelay = -1;
                    outlet.RebootDuration = -1;

                    bool relayFailure = false;

                    // Reassigning indexes leaves the outer loop intact, because its enumerator was
                    // taken at the start.
                    indexes = outletInfo.Children<JProperty>();

                    foreach (var outletDesc in indexes)
                    {
                        switch (outletDesc.Name)
                        {
                            case "name":
                                // A name given as an array takes its first element.
                                outlet.Name = outletDesc.Value.Type == JTokenType.Array
                                                    ? outletDesc.Value.First.Value<string>()
                                                    : outletDesc.Value.Value<string>();
                                break;
                            case "state":
                                // Both fields come from the same word. An unlisted word throws in
                                // the first conversion and fails the whole parse.
                                outlet.Status = outletDesc.Value.Value<string>().ToOutletState();
                                outlet.Pending = outletDesc.Value.Value<string>().ToPendingState();
                                break;
                            case "poaAction":
                                outlet.PoaState = outletDesc.Value.Value<string>().ToPOAState();
                                break;
                            case "onDelay":
                                outlet.PowerOnDelay = outletDesc.Value.Value<int>();
                                break;
                            case "offDelay":
                                outlet.PowerDownDelay = outletDesc.Value.Value<int>();
                                break;
                            case "rebootDelay":
                                outlet.RebootDelay = outletDesc.Value.Value<int>();
                                break;
                            case "rebootHoldDelay":
                                outlet.RebootDuration = outletDesc.Value.Value<int>();
                                break;
                            case "poaDelay":
                                outlet.PoaDelay = outletDesc.Value.Value<int>();
                                break;
                            case "url":
                                outlet.Url = outletDesc.Value.Value<string>();
                                break;
                            case "group":
                                outlet.Group = outletDesc.Value.Value<string>();
                                break;
                            case "relayFailure":
                                relayFailure = outletDesc.Value.Value<bool>();
                                break;
                        }
                    }

                    // This runs after every key has been read, so key order does not matter. A
                    // relay failure reports feedback opposite to the status: On or Delay gives
                    // Off, Off gives On, and Unknown leaves Feedback untouched.
                    if (relayFailure)
                    {
                        switch (outlet.Status)
                        {
                            case Outlet.OutletState.On:
                            case Outlet.OutletState.Delay:
                                outlet.Feedback = Outlet.OutletState.Off;
                                break;
                            case Outlet.OutletState.Off:
                                outlet.Feedback = Outlet.OutletState.On;
                                break;
                        }
                    }
                    else
                    {
                        outlet.Feedback = outlet.Status;
                    }

                    // Outlet measurements go through the Outlet overload, which fills named outlet
                    // properties instead of fields.
                    outletInfo.GetMeasurements(outletInfo.Path, outlet, measurementLookups, measurementTypes);
                    device.Outlets.Add(outlet);
                }
            }
        }

        /// <summary>
        /// The item's path must start with basePath, and what follows it and its dot becomes the
        /// key prefix. An entity at data.dev.d1.entity.0 with base data.dev.d1 gives entity.0, and
        /// the device itself gives no prefix. name is read before the measurement check, so every
        /// item needs a name key, as a string or an array.
        /// </summary>
        private static void GetMeasurements(this JToken item, string basePath, Sensor device, IDictionary<string, string> measurementLookups, IDictionary<string, MeasType> measurementTypes)
        {
            var basePrefix = (item.Path != basePath) ? item.Path.Substring(basePath.Length + 1) : "";
            var nameNode = item["name"];
            var name = nameNode.Type != JTokenType.Array
                ? nameNode.Value<string>() : nameNode.First.Value<string>();

            var measurementsNode = item["measurement"] ?? item["measurements"];

            if (measurementsNode == null)
            {
                return;
            }

            var measurements = measurementsNode.Children<JProperty>();

            foreach (var meas in measurements)
            {
                // Measurement property names must be integers in CultureSettings.Culture, and the
                // number is passed to AddField as given.
                int measNumber = int.Parse(meas.Name, CultureSettings.Culture);
                var measType = meas.Value["type"].Value<string>() ?? "null";
                var rawValue = meas.Value["value"].Value<string>() ?? "null";

                double value;
                if (!double.TryParse(rawValue, out value))
                {
                    switch (rawValue.ToLowerInvariant())
                    {
                        case "off":
                            value = 1; // Shouldn't happen, but I'm covering my bases.
                            break;
                        case "on":
                            value = 99; // See Above
                            break;
                        case "null":
                        default:
                            value = double.NaN;
                            break;
                    }
                }

                double minValue;
                double maxValue;
                string measurementName;

                // A known type takes its range from the type and ignores any min or max in the
                // reply, unlike analog ports. Its display name is translated through
                // measurementLookups when an entry exists there.
                if (measurementTypes.ContainsKey(measType))
                {
                    var mtObject = measurementTypes[measType];
                    measurementName = measurementLookups.ContainsKey(mtObject.Name) ? measurementLookups[mtObject.Name] : mtObject.Name;
                    minValue = mtObject.Min;
                    maxValue = mtObject.Max;
                }
                else
                {
                    // An unknown type keeps its raw name. It uses the reply's min and max when
                    // present, otherwise the same doubled-reading range as analog ports.
                    measurementName = measType;
                    minValue = meas.Value["min"] == null ? Math.Min(0, 2*value) : meas.Value["min"].Value<double>();
                    maxValue = meas.Value["max"] == null ? Math.Max(100, 2*value) : meas.Value["max"].Value<double>();
                }
                
                // Prefix entity.0 with type x gives key entity.0.x, and an empty prefix gives x.
                // The label is the item name, a space, then the measurement name.
                device.AddField(string.Format("{0}{1}{2}", basePrefix, (basePrefix == "") ? "" : ".", measType),
                                string.Format("{0} {1}", name, measurementName), minValue, maxValue, value, measNumber);
            }
        }

        /// <summary>
        /// Only voltage, current, energy and realPower are kept, matched case-sensitively; other
        /// types are read and then dropped.
        /// </summary>
        private static void GetMeasurements(this JToken item, string basePath, Outlet outlet, IDictionary<string, string> measurementLookups, IDictionary<string, MeasType> measurementTypes)
        {
            var measurementsNode = item["measurement"] ?? item["measurements"];

            if (measurementsNode == null)
            {
                return;
            }

            var measurements = measurementsNode.Children<JProperty>();

            foreach (var meas in measurements)
            {
                var measType = meas.Value["type"].Value<string>();
                var rawValue = meas.Value["value"].Value<string>();

                double measValue;
                if (!double.TryParse(rawValue, out measValue))
                {
                    switch (rawValue.ToLowerInvariant())
                    {
                        case "off":
                            measValue = 1; // Shouldn't happen, but I'm covering my bases.
                            break;
                        case "on":
                            measValue = 99; // See Above
                            break;
                        default:
                            measValue = double.NaN;
                            break;
                    }
                }

                switch (measType)
                {
                    case "voltage":
                        outlet.Volts = measValue;
                        break;
                    case "current":
                        outlet.Amps = measValue;
                        break;
                    case "energy":
                        outlet.KWh = measValue;
                        break;
                    case "realPower":
                        // Real power is truncated toward zero to an int, so 12.7 becomes 12.
                        outlet.Watts = (int) measValue;
                        break;
                }
            }
        }


        #endregion

        #region Private Fields

        /// <summary>
        /// Initializes the Logger for message output.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A function delegate that takes in a path and attribute value.
        /// The path and value are usually passed by reference.
        /// <para>This acts much like a method overloading that declares your own custom behavior, but allows encapsulation and namespacing as such would definitely not.</para>
        /// </summary>
        /// <param name="path">A path to some JSON value, may or may not be relative depending on where you're at in the function stack.</param>
        /// <param name="value">The value of a JSON node, serialized as a string.</param>
        public delegate void FilterDelegate(ref string path, ref string value);

        #endregion
    }
}
