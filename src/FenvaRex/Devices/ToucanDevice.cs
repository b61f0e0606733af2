/*
 * Talks to units through a JSON HTTP API. Calls authenticate with a token that ApiToken fetches
 * lazily via Login on first read. UpdateUnitData overloads all funnel into the base refresh, and
 * by default they also run CheckAndWaitForBootloader. That method polls sys-only data until the
 * "state.component" attribute reads "ok", then does a full refresh. SendTypedApiRequest posts
 * commands with retry counters for malformed and not-allowed replies; restore defaults, reboot and
 * login build on it or on the same POST helper. PerformFirmwareUpdate uploads an image, waits for
 * the unit to drop out and come back through Reboot, and clears cached measurement lookups whether
 * or not the update succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using FenvaRex.Devices.JSON;
using FenvaRex.Devices.Xml;
using FenvaRex.Firmware;
using FenvaRex.Network;
using GALVITEC;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using DorteVel.Exceptions;
using System.Net;
using Newtonsoft.Json;

namespace FenvaRex.Devices
{
    internal abstract class ToucanDevice : GDevice
    {
        /// <summary>
        /// Cap on attempts in SendTypedApiRequest; only caught exceptions count toward it, not
        /// malformed or not-allowed replies.
        /// </summary>
        public const int MaxApiAttempts = 5;
        /// <summary>
        /// The user name is appended as a path segment, e.g. "/api/auth/admin".
        /// </summary>
        private const string LoginPath = "/api/auth";
        private const string LoginCommand = "login";
        private const string LoginDescription = "Login";
        private const string PasswordParameter = "password";
        private const string SysPath = "/api/sys";
        /// <summary>
        /// Base path for device commands.
        /// </summary>
        protected const string DevPath = "/api/dev";
        protected const string DeleteDeviceCommand = "delete";
        private const string RebootCommand = "reboot";
        private const string RebootDescription = "Reboot";
        protected const string RestoreDefaultsCommand = "reset";
        protected const string RestoreDefaultsDescription = "Restore Defaults";
        /// <summary>
        /// Key in the reset command naming what to reset; FullReset, EnergyReset and MinMaxReset
        /// are values for it.
        /// </summary>
        protected const string ResetTargetName = "target";
        private const string FullReset = "defaults";
        protected const string EnergyReset = "energy";
        protected internal const string EnergyResetDescription = "Reset kWh";
        private const string MinMaxReset = "minmax";
        /// <summary>
        /// Attribute on XmlData[-1] whose value reports bootloader state; BootloaderNotRunning is
        /// compared to it case-insensitively.
        /// </summary>
        private const string BootloaderStateEntity = "state.component";
        private const string BootloaderNotRunning = "ok";
        private const string TransferTarget = "/transfer/firmware";
        private const string FirmwareTarget = "/firmware";
        /// <summary>
        /// Countdown passed to PrintWaitCountDown once the bootloader state returns to "ok", before
        /// the full refresh.
        /// </summary>
        private const int RebootReinitWaitTime = 20;
        /// <summary>
        /// Seconds a unit may stay in its bootloader before the wait gives up, as long as the
        /// firmware upload waits for it to drop out.
        /// </summary>
        private const int BootloaderWaitTime = 600;

        /// <summary>
        /// Null means no successful login yet. The ApiToken getter then tries Login on each read
        /// until one succeeds.
        /// </summary>
        private string _apiToken;

        #region Constructors, GDevice members

        internal  ToucanDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater printer, bool httpAlive, IEnumerable<NetworkCredential> networkCredentials, UnitDataFormat dataFormat) 
            : base(address, xmlData, printer, httpAlive, networkCredentials, dataFormat)
        {
            // Runs before the bootloader check, so the unit is never probed with a stale token.
            PreserveTokenOnReboot = false;
            _apiToken = null;
            // Passes a null token, so the polling and final refresh here run without
            // authentication.
            CheckAndWaitForBootloader(_apiToken);
        }
        
        public virtual string ApiToken
        {
            get
            {
                // we didn't log in successfully at connection or reboot.
                if (_apiToken == null)
                    Login();
                
                return _apiToken;
            }
            set { _apiToken = value; }
        }

        /// <summary>
        /// Tries each credential in order and stores the first token returned. Success needs HTTP
        /// 200, a Success return code and a "token" key in the data. Otherwise it moves on to the
        /// next credential, and returns false when none work or Credentials is null.
        /// </summary>
        private bool Login()
        {
            if (Credentials == null)
                return false;

            foreach (NetworkCredential credential in Credentials)
            {
                JsonCommand loginCommand = new JsonCommand("", LoginCommand, new Dictionary<string, string>() {{PasswordParameter, credential.Password}});
                string path = string.Format("{0}/{1}", LoginPath, credential.UserName);
                HttpResponseBlock response = HTTPWrapper.SendPost(this, path, loginCommand.ToString(), "application/json", false);
                if (response.Code == HttpStatusCode.OK)
                {
                    JsonResponse<Dictionary<string, string>> loginResult = JsonResponse<Dictionary<string, string>>.Deserialize(response.Response, null);
                    if (loginResult.ParsedRetCode == ApiResponseCode.Success)
                    {
                        if (loginResult.Data.ContainsKey("token"))
                        {
                            // Goes through the property setter, which a subclass may override.
                            ApiToken = loginResult.Data["token"];
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public bool PreserveTokenOnReboot { get; set; }

        
        /// <summary>
        /// Maps the enum onto the bool overload: ApiSysOnly gives a sys-only refresh and FullApi a
        /// full one. ApiPlusFactory and any other value return false without refreshing.
        /// </summary>
        protected virtual bool UpdateUnitData(UnitData unitDataType)
        {
            switch (unitDataType)
            {
                case UnitData.ApiSysOnly:
                    return UpdateUnitData(true);
                case UnitData.FullApi:
                    return UpdateUnitData(false);
            }
            return false;
        }

        public override bool UpdateUnitData()
        {
            // Reading ApiToken here may trigger a login before the refresh.
            return UpdateUnitData(ApiToken);
        }

        protected override bool UpdateUnitData(string token)
        {
            return UpdateUnitData(token, true);
        }
        
        public override bool UpdateUnitData(bool apiSysOnly)
        {
            // Sys-only reads pass a null token, so they never trigger a login.
            string apiToken = apiSysOnly ? null : ApiToken;
            return UpdateUnitData(apiToken, true, apiSysOnly);
        }

        protected bool UpdateUnitData(string token, bool checkForBootload, bool apiSysOnly = false)
        {
            // The bootloader check runs only after a successful refresh, since it reads the
            // attributes that the refresh filled in.
            bool result = base.UpdateUnitData(token, apiSysOnly);
            if (result && checkForBootload)
                CheckAndWaitForBootloader(token);                
            return result;
        }

        private void CheckAndWaitForBootloader(string token)
        {
            // Units that do not report the bootloader attribute skip the check entirely.
            if (XmlData[-1].Attributes.ContainsKey(BootloaderStateEntity))
            {
                /* This should never happen, according to the spec at least, because the device will not respond
                 * to data requests while the bootloader is running.  We're checking just to prevent the case of malfunctioning
                 * device left in a state where we can't upgrade from ASU, effectively locking it up permanently.*/
                Sensor.AttributeValue bootloaderState = XmlData[-1].Attributes[BootloaderStateEntity];
                string bootMsg = bootloaderState.Value;
                if (!string.Equals(BootloaderNotRunning, bootMsg, StringComparison.OrdinalIgnoreCase))
                {
                    // Saves the printer state so it can be put back once the bootloader has
                    // finished.
                    string oldText = ActivePrinter.Text;
                    AnimationMode oldMode = ActivePrinter.Mode;
                    ActivePrinter.Mode = AnimationMode.Spinner;

                    // Polls every 250 ms with sys-only reads and no nested bootloader check, which
                    // avoids recursing into this method, until the state is "ok" or the wait ends.
                    DateTime endTime = DateTime.UtcNow.AddSeconds(BootloaderWaitTime);
                    do
                    {
                        if (DateTime.UtcNow > endTime)
                            throw new FenvaRexException(string.Format("Unit {0} stayed in its bootloader: {1}", Address.Host, bootMsg), Address);
                        ActivePrinter.Text = bootMsg;
                        Thread.Sleep(250);      // wait to watch device config and bootloader time
                        // The false flag keeps this refresh from calling back into this method;
                        // its result is ignored, so a failed read just leaves the old state value
                        // for the next pass.
                        UpdateUnitData(token, false, true);
                        // Re-reads from XmlData after each refresh, since the refresh can replace
                        // the stored attribute.
                        bootloaderState = XmlData[-1].Attributes[BootloaderStateEntity];
                        bootMsg = bootloaderState.Value;
                    } while (!string.Equals(BootloaderNotRunning, bootMsg, StringComparison.OrdinalIgnoreCase));

                    ActivePrinter.PrintWaitCountDown(RebootReinitWaitTime, "Wait for reinit");
                    // Full refresh with no bootloader check, so the rest of the unit data is
                    // current again after the wait.
                    UpdateUnitData(token, false);
                    ActivePrinter.Text = oldText;
                    ActivePrinter.Mode = oldMode;
                }
            }
        }
                
        public override void RestoreDefaults()
        {
            try
            {
                ActivePrinter.Text = "Executing";
                ActivePrinter.Mode = AnimationMode.Spinner;
                // Targets "defaults", the full reset, as opposed to the energy or min/max targets.
                JsonCommand cmd = new JsonCommand(ApiToken, RestoreDefaultsCommand, new Dictionary<string, string>() {{ResetTargetName, FullReset}});
                // Uses the default expectations: a Success return code, no retry, and the device
                // printer.
                SendApiRequest(cmd, SysPath, RestoreDefaultsDescription);               
            }
            catch
            {
                ActivePrinter.Text = "Failed";
                // Rethrows after marking failure; "OK" below is reached only when the request
                // returned.
                throw;
            }
            finally
            {
                ActivePrinter.Mode = AnimationMode.Static;
            }
            // Set after the finally block, so it shows only on success.
            ActivePrinter.Text = "OK";
        }
        #endregion

        #region Reusable Code

        /// <summary>
        /// Overload for callers with an alternate image; it always uses the standard firmware path.
        /// </summary>
        protected void PerformFirmwareUpdate(ManualResetEvent cancel, IFirmware firmware, bool waitForDropout, byte[] alternateImage = null)
        {
            PerformFirmwareUpdate(cancel, firmware, waitForDropout, false, alternateImage);
        }

        /// <summary>
        /// Overload for callers choosing the upload path; it always uses the firmware's own image.
        /// </summary>
        protected void PerformFirmwareUpdate(ManualResetEvent cancel, IFirmware firmware, bool waitForDropout, bool useTransferMethod)
        {
            PerformFirmwareUpdate(cancel, firmware, waitForDropout, useTransferMethod, null);
        }

        /// <summary>
        /// Uploads the image and checks both the HTTP status and the API return code. It can then
        /// wait for the unit to drop off the network, and it always ends with Reboot to wait for
        /// the unit's return. Any failure throws, and the measurement caches are cleared either
        /// way.
        /// </summary>
        private void PerformFirmwareUpdate(ManualResetEvent cancel, IFirmware firmware, bool waitForDropout, bool useTransferMethod, byte[] alternateImage)
        {
            try
            {
                // Without a token the header is "token=" with an empty value.
                string authHeader = string.Format("token={0}", ApiToken ?? "");
                // A non-null alternateImage wins, and the firmware's own image is not loaded at
                // all.
                byte[] imageData = alternateImage ?? firmware.GetFirmwareImage();
                Thread.Sleep(0);

                // Checked after the image is ready and before the upload; no later cancel is
                // observed.
                if (cancel != null && cancel.WaitOne(0, false))
                    throw new CancelledException();
                // Some platform versions take the upload on the transfer path instead
                string url = useTransferMethod ? TransferTarget : FirmwareTarget;
                // Sends the image as the "file" form field with the token header.
                HttpResponseBlock result = HTTPWrapper.UploadFile(this, imageData, firmware.FirmwareFileName, url, authHeader, "file", "application/octet-stream");

                if (result.Code != HttpStatusCode.OK)
                    throw new HTTPResponseException(string.Format("Error during upload: {0} {1}", result.Code, result.Response), result.Code);

                // A 200 status alone is not enough; the JSON return code must also be Success.
                JsonResponse<Dictionary<string, string>> response = JsonResponse<Dictionary<string, string>>.Deserialize(result.Response, null);

                if (response.ParsedRetCode != ApiResponseCode.Success)
                {
                    // Falls back to the enum's Description text when the unit sends no message.
                    string message = String.IsNullOrWhiteSpace(response.Message) ? response.ParsedRetCode.GetEnumDescription() : response.Message;
                    throw new FenvaRexException(string.Format("Firmware update failed with code {0}: {1}", response.RetCode, message));
                }

                // WaitForDeviceDropout is called with -1, 600 and 60.
                if (waitForDropout && !WaitForDeviceDropout(-1, 600, 60))
                    // It is unusual to get here, because it would indicate the HTTP request
                    // ended before the device was finished updating itself.
                    throw new FenvaRexException("Unit did not reboot after firmware upload.", Address);

                if (!Reboot(false))
                    // Unusual since update was successful, but still possible.
                    throw new FenvaRexException(string.Format("Unit {0} failed to reboot after firmware update.", Address.Host), Address);
            }
            finally
            {
                // In some cases the previous platform supported lookups that should be discarded.
                MeasurementLookups = null;
                // Runs even when the update throws, so a failed update also drops the cached
                // lookups.
                MeasurementTypes = null;
            }
        }

        /// <summary>
        /// Send an API request and deserialize the reply.
        /// </summary>
        /// <param name="command">API command/response.</param>
        /// <param name="apiPath">The API URL. (e.g. /api/sys)</param>
        /// <param name="description">Human readable description.</param>
        /// <param name="responseCode">The expected API response.</param>
        /// <param name="retryOnBadResponse">If true then repeat the API request at a slower poll rate.
        /// This is needed for Toucans/Raven, but not Falcons/Titan.  Default is false.</param>
        /// <param name="useDevicePrinter">Flag to see if we should route messages to the default ActivePrinter.</param>
        /// <returns>The parsed API response.</returns>
        public JsonResponse<Dictionary<string, string>> SendApiRequest(JsonCommand command, string apiPath, string description,
                                                                       ApiResponseCode responseCode = ApiResponseCode.Success, bool retryOnBadResponse = false,
                                                                       bool useDevicePrinter = true)
        {
            // Same as SendTypedApiRequest with the data parsed as a string dictionary.
            return SendTypedApiRequest<Dictionary<string, string>>(command, apiPath, description, responseCode, retryOnBadResponse, useDevicePrinter);
        }

        /// <summary>
        /// Send an API request and deserialize the reply into the given data type.
        /// </summary>
        /// <typeparam name="T">Type of the response data.</typeparam>
        /// <param name="command">API command/response.</param>
        /// <param name="apiPath">The API URL. (e.g. /api/sys)</param>
        /// <param name="description">Human readable description.</param>
        /// <param name="responseCode">The expected API response.</param>
        /// <param name="retryOnBadResponse">If true then repeat the API request at a slower poll rate.
        /// This is needed for Toucans/Raven, but not Falcons/Titan.  Default is false.</param>
        /// <param name="useDevicePrinter">Flag to see if we should route messages to the default ActivePrinter.</param>
        /// <returns>The parsed API response.</returns>
        public JsonResponse<T> SendTypedApiRequest<T>(JsonCommand command, string apiPath, string description,
                                                                       ApiResponseCode responseCode = ApiResponseCode.Success, bool retryOnBadResponse = false,
                                                                       bool useDevicePrinter = true)
        {
            // low rates so we abort before auto log-out
            int tooManyBadResponses = 0;
            // Counts CommandNotAllowed replies. Like tooManyBadResponses, two of them end the loop
            // without consuming attempts.
            int tooManyNotAllowed = 0;
            // Only caught exceptions increase this count; retried malformed and not-allowed
            // replies leave it unchanged.
            int attempts = 0;

            // Example: two MalformedJSON replies in a row leave attempts at 0 and end the loop.
            // The exception below then reports 2 malformed and 0 not allowed.
            while (attempts < MaxApiAttempts && tooManyBadResponses < 2 && tooManyNotAllowed < 2)
            {
                try
                {
                    HttpResponseBlock r = HTTPWrapper.SendPost(this, apiPath, command.ToString(), "application/json", useDevicePrinter);
                    if (r.Code == HttpStatusCode.OK && r.Response != null)
                    {
                        JsonSerializerSettings settings = new JsonSerializerSettings();
                        settings.Converters.Add(new JsonResponseConverter());
                        // JsonResponseConverter is added for this path only; Login and the
                        // firmware upload deserialize without it.
                        JsonResponse<T> result = JsonResponse<T>.Deserialize(r.Response, settings);


                        // Compared as an int against the caller's expected code, which need not be
                        // Success.
                        if (result.RetCode != (int)responseCode)
                        {
                            string message = string.IsNullOrWhiteSpace(result.Message) ? result.ParsedRetCode.GetEnumDescription() : result.Message;
                            string exceptionMessage = String.Format("{0} with request to {1} ", description, apiPath) +
                                                      String.Format("failed with code {0}: {1}", result.RetCode, message);

                            // The continue skips the catch, so this retry is immediate and has no
                            // sleep.
                            if (result.RetCode == (int)ApiResponseCode.MalformedJSON)
                            {
                                Logger.Warn(exceptionMessage);
                                tooManyBadResponses++;
                                continue;              // device may have busy HTTP thread and we got truncated data...try again
                            }
                            if (result.RetCode == (int)ApiResponseCode.CommandNotAllowed)
                            {
                                Logger.Warn(exceptionMessage);
                                tooManyNotAllowed++;
                                continue;              // not clear that not allowed is anything other than a very late response
                            }

                            // Thrown inside the try, so the catch below also handles it. With
                            // retryOnBadResponse it is retried like a transport failure.
                            throw new FenvaRexException(exceptionMessage);                            
                        }                       

                        return result;
                    }
                    // Also reached on a 200 status with a null body.
                    throw new HTTPException(string.Format("{0} failed with code {1}.", description, r.Code), r.Code);
                }
                catch (Exception)  
                {
                    // Every exception counts, including FenvaRexException and HTTPException thrown
                    // above.
                    attempts++;
                    // We're usually just using SendApiRequest for getting/setting attributes.
                    if (retryOnBadResponse && attempts < MaxApiAttempts)
                    {
                        // retryOnBadResponse = Toucan only.
                        Thread.Sleep(1000);
                        continue;
                    }
                    throw;
                }
            }
            // Reached only when the malformed or not-allowed counter hits 2, since exhausting
            // attempts rethrows inside the catch instead.
            throw new FenvaRexException(String.Format("No responses received from {0} after {1} attempts, ", apiPath, attempts + 1) +
                                         String.Format("{0} malformed, {1} not allowed.", tooManyBadResponses, tooManyNotAllowed));
        }

        protected void SendReboot()
        {
            // Uses the current token, which may trigger a login; the command carries no
            // parameters.
            JsonCommand cmd = new JsonCommand(ApiToken, RebootCommand);
            SendApiRequest(cmd, SysPath, RebootDescription);
        }
        #endregion

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Return codes the units send in JSON replies, compared as ints in SendTypedApiRequest.
        /// When a reply has no message, GetEnumDescription supplies the text from the Description
        /// attributes.
        /// </summary>
        public enum ApiResponseCode
        {
            /// <summary>
            /// Success has no Description attribute, so it has no description text of its own.
            /// </summary>
            Success = 0,
            [Description("Unknown Response Code")]
            UnknownResponseCode = -9999,
            [Description("No Admin User Configured")]
            NoAdmin = 1000,
            [Description("Not Authorized")]
            NotAuthorized = 1001,
            [Description("Not Authorized: Session Expired")]
            SessionExpired = 1002,
            [Description("Not Authorized: Insufficient Permissions")]
            InsufficientPermissions = 1003,
            [Description("Not Authorized: Invalid Password")]
            InvalidPassword = 1004,
            [Description("User Not Found")]
            UserNotFound = 1005,
            [Description("Extraneous Credentials")]
            ExtraCredentials = 1006,
            [Description("Must have at least one Admin user")]
            NeedAnAdmin = 1008,
            [Description("Malformed JSON")]
            MalformedJSON = 2000,
            [Description("Missing JSON Field")]
            MissingJSONField = 2001,
            [Description("Duplicate Fields")]
            DuplicateFields = 2002,
            [Description("Invalid Path")]
            InvalidPath = 3000,
            [Description("Path Not Found")]
            PathNotFound = 3001,
            [Description("Identifier Not Found")]
            IdentifierNotFound = 3002,
            [Description("Field Not Applicable")]
            FieldNotApplicable = 3003,
            [Description("Invalid Input")]
            InvalidInput = 4000,
            [Description("Input Too Long")]
            InputTooLong = 4001,
            [Description("Invalid Characters")]
            InvalidCharacters = 4002,
            [Description("Invalid Serial Number")]
            InvalidSerialNumber = 4003,
            [Description("Invalid Boolean")]
            InvalidBoolean = 4004,
            [Description("Out of Range")]
            OutOfRange = 4005,
            [Description("Invalid Integer")]
            InvalidInteger = 4006,
            [Description("Invalid Number")]
            InvalidNumber = 4007,
            [Description("Invalid URL")]
            InvalidURL = 4008,
            [Description("Invalid IP Address")]
            InvalidIP = 4009,
            [Description("Paths Not Allowed")]
            PathsNotAllowed = 4010,
            [Description("Invalid User Name")]
            InvalidUserName = 4011,
            [Description("Invalid Email Address")]
            InvalidEmail = 4012,
            [Description("Invalid Option")]
            InvalidOption = 4013,
            [Description("Invalid Date/Time")]
            InvalidDateTime = 4014,
            [Description("Out of Bounds")]
            OutOfBounds = 4015,
            [Description("Invalid Week")]
            InvalidWeek = 4016,
            [Description("Duplicate Entry")]
            DuplicateEntry = 4017,
            [Description("Unknown Error")]
            UnknownError = 5000,
            [Description("Command Not Allowed")]
            CommandNotAllowed = 5001,
            [Description("System Busy")]
            SystemBusy = 5002,
            [Description("Inconsistent State")]
            InconsistentState = 6000,
            [Description("Enabling Syslog requires a target")]
            SyslogNeedsTarget = 6001,
            [Description("NTP Mode Requires Servers")]
            NTPNeedsServers = 6002,
            [Description("Start time must come before end time")]
            StartMustPreceedEnd = 6003,
            [Description("Invalid SNMPv3 Auth/Priv Combination")]
            InvalidSnmpV3AuthPriv = 6004,
            // 7000 typically refers to a failure to transfer the new image to the device, however, we've used it
            //  for internal values in the past
            [Description("Invalid Firmware Package")]
            InvalidFirmwarePackage = 7000,
            [Description("Invalid Firmware Key")]
            InvalidFirmwareKey = 7001,
            [Description("Invalid or Unsupported Version")]
            InvalidFirmwareVersion = 7002,
            [Description("Invalid Product")]
            InvalidFirmwareProduct = 7003,
            [Description("Invalid Certificate File")]
            InvalidCertificate = 7004,
            [Description("Invalid Certificate Password")]
            InvalidCertificatePassword = 7005
        }               

        /// <summary>
        /// Selects how much UpdateUnitData(UnitData) refreshes; only ApiSysOnly and FullApi are
        /// handled in this class.
        /// </summary>
        public enum UnitData
        {
            ApiSysOnly,
            FullApi,
            ApiPlusFactory
        }
    }
}
