/*
 * Turns an XML stream into an indexed list of sensors: one server entry holding its own
 * attributes, outlets and relays, followed by one entry per available device with its attributes,
 * fields, outlets and relays. Parse walks the top level and hands a server element to
 * HandleServer, which builds the server entry and then dispatches every later element to the
 * devices, outlets and relays readers. All handlers read forward on the one shared XmlReader, so
 * each must leave the reader where its caller's loop expects it. The attribute readers turn
 * conversion errors into XmlException with the line and position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using DorteVel;

namespace FenvaRex.Devices.Xml.Parse
{
    internal static class XmlDataParse
    {
		private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns the sensors built from the stream; elements other than server are passed by name
        /// to ReadToEndElement. An XmlException thrown anywhere inside the try is logged and
        /// rethrown with its message prefixed, while other exceptions pass through unchanged, such
        /// as the FormatException for a second server block or an ArgumentException for a repeated
        /// outlet num.
        /// </summary>
        public static IndexedList<int, Sensor> Parse(Stream xmlData)
        {
            Logger.Debug("----------------Parsing XML data.----------------");

            var retVal = new IndexedList<int, Sensor>();
            // Whitespace-only text is dropped, so the handlers' loops that stop at the first
            // non-element node stop at closing tags rather than at the indentation between
            // elements.
            var settings = new XmlReaderSettings {IgnoreWhitespace = true};
            // CloseInput keeps its default of false, so closing the reader in the finally block
            // leaves xmlData open for the caller.
            var reader = XmlReader.Create(xmlData, settings);

            try
            {
                // Only element nodes are dispatched. Once HandleServer returns, the stream has
                // been read to its end, so this loop then stops.
                while (reader.Read()) 
                {
                    if (reader.NodeType == XmlNodeType.Element) 
                    {
                        Logger.Debug("Handling {0}", reader.Name);
                        // The name is saved because the handler moves the reader, and the closing
                        // log line must name the element that was handled.
                        var parsingItem = reader.Name;
                        switch(reader.Name) {
                            case "server": 
                            {
                                HandleServer(reader, retVal);
                                break;
                            }

                            default:
                            {
                                reader.ReadToEndElement(reader.Name);
                                break;
                            }

                        }
                        Logger.Debug("Done handling {0}", parsingItem);
                    }
                }
            }
            catch (XmlException e)
            {
                // The caught exception becomes the inner exception, so its own line information is
                // kept alongside the added prefix.
                var xe = new XmlException(string.Format("Error in data.xml: {0}", e.Message), e);
                Logger.Error(xe);
                throw xe;
            }
            finally
            {
                // This runs on success and on every exception, so the reader is released even when
                // a handler throws.
                reader.Close();
                Logger.Debug("----------------Done parsing XML data----------------");
            }

            return retVal;
        }
        
        /// <summary>
        /// Builds the server entry from the server element's attributes and adds it under key -1.
        /// It then reads to the end of the stream, not only to the server's closing tag, so every
        /// later devices, outlets or relays element at any depth that this loop meets is handled
        /// here. Outlets and relays met directly by this loop go to the server entry, looked up by
        /// -1.
        /// </summary>
        private static void HandleServer(XmlReader reader, IndexedList<int, Sensor> sensors)
        {
            var server = new Sensor("Server Information", "-1", -1);
            while (reader.MoveToNextAttribute())
            {
                Logger.Debug("Handling attribute '{0}'", reader.Name);
                // A repeated attribute name keeps its first value and is skipped without error. An
                // attribute name missing from the nice-names dictionary falls back to the name
                // itself.
                if (!server.Attributes.ContainsKey(reader.Name))
                {
                    var at = new Sensor.AttributeValue()
                    {
                        KeyValue = reader.Name,
                        Value = reader.Value,
                        NiceName = GDevice.Factory.NiceNamesDictionary.ContainsKey(reader.Name) ? GDevice.Factory.NiceNamesDictionary[reader.Name] : reader.Name
                    };

                    server.Attributes.Add(reader.Name, at);
                    Logger.Debug("Found value '{0}'", reader.Value);
                }
                Logger.Debug("Done handling attribute '{0}'", reader.Name);
            }

            // The check runs after the attributes are read, so a second server element fails with
            // FormatException, which Parse does not wrap.
            if (sensors.Contains(-1))
            {
                throw new FormatException("Multiple server blocks in XML");
            }

            // The entry is added before the children are read, so the outlets and relays cases
            // below can reach it through sensors[-1].
            sensors.Add(server);
            
            // The reader may still sit on the last server attribute; Read moves from there to the
            // node after the server start tag.
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element) 
                {
                    Logger.Debug("Handling {0}", reader.Name);
                    switch(reader.Name) {
                        case "devices":
                            {
                                HandleDevices(reader, sensors);
                                break;
                            }

                        case "outlets":
                            {
                                HandleOutlets(reader, sensors[-1].Outlets);
                                break;
                            }

                        case "relays":
                            {
                                HandleRelays(reader, sensors[-1].Relays);
                                break;
                            }

                        default:
                            {
                                reader.ReadToEndElement(reader.Name);
                                break;
                            }

                    }
                    Logger.Debug("Done handling {0}", reader.Name);
                }
            }
        }

        /// <summary>
        /// Reads consecutive device elements. The loop ends at the first node that is not an
        /// element, which is normally the closing devices tag. A self-closing devices element has
        /// none, so the element after it is left to the caller.
        /// </summary>
        private static void HandleDevices(XmlReader reader, IList<Sensor> sensors)
        {
            if (reader.IsEmptyElement)
            {
                return;
            }

			while (reader.Read() && reader.NodeType == XmlNodeType.Element) 
            {
                Logger.Debug("Handling {0}", reader.Name);

                switch (reader.Name)
                {
                    case "device":
                    {
                        HandleDevice(reader, sensors);
                        break;
                    }

                    default:
                    {
                        reader.ReadToEndElement(reader.Name);
                        break;
                    }
                }

                Logger.Debug("Done handling {0}", reader.Name);
            }
        }

        /// <summary>
        /// Collects the outlet children keyed by their num attribute, then inserts them in
        /// ascending num order at position num - 1 of the target list. For a target list that
        /// starts empty, nums 1, 2, 3 land at positions 0, 1, 2.
        /// </summary>
        private static void HandleOutlets(XmlReader reader, IList<Outlet> outlets)
        {
        	var outletsList = new SortedDictionary<int, Outlet>();
        	outletsList.Clear();
        	
            // A self-closing outlets element has no outlets; reading on would take the next
            // sibling element.
            if (reader.IsEmptyElement)
            {
                return;
            }

            // Only outlet elements are read. The loop ends at the closing outlets tag or at the
            // first element with another name. No child nodes of an outlet are read; the next Read
            // goes to whatever follows its start tag.
            while (reader.Read() && reader.NodeType == XmlNodeType.Element && reader.Name == "outlet") 
            {
                Logger.Debug("Handling outlet");
                // -1 marks a missing num, so an outlet without a num attribute is rejected below
                // with its line number.
                var outlet = new Outlet {Num = -1};
                HandleOutletAttributes(reader, outlet);

                if (outlet.Num == -1)
                {
                    var line = ((IXmlLineInfo)reader).LineNumber;
                    throw new XmlException(string.Format("Missing outlet index at line {0}", line));
                }
                // A repeated num makes SortedDictionary.Add throw ArgumentException, which is not
                // an XmlException and so leaves Parse unwrapped.
                outletsList.Add(outlet.Num, outlet);
                Logger.Debug("Done handling outlet");
            }

            // Because entries are sorted by num, positions fill from low to high whatever order
            // the outlets had in the XML, e.g. nums 3, 1, 2 are inserted as 1, 2, 3.
            foreach (var ol in outletsList)
            {
                outlets.Insert(ol.Key - 1, ol.Value);
            }
        }

        /// <summary>
        /// Relay children follow the same scheme as outlets: each is keyed by num, rejected with
        /// XmlException when num is missing, and inserted in ascending order at num - 1.
        /// </summary>
        private static void HandleRelays(XmlReader reader, IList<Relay> relays)
        {
            var relaysList = new SortedDictionary<int, Relay>();
        	relaysList.Clear();
        	
            // A self-closing relays element has no children, and reading on would take its next
            // sibling.
            if (reader.IsEmptyElement)
            {
                return;
            }

            while (reader.Read() && reader.NodeType == XmlNodeType.Element && reader.Name == "relay") 
            {
                Logger.Debug("Handling relay");
                var relay = new Relay {Num = -1};
                HandleRelayAttributes(reader, relay);

                if (relay.Num == -1)
                {
                    var line = ((IXmlLineInfo)reader).LineNumber;
                    throw new XmlException(string.Format("Missing relay index at line {0}", line));
                }
                relaysList.Add(relay.Num, relay);
                Logger.Debug("Done handling relay");
            }

            foreach (var r in relaysList)
            {
                relays.Insert(r.Key - 1, r.Value);
            }
        }

        /// <summary>
        /// Builds one sensor from a device element. An unavailable device is skipped and never
        /// added. An available one gets its fields, outlets and relays before it is appended to the
        /// list.
        /// </summary>
        private static void HandleDevice(XmlReader reader, IList<Sensor> sensors)
        {
            var device = new Sensor("", "", 0);
            HandleDeviceAttributes(reader, device);

            // With available="0" the device is skipped here; any nonzero integer such as "1" or
            // "2" converts to true.
            if (!device.Available)
            {
                Logger.Debug("Skipped device {0}", device.Index);
                // HandleDeviceAttributes moved back to the element, so reader.Name here is the
                // device element's own name.
                reader.ReadToEndElement(reader.Name);
                return;
            }

			// Fields, outlets and relays are read until the first node that is not an element. The
			// device is added only after all of its children have been read. A self-closing device
			// has no children, and the next device stays for HandleDevices.
			bool hasChildren = !reader.IsEmptyElement;
			while (hasChildren && reader.Read() && reader.NodeType == XmlNodeType.Element) 
            {
                Logger.Debug("Handling {0}", reader.Name);

                switch (reader.Name)
                {
                    case "field":
                    {
                        HandleField(reader, device);
                        break;
                    }

                    case "outlets":
                    {
                        HandleOutlets(reader, device.Outlets);
                        break;
                    }

                    case "relays":
                    {
                        HandleRelays(reader, device.Relays);
                        break;
                    }

                    default:
                    {
                        reader.ReadToEndElement(reader.Name);
                        break;
                    }
                }

                Logger.Debug("Done handling {0}", reader.Name);
            }
			sensors.Add(device);
        }

        /// <summary>
        /// Reads every attribute of the device element into device.Attributes and sets Index, Type,
        /// Available, Name and Id from the matching ones. The stored attribute values and the typed
        /// properties differ: the stored value has placeholders replaced and a version prefix
        /// stripped, while the properties take the raw text.
        /// </summary>
        private static void HandleDeviceAttributes(XmlReader reader, Sensor device)
        {
            Logger.Debug("Handling attributes");
            while (reader.MoveToNextAttribute()) 
            {
                Logger.Debug("Handling attribute '{0}'", reader.Name);
                var value = new Sensor.AttributeValue { KeyValue = reader.Name, Value = reader.Value };
				
                if (GDevice.Factory.NiceNamesDictionary.ContainsKey(reader.Name)) 
                {
                    value.NiceName = GDevice.Factory.NiceNamesDictionary[reader.Name];
                }

                // Only the stored copy is replaced. An empty index still reaches Convert.ToInt32
                // as an empty string and fails with FormatException, which becomes an XmlException
                // below.
                if (reader.Value == "not present" || reader.Value == string.Empty)
				{
					value.Value = "00";
				}
				else
				{
					value.Value = reader.Value;
				}

                try
                {
                    switch (reader.Name)
                    {
                        case "index":
                            // No culture is passed here, unlike in the outlet and relay readers,
                            // so the current culture governs this conversion.
                            device.Index = Convert.ToInt32(reader.Value);
                            break;

                        case "type":
                            device.Type = reader.Value;
                            break;

                        case "available":
                            // The text is parsed as an integer first, so "0" gives false and "1"
                            // gives true, while "true" fails with FormatException.
                            device.Available = Convert.ToBoolean(Convert.ToInt32(reader.Value));
                            break;
						case "PicVerA":
						case "PicVerB":// 'V' prefix indicates development version
							{
								// Because of the replacement above, value.Value is "00" when the
								// text was empty and is never empty here. For example, "V1.07" is
								// stored as "1.07".
								if(value.Value[0] == 'V')
								{
									value.Value = value.Value.Substring(1,value.Value.Length-1);
								}
								break;
							}
                        case "name":
                            device.Name = reader.Value;
                            break;

                        case "id":
                            device.Id = reader.Value;
                            break;
                    }

					
                }
                catch (FormatException fe)
                {
					// LineNumber and LinePosition come from the reader's place on the attribute
					// whose conversion failed.
					var line = ((IXmlLineInfo)reader).LineNumber;
				  	var position = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, line, position), fe);
                }
                catch (OverflowException oe)
				{
					var line = ((IXmlLineInfo)reader).LineNumber;
				  	var position = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, line, position), oe);
				}

                // Within one device, a repeated attribute name raises an XmlException instead of
                // being skipped as it is on the server.
                if (!device.Attributes.ContainsKey(value.KeyValue))
                {
                    device.Attributes.Add(value.KeyValue, value);
                }
				else
				{
					var line = ((IXmlLineInfo)reader).LineNumber;
				  	var position = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error at line {0} position {1}:\nDuplicate entries for attribute '{2}'.", line, position, value.KeyValue));
				}
                Logger.Debug("Found value '{0}'", value.Value);
                Logger.Debug("Done handling attribute '{0}'", value.KeyValue);
            }
            // Moves the reader from the last attribute back to the element, so the caller's
            // IsEmptyElement and Name checks refer to the device element.
            reader.MoveToElement();
            Logger.Debug("Done handling attributes");
        }

        /// <summary>
        /// Copies outlet attributes onto the Outlet by name and parses numbers with
        /// CultureSettings.Culture; unknown names are ignored. Numeric conversion failures become
        /// XmlException with line and position. The reader is left on the last attribute, and the
        /// next Read in HandleOutlets moves on from there.
        /// </summary>
        private static void HandleOutletAttributes(XmlReader reader, Outlet outlet)
        {
            Logger.Debug("Handling attributes");
            while (reader.MoveToNextAttribute())
            {
                Logger.Debug("Handling attribute '{0}'", reader.Name);
                try
                {
                    switch (reader.Name)
                    {
                        case "num":
                            outlet.Num = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;

                        case "name":
                            outlet.Name = reader.Value;
                            break;

                        case "url":
                            outlet.Url = reader.Value;
                            break;

						case "amps":
                            outlet.Amps = Convert.ToDouble(reader.Value, CultureSettings.Culture);
                            break;

						case "kwatthrs":
                            outlet.KWh = Convert.ToDouble(reader.Value, CultureSettings.Culture);
                            break;

						// Watts is parsed as an integer, so a value such as "12.5" raises an
						// XmlException, while amps and kwatthrs accept decimals.
						case "watts":
                            outlet.Watts = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;

                        case "status":
                            // The comparison is exact and case-sensitive, so "on" or "ON" gives
                            // Off. Feedback and pending below follow the same rule.
                            outlet.Status = (reader.Value == "On")? Outlet.OutletState.On : Outlet.OutletState.Off;
                            break;

                        case "feedback":
                            outlet.Feedback = (reader.Value == "On")? Outlet.OutletState.On : Outlet.OutletState.Off;
                            break;

                        case "pending":
                            outlet.Pending = (reader.Value == "On")? Outlet.OutletState.On : Outlet.OutletState.Off;
                            break;

                        case "power-up-delay":
                            outlet.PowerOnDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;

                        case "power-down-delay":
                            outlet.PowerDownDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;

                        case "reboot-delay":
                            outlet.RebootDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;

                        case "reboot-duration":
                            outlet.RebootDuration = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;

                        case "group":
                            // Group names are upper-cased with the current culture, so groups "a"
                            // and "A" end up equal.
                            outlet.Group = reader.Value.ToUpper();
                            break;

                        case "poa-action":
                            // Any value other than exactly On or Off, including a differently
                            // cased one, maps to Last.
                            switch (reader.Value)
                            {
                                case "Last": {
                                    outlet.PoaState = Outlet.POAState.Last;
                                    break;
                                }
                                case "On": {
                                    outlet.PoaState = Outlet.POAState.On;
                                    break;
                                }
                                case "Off": {
                                    outlet.PoaState = Outlet.POAState.Off;
                                    break;
                                }
                                default: {
                                    outlet.PoaState = Outlet.POAState.Last;
                                    break;
                                }
                            }
                            break;

                        case "poa-delay":
                            outlet.PoaDelay = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;
						
                        case "Volts-RMS-Gain":
							outlet.VoltsRmsGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;
						
                        case "Volts-Inst-Gain":
							outlet.VoltsInstGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;

                        case "Amps-60Hz-Gain":
							outlet.Amps60HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;

                        case "Amps-50Hz-Gain":
							outlet.Amps50HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;

                        case "Pwr-60Hz-Gain":
							outlet.Power60HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
							break;

                        case "Pwr-50Hz-Gain":
							outlet.Power50HzGain = Convert.ToDouble(reader.Value, CultureSettings.Culture);
                            break;
                    }

                }
                catch (FormatException fe)
                {
					var line = ((IXmlLineInfo)reader).LineNumber;
				  	var position = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, line, position), fe);
                }
				catch (OverflowException oe)
				{
					var line = ((IXmlLineInfo)reader).LineNumber;
				  	var position = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, line, position), oe);
				}

				Logger.Debug("Found value '{0}'", reader.Value);
                Logger.Debug("Done handling attribute '{0}'", reader.Name);
            }
            Logger.Debug("Done handling attributes");
        }

        /// <summary>
        /// Copies relay attributes onto the Relay by name, and unknown names are ignored. Only num
        /// is converted to a number, and a failure there is turned into XmlException. Mode and hold
        /// fall back to Control and Released for text they do not recognise.
        /// </summary>
        private static void HandleRelayAttributes(XmlReader reader, Relay relay)
        {
            Logger.Debug("Handling attributes");
            while (reader.MoveToNextAttribute()) 
            {
                Logger.Debug("Handling attribute '{0}'", reader.Name);
                try
                {
                    switch (reader.Name)
                    {
                        case "num":
                            relay.Num = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                            break;

                        case "name":
                            relay.Name = reader.Value;
                            // The name attribute sets both Name and Label to the same text.
                            relay.Label = reader.Value;
                            break;

                        case "status":
                            // A status of "1" maps to Deenergized, and every other value maps to Energized.
                            relay.Status = (reader.Value == "1")? Relay.RelayState.Deenergized : Relay.RelayState.Energized;
                            break;

                        case "mode":
                            switch (reader.Value)
                            {
                                case "Control": {
                                    relay.Mode = Relay.RelayMode.Control;
                                    break;
                                }
                                case "Latching": {
                                    relay.Mode = Relay.RelayMode.Latching;
                                    break;
                                }
                                default: {
                                    relay.Mode = Relay.RelayMode.Control;
                                    break;
                                }
                            }
                            break;

                        case "hold":
                            switch (reader.Value)
                            {
                                case "Released": {
                                    relay.Hold = Relay.RelayHold.Released;
                                    break;
                                }
                                case "Forced": {
                                    relay.Hold = Relay.RelayHold.Forced;
                                    break;
                                }
                                default: {
                                    relay.Hold = Relay.RelayHold.Released;
                                    break;
                                }
                            }
                            break;

                        case "energized-name":
                            relay.EnergizedName = reader.Value;
                            break;

                        case "deenergized-name":
                            relay.DeenergizedName = reader.Value;
                            break;
                    }

                }
                catch (FormatException fe)
                {
					var line = ((IXmlLineInfo)reader).LineNumber;
				  	var position = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, line, position), fe);
                }
				catch (OverflowException oe)
				{
					var line = ((IXmlLineInfo)reader).LineNumber;
				  	var position = ((IXmlLineInfo)reader).LinePosition;
					throw new XmlException(string.Format("Error in attribute {0} at line {1} position {2}:", reader.Name, line, position), oe);
				}

				Logger.Debug("Found value '{0}'", reader.Value);
                Logger.Debug("Done handling attribute '{0}'", reader.Name);
            }
            Logger.Debug("Done handling attributes");
        }

        /// <summary>
        /// Reads one field element into a DeviceValue and appends it to device.Fields under its
        /// key. Bad numbers do not stop parsing: a value, min, max or type that cannot be converted
        /// is logged and stored as 0.
        /// </summary>
        private static void HandleField(XmlReader reader, Sensor device)
        {
            // Attributes may come in any order, so the value is filed only after all of them are
            // read, since the key may come last.
            var deviceValue = new Sensor.DeviceValue();
            while (reader.MoveToNextAttribute()) 
            {
                Logger.Debug("Handling attribute '{0}'", reader.Name);
                switch (reader.Name)
                {
                    case "key":
                        deviceValue.KeyValue = reader.Value;
                        break;

                    case "value":
                    {
                        try
                        {
                            // For example, value="n/a" is logged and stored as 0.0, so the stored
                            // value looks the same as a real zero reading.
                            deviceValue.Value = Convert.ToDouble(reader.Value, CultureSettings.Culture);
                        }
                        catch (FormatException)
                        {
                            Logger.Debug("Invalid: '{0}'", reader.Value);
                            deviceValue.Value = 0.0;
                        }
                        break;
                    }

                    case "min":
                    {
                        try
                        {
                            deviceValue.Min = Convert.ToDouble(reader.Value, CultureSettings.Culture);
                        }
                        catch (FormatException)
                        {
                            Logger.Debug("Invalid: '{0}'", reader.Value);
                            deviceValue.Min = 0.0;
                        }
                        break;
                    }

                    case "max":
                    {
                        try
                        {
                            deviceValue.Max = Convert.ToDouble(reader.Value, CultureSettings.Culture);
                        }
                        catch (FormatException)
                        {
                            Logger.Debug("Invalid: '{0}'", reader.Value);
                            deviceValue.Max = 0.0;
                        }
                        break;
                    }

                    case "niceName":
                        deviceValue.NiceName = reader.Value;
                        // Surrounding whitespace is removed, so " Temp " is stored as "Temp".
                        deviceValue.NiceName = deviceValue.NiceName.Trim();

                        break;

                    case "type":
                        try
                        {
                           deviceValue.Type = Convert.ToInt32(reader.Value, CultureSettings.Culture);
                        }
                        catch (FormatException)
                        {
                            Logger.Debug("Invalid: '{0}'", reader.Value);
                            deviceValue.Type = 0;
                        }
                        break;
                }

                Logger.Debug("Found value '{0}'", reader.Value);
                Logger.Debug("Done handling attribute '{0}'", reader.Name);
            }

            // A field whose key is empty is dropped.
            if(deviceValue.KeyValue != string.Empty)
			{
				if (!device.Fields.ContainsKey(deviceValue.KeyValue))
				{
					device.Fields.Add(deviceValue.KeyValue, new List<Sensor.DeviceValue>());
				}
	            // Fields are grouped by key, so two fields with key "temp" become one list of two
	            // values in reading order.
	            device.Fields[deviceValue.KeyValue].Add(deviceValue);
			}
        }
    }
}
