using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using FenvaRex.Devices.Xml.Parse;
using FenvaRex.Firmware;
using FenvaRex.Network;
using GALVITEC;
using GALVITEC.Controls;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using DorteVel.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonCommand=FenvaRex.Devices.JSON.JsonCommand;
using MeasType=FenvaRex.Devices.JSON.MeasType;
using NLog;

namespace FenvaRex.Devices
{
    /// <summary>
    /// Base device.  Use the device factory to instantiate a new object of this type or a derived type.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1506:AvoidExcessiveClassCoupling", Justification = "This class is perfect")]
    internal class GDevice : IDisposable, IComparable<IFirmware>, IEquatable<IFirmware>
    {
        /// <summary>
        /// Logger for GDevice
        /// </summary>
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The default OEM for the hardware if it cannot be determined.
        /// </summary>
        protected const string UnknownOEMCode = "UNK";

        /// <summary>
        /// The default HardwareType for the hardware if it cannot be determined.
        /// </summary>
        public const string UnknownDeviceType = "Unknown";

        /// <summary>
        /// Network address of the device
        /// </summary>
        protected NetworkLocation _address;

        /// <summary>
        /// Keyed by measurement type name and filled once per device from appCfg.json or
        /// meastypes.json. Stays null until a JSON unit data update has run.
        /// </summary>
        private IDictionary<string, MeasType> _measurementTypes;
        /// <summary>
        /// Keys carry the "meas.name." prefix added when the message catalog is read, so "temp" in
        /// the catalog is stored as "meas.name.temp".
        /// </summary>
        private IDictionary<string, string> _measurementLookups;

        /// <summary>
        /// API Target for JSon calls
        /// </summary>
        private const string ApiTarget = "/api";

        /// <summary>
        /// API Sys Target following firmware V9 API changes
        /// </summary>
        private const string ApiSysTarget = "/api/sys";

        /// <summary>
        /// Cached reference to the shared factory, resolved on first use by the Factory getter.
        /// </summary>
        private static DeviceFactory _factory;

        /// <summary>
        /// Unknown makes UpdateUnitData try data.xml first and then the JSON API. After a
        /// successful read the format is pinned to whichever one answered.
        /// </summary>
        public enum UnitDataFormat
        {
            /// <summary>
            /// Units data format is not known
            /// </summary>
            Unknown,
            /// <summary>
            /// Units data is JSON formatted
            /// </summary>
            JSON,
            /// <summary>
            /// Units data is XML formatted
            /// </summary>
            XML
        }

        /// <summary>
        /// Our device factory
        /// </summary>
        public static DeviceFactory Factory
        {
            get
            {
                // Lazy resolution is not locked, but every caller receives DeviceFactory.Instance,
                // so a race only repeats the same assignment.
                if (_factory == null)
                {
                    _factory = DeviceFactory.Instance;
                }
                return _factory;
            }
        }

        /// <summary>
        /// Data format that the device collects its data in
        /// </summary>
        public UnitDataFormat DataFormat { get; private set; }

        #region "Constructors"

        /// <summary>
        ///  Used for unknown device, only set basic properties to unknown
        /// </summary>
        /// <param name="address"></param>
        /// <param name="printer"></param>
        /// <param name="credentials"></param>
        public GDevice(NetworkLocation address, GuiUpdater printer, IEnumerable<NetworkCredential> credentials)
        {
            // This constructor accepts a device with no unit data yet: XmlData stays null and
            // HttpAlive false until an update succeeds.
            _address = address;
            SwType = UnknownDeviceType;

            OEM = UnknownOEMCode;
            // Placeholder version given to every device until a derived type reads the real one.
            // The second argument is passed as false here as in the other constructor.
            Version = new VersionNumber("9.9.9x", false);
            DeviceType = UnknownDeviceType;
            HttpAlive = false;
            XmlData = null;
            DataFormat = UnitDataFormat.Unknown;

            // Falls back to the dummy printer so later calls that write Text and Mode never need a
            // null check on ActivePrinter.
            ActivePrinter = printer ?? GuiUpdater.DummyPrinter;

            // Credentials are copied into a fresh list, so later changes to the caller's sequence
            // do not reach this device. A null sequence gives an empty list.
            Credentials = new List<NetworkCredential>();
            if (credentials != null)
            {
                Credentials.AddRange(credentials);
            }

            // Starts empty; factory methods fill it through AddFirmware.
            AvailableFirmware = new List<IFirmware>();
        }

        /// <summary>
        /// Initialize main device properties, Used for any Device that is fully functional as device xml/json data passed into
        /// constructor.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="xmlData"></param>
        /// <param name="printer"></param>
        /// <param name="httpAlive"></param>
        /// <param name="credentials"></param>
        /// <param name="dataFormat"></param>
        public GDevice(NetworkLocation address, IndexedList<int, Xml.Sensor> xmlData, GuiUpdater printer,
                       Boolean httpAlive, IEnumerable<NetworkCredential> credentials, UnitDataFormat dataFormat)
        {
            // Unlike the other constructor, this one requires usable unit data up front and throws
            // if the server entry is missing.
            _address = address;
            SwType = UnknownDeviceType;
            OEM = UnknownOEMCode;
            Version = new VersionNumber("9.9.9x", false);
            DeviceType = UnknownDeviceType;

            // No dummy fallback here; a null printer is stored as given.
            ActivePrinter = printer;
            HttpAlive = httpAlive;
            DataFormat = dataFormat;

            Credentials = new List<NetworkCredential>();
            if (credentials != null)
            {
                Credentials.AddRange(credentials);
            }
            AvailableFirmware = new List<IFirmware>();

            // The exception text is passed where ArgumentNullException takes the parameter name.
            if (xmlData != null)
            {
                XmlData = xmlData;
            }
            else
            {
                // HwType is virtual, so a derived type's name appears in the message even though
                // the derived constructor has not run yet.
                throw new ArgumentNullException(String.Format("Null XmlData passed to {0} \"{1}\"", HwType, address.Host));
            }

            // evaluate xml data for server info
            if (!XmlData.Contains(-1) || XmlData[-1].Attributes.Count == 0)
            {
                // Key -1 is the server level of the unit data. It must exist and carry attributes,
                // because HardwareID and the http-server attribute are read from it.
                throw new ArgumentException(String.Format("Unable to retrieve server information for {0} \"{1}\"", HwType, address.Host));
            }
        }
        #endregion "Constructors"
        #region "Instance Properties"

        /// <summary>
        /// Platform type
        /// </summary>
        public virtual HardwareType HwType
        {
            get
            {
                // Base type reports Unknown. UpdateUnitData uses this to skip
                // DetermineSoftwareType, which the base class does not support.
                return HardwareType.Unknown;
            }
        }

        /// <summary>
        /// Platform software type
        /// </summary>
        public String SwType { get; protected set; }

        /// <summary>
        /// Original Equipment Manufacturer of device
        /// </summary>
        public String OEM { get; protected set; }

        /// <summary>
        /// System Name of device.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// Version of device
        /// </summary>
        public VersionNumber Version { get; protected set; }

        /// <summary>
        /// Max number of Relay devices
        /// </summary>
        public Int32 RelayCount { get; set; }

        /// <summary>
        /// Current data being held by device.  Note that only measurement and configuration devices store this.  For other devices this can be safely ignored
        /// </summary>
        public IndexedList<int, Xml.Sensor> XmlData { get; protected set; }

        /// <summary>
        /// Measurement data types and their information
        /// </summary>
        public IDictionary<String, MeasType> MeasurementTypes
        {
            get { return _measurementTypes; }
            protected set
            {
                // Null is stored as null so UpdateMeasurementTypes can treat it as "not loaded
                // yet" and fetch again.
                if (value == null)
                {
                    _measurementTypes = null;
                    return;
                }

                // Wrapped read-only so callers cannot change the shared type table. Replacing it
                // is only possible through the protected setter.
                _measurementTypes = new ReadOnlyDictionary<String, MeasType>(value);
            }
        }

        /// <summary>
        /// Measurement data names and their information.
        /// </summary>
        public IDictionary<String, String> MeasurementLookups
        {
            get { return _measurementLookups; }
            protected set
            {
                // Null means "not loaded" to UpdateMeasurementLookups, which fetches only while
                // this is null.
                if (value == null)
                {
                    _measurementLookups = null;
                    return;
                }

                // Wrapped read-only for the same reason as MeasurementTypes.
                _measurementLookups = new ReadOnlyDictionary<String, String>(value);
            }
        }

        /// <summary>
        /// Network address and port of device
        /// </summary>
        public virtual NetworkLocation Address
        {
            // Internal setter lets the factory move a device to a new address, for example after a
            // network change during an update.
            get { return _address; }
            protected internal set { _address = value; }
        }

        /// <summary>
        /// Credentials used to access the device.  The idea is that you want the likely credential to be in front
        /// </summary>
        public IList<NetworkCredential> Credentials { get; set; }

        /// <summary>
        /// What firmware is the device able to update too, each individual device factory method will populate this 
        /// </summary>
        public IList<IFirmware> AvailableFirmware { get; private set; }

        /// <summary>
        /// Printer to pass GUI updates through
        /// </summary>
        public GuiUpdater ActivePrinter { get; protected set; }

        /// <summary>
        /// Return the StatusInfo of the unit..
        /// </summary>
        public StatusInfo StatusInfo
        {
            // Built fresh on each read, so it always reflects the current name, version, address
            // and credential count.
            get { return new StatusInfo(ToString(), Address.ToString(), Credentials.Count); }
        }

        /// <summary>
        /// Hardware Type
        /// </summary>
        public String DeviceType { get; protected set; }

        /// <summary>
        /// True if http server is responding
        /// </summary>
        protected internal Boolean HttpAlive { get; private set; }

        /// <summary>
        /// Minimum timeout for http gets/posts/putss
        /// </summary>
        protected internal virtual Int32 MinHttpTimeout
        {
            // Values are in the units HTTPWrapper expects. HTTPS gets 210 against 150 for plain
            // HTTP to cover the longer connection setup.
            get
            {
                // https always requires more time
                return Address.UseHTTPS ? 210 : 150;
            }
        }

        /// <summary>
        /// Id of Device
        /// </summary>
        public String HardwareID
        {
            get
            {
                // Data from units lacking a server entry or a mac-address attribute falls through
                // to the all-zero address below.
                if (XmlData != null && XmlData.Contains(-1) && XmlData[-1].Attributes.ContainsKey("mac-address"))
                {    
                    return XmlData[-1].Attributes["mac-address"].Value;
                }

                // Returned whenever no MAC is known, so two unknown units report the same ID.
                return "00:00:00:00:00:00";
            }
        }

        #endregion "Instance Properties"
        #region "Instance Methods"

        /// <summary>
        /// Dispose of unmanaged resources, print console messages, etc.
        /// </summary>
        public void Dispose()
        {
            // SuppressFinalize is called even though this class declares no finalizer. It stays
            // harmless if a derived type adds one.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Comparable to another IFirmware to determine which is newer
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public Int32 CompareTo(IFirmware other)
        {
            // The comparison is delegated to the firmware and then negated, because
            // other.CompareTo(this) answers from the firmware's side. For example, if the firmware
            // reports 1 (firmware newer), this returns -1 (device older).
            // Math.Sign turns any magnitude into -1, 0 or 1 before the sign is flipped, so a large
            // positive result from the firmware still gives exactly -1.
            return -Math.Sign(other.CompareTo(this));
        }

        /// <summary>
        /// Check if equal to another IFirmware
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public Boolean Equals(IFirmware other)
        {
            // Equality means "same version" as judged by the firmware comparison, not the same
            // object. A null argument throws in CompareTo.
            return CompareTo(other) == 0;
        }

        /// <summary>
        /// returns the device type and version unless overriden
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            return String.Format("{0} {1}", DeviceType, Version);
        }

        /// <summary>
        /// Attempt an update of the devices firmware.  Must be overridden for specific device types. All GDevices must override this method.
        /// </summary>
        /// <param name="activeUpdaters"></param>
        /// <param name="cancel"></param>
        /// <returns></returns>
        public virtual Boolean UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            // The base implementation only reports failure, leaving the text and mode set on the
            // shared printer.
            ActivePrinter.Text = String.Format("Unable to update firmware of {0}-type device", HwType);
            ActivePrinter.Mode = AnimationMode.Static;

            // release semaphore counter
            if (activeUpdaters != null)
            {
                // The caller takes a semaphore slot before calling. Every path, including this
                // failure, must release it once, or parallel updaters will block.
                activeUpdaters.Release();
            }

            return false;
        }

        /// <summary>
        /// Attempt to convert the device to the given firmware type.  Must be overridden for specific device types. GDevices don't need to override this method.
        /// </summary>
        /// <param name="newFirmware">Firmware type to convert</param>
        /// <param name="activeUpdaters"></param>
        /// <param name="cancel"></param>
        /// <param name="baseFirmware">Base firmware to use to build the conversion script</param>
        /// <exception cref="NotSupportedException">For most devices.  Overridden in derived classes to handle proper firmware conversions</exception>
        protected internal virtual GDevice ConvertFirmware(IFirmware newFirmware, Semaphore activeUpdaters, ManualResetEvent cancel, IList<IFirmware> baseFirmware = null)
        {
            // The semaphore slot is released before throwing, so callers must not release it again
            // when they catch NotSupportedException.
            ActivePrinter.Mode = AnimationMode.Static;
            ActivePrinter.Text = String.Format("Unable to convert firmware of {0}-type device", HwType);
            if (activeUpdaters != null)
            {
                activeUpdaters.Release();
            }

            // The message is the same text just written to the printer.
            throw new NotSupportedException(ActivePrinter.Text);
        }

        /// <summary>
        /// Determine the software type of the device.
        /// </summary>
        protected internal virtual void DetermineSoftwareType()
        {
            // Called from UpdateUnitData only when HwType is not Unknown, so every known hardware
            // type must override this.
            throw new NotSupportedException(String.Format("Cannot determine software type of {0}-type device.", HwType));
        }

        /// <summary>
        /// attempt to add firmware to possible avaiable firmware for this device
        /// </summary>
        /// <param name="fws"></param>
        public virtual void AddFirmware(IEnumerable<IFirmware> fws)
        {
            // A null sequence throws. One mismatched item stops the loop, and any items added
            // before it stay in the list.
            foreach (IFirmware fw in fws)
            {
                // Mixing hardware types is refused, so AvailableFirmware only ever holds firmware
                // for this device's type.
                if (fw.HwType != HwType)
                {
                    throw new FormatException(String.Format("Cannot add {0}-type firmware to {1}-type device.", fw.HwType, HwType));
                }

                // Contains uses the firmware's own equality, so a duplicate version is logged and
                // skipped rather than listed twice.
                if (!AvailableFirmware.Contains(fw))
                {
                    AvailableFirmware.Add(fw); 
                }
                else
                {
                    Logger.Info("Already have firmware {0}. Skipping.", fw);
                }
            }
        }


        /// <summary>
        /// Reboot device
        /// </summary>
        /// <param name="forceReboot"></param>
        /// <param name="apiSysOnly"></param>
        /// <returns></returns>
        /// <exception cref = "NotSupportedException">Unable to Reboot</exception>
        public virtual Boolean Reboot(Boolean forceReboot, Boolean apiSysOnly)
        {
            // Both Reboot overloads are unsupported in the base type. Derived types override the
            // ones they handle.
            throw new NotSupportedException("Unable to reboot " + HwType + "-type device");
        }

        /// <summary>
        /// Reboot device
        /// </summary>
        /// <param name="forceReboot"></param>
        /// <returns></returns>
        /// <exception cref = "NotSupportedException">Unable to Reboot</exception>
        public virtual Boolean Reboot(Boolean forceReboot)
        {
            throw new NotSupportedException("Unable to reboot " + HwType + "-type device");
        }

        /// <summary>
        /// Restore the device to factory settings, removing networking, config, calibration, and application data.
        /// </summary>
        /// <exception cref="NotSupportedException">Always thrown for unknown device types</exception>
        public virtual void RestoreDefaults()
        {
            // Unsupported in the base type.
            throw new NotSupportedException("Unable to restore defaults on " + HwType + "-type device");
        }

        /// <summary>
        /// Update UnitData (eg, /data.xml on Ravens/Owls)
        /// </summary>
        /// <returns>true if update is successful, false otherwise</returns>
        public virtual Boolean UpdateUnitData()
        {
            // Passing a null token makes the token overload call the API with apiSysOnly set to
            // true.
            return UpdateUnitData(null);
        }

        /// <summary>
        /// Update UnitData (eg, /data.xml on Ravens/Owls)
        /// </summary>
        /// <param name="apiSysOnly"></param>
        /// <returns>true if update is successful, false otherwise</returns>
        public virtual Boolean UpdateUnitData(Boolean apiSysOnly)
        {
            // The null here is typed as the String token, so this overload keeps the caller's
            // apiSysOnly choice.
            return UpdateUnitData(null, apiSysOnly);
        }

        /// <summary>
        /// A missing token implies /api/sys only. Any token selects the general /api target.
        /// </summary>
        protected virtual Boolean UpdateUnitData(String token)
        {
            // A null token means apiSysOnly is true. An empty string does not count as missing, so
            // it selects /api.
            Boolean apiSysOnly = (token == null);
            return UpdateUnitData(token, apiSysOnly);
        }

        /// <summary>
        /// Update UnitData; XML (eg, /data.xml on Quetzal/BB)
        /// </summary>
        /// <param name="token"></param>
        /// <param name="apiSysOnly"></param>
        /// <param name="skipFullUpdate"></param>
        /// <returns></returns>
        protected Boolean UpdateUnitData(String token, Boolean apiSysOnly, Boolean skipFullUpdate = false)
        {
            // Flow: at most two outer passes, tolerating one HTTPException. Each pass tries XML
            // first, then JSON with up to three inner attempts. The result is then classified and
            // parsed.
            Logger.Debug("----------------In UpdateUnitData({0})-----------------", Address);

            HttpResponseBlock response = new HttpResponseBlock();
            // The outer pass counter. A second HTTPException is rethrown because a device still
            // unreachable after a reboot is treated as down.
            Int32 count = 1;
            String apiTarget = apiSysOnly ? ApiSysTarget : ApiTarget;
            do
            {
                try
                {
                    // begin with xml and then resort to JSON if XML fails
                    if (DataFormat == UnitDataFormat.XML || DataFormat == UnitDataFormat.Unknown)
                    {
                        // Known JSON devices skip this GET entirely. For Unknown, the XML response
                        // is kept only if it looks like a server document.
                        response = HTTPWrapper.SendGet(this, "data.xml", null);
                        // if this succeeds, get out of the loop as we've been told xml data, but let's check the content so that we can verify it is XML before breaking
                        if (response.Code == HttpStatusCode.OK && !String.IsNullOrWhiteSpace(response.Response) && response.Response.Contains("<server", StringComparison.OrdinalIgnoreCase))
                        {
                            // Accepting a 200 response needs a "<server" element as well, because
                            // a JSON-only unit may answer data.xml with some other page.
                            break;
                        }

                        // continue on if we haven't returned successfully
                    }

                    // if we get here its either because JSON is the only supported type, XML is unknown, or XML was the unknown supported type and failed, and we need to try JSON
                    if (DataFormat == UnitDataFormat.JSON || DataFormat == UnitDataFormat.Unknown || response.Code != HttpStatusCode.OK)
                    {
                        //Make 3 attempts
                        Int32 i = 0;
                        // Tries 0, 1 and 2 are shared by the retry on an empty body and the retry
                        // on a JSON error. Each failed try adds one to the counter.
                        while (i < 3)
                        {
                            try
                            {
                                // JSON version of UpdateUnitData()

                                JsonCommand jsonCommandGet = new JsonCommand(string.IsNullOrEmpty(token) ? "" : token, "get", null);

                                // The target is /api or /api/sys, depending on apiSysOnly.
                                response = HTTPWrapper.SendPost(this, apiTarget, jsonCommandGet.ToString(), "application/json", false, 0, true, false, 0);
                                if (response.Code == HttpStatusCode.OK)
                                {
                                    JToken retobj;
                                    try
                                    {
                                        // The JsonReaderException catch below covers an empty
                                        // body on a 200 response, which can happen while the unit
                                        // is starting up.
                                        retobj = JToken.Parse(response.Response);
                                    }
                                    catch (JsonReaderException)
                                    {
                                        //Retry the post after 3 seconds.
                                        i++;
                                        if (i < 3)
                                        {
                                            // Waits 3 seconds before retrying, so the three tries
                                            // span at least 6 seconds of waiting.
                                            Thread.Sleep(3000);
                                            continue;
                                        }
                                        // After the third try the exception escapes both loops,
                                        // as the JsonException catch below finds the tries used
                                        // up and rethrows it.
                                        throw;
                                    }
                                    JToken retCode = retobj["retCode"];

                                    // A missing retCode, or code 1000 or 1008, means the general
                                    // API did not serve the request. The same command is sent
                                    // again to /api/sys, and that reply becomes the response.
                                    if (retCode == null || (retCode.Type == JTokenType.Integer && (retCode.Value<int>() == 1000 || retCode.Value<int>() == 1008)))
                                    {
                                        // The retry reply is not checked for retCode. Only its
                                        // HTTP code is checked after the loops.
                                        response = HTTPWrapper.SendPost(this, ApiSysTarget, jsonCommandGet.ToString(), "application/json", false, 0, true, false, 0);
                                    }
                                    else if (retCode.Value<int>() == 5000)
                                    {
                                        // FenvaRexException is not a JsonException, so code 5000
                                        // escapes the retry loop immediately.
                                        throw new FenvaRexException(String.Format("Unknown error 5000: {0}", retCode.Root["retMsg"]));
                                    }
                                    else if(retCode.Value<int>() != 0)
                                    {
                                        // Any other nonzero code raises a JsonException, which is
                                        // retried up to the three-attempt limit by the catch
                                        // below.
                                        throw new JsonException(String.Format("API returned {0}", retCode.Value<int>()));
                                    }
                                }
                                // Also reached on a non-200 response, so HTTP failures are not
                                // retried here. The outer loop decides about them.
                                break;
                            }
                            catch (JsonException)
                            {
                                // After three failed tries the JsonException leaves UpdateUnitData
                                // without running the outer loop again.
                                i++;
                                if (i < 3) continue;
                                throw;
                            }
                        }
                    }
                }
                catch (HTTPException)
                {
                    // reboot may take the device offline, which would result in the call to SendGet throwing an exception.
                    // but if we've already tried twice, throw the exception
                    if (count >= 2)
                    {
                        // The first HTTPException is swallowed so a unit that is rebooting gets
                        // one more full pass.
                        throw;
                    }
                    // otherwise ignore it
                }
                // iterate count
                count++;
            }
            while (response.Code != HttpStatusCode.OK && count <= 2);

            // Reached after two passes that both ended without a 200 response.
            if (response.Code != HttpStatusCode.OK)
            {
                // Carrying the status code lets WaitForDevicePresence tell a transient code from a
                // fatal one.
                throw new HTTPException("Unable to collect unit data: " + response.Code, response.Code);
            }

            // check for programming error
            if (response.Response.Contains("<<<") && response.Response.Contains(">>>"))
            {
                // probably a device that is not programmed
                throw new HTTPException("Unable to collect unit data:  Unit is not programmed.", response.Code);
            }
            else if ((response.ContentType.Contains("JSON", StringComparison.InvariantCultureIgnoreCase) || response.Response.StartsWith("{", StringComparison.InvariantCultureIgnoreCase)) && DataFormat != UnitDataFormat.JSON) // Normal Case puts "JSON" in Content-Type header attribute [JSON,Application,Text]
            {
                // json detected
                DataFormat = UnitDataFormat.JSON;
            }
            else if ((response.ContentType.Contains("XML", StringComparison.InvariantCultureIgnoreCase) || response.Response.Contains("XML", StringComparison.InvariantCultureIgnoreCase)) && DataFormat != UnitDataFormat.XML) // Normal Case puts "XML" in Content-Type header attribute [XML, Text]
            {
                // xml content type detected
                DataFormat = UnitDataFormat.XML;
            }



            // Kept outside the try so the finally block can close it even if a parser already
            // closed it. Closing a MemoryStream twice has no effect.
            MemoryStream mStrm = null;
            try
            {
                mStrm = new MemoryStream(Encoding.UTF8.GetBytes(response.Response));

                IndexedList<Int32, Xml.Sensor> tmpXmlData = null;
                // If the format is still Unknown, nothing is parsed and the method returns false
                // without changing XmlData.
                if (DataFormat == UnitDataFormat.XML)
                {
                    tmpXmlData = XmlDataParse.Parse(mStrm);// will close the mstream for us
                }
                else if (DataFormat == UnitDataFormat.JSON)
                {
                    // skipFullUpdate parses without the lookups and types, which avoids the two
                    // extra catalog fetches.
                    if (skipFullUpdate)
                    {
                        tmpXmlData = JSON.Parse.JsonDataParse.Parse(mStrm, null, null); // will close the mstream for us
                    }
                    else
                    {
                        // Lookups and types are fetched only once per device, because both methods
                        // return early once their dictionary is set.
                        UpdateMeasurementLookups();
                        UpdateMeasurementTypes();  // update timeformat information on the unit
                        tmpXmlData = JSON.Parse.JsonDataParse.Parse(mStrm, MeasurementLookups, MeasurementTypes); // will close the mstream for us
                    }               
                }

                // XmlData is replaced only on a successful parse. A null parse result leaves the
                // previous data in place.
                if (tmpXmlData != null)
                {
                    // add in http server information
                    if (tmpXmlData.Contains(-1)) // a -1 (room-id:#, sensorid:#, dataindex:-1, and deviceindex:-1) is the server level of the xmldata, which has the http-server attribute
                    {
                        // The server-level entry records which HTTP server answered, taken from
                        // the response header.
                        tmpXmlData[-1].AddAttribute("http-server", response.Server, null);
                    }

                    // The whole collection is replaced, so device indexes missing from the new
                    // data disappear. The wait loops rely on this to detect dropout.
                    XmlData = tmpXmlData;

                    // check for revised hw info in update.. only do this if the hw type isn't unknown
                    if (HwType != HardwareType.Unknown)
                    {
                        // Runs after XmlData is assigned, because the override reads the new
                        // server information.
                        DetermineSoftwareType();
                    }

                    return true;
                }
                return false;
            }
            catch (JsonException e)
            {
                // Each error is wrapped with the address so logs can tell units apart, and the
                // original is kept as the inner exception.
                var je = new JsonException(String.Format("Error in {0} API response: {1}", Address, e.Message), e);
                Logger.Error(je);
                throw je;
            }
            catch (XmlException e)
            {
                // The message names data.xml even though XmlException can only come from the XML
                // parse.
                var xe = new XmlException(String.Format("Error in {0}/data.xml: {1}", Address, e.Message), e);
                Logger.Error(xe);
                throw xe;
            }
            finally
            {
                if (mStrm != null)
                {
                    mStrm.Close();
                }
                
                Logger.Debug("----------------Out UpdateUnitData({0})----------------", Address);
            }
        }

        /// <summary>
        /// Fetches the English message catalog once. Null is kept on failure, so the next JSON
        /// update tries again.
        /// </summary>
        protected void UpdateMeasurementLookups()
        {
            // do not update if lookups already exist
            if (MeasurementLookups != null)
            {
                return;
            }
            // Catalog keys under meas.name are prefixed so they match the "meas.name.x" keys the
            // JSON data refers to.
            HttpResponseBlock response = HTTPWrapper.SendGet(this, "/misc/msgCatalog-en.json", 2);
            if (response.Code == HttpStatusCode.OK)
            {
                // A non-JSON body on a 200 response throws a JsonException, which the caller wraps
                // with the address.
                var catalog = JObject.Parse(response.Response);
                if (catalog["meas"] != null)
                {
                    if (catalog["meas"]["name"] != null)
                    {
                        // ToObject needs every value under meas.name to be a string. Duplicate
                        // keys cannot occur after prefixing, because the source keys are unique.
                        MeasurementLookups = catalog["meas"]["name"].ToObject<Dictionary<string, string>>().ToDictionary(kvp => "meas.name." + kvp.Key, kvp => kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Measurement types come from appCfg.json on older formats or meastypes.json on newer
        /// ones. They are loaded once and retried on later updates while still null.
        /// </summary>
        protected void UpdateMeasurementTypes()
        {
            // do not update if measurement lookups already exist
            if (MeasurementTypes != null)
            {
                return;
            }

            HttpResponseBlock response = HTTPWrapper.SendGet(this, "/misc/appCfg.json", 1);
            // might be normal, early version of the appCfg.json format
            if (response.Code == HttpStatusCode.OK)
            {
                var appConfig = JObject.Parse(response.Response);
                // An appCfg.json without a "meastypes" key is of the later format, which keeps
                // them in meastypes.json.
                if (appConfig["meastypes"] != null)
                {
                    MeasurementTypes = appConfig["meastypes"].ToObject<Dictionary<String, MeasType>>();
                    return; 
                }
            }

            // might be late version of appCfg.json
            response = HTTPWrapper.SendGet(this, "/misc/meastypes.json", 1);
            if (response.Code == HttpStatusCode.OK)
            {
                MeasurementTypes = JsonConvert.DeserializeObject<Dictionary<String, MeasType>>(response.Response);
            }
        }

        /// <summary>
        /// Reset kWh count on a sub-device
        /// </summary>
        /// <param name="deviceNumber"></param>
        public virtual void ResetKWh(Int32 deviceNumber)
        {
            // Unsupported in the base type.
            throw new NotSupportedException(String.Format("Cannot reset kWh on {0}-type device.",HwType));
        }

        /// <summary>
        /// Toggle boolean relays on a device
        /// </summary>
        /// <param name="deviceNumber"></param>
        /// <param name="relays"></param>
        /// <param name="cancel"></param>
        public virtual void ToggleRelays(Int32 deviceNumber, IList<SettableKeyValuePair<Int32, Xml.Relay.RelayState>> relays, ManualResetEvent cancel)
        {
            // Unsupported in the base type.
            throw new NotSupportedException(String.Format("Cannot toggle relays on {0}-type device.", HwType));
        }

        /// <summary>
        /// On a device, checks for a PIC update for a given device
        /// </summary>
        /// <param name="deviceNumber"></param>
        /// <param name="firmware"></param>
        public virtual PicUpdateStatus CheckPICUpdateStatus(Int32 deviceNumber, IFirmware firmware=null)
        {
            // The base type has no PIC, so reporting no update needed lets callers loop over all
            // devices without special cases.
            return PicUpdateStatus.NoneNeeded;
        }

        /// <summary>
        /// Program PIC firmware on main server board of device
        /// </summary>
        /// <param name="deviceNumber"></param>
        /// <param name="allowOverride"></param>
        /// <param name="fileName"></param>
        public virtual PicUpdateStatus UpdatePIC(Int32 deviceNumber, Boolean allowOverride = false, String fileName = "~~~~")
        {
            // The default fileName is passed through to overrides unchanged. Its meaning is set by
            // them.
            throw new NotSupportedException(String.Format("Cannot program PIC on {0}-type device.", HwType));
        }

        /// <summary>
        /// Program PIC firmware on slave server board of device
        /// </summary>
        /// <param name="deviceNumber"></param>
        /// <param name="slaveNum"></param>
        /// <param name="allowOverride"></param>
        /// <param name="fileName"></param>
        public virtual PicUpdateStatus UpdateSlaveBoardPIC(Int32 deviceNumber, Int32 slaveNum, Boolean allowOverride = false, String fileName = "~~~~")
        {
            // Unsupported in the base type.
            throw new NotSupportedException(String.Format("Cannot program slave board PIC on {0}-type device.", HwType));
        }

        #endregion "Instance Methods"
        #region "Protected Methods"

        /// <summary>
        /// This should be overridden in derived classes to dispose of any unmanaged resource
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(Boolean disposing)
        {
            // do nothing.  derived classes have same method which disposes of leftover resources and print any warnings (e.g. device unchanged through the factory method)
        }

        /// <summary>
        /// Waits until device has been refreshed with new data or provides the printer error message saying it never was.
        /// </summary>
        /// <param name="cancel"></param>
        /// <exception cref="NotSupportedException">For most non-measurement and non-configuration devices.
        /// Is overridden in derived devices to handle proper wait</exception>
        public virtual void WaitForData(ManualResetEvent cancel)
        {
            // Only measurement and configuration types override this.
            throw new NotSupportedException(String.Format("Cannot wait for unit data on {0}-type device.", HwType));
        }

        /// <summary>
        /// Wait for the device to reconnect to the network and provide data. Overwrites last XmlData or JSData after first attempt
        /// </summary>
        /// <param name="deviceNumber"></param>
        /// <param name="totalWaitTime"></param>
        /// <param name="attempts"></param>
        /// <param name="updateUnitData"></param>
        /// <param name="apiSysOnly"></param>
        /// <returns></returns>
        public Boolean WaitForDevicePresence(Int32 deviceNumber, Int32 totalWaitTime, Int32 attempts, Boolean updateUnitData = true, Boolean apiSysOnly = false)
        {
            // The printer state is saved here and restored at the end. Any exception thrown from
            // inside the loop leaves the wait text showing.
            AnimationMode oldMode = ActivePrinter.Mode;
            String oldText = ActivePrinter.Text;

            Int32 attempt = 1;
            Boolean needUpdate = false;
            // Non-positive values fall back to 3 attempts and 30 seconds. For example, (0, 0)
            // gives a 10-second countdown per attempt.
            if (attempts <= 0)
            {
                attempts = 3; // some safe default
            }

            if (totalWaitTime <= 0)
            {
                totalWaitTime = 30; // some safe default
            }

            if (updateUnitData)
            {
                try
                {
                    // The first read is done before the loop, so a device that is already back
                    // returns without any countdown.
                    UpdateUnitData(apiSysOnly);
                }
                catch (FenvaRexException)
                {
                    // Thrown for API code 5000 while the unit is still restarting.
                    needUpdate = true;
                }
                catch (HTTPException e)
                {
                    // Known, timeout and 404 codes are read as "still coming up". Any other code
                    // is rethrown as a real failure.
                    if (QuetzalDevice.IsKnownHttpResponse(e.StatusCode) || e.StatusCode == HttpStatusCode.RequestTimeout || (e.StatusCode == HttpStatusCode.NotFound))
                    {
                        needUpdate = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (XmlException)
                {
                    needUpdate = true;
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    needUpdate = true;
                }
            }
            // keep count to avoid infinite loops
            DateTime endTime = DateTime.UtcNow.AddSeconds(totalWaitTime);

            // needUpdate keeps the loop going after a failed read even if old data still holds the
            // device index. XmlData must not be null here.
            while ((needUpdate || !XmlData.Contains(deviceNumber)) && DateTime.UtcNow < endTime) // make sure new xml data from upgraded device is present (will not be present if reboot is slow)
            {
                // The per-attempt wait is totalWaitTime / attempts in integer seconds, so 30 / 4
                // waits 7 seconds. The loop is bounded by endTime, not by the attempts count.
                ActivePrinter.PrintWaitCountDown(totalWaitTime / attempts, String.Format("Waiting for device information {0}/{1}", attempt, attempts));
                ActivePrinter.Text = "Gathering unit data";
                ActivePrinter.Mode = AnimationMode.Spinner;

                // device does not provide data yet, but might as well update to see if it's back online
                try
                {
                    UpdateUnitData(apiSysOnly);
                    // A successful read clears the flag, but the loop continues until the
                    // requested device index shows up.
                    needUpdate = false;
                }
                catch (FenvaRexException)
                {
                    // Thrown for API code 5000 while the unit is still restarting.
                    needUpdate = true; // device is not yet back online
                }
                catch (HTTPException e)
                {
                    if (QuetzalDevice.IsKnownHttpResponse(e.StatusCode) || e.StatusCode == HttpStatusCode.RequestTimeout || (e.StatusCode == HttpStatusCode.NotFound))
                    {
                        needUpdate = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (XmlException)
                {
                    needUpdate = true;
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    needUpdate = true;
                }
                attempt++;
            }

            ActivePrinter.Text = oldText;
            ActivePrinter.Mode = oldMode;
            // Success means only that the device index exists in the latest data, whether or not
            // the last read failed.
            return XmlData.Contains(deviceNumber);
        }

        /// <summary>
        /// Wait for the device to go offline.  Only updates XmlData after first attempt
        /// </summary>
        /// <param name="deviceNumber"></param>
        /// <param name="totalWaitTime"></param>
        /// <param name="attempts"></param>
        /// <param name="updateUnitData"></param>
        /// <returns></returns>
        protected Boolean WaitForDeviceDropout(Int32 deviceNumber, Int32 totalWaitTime, Int32 attempts, Boolean updateUnitData = true)
        {
            // endTime is computed again if totalWaitTime is defaulted below.
            DateTime startTime = DateTime.UtcNow;
            DateTime endTime = startTime.AddSeconds(totalWaitTime);
            AnimationMode oldMode = ActivePrinter.Mode;
            String oldText = ActivePrinter.Text;

            Int32 attempt = 1;
            Boolean needUpdate = false;
            if (attempts <= 0)
            {
                attempts = 3; // some safe default
            }

            if (totalWaitTime <= 0)
            {
                totalWaitTime = 30; // some safe default
                endTime = startTime.AddSeconds(totalWaitTime);
            }

            if (updateUnitData)
            {
                try
                {
                    // Uses the token-less overload, which reads with apiSysOnly set to true.
                    UpdateUnitData();
                }
                catch (HTTPException e)
                {
                    if (QuetzalDevice.IsKnownHttpResponse(e.StatusCode) || e.StatusCode == HttpStatusCode.RequestTimeout || (e.StatusCode == HttpStatusCode.NotFound))
                    {
                        needUpdate = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (XmlException)
                {
                    needUpdate = true;
                }
            }
            // if device went down after being refreshed, then no need for additional work
            if (needUpdate)
            {
                return true;
            }

            // The loop runs while the device index is still listed. The loop ends as soon as a
            // read fails or the index disappears from fresh data.
            while (!needUpdate && (XmlData.Contains(deviceNumber) && (DateTime.UtcNow < endTime))) // make sure new xml data from upgraded device shows offline (will be present if reboot is slow)
            {
                // Same integer per-attempt countdown as WaitForDevicePresence.
                ActivePrinter.PrintWaitCountDown(totalWaitTime / attempts, String.Format("Waiting for device {0}/{1}", attempt, attempts));
                ActivePrinter.Text = "Gathering unit data";
                ActivePrinter.Mode = AnimationMode.Spinner;

                // update to see if the device has gone offline
                try
                {
                    UpdateUnitData();
                }
                catch (HTTPException e)
                {
                    if (QuetzalDevice.IsKnownHttpResponse(e.StatusCode) || e.StatusCode == HttpStatusCode.RequestTimeout || (e.StatusCode == HttpStatusCode.NotFound))
                    {
                        needUpdate = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (XmlException)
                {
                    needUpdate = true;
                }
                attempt++;
            }

            ActivePrinter.Text = oldText;
            ActivePrinter.Mode = oldMode;
            // True if a read failed or the index is gone from the latest data.
            return needUpdate || (!XmlData.Contains(deviceNumber));
        }

        /// <summary>
        /// Check a unit's existence via pings. Used to check for a possible firmware update process.
        /// If unsuccessful, the unit may be swapping into http mode from ICMP.
        /// </summary>
        /// <returns></returns>
        protected Boolean PingCheckUnit(Double timeOut)
        {
            // Overload for callers that do not care which protocol answered.
            Boolean foundHttp;
            return PingCheckUnit(timeOut, out foundHttp);
        }

        /// <summary>
        /// Check a unit's existence via pings. Used to check for a possible firmware update process.
        /// If unsuccessful, the unit may be swapping into http mode from ICMP.
        /// </summary>
        /// <returns></returns>
        protected Boolean PingCheckUnit(Double timeOut, out Boolean foundHTTP)
        {
            Boolean foundICMP = false;
            foundHTTP = false;
            DateTime startTime = DateTime.UtcNow;
            DateTime endTime = startTime.AddSeconds(timeOut);
            // Loops until something answers or the timeout in seconds ends. An attempt that has
            // already started can run past endTime.
            while (foundICMP == false && DateTime.UtcNow < endTime)
            {
                // The ping is tried first. HTTP is only probed after the ping fails, because a
                // unit in update mode may answer only one of them.
                foundICMP = ICMP.PingUnit(Address, 5, null, null);// this ping blocks

                if (!foundICMP)
                {
                    foundHTTP = HttpCheckUnit();
                    // foundHTTP is set only by an HTTP success, so a caller can tell an HTTP-only
                    // answer from a ping answer.
                    foundICMP = foundHTTP;
                }
            }
            return foundICMP;
        }

        /// <summary>
        /// Check to see if the unit has been found through the HTTP protocal.  This is used to determine if the unit needs
        /// to be added from the factory method.
        /// </summary>
        /// <returns></returns>
        protected Boolean HttpCheckUnit()
        {
            Boolean foundHTTP = false;
            // Any status other than 200 counts as not found, including redirects and auth
            // challenges.
            HttpResponseBlock rblock = HTTPWrapper.SendGet(this, "/");
            if (rblock.Code == HttpStatusCode.OK)
            {
                foundHTTP = true;
            }
            return foundHTTP;
        }
        #endregion "Protected Methods"
    }
}
