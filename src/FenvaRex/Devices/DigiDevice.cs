/*
 * Drives a Digi unit over FTP and ping. DetermineSoftwareType reads the version and software type
 * from an FTP build tag. UpdateFirmware uploads the newest available image over FTP, then uses
 * Reboot and UpdateUnitData to confirm that the unit now reports the new version. Reboot sends no
 * command; it only waits for the unit to answer ping or HTTP again. Both FTP paths fall back to
 * factory passwords when the stored credentials are empty, or when the only credential has a blank
 * or "reset" user name.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Devices.Xml;
using FenvaRex.Firmware;
using FenvaRex.Network;
using GALVITEC;
using RenroTor;
using DorteVel;
using DorteVel.Exceptions;

namespace FenvaRex.Devices
{
    internal class DigiDevice : GDevice
    {
        #region Constructors, GDevice members

        public DigiDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater printer, bool httpAlive, IEnumerable<NetworkCredential> credentials, UnitDataFormat dataFormat)
            : base (address, xmlData, printer, httpAlive, credentials, dataFormat)
        { }
        public override HardwareType HwType { get { return HardwareType.Digi; } }

        /// <summary>
        /// The finalizer runs the base Dispose with false, the form used when no managed cleanup is
        /// wanted.
        /// </summary>
        ~DigiDevice() { Dispose(false); }

        /// <summary>Uploads firmware image.bin to Digi device.  We have no knowledge of what it will take to implement secure update file
        /// transmission or validation, so this will require further study if we got the firmware.</summary>
        public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            // True while this call holds no slot in activeUpdaters. It turns false only after
            // WaitOne and back to true on release, so the slot is given back exactly once, either
            // right after the upload or in the finally block.
            bool blockReleased = true;
            // Stays false on every failure path, because each exception is caught below and
            // becomes printer text.
            bool rebootSucceeded = false;
            
            if (activeUpdaters != null)
            {
                // Blocks until the caller's semaphore has a free slot.
                activeUpdaters.WaitOne();
                blockReleased = false;
            }

            try
            {
                DigiFirmware newestFirmware = (DigiFirmware)FirmwareList.GetNewestFirmware(AvailableFirmware, null, null);
                // A missing image and an image matching the current version both end here. The
                // exception is caught below, its message is shown, and the method returns false.
                if (newestFirmware == null || Version.Equals(newestFirmware.Version))
                    throw new FenvaRexException(string.Format("No firmware available for {0}.", SwType));
                
                if (newestFirmware.SwType != SwType)
                {
                    // A different software type is accepted only when OEMConversions maps this
                    // unit's type to exactly the image's type.
                    if (!DigiFirmware.OEMConversions.ContainsKey(SwType) || DigiFirmware.OEMConversions[SwType] != newestFirmware.SwType)
                        throw new FenvaRexException(string.Format("Cannot convert {0} device to {1}", SwType, newestFirmware.SwType));
                }

                IList<NetworkCredential> passwords = Credentials;
                // Uses factory FTP passwords when no credentials are stored, or when the only one
                // has a blank or "reset" user name.
                if (passwords == null || passwords.Count == 0 || (passwords.Count == 1 && (passwords[0].UserName == "" || passwords[0].UserName == "reset")))
                    passwords = Factory.GetUnitFtpPasswords(this);

                ActivePrinter.Mode = AnimationMode.Spinner;
                ActivePrinter.Text = "Updating firmware";

                byte[] image = newestFirmware.GetFirmwareImage();

                // Checked once, after the image is loaded and before the upload starts; a cancel
                // set later is not seen here.
                if (cancel != null && cancel.WaitOne(0, false))
                    throw new CancelledException();

                FTP.UploadFile(Address, newestFirmware.FirmwareFileName, image, passwords, true, false, ActivePrinter);

                if (blockReleased == false && activeUpdaters != null)       // we're done finishing with the firmware file
                {
                    // Frees the slot as soon as the upload ends, so other callers waiting on the
                    // semaphore can start during this unit's reboot wait.
                    activeUpdaters.Release();
                    blockReleased = true;
                }

                ActivePrinter.PrintWaitCountDown(15, "Waiting for reboot");
                // Reboot here only waits for ping or HTTP to answer; it does not command a
                // restart.
                if (!Reboot(false))
                    throw new FenvaRexException("Unit failed to reboot after firmware update.");

                ActivePrinter.PrintWaitCountDown(30, "Waiting for startup");
                ActivePrinter.Mode = AnimationMode.Spinner;
                ActivePrinter.Text = "Gathering version data";
                // Re-reads unit data so Version holds what the unit now reports; any mismatch with
                // the image version counts as failure.
                UpdateUnitData();
                if(!Version.Equals(newestFirmware.Version))
                    throw new FenvaRexException("Failed version check.", Address);

                rebootSucceeded = true;
                ActivePrinter.Text = string.Format("OK.  New version: {0}.", newestFirmware.Version);
            }
            catch (SocketException e)
            {
                Logger.Error(e);
                ActivePrinter.Text = "Connection lost while uploading image.bin.  Contact support.";
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // CancelledException also lands here, so a cancel shows its message and returns
                // false instead of propagating.
                ActivePrinter.Text = e.Message;
            }
            finally
            {
                ActivePrinter.Mode = AnimationMode.Static;
                if (blockReleased == false && activeUpdaters != null)       // we're done finishing with the firmware file
                    activeUpdaters.Release();
            }

            return rebootSucceeded;
        }

        protected internal override void DetermineSoftwareType()
        {
            IList<NetworkCredential> passwords = Credentials;
            if (passwords == null || passwords.Count == 0 || (passwords.Count == 1 && (passwords[0].UserName == "" || passwords[0].UserName == "reset")))
                passwords = Factory.GetUnitFtpPasswords(this);

            // Example: a tag "@@@1.23a@@@XYZ@@@" gives group 1 "1.23a" and group 2 "XYZ". Group 1
            // must start with one digit, a dot and at least two digits.
            Match result = Regex.Match(FTP.GetBuildTag(Address, passwords, true, false, ActivePrinter), @"@@@(\d\.\d\d+?\S{0,})@@@(\S.+)@@@");
            if (result.Success)
            {
                Version = new VersionNumber(result.Groups[1].Value, false);
                SwType = result.Groups[2].Value;
                // OEM is set equal to the reported software type.
                OEM = SwType;
            }
            else
                throw new DeviceNotProgrammedException(string.Format("Unable to determine software type for Digi at {0}", Address.Host));
        }

        /// <summary>Waits for the Digi unit to answer again after a reboot.</summary>
        public override bool Reboot(bool forceReboot)
        {
            ActivePrinter.Mode = AnimationMode.Spinner;
            ActivePrinter.Text = "Waiting for reboot";

            bool success = false;

            try
            {
                // Pings with 60d as the wait argument; if that fails, a 200 reply to an HTTP GET
                // on "/" still counts as the unit being up.
                success = ICMP.PingUnit(Address, 60d, null, null);

                if (!success && HTTPWrapper.SendGet(this, "/").Code == HttpStatusCode.OK)
                    success = true;
            }
            finally
            {
                ActivePrinter.Mode = AnimationMode.Static;
                // If the HTTP fallback throws, "Failed to reboot" is still shown before the
                // exception propagates.
                ActivePrinter.Text = success ? "OK" : "Failed to reboot";
            }

            return success;
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion
    }
}
