/*
 * Drives firmware maintenance for one networked unit over its embedded web server: main firmware
 * and web-data images, onboard and fan-board PIC images, reboots, factory resets and kWh resets.
 * UpdateFirmware and ConvertFirmware call each other for the two image formats, and after each
 * upload they use Reboot, UpdateUnitData, DetermineSoftwareType and then UpdatePIC to confirm the
 * result. The PIC paths upload through HTTP.UploadFile with PICUpdateProcessor as the progress
 * callback, which can itself start a reboot. Two instance fields carry state between calls:
 * _postUpdateVersion while an update is rebooting and _checkUpdateStatusOnly while
 * CheckPICUpdateStatus runs. An optional semaphore limits concurrent uploads and is released once
 * the device has accepted its image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Firmware;
using FenvaRex.Network;
using GALVITEC;
using RenroTor;
using DorteVel;
using DorteVel.Exceptions;
using NLog;
using static RenroTor.HTTP;
using Math = System.Math;

namespace FenvaRex.Devices
{
	/// <summary>
	/// Class for Owl and Owl+ devices.
	/// </summary>
	internal class OwlDevice: GDevice
	{
		#region Fields and properties

		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Upload page list used by the factory-format uploads and both PIC uploads; the
		/// incremental firmware path asks Factory for its pages instead.
		/// </summary>
		internal static readonly IList<string> MerlinUploadPages = InitUploadPages();

		/// <summary>
		/// Bytes copied over the start of a copy of the firmware image when the OEM check is
		/// overridden; the rest of the image is unchanged.
		/// </summary>
		private static readonly byte[] OverrideOEMEncoding = {65, 76, 76};

		/// <summary>
		/// Main firmware version below which UpdatePIC refuses to run, so the update paths only
		/// call it at or above this version.
		/// </summary>
		private static readonly VersionNumber MinPicUpdateVersion = new VersionNumber("3.1.10");
		/// <summary>
		/// Main firmware version that UpdateSlaveBoardPIC requires before it programs fan-board
		/// PICs.
		/// </summary>
		private static readonly VersionNumber MinECSlavePicUpdateVersion = new VersionNumber("3.6.10");
		private static IList<string> InitUploadPages()
		{
			return new List<string>(1) {"merlin.html"};
		}	// Initializates the MerlinUploadPages readonly field

		/// <summary>
		/// Compared with the upper-cased Server header, so it must stay upper case to match.
		/// </summary>
		private const string BootloaderHeader = "ITW EMBEDDED WEB SERVER (V1.0)";
		/// <summary>
		/// Written to SwType and OEM when the bootloader answers, and checked by ConvertFirmware to
		/// refuse incremental images on a bootloader.
		/// </summary>
		private const string BootloaderId = "BTLDR";

		/// <summary>
		/// Target version during an update's reboot phase, read by GetRebootTime; cleared in both
		/// update paths' finally blocks so later reboots use default timing.
		/// </summary>
		private VersionNumber _postUpdateVersion;

		/// <summary>
		/// When true, UpdatePIC stops at UpdateRequired instead of uploading; only
		/// CheckPICUpdateStatus sets it.
		/// </summary>
		private bool _checkUpdateStatusOnly;

		/// <summary>
		/// RC and Pow-Swi units rebooting into this version or newer get 10 extra seconds in
		/// GetRebootTime.
		/// </summary>
		private static readonly VersionNumber MinRCSlowRebootVersion = new VersionNumber("3.9.4");
		/// <summary>
		/// PIC images flagged IsSlowBootloader need main firmware at this version or newer;
		/// otherwise UpdatePIC throws.
		/// </summary>
		private static readonly VersionNumber MinSlowBootloaderVersion = new VersionNumber("3.9.6");
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="address">Network location of the device</param>
		/// <param name="xmlData">Xml data for the device</param>
		/// <param name="printer">Progress bar</param>
		/// <param name="httpAlive">Indicates whether device is alive at this time</param>
		/// <param name="credentials">Credentials that unlock this device for all HTTP reads</param>
		/// <param name="dataFormat">Format in which this device will send data</param>
		public OwlDevice(NetworkLocation address, IndexedList<int, Xml.Sensor> xmlData, GuiUpdater printer, bool httpAlive,
			IEnumerable<NetworkCredential> credentials, UnitDataFormat dataFormat) : base(address, xmlData, printer, httpAlive, credentials, dataFormat) {}

		/// <summary>
		/// Gets the Hardware type of the device
		/// </summary>
		public override HardwareType HwType
		{
			get { return HardwareType.Owl; }
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~OwlDevice()
		{
			Dispose(false);
		}

		#region Other public methods

		#region Firmware update

		#region Public

		/// <summary>
		/// Updates the device's firmware by determining the best available version and
		/// requesting it be uploaded to the device
		/// </summary>
		/// <param name="activeUpdaters">Semaphore to release after unit starts flashing</param>
		/// <param name="cancel">Event that will be set if the user requests to cancel the operation</param>
		/// <returns>True if successful, false if not</returns>
		public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
		{
			// A null fw makes the overload pick the newest available firmware, and false keeps the
			// OEM-type check active.
			return UpdateFirmware(activeUpdaters, cancel, false);
		}

		/// <summary>
		/// When fw is null the newest firmware is chosen. Factory-format files are handed to
		/// ConvertFirmware; other files are uploaded here, the device is rebooted and its version
		/// checked. Errors are logged and shown on the printer, and the method returns false
		/// instead of throwing. ConvertFirmware calls this with a null semaphore and forceOverride
		/// true and reads ActivePrinter.Text for the failure message.
		/// </summary>
		private bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel, bool forceOverride, OwlFirmware fw = null)
		{
			// release tracks whether this call still owes the semaphore a Release; it starts true
			// so nothing is released when no semaphore is passed.
			var release = true;
			var ok = true;

			if(activeUpdaters != null)
			{
				activeUpdaters.WaitOne();
				release = false;
			}

			this.ActivePrinter.Text = @"Updating firmware";
			this.ActivePrinter.Mode = AnimationMode.Spinner;

			try
			{
				if(fw == null)
				{
					fw = (OwlFirmware)FirmwareList.GetNewestFirmware(AvailableFirmware);
					// Having the same version as the newest file counts as nothing to install and
					// ends in the catch below with ok false.
					if(fw == null || Version.Equals(fw.Version))
					{
						throw new FenvaRexException($"No firmware available for {SwType}.");
					}
				}

				if(fw.FileType == OwlFirmware.FileFormat.Factory)
				{
					// A null semaphore is passed because this call already holds a slot.
					ConvertFirmware(fw, null, cancel);
				}
				else
				{
					if(!HttpAlive)
					{
						throw new WebException("Unable to update firmware due to bad flash file.");
					}

					var uploadPages = Factory.GetUnitHttpUploadPages(this);

					ActivePrinter.Mode = AnimationMode.Spinner;
					ActivePrinter.Text = @"Updating firmware";

					try
					{
						// A different firmware SwType is allowed only when OEMConversions maps the
						// device's current SwType to it. Forcing the override then patches the
						// image prefix, and UpdateUnitData(true) later re-reads the device type.
						if(fw.SwType != SwType && !forceOverride)
						{
							if(!OwlFirmware.OEMConversions.ContainsKey(SwType) || OwlFirmware.OEMConversions[SwType] != fw.SwType)
							{
								throw new FenvaRexException($"Cannot convert {SwType} device to {fw.SwType}");
							}
							forceOverride = true;
						}

						var image = fw.GetFirmwareImage();
						if(forceOverride)
						{
							// A copy is patched so the image returned by GetFirmwareImage is left
							// untouched.
							var overrideImage = new byte[image.Length];
							Array.Copy(image, overrideImage, overrideImage.Length);
							Array.Copy(OverrideOEMEncoding, 0, overrideImage, 0, OverrideOEMEncoding.Length);
							image = overrideImage;
						}
						// Cancellation is checked only once, just before the upload; the update
						// cannot be cancelled after the upload starts.
						if(cancel != null && cancel.WaitOne(0, false))
						{
							throw new CancelledException();
						}

						var uploadResponse = HTTPWrapper.UploadFile(this, image, fw.FirmwareFileName, "combine_upload",
							null, "fw_image", null, null, null, uploadPages);
						if(!uploadResponse.Response.ToLowerInvariant().Contains("succeeded"))
						{
							// Extracts the page heading and first paragraph for the error text. If
							// the regex does not match, both groups are empty strings and the
							// message reads "Failed: .".
							var match = Regex.Match(uploadResponse.Response, "<h2>(.*)</h2><p>(.*)<br>");
							var title = match.Groups[1].Value;
							var error = match.Groups[2].Value;
							if(title.Contains("company firmware"))
							{
								error = title;
							}

							throw new FenvaRexException($"Failed: {error}.", this.Address);
						}
						// The slot is released as soon as the image is accepted, so another unit
						// can start uploading while this one reboots.
						if(activeUpdaters != null)
						{
							activeUpdaters.Release();
						}
						release = true;
					}
					catch(DirectoryNotFoundException e)
					{
						throw new DirectoryNotFoundException("Unable to load firmware", e);
					}
					catch(FileNotFoundException e)
					{
						throw new FileNotFoundException($"Unable to load firmware from {e.FileName}", e);
					}
					catch(IOException e)
					{
						throw new IOException("Connection lost while uploading firmware.", e);
					}

					#region Monitor progress

					// Must be set before Reboot so GetRebootTime can choose the reboot wait for
					// the new version.
					_postUpdateVersion = fw.Version;

					if(!Reboot(false))
					{
						throw new FenvaRexException($"Unit {Address.Host} failed to reboot after firmware update.");
					}

					ActivePrinter.Mode = AnimationMode.Spinner;
					ActivePrinter.Text = @"Gathering version data";

					UpdateUnitData(forceOverride);

					WaitForDevicePresence(0, 60, 4, false, false);

					// The version is compared only after UpdateUnitData and the presence wait, so
					// a unit still running the old image fails here.
					if(!Version.Equals(fw.Version))
					{
						throw new FenvaRexException("Failed version check.", Address);
					}

					if(Version >= MinPicUpdateVersion)
					{
						UpdatePIC(0);
					}

					#endregion

					ActivePrinter.Text = $@"OK.  New version: {fw.Version}.";
				}
			}
			catch(Exception e)
			{
				Logger.Error(e);
				ActivePrinter.Text = e.Message;
				ok = false;
			}
			finally
			{
				// Releases the slot if the upload never succeeded, including when an exception was
				// thrown, so the semaphore count stays balanced.
				if(!release)
				{
					if(activeUpdaters != null) activeUpdaters.Release();
					release = true;
				}
				_postUpdateVersion = null;

				ActivePrinter.Mode = AnimationMode.Static;
			}

			return ok;
		}
		#endregion

		/// <summary>
		/// Gets an estimate of how long (in seconds) a device should take
		/// to reboot into provided new firmware.
		/// </summary>
		/// <returns>An estimate of how long (in seconds) a device should take to reboot</returns>
		private int GetRebootTime()
		{
			// Default of 90 s. RC and Pow-Swi units wait 140 s, or 150 s when rebooting into
			// MinRCSlowRebootVersion or newer. Clim-Rel waits 140 s and ODS-EC 120 s. With more
			// than one sensor, 3 s per sensor is added, up to 30 s, plus 155 s per powerDM sensor.
			// Example: an RC unit updating to a newer version with 5 sensors, one of them powerDM,
			// waits 150 + 15 + 155 = 320 s.
			var ret = 90;
			var typeStr = "";
			if(XmlData.Contains(0)) typeStr = XmlData[0].Type;

			if(typeStr.StartsWith("Pow-Swi") || typeStr.StartsWith("RC"))
			{
				ret = 140;
				if(_postUpdateVersion != null && _postUpdateVersion >= MinRCSlowRebootVersion)
					ret += 10;
			}
			else if(typeStr.StartsWith("Clim-Rel")) ret = 140;
			else if(typeStr.Equals("ODS-EC")) ret = 120;

			if(XmlData.Count > 1) ret += Math.Min(XmlData.Count * 3, 30);
			ret += 155 * XmlData.Count(s => s.Type == "powerDM");
			return ret;
		}

		/// <summary>
		/// After the OEM prefix was overridden the cached SwType is stale, so a successful refresh
		/// forces DetermineSoftwareType to query the server again.
		/// </summary>
		private bool UpdateUnitData(bool oemChanged)
		{
			var ret = UpdateUnitData();
			if(ret && oemChanged)
			{
				DetermineSoftwareType(true);
			}
			return ret;
		}

		/// <summary>
		/// Converts the specified device with the specified converter
		/// </summary>
		/// <param name="newFirmware">IFirmware to update the device to</param>
		/// <param name="activeUpdaters">Semaphore to release after unit starts flashing</param>
		/// <param name="cancel">Event that will be set if the user requests to cancel the operation</param>
		/// <param name="baseFirmware">List of all other IFirmware</param>
		/// <returns>The converted device</returns>
		protected internal override GDevice ConvertFirmware(IFirmware newFirmware,
			Semaphore activeUpdaters, ManualResetEvent cancel, IList<IFirmware> baseFirmware = null)
		{
			// Handles factory-format images: main image upload, reboot, web-data upload, then
			// verification. Other formats are sent through UpdateFirmware with the override
			// forced. The caller's credentials are restored in finally. Failures are logged, shown
			// and rethrown.
			var release = true;

			var firmware = (OwlFirmware)newFirmware;
			var oldCreds = Credentials;

			if(activeUpdaters != null)
			{
				activeUpdaters.WaitOne();
				release = false;
			}

			try
			{
				// With no usable credentials (none, or one entry with an empty user name), the
				// factory passwords from Factory are used for the duration of this call.
				if(oldCreds == null || oldCreds.Count == 0 || (oldCreds.Count == 1 && oldCreds[0].UserName == ""))
				{
					Credentials = Factory.GetUnitHttpPasswords(this);
				}

				if(firmware.FileType != OwlFirmware.FileFormat.Factory)
				{
					// A unit in its bootloader can only take factory-format images.
					if(SwType == BootloaderId || OEM == BootloaderId)
					{
						throw new FenvaRexException(
							$"Cannot program {HwType} bootloader with {firmware.FileType} firmware.");
					}

					if(!UpdateFirmware(null, cancel, true, firmware))
					{
						throw new FenvaRexException(ActivePrinter.Text);
					}

					// Confirms that the web-data file system holds the new build date before
					// reporting success.
					CheckForFlashFile(firmware.BuildDate);
					return this;
				}

				ActivePrinter.Mode = AnimationMode.Spinner;
				ActivePrinter.Text = @"Updating firmware";

				try
				{
					var fwImage = firmware.GetFirmwareImage();
					// Sleep(0) gives up the rest of the thread's time slice before the upload.
					Thread.Sleep(0);

					if(cancel != null && cancel.WaitOne(0, false))
					{
						throw new CancelledException();
					}

					var uploadResponse = HTTPWrapper.UploadFile(this, fwImage, firmware.FirmwareFileName, "fw_upload",
						null, "fw_image", null, null, null, MerlinUploadPages);
					if(!uploadResponse.Response.ToLowerInvariant().Contains("image upload succeeded"))
					{
						var lines = uploadResponse.Response.Split('\n');
						var errLine = Array.FindLastIndex(lines, line => line.ContainsHTML());
						if(errLine < 2)
						{
							errLine = lines.Length + 1;
						}
						throw new FenvaRexException($"Failed: {lines[errLine - 2]}.", Address);
					}
					ActivePrinter.Mode = AnimationMode.Static;
				}
				catch(IOException ex)
				{
					throw new IOException("Connection lost while uploading firmware.", ex);
				}

				#region Monitor progress

				// Lets GetRebootTime choose the reboot wait for the target version during the
				// following Reboot.
				_postUpdateVersion = firmware.Version;

				if(!Reboot(false))
				{
					throw new FenvaRexException($"Unit {Address.Host} failed to reboot after firmware update.", Address);
				}

				#endregion

				#region Flash file

				try
				{
					ActivePrinter.Text = @"Updating flash file";
					ActivePrinter.Mode = AnimationMode.Spinner;
					ActivePrinter.Percent = 0;

					// The web-data image is uploaded only after the main image has rebooted, using
					// the same file name but the ffs_upload field.
					var webdataImage = firmware.GetWebdataImage();
					Thread.Sleep(0);

					var wfsUploadResponse = HTTPWrapper.UploadFile(this, webdataImage, firmware.FirmwareFileName,
						"ffs_upload", null, "ffs_image", null, null, null, MerlinUploadPages);
					if(!wfsUploadResponse.Response.ToLowerInvariant().Contains("succeeded"))
					{
						var lines = wfsUploadResponse.Response.Split('\n');
						var errLine = Array.FindLastIndex(lines, line => line.ContainsHTML());
						if(errLine < 2)
						{
							errLine = lines.Length + 1;
						}

						throw new FenvaRexException($"Failed: {lines[errLine - 2]}.", Address);
					}

					// The slot is released only after the web-data image is accepted, later than
					// in UpdateFirmware, because both images must be uploaded.
					if(activeUpdaters != null) activeUpdaters.Release();
					release = true;

					ActivePrinter.PrintWaitCountDown(5, "Waiting");
				}
				catch(IOException ex)
				{
					throw new IOException("Connection lost while uploading webdata.", ex);
				}
				#endregion

				ActivePrinter.Text = @"Gathering version data";
				ActivePrinter.Mode = AnimationMode.Spinner;
				Thread.Sleep(1000);

				// true forces DetermineSoftwareType to re-read the vendor type, since a factory
				// image can change it.
				UpdateUnitData(true);
				CheckForFlashFile(firmware.BuildDate);

				if(!Version.Equals(firmware.Version))
				{
					throw new FenvaRexException("Failed version check.", Address);
				}

				if(Version >= MinPicUpdateVersion)
				{
					UpdatePIC(0);
				}

				ActivePrinter.Text = $@"OK.  New version: {firmware.Version}.";
			}
			catch(Exception e)
			{
				Logger.Error(e);
				ActivePrinter.Text = e.Message;
				throw;
			}
			finally
			{
				Credentials = oldCreds;
				ActivePrinter.Mode = AnimationMode.Static;
				_postUpdateVersion = null;
				// Releases the slot on any failure before the web-data upload succeeded.
				if(!release && activeUpdaters != null) activeUpdaters.Release();
			}

			return this;
		}

		/// <summary>
		/// Verifies the uploaded web data through /merlin.htm: the page must mention the firmware's
		/// build date and must not report an empty flash file system.
		/// </summary>
		private void CheckForFlashFile(string buildDate)
		{
			var response = HTTPWrapper.SendGet(this, "/merlin.htm");
			if(!response.Response.Contains(buildDate))
			{
				throw new FenvaRexException("Failed flash file upload verification: Could not find build date.");
			}
			if(response.Response.Contains("<p>0 files in the flash file system"))
			{
				throw new FenvaRexException("Failed flash file upload verification: No files in file system.");
			}
		}
		#endregion

		#region DetermineSoftwareType

		/// <summary>
		/// Determines the device type and software version from the unit
		/// website and sets <see cref="GDevice.SwType"/>,
		/// <see cref="GDevice.DeviceType"/> and <see cref="GDevice.Version"/>
		/// accordingly
		/// </summary>
		protected internal override void DetermineSoftwareType()
		{
			DetermineSoftwareType(false);
		}

		/// <summary>
		/// Determines the device type and software version from the unit
		/// website and sets <see cref="GDevice.SwType"/>,
		/// <see cref="GDevice.DeviceType"/> and <see cref="GDevice.Version"/>
		/// accordingly
		/// </summary>
		protected internal void DetermineSoftwareType(bool oemChanged)
		{
			// Requires the device-level entry (-1) with at least one attribute; otherwise the unit
			// is treated as not programmed and an exception is thrown.
			if(XmlData.Contains(-1) && XmlData[-1].Attributes.Count > 0)
			{
				// The server is queried only when forced or when SwType is empty or unknown, so a
				// known type is kept across normal refreshes.
				if(oemChanged || string.IsNullOrEmpty(SwType) || SwType == UnknownDeviceType || SwType == UnknownOEMCode)
				{
					var response = HTTPWrapper.SendGet(this, "/");
					if(response.Server.ToUpperInvariant().Contains(BootloaderHeader))
					{
						SwType = BootloaderId;
					}
					else
					{
						// Takes the first three letters of the word before "Embedded Web Server"
						// and upper-cases them. For example, a Server header of "Xyzzy Embedded
						// Web Server" gives "XYZ", which DevToFwTranslations may map to a firmware
						// type code.
						var match = Regex.Match(response.Server, @"(\w+) Embedded Web Server");
						if(match.Success)
						{
							var vendorCode = match.Groups[1].Value.Substring(0, 3).ToUpper(DorteVel.CultureSettings.Culture);
							SwType = DeviceUtils.DevToFwTranslations.ContainsKey(vendorCode) ? DeviceUtils.DevToFwTranslations[vendorCode] : vendorCode;
						}
						else
						{
							SwType = UnknownOEMCode;
						}
					}
					// OEM follows the detected SwType, so the two match after each query.
					OEM = SwType;
				}
				if(XmlData[-1].Attributes.ContainsKey("name"))
				{
					DeviceType = XmlData[-1].Attributes["name"].Value;
				}
				else
				{
					DeviceType = UnknownDeviceType;
				}

				// product-version is preferred over version. When neither is present, the
				// placeholder "3.x.y" is used so Version is never left null.
				if(XmlData[-1].Attributes.ContainsKey("product-version"))
				{
					Version = new VersionNumber(XmlData[-1].Attributes["product-version"].Value, false);
				}
				else if(XmlData[-1].Attributes.ContainsKey("version"))
				{
					Version = new VersionNumber(XmlData[-1].Attributes["version"].Value, false);
				}
				else
				{
					Version = new VersionNumber("3.x.y", false);
				}
				return;
			}
			throw new DeviceNotProgrammedException(string.Format(
				"Unable to determine software type for Owl at {0}",
				this.Address.Host));
		}
		#endregion

		#region Restore Defaults
		/// <summary>
		/// Reboots the Owl device and waits for it to come back
		/// </summary>
		/// <param name="forceReboot">True to send a forceable reboot, false to leave firmware loaded</param>
		/// <returns>True if device successfully rebooted, false if not</returns>
		public override bool Reboot(bool forceReboot)
		{
			return Reboot(forceReboot, false);
		}

		/// <summary>
		/// Reboots the Owl device and waits for it to come back
		/// </summary>
		/// <param name="forceReboot">True to send a forceable reboot, false to leave firmware loaded</param>
		/// <param name="skipWait">True to skip the reboot wait countdown and go straight to ping and http checks</param>
		/// <returns>True if device successfully rebooted, false if not</returns>
		internal bool Reboot(bool forceReboot, bool skipWait)
		{
			ActivePrinter.Text = "Waiting for reboot";
			ActivePrinter.Mode = AnimationMode.Spinner;

			var ret = true;
			
			// Computed before any request so a pending _postUpdateVersion is used for the wait.
			var rebootSeconds = GetRebootTime();
			
			try
			{
				if(forceReboot)
				{
					var PostVariables = new List<PostVariable>(1);
					PostVariables.Add("kill_fw", "");
					HTTPWrapper.SendPost(this, "program_device", PostVariables, true, MinHttpTimeout);
				}

				// We waited since if we killed first, there would be no reboot wait an there might be
				// residual firmware to kill before we can even ping.
				if(!skipWait) ActivePrinter.PrintWaitCountDown(rebootSeconds, "Waiting for reboot");

				ActivePrinter.Text = "Waiting for reboot";
				ActivePrinter.Mode = AnimationMode.Spinner;

				bool ping;
				ret = PingCheckUnit(60, out ping);

				if(!ret || !ping)
				{
					var endWait = DateTime.UtcNow.AddSeconds(30);
					while(!ping && DateTime.UtcNow < endWait)
					{
						ping = HttpCheckUnit();
						if(!ping) Thread.Sleep(250);
					}
					// A successful HTTP poll turns an earlier ping failure into success.
					ret = ret || ping;
				}
			}
			catch
			{
				ret = false;
				throw;
			}
			finally
			{
				ActivePrinter.Text = ret ? "OK" : "Failed to reboot";
				ActivePrinter.Mode = AnimationMode.Static;
			}
			
			return ret;
		}

		/// <summary>
		/// Makes a call to reset an Owl device back to factory default settings
		/// </summary>
		public override void RestoreDefaults()
		{
			// Posts resetall=defaults to the ODS configuration page when sensor 0's type attribute
			// contains ODS in any case, and otherwise to the admin configuration page. It then
			// waits for the device-level entry to reappear. "OK" is set only after a run without
			// exceptions.
			var PostVariables = new List<PostVariable>();
			try
			{
				ActivePrinter.Text = "Executing";
				ActivePrinter.Mode = AnimationMode.Spinner;

				PostVariables.Add("resetall", "defaults");
				if(XmlData.Contains(0) && XmlData[0].Attributes.ContainsKey("type"))
				{
					var type = XmlData[0].Attributes["type"].Value.ToUpperInvariant();
					if(type.Contains("ODS"))
					{
						HTTPWrapper.SendPost(this, "/dyn_odsconfig.htm", PostVariables);
					}
					else
					{
						HTTPWrapper.SendPost(this, "/dyn_config_admin.htm", PostVariables);
					}
				}
				else
				{
					HTTPWrapper.SendPost(this, "/dyn_config_admin.htm", PostVariables);
				}

				WaitForDevicePresence(-1, 60, 6);
			}
			catch
			{
				ActivePrinter.Text = "Failed";
				throw;
			}
			finally
			{
				ActivePrinter.Mode = AnimationMode.Static;
			}
			ActivePrinter.Text = "OK";
		}

		/// <summary>
		/// Resets kWh on all meters of the device
		/// </summary>
		/// <param name="deviceNumber">Zero or negative number; this implementation considers the device calling conventions</param>
		public override void ResetKWh(int deviceNumber)
		{
			// Only the unit's own meters can be reset; positive numbers address external devices,
			// which are not supported here.
			if(deviceNumber > 0)
			{
				throw new NotSupportedException($"Cannot reset external kWh on {HwType}-type device.");
			}

			var type = "";
			if(XmlData.Contains(0)) type = XmlData[0].Type;

			if(type.StartsWith("Pow-Swi") || type.StartsWith("RC"))
			{
				var PostVariables = new List<PostVariable>(1);
				PostVariables.Add("rcm250_reset_kwh_all", "defaults");
				var response = HTTPWrapper.SendPost(this, "dyn_control.htm", PostVariables);

				// Success needs HTTP 200 and a body containing "html" in any case, so a reply
				// other than a page counts as failure.
				if(response.Code != HttpStatusCode.OK || !response.Response.ToUpperInvariant().Contains("HTML"))
				{
					throw new FenvaRexException($"Failed to reset kWh on {this} device {deviceNumber}");
				}

			}
			else
			{
				throw new NotSupportedException($"Cannot reset internal kWh on {DeviceType}.");
			}
		}
		#endregion

		#region UpdatePIC
		/// <summary>
		/// Runs UpdatePIC's checks without uploading. The flag is cleared in finally, so an
		/// exception cannot leave later UpdatePIC calls stuck in check-only mode.
		/// </summary>
		public override PicUpdateStatus CheckPICUpdateStatus(int deviceNumber, IFirmware firmware = null)
		{
			try
			{
				_checkUpdateStatusOnly = true;
				return UpdatePIC(deviceNumber);
			}
			finally
			{
				_checkUpdateStatusOnly = false;
			}
		}

		/// <summary>
		/// Updates specified device's PIC firmware by obtaining the latest PIC file version
		/// and loading it into the flash memory
		/// </summary>
		/// <param name="deviceNumber">Device number of enclosure; zero for Owls that are enclosures</param>
		/// <param name="allowOverride">True to allow PIC downgrades, false to only allow upgrades</param>
		/// <param name="fileName">Optional path to file if file doesn't exist already (or there's a conflict)</param>
		/// <returns>Status of the PIC update</returns>
		public override PicUpdateStatus UpdatePIC(int deviceNumber, bool allowOverride = false, string fileName = "~~~~")
		{
			// Checks preconditions and compares versions. Unless check-only, it uploads the newest
			// PIC image with one retry, waits, then reads pversion back with one retry and
			// requires it to equal the image version. The upload progress is handled by
			// PICUpdateProcessor.
			if(this.Version < MinPicUpdateVersion)
			{
				throw new NotSupportedException(
					$"{HwType}-type devices require firmware {MinPicUpdateVersion} or newer to program PICs.");
			}
			if(deviceNumber > 0)
			{
				throw new NotSupportedException($"{HwType}-type device can only program onboard PIC.");
			}

			if(!WaitForDevicePresence(deviceNumber, 60, 4))
			{
				throw new FenvaRexException($"Error starting PIC update. Could not find device {deviceNumber}");
			}

			PicFirmware pf;

			// "~~~~" is the default meaning "use the catalog's newest image"; any other non-empty
			// value is a path whose file is offered as a candidate, and null or empty is rejected.
			if(fileName == "~~~~")
			{
				pf = FirmwareList.GetNewestPicFirmware(this, 0, allowOverride);
			}
			else if(!String.IsNullOrEmpty(fileName))
			{
				pf = FirmwareList.GetNewestPicFirmware(this, 0, allowOverride, PicFirmware.LoadFromFile(fileName));
			}
			else
			{
				throw new ArgumentException("Null or empty fileName passed to UpdatePIC.");
			}

			var origDevNum = deviceNumber;
			// The onboard PIC's version is stored on the device-level entry (-1), while origDevNum
			// keeps 0 for the presence waits below.
			if(deviceNumber == 0) deviceNumber = -1;

			VersionNumber currentVersion = null;

			// HACK: Owl does not report an onboard PICversion
			if(this.XmlData.Contains(deviceNumber) && this.XmlData[deviceNumber].Attributes.ContainsKey("pversion"))
			{
				var attrib = this.XmlData[deviceNumber].Attributes["pversion"];
				currentVersion = new VersionNumber(attrib.Value, true);
			}
			else if(deviceNumber != -1 && this.XmlData.Contains(deviceNumber) &&
				this.XmlData[deviceNumber].Attributes.ContainsKey("version"))
			{
				var attrib = this.XmlData[deviceNumber].Attributes["version"];
				currentVersion = new VersionNumber(attrib.Value, true);
			}

			if(pf == null || currentVersion == null)
			{
				return PicUpdateStatus.NoneAvailable;
			}
			// Equal or older images count as no update unless allowOverride permits a downgrade or
			// re-flash.
			if(pf.Version <= currentVersion && !allowOverride)
			{
				return PicUpdateStatus.NoneNeeded;
			}

			if(pf.IsSlowBootloader && this.Version < MinSlowBootloaderVersion)
			{
				throw new FenvaRexException(
					$"Additional updates are available.  Please update to version {MinSlowBootloaderVersion} or higher.", this.Address);
			}

			if(_checkUpdateStatusOnly)
			{
				return PicUpdateStatus.UpdateRequired;
			}

			// An HTTPResponseException, which PICUpdateProcessor throws on a header mismatch or
			// unrecognized text, causes one retry. On the second failure retries is already 1, so
			// the exception propagates, giving at most two uploads.
			var retries = 0;
			while(retries < 2)
			{
				try
				{
					byte[] file = pf.GetFirmwareImage();

					var response = HTTP.UploadFile(
						file,
						pf.SwType,
						Address,
						"pic_upload",
						null,
						"pic_image",
						null,
						null,
						null,
						Factory.GetUnitHttpPasswords(this),
						MerlinUploadPages,
						ActivePrinter,
						PICUpdateProcessor,
						true,
						true);
					if(response.Code != HttpStatusCode.OK)
					{
						throw new HTTPException("Unable to update PIC: " + response.Response, response.Code);
					}
					break;
				}
				catch(HTTPResponseException)
				{
					if(retries < 1)
					{
						retries++;
						continue;
					}
					throw;
				}
			}

			// Fixed 30 s pause before reading the new version back.
			ActivePrinter.PrintWaitCountDown(30, "Gathering version data");
			ActivePrinter.Mode = AnimationMode.Spinner;

			// HACK: Owl does not report an onboard PICversion; also Owl fw v3 that passes this far puts version in product-version attribute
			VersionNumber newVersion = null;
			retries = 0;
			// Up to two read-back attempts. The finally block increments retries after each one,
			// so the first FenvaRexException sees 0 and retries, and the second sees 1 and is
			// rethrown.
			while(retries < 2)
			{
				try
				{
					if(!WaitForDevicePresence(origDevNum, GetRebootTime(), 4))
					{
						throw new FenvaRexException($"Error after PIC update. Could not find device {origDevNum}");
					}
					if(deviceNumber != origDevNum)
					{
						if(!WaitForDevicePresence(deviceNumber, GetRebootTime(), 4))
						{
							throw new FenvaRexException($"Error after PIC update. Could not find device {deviceNumber}");
						}
					}

					var hasVersion = false;
					if(this.XmlData.Contains(deviceNumber) && this.XmlData.Contains(origDevNum) &&
						this.XmlData[deviceNumber].Attributes.ContainsKey("pversion"))
					{
						var attr = this.XmlData[deviceNumber].Attributes["pversion"];
						hasVersion = !String.IsNullOrEmpty(attr.Value.Trim());
					}

					// pversion is missing or blank after the presence wait, so after a 10 s wait
					// the XML is re-read before the value is used.
					if(!hasVersion)
					{
						ActivePrinter.PrintWaitCountDown(10, $@"Gathering PIC version data ({retries+1}/{2})");
						ActivePrinter.Mode = AnimationMode.Spinner;

						UpdateUnitData();
					}

					var versionAttr = this.XmlData[deviceNumber].Attributes["pversion"];
					var versionRaw = versionAttr.Value;
					if(String.IsNullOrEmpty(versionRaw))
					{
						throw new FenvaRexException("Unable to get PIC version number.");
					}

					newVersion = new VersionNumber(versionRaw, true);
					break;
				}
				catch(FenvaRexException)
				{
					if(retries < 1)
					{
						continue;
					}
					throw;
				}
				finally
				{
					retries++;
				}
			}

			if(newVersion == null)
			{
				throw new FenvaRexException("New PIC version is null.", Address);
			}

			if(!newVersion.Equals(pf.Version))
			{
				throw new FenvaRexException(
					$"Failed PIC update version check. Expected version {pf.Version}, found version {newVersion}",
					Address);
			}

			ActivePrinter.Text = $@"OK.  New PIC version: {pf.Version}.";
			ActivePrinter.Mode = AnimationMode.Static;

			return PicUpdateStatus.Ok;
		}

		/// <summary>
		/// Programs the fan boards of an ODS-EC unit through the aux_image field. The image type
		/// and baseline come from the lowest present fan PIC version. The image is uploaded only if
		/// it is newer than that baseline or allowOverride is set, and afterwards each present
		/// fan's PicVerA or PicVerB must equal the image version.
		/// </summary>
		public override PicUpdateStatus UpdateSlaveBoardPIC(int deviceNumber, int slaveNum, bool allowOverride = false, string fileName = "~~~~")
		{
			if(deviceNumber > 0)
			{
				throw new NotSupportedException($"{HwType}-type device can only program onboard PIC.");
			}

			if(!WaitForDevicePresence(deviceNumber, 60, 4))
			{
				throw new FenvaRexException($"Error starting PIC update. Could not find device {deviceNumber}");
			}

			if(XmlData[deviceNumber].Type != "ODS-EC")
			{
				throw new NotSupportedException($"Cannot program slave board on {XmlData[deviceNumber].Type}-type device PIC.");
			}

			if(Version < MinECSlavePicUpdateVersion)
			{
				throw new NotSupportedException(
					$"{HwType}-type devices require firmware {MinECSlavePicUpdateVersion} or newer to program slave PICs.");
			}
			bool isFanA, isFanB;
			var minECFanVersion = GetMinECFanVersion(out isFanA, out isFanB);

			// If no fan version could be read, the baseline stays at
			// FirmwareList.BootloaderVersion and the OFEA image type is used; otherwise ODS-FAN.
			var swType = minECFanVersion != FirmwareList.BootloaderVersion ? "ODS-FAN" : "OFEA";

			PicFirmware pf;

			if (fileName == "~~~~")
			{
				pf = FirmwareList.GetNewestPicFirmware(swType, minECFanVersion, allowOverride);
			}
			else if (!String.IsNullOrEmpty(fileName))
			{
				pf = FirmwareList.GetNewestPicFirmware(swType, minECFanVersion, allowOverride, PicFirmware.LoadFromFile(fileName));
			}
			else
			{
				throw new ArgumentException("Null or empty fileName passed to UpdatePIC.");
			}

			if (pf == null)
			{
				return PicUpdateStatus.NoneAvailable;
			}

			var retries = 0;
			while (retries < 2)
			{
				try
				{
					// Returning NoneNeeded here leaves the loop before any upload or wait happens.
					if(pf.Version > minECFanVersion | allowOverride)
					{
						byte[] file = pf.GetFirmwareImage();

						var response = HTTP.UploadFile(
							file,
							pf.SwType,
							Address,
							"pic_upload",
							null,
							"aux_image",
							null,
							null,
							null,
							Factory.GetUnitHttpPasswords(this),
							MerlinUploadPages,
							ActivePrinter,
							PICUpdateProcessor,
							true,
							true);
						if(response.Code != HttpStatusCode.OK)
						{
							throw new HTTPException("Unable to update PIC: " + response.Response, response.Code);
						}
					}
					else
					{
						return PicUpdateStatus.NoneNeeded;
					}

					break;
				}
				catch (HTTPResponseException)
				{
					if (retries < 1)
					{
						retries++;
						continue;
					}
					throw;
				}
			}

			ActivePrinter.PrintWaitCountDown(15, "Gathering version data");
			ActivePrinter.Mode = AnimationMode.Spinner;

			if(!WaitForDevicePresence(deviceNumber, GetRebootTime(), 4))
			{
				throw new FenvaRexException($"Error after PIC update. Could not find device {deviceNumber}");
			}

			// Only fans counted as present by GetMinECFanVersion are checked, and each must report
			// exactly the uploaded image's version.
			if(isFanA)
			{
				var fanAVersion = new VersionNumber(XmlData[deviceNumber].Attributes["PicVerA"].Value, true);
				if (!fanAVersion.Equals(pf.Version))
				{
					throw new FenvaRexException("Failed PIC update version check on fan A.", Address);
				}
			}
			if(isFanB)
			{
				var fanBVersion = new VersionNumber(XmlData[deviceNumber].Attributes["PicVerB"].Value, true);
				if (!fanBVersion.Equals(pf.Version))
				{
					throw new FenvaRexException("Failed PIC update version check on fan B.", Address);
				}
			}


			ActivePrinter.Text = $@"OK.  New PIC version: {pf.Version}.";
			ActivePrinter.Mode = AnimationMode.Static;

			return PicUpdateStatus.Ok;
		}

		/// <summary>
		/// Reads fan A and fan B from sensor 0 of an ODS-EC unit. A fan counts as present when its
		/// type and ID are not "00" and a PicVer attribute exists. It is dropped again if its
		/// version is set and no ODS-FAN image exists for it or the image's MinVersion is above it.
		/// Unset versions stay at FirmwareList.BootloaderVersion.
		/// </summary>
		internal VersionNumber GetMinECFanVersion(out bool fanAPresent, out bool fanBPresent)
		{
			if(XmlData[0].Type != "ODS-EC")
			{
				throw new NotSupportedException($"Device type {XmlData[0].Type} is not an EC system.");
			}
			fanAPresent = false;
			fanBPresent = false;

			var fanAPicVersion = FirmwareList.BootloaderVersion;
			var fanBPicVersion = FirmwareList.BootloaderVersion;
			Xml.Sensor.AttributeValue attribute;

			if(XmlData[0].Attributes.ContainsKey("fanAtype"))
			{
				attribute = XmlData[0].Attributes["fanAtype"];
				if(attribute.Value != "00" && XmlData[0].Attributes.ContainsKey("fanAID"))
				{
					attribute = XmlData[0].Attributes["fanAID"];
					if(attribute.Value != "00" && XmlData[0].Attributes.ContainsKey("PicVerA"))
					{
						fanAPresent = true;
						attribute = XmlData[0].Attributes["PicVerA"];
						if(!String.IsNullOrEmpty(attribute.Value))
						{
							attribute = XmlData[0].Attributes["PicVerA"];
							fanAPicVersion = new VersionNumber(attribute.Value, true);

							var fanAPicFirmware = FirmwareList.GetNewestPicFirmware("ODS-FAN", fanAPicVersion);

							if(fanAPicFirmware == null || fanAPicFirmware.MinVersion > fanAPicVersion)
							{
								// Test unit doesn't have a known fan attached to fanA input
								fanAPresent = false;
							}
						}
					}
				}
			}

			if(XmlData[0].Attributes.ContainsKey("fanBtype"))
			{
				attribute = XmlData[0].Attributes["fanBtype"];
				if(attribute.Value != "00" && XmlData[0].Attributes.ContainsKey("fanBID"))
				{
					attribute = XmlData[0].Attributes["fanBID"];
					if(attribute.Value != "00" && XmlData[0].Attributes.ContainsKey("PicVerB"))
					{
						fanBPresent = true;
						attribute = XmlData[0].Attributes["PicVerB"];
						if(!String.IsNullOrEmpty(attribute.Value))
						{
							attribute = XmlData[0].Attributes["PicVerB"];
							fanBPicVersion = new VersionNumber(attribute.Value, true);

							var fanBPicFirmware = FirmwareList.GetNewestPicFirmware("ODS-FAN", fanBPicVersion);

							if(fanBPicFirmware == null || fanBPicFirmware.MinVersion > fanBPicVersion)
							{
								// Test unit doesn't have a known fan attached to fanB input
								fanBPresent = false;
							}
						}
					}
				}
			}

			// With both fans present the lower version wins, and with only fan B present fan B's
			// version is returned. Otherwise fan A's value is returned, which is the bootloader
			// version unless a PicVerA value was parsed before fan A was ruled out.
			var lowestFanVersion = fanAPicVersion;
			if(!fanAPresent & fanBPresent)
			{
				lowestFanVersion = fanBPicVersion;
			}
			else if(fanAPresent & fanBPresent)
			{
				if (fanBPicVersion < fanAPicVersion)
				{
					lowestFanVersion = fanBPicVersion;
				}
			}

			return lowestFanVersion;
		}

		/// <summary>
		/// Letter of the fan being flashed, taken from "Updating Fan X" text; '0' means none, so
		/// percentage lines show no fan label.
		/// </summary>
		private char _lastPicUpdated;
		/// <summary>
		/// Maps PIC upload progress text to printer messages. Text is trimmed and cut at the first
		/// "&lt;br&gt;" found after position 0, so "Updating Fan B&lt;br&gt;" becomes "Updating Fan
		/// B". Anything unrecognized throws HTTPResponseException, which the upload loops retry
		/// once.
		/// </summary>
		private void PICUpdateProcessor(string response, GuiUpdater p)
		{
			p.Mode = AnimationMode.Spinner;
			var resp = response.Trim();

			var mark = resp.IndexOf("<br>", StringComparison.Ordinal);
			if(mark > 0)
			{
				resp = resp.Substring(0, mark).TrimEnd();
			}
			
			switch(resp)
			{
				case "<html>":
				case "<head>":
				case "<title>PIC Update</title>":
				case "<title>PIC Firmware Upload</title>":
				case "</head>":
				case "<body>":
					p.Text = "Starting update";
					_lastPicUpdated = '0';
					return;
				case "Starting Update...":
					p.Text = "Updating";
					return;
				case "Starting image verification...":
					p.Text = "Verifying firmware";
					return;
				case "Firmware header did not match PIC header":
					// A wrong image is reported as BadRequest, and the caller's retry logic
					// receives it.
					throw new HTTPResponseException("Wrong PIC firmware selected.", HttpStatusCode.BadRequest);
				case "Invoking Bootloader...":
					p.Text = "Starting bootloader";
					return;
				case "DONE":
					p.Text = "Update finished";
					return;
				case "Rebooting...":
					// skipWait is true, so the reboot countdown is skipped and the ping and HTTP
					// checks start at once.
					Reboot(false, true);
					return;
				case "Retry:":
				case "Bootloader started!":
				case "Image verified!":
				case "Update completed!":
				case "I AM DONE.":
				case "</body>":
				case "</html>":
				case "<br>":
					return;
			}

			// Example: after "Updating Fan B", the text "37%" shows "Updating Fan B: 37%"; with no
			// fan recorded it shows "Updating : 37%".
			if(resp.EndsWith("%"))
			{
				var fan = "";
				if(_lastPicUpdated != '0') fan = "Fan " + _lastPicUpdated;
				p.Text = $"Updating {fan}: {resp}";
			}
			else if(resp.Contains("Starting Update", StringComparison.InvariantCultureIgnoreCase))
			{
				p.Text = "Updating";
			}
			else
			{
				var r = Regex.Match(resp, @"Updating Fan (\w)", RegexOptions.IgnoreCase);
				if(r.Success)
				{
					p.Text = r.Value;
					_lastPicUpdated = r.Groups[1].Value[0];
				}
				else
				{
					// PartialContent marks output that could not be interpreted; it aborts the
					// upload attempt.
					throw new HTTPResponseException(resp, HttpStatusCode.PartialContent);
				}
			}
		}
		#endregion
		#endregion
	}
}
