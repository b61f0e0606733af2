/*
 * Writes generated firmware artifacts into an output directory: binary OEM data files, a CSV
 * listing the data-manager firmware, and one text listing per company. Each generator walks
 * company codes (or only FirmwareList.DmOem), asks MeterLayout.GetAvailableOEMFirmware for that
 * code's firmware names, loads each one with MeterLayout.GetEMOEMData, and writes what it returns.
 * Every output file is opened with FileMode.Create, so a rerun replaces earlier output instead of
 * adding to it. The class also holds a map from device codes to firmware-list codes, built once
 * when the type is initialized and exposed through DevToFwTranslations.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using NLog;
using DorteVel;
using DorteVel.Collections.Generic;
using FenvaRex.Devices.Meters;
using FenvaRex.Firmware;

namespace FenvaRex.Devices {
    /// <summary>
    /// Holds no instance state; its only static state is the logger and the translation map, both
    /// assigned in field initializers.
    /// </summary>
    internal static class DeviceUtils {
        /// <summary>
        /// Logger for this class
        /// </summary>
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Generates all of the firmware binaries (for the ePDU and the Data Manager) and outputs them to the directory.
		/// </summary>
		/// <param name="outputDirectory">The output directory.</param>
		public static void GenerateEMOEMDataBinaries(String outputDirectory) {
			// Unlike the two other generators, which throw on null, this one treats null as the
			// current directory.
			if (outputDirectory == null) {
				outputDirectory = ""; // "", when coerced to a DirectoryInfo, is the current directory.
			}
			// The empty string must skip this block, because Directory.Exists("") returns false
			// and Directory.CreateDirectory("") throws ArgumentException.
			if (outputDirectory != "" && !Directory.Exists(outputDirectory)) {
				Directory.CreateDirectory(outputDirectory);
			}
			
            // Companies are visited in the order the Companies dictionary enumerates its keys; the
            // data-manager code is one of those keys and takes the second branch below.
            foreach (string oemCode in CompanySpecificInfo.Companies.Keys) {
                foreach (string firmwareName in MeterLayout.GetAvailableOEMFirmware(oemCode)) {
                    Logger.Debug("Firmware: {0}", firmwareName);
                    // The same MeterLayout object is serialized to every file for this firmware,
                    // so all its binaries come from one load.
                    MeterLayout data = MeterLayout.GetEMOEMData(firmwareName, oemCode);
				
                    // EPDU
                    if (oemCode != FirmwareList.DmOem) {
                        // Writes one file per member of EMBinaryFormat, so adding an enum member
                        // adds an output file without any other change here.
                        foreach (MeterLayout.EMBinaryFormat format in Enum.GetValues(typeof(MeterLayout.EMBinaryFormat))) {
                            // The two-digit suffix is the format's numeric value; for example, a
                            // format whose value is 3 gives a name ending in ".03.bin".
                            String fileName = String.Format("oem_{0}.{1:D2}.bin", data.FirmwareType, (int)format);
                            // The binary is built before its file is opened, so a build that throws
                            // leaves no open file behind.
                            // FileMode.Create overwrites a file of the same name, so files from an
                            // earlier run are replaced rather than appended.
                            Byte[] output = data.GetEMBinary(format);
                            BinaryWriter writer =
                                new BinaryWriter(new FileStream(Path.Combine(outputDirectory, fileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                            writer.Write(output);
                            writer.Close();
                        }
                    } // DM
                    else {
                        // The data-manager files always carry version 01 and differ only by
                        // suffix; four binaries are written per firmware, one for each
                        // DMBinaryFormat used. As above, each binary is built before its file is
                        // opened.
                        String fileName = String.Format("oem_{0}.{1:D2}_web.bin", data.DMFirmwareType, (ushort)1);
                        // The four blocks below differ only in file suffix and format: Web goes to
                        // "_web", OwlData to "_owl", PICConfig to "_pic" and SerialData to
                        // "_serial".
                        Byte[] output = data.GetDMBinary(MeterLayout.DMBinaryFormat.Web, null);
                        BinaryWriter writer =
                            new BinaryWriter(new FileStream(Path.Combine(outputDirectory, fileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                        writer.Write(output);
                        writer.Close();

                        fileName = String.Format("oem_{0}.{1:D2}_owl.bin", data.DMFirmwareType, (ushort)1);
                        output = data.GetDMBinary(MeterLayout.DMBinaryFormat.OwlData, null);
                        writer = new BinaryWriter(new FileStream(Path.Combine(outputDirectory, fileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                        writer.Write(output);
                        writer.Close();

                        fileName = String.Format("oem_{0}.{1:D2}_pic.bin", data.DMFirmwareType, (ushort)1);
                        output = data.GetDMBinary(MeterLayout.DMBinaryFormat.PICConfig, null);
                        writer = new BinaryWriter(new FileStream(Path.Combine(outputDirectory, fileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                        writer.Write(output);
                        writer.Close();

                        fileName = String.Format("oem_{0}.{1:D2}_serial.bin", data.DMFirmwareType, (ushort)1);
                        output = data.GetDMBinary(MeterLayout.DMBinaryFormat.SerialData, null);
                        writer = new BinaryWriter(new FileStream(Path.Combine(outputDirectory, fileName), FileMode.Create, FileAccess.Write, FileShare.ReadWrite));
                        writer.Write(output);
                        writer.Close();
                    }
                }
            }
		}


		/// <summary>
		/// Builds one CSV with a fixed 48-channel layout, one row per data-manager firmware.
		/// </summary>
		public static void GenerateDMFirmwareCSV(String outputDirectory) {
			if (outputDirectory == null) {
				// A null directory is rejected here rather than coerced; the empty string is still
				// accepted and means the current directory.
				throw new ArgumentNullException("outputDirectory", "Null outputDirectory passed to GenerateDMFirmwareCSV");
			}
			if (outputDirectory != "" && !Directory.Exists(outputDirectory)) {
				Directory.CreateDirectory(outputDirectory);
			}
			// The file name is the data-manager OEM code followed by "_list.csv", so it is
			// overwritten on each run.
			FileStream file = new FileStream(Path.Combine(outputDirectory, FirmwareList.DmOem + "_list.csv"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			TextWriter writer = new StreamWriter(file);

			// The finally block closes the writer and then the stream, so the file is released
			// even when a MeterLayout lookup throws partway through the rows.
			try {
				// Write the header for this file.
				writer.Write("\"Firmware Name\",");
				writer.Write("\"Total Channels\",");
				writer.Write("\"Main/Input Channels\",");

				// The header reserves exactly 48 channel columns, numbered from 1. Each header
				// cell ends with a comma, so every line, rows included, ends with a trailing
				// comma.
				for (int i = 0; i < 48; i++) {
					writer.Write("\"Channel {0} Name\",", i + 1);
				}

				writer.WriteLine();

				// Write out the data for each firmware.
				foreach (string firmware in MeterLayout.GetAvailableOEMFirmware(FirmwareList.DmOem)) {
					MeterLayout data = MeterLayout.GetEMOEMData(firmware, FirmwareList.DmOem);

					// Write the firmware name:
					writer.Write("\"{0}\",", data.DMFirmwareName);
					// The total-channel column is MainCount + AuxCount; for example, 3 main and 21
					// auxiliary channels give "24".
					writer.Write("\"{0}\",", data.MainCount + data.AuxCount);
					writer.Write("\"{0}\",", data.MainCount);
					// One cell for each name in DMCSVOutletWebNames, in array order.
					for (int i = 0; i < data.DMCSVOutletWebNames.Length; i++) {
						writer.Write("\"{0}\",", data.DMCSVOutletWebNames[i]);
					}
					// Pads the row to 48 name cells with empty quoted values; for example, 12
					// names give 36 empty cells. With 48 or more names this loop does not run, and
					// the row has one cell per name.
					for (int i = data.DMCSVOutletWebNames.Length; i < 48; i++) {
						writer.Write("\"\",");
					}
					writer.WriteLine();
				}
			} finally {
				if (writer != null) {
					writer.Close();
				}
				if (file != null) {
					file.Close();
				}
			}
		}

        /// <summary>
        /// Writes one plain-text file per company, named with the company code and ".txt".
        /// </summary>
        public static void GenerateEMFirmwareList(String outputDirectory) {
            if (outputDirectory == null) {
                throw new ArgumentNullException("outputDirectory", "Null outputDirectory passed to GenerateEMFirmwareList");
            }
            if (outputDirectory != "" && !Directory.Exists(outputDirectory)) {
                Directory.CreateDirectory(outputDirectory);
            }

            foreach (string company in CompanySpecificInfo.Companies.Keys) {

                // A new stream and writer are opened for each company and closed in that company's
                // finally block, so a failure affects only the file being written.
                FileStream file = new FileStream(Path.Combine(outputDirectory, company + ".txt"), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                TextWriter writer = new StreamWriter(file);
                try {
                    writer.WriteLine("{0} Firmware List", CompanySpecificInfo.Companies[company].CompanyName);
                    // Uses local time in the current culture's long date and time formats, so this
                    // line varies by machine and by run.
                    writer.WriteLine("Generated {0} {1}", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString());
                    writer.WriteLine();
                    // Target company
                    writer.WriteLine("OEM: {0}", company);
                    writer.WriteLine("Name: {0}", CompanySpecificInfo.Companies[company].CompanyName);
                    writer.WriteLine("URL: {0}", CompanySpecificInfo.Companies[company].CompanyUrl);
                    writer.WriteLine("Email: {0}", CompanySpecificInfo.Companies[company].CompanyEmail);
                    writer.WriteLine("Phone: {0}", CompanySpecificInfo.Companies[company].CompanyPhone);
                    writer.WriteLine("Enterprise ID: {0}", CompanySpecificInfo.Companies[company].EnterpriseId);
                    writer.WriteLine();
                    // Write out the data for each firmware.
                    foreach (string firmware in MeterLayout.GetAvailableOEMFirmware(company)) {
                        MeterLayout data = MeterLayout.GetEMOEMData(firmware, company);

                        // Write the firmware info
                        writer.WriteLine("Firmware: {0}", data.FirmwareName);
                        writer.WriteLine("Main Count: {0}", data.MainCount);
                        writer.WriteLine("Aux Count: {0}", data.AuxCount);
                        // Prints "Yes" when any CTType element is greater than zero; for example,
                        // {0, 0, 1} gives "Yes", and an empty or all-zero array gives "No".
                        writer.WriteLine("80/120A CTs: {0}", (data.CTType.Any(a => a>0) ? "Yes" : "No"));
                        writer.WriteLine();
                    }
                } finally {
                    if (writer != null) {
                        writer.Close();
                    }
                    if (file != null) {
                        file.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Keys are device codes and values are the firmware-list codes used for them; a code not
        /// in the map is not translated here.
        /// </summary>
        internal static IDictionary<String, String> DevToFwTranslations {
            get { return _devToFwTranslations; }
        }

        /// <summary>
        /// Statically sized translations from the device code.
        /// </summary>
        private static IDictionary<String, String> InitDevToFwTranslations() {
            // Four fixed entries, with no lookup or computation at run time.
            return new ReadOnlyDictionary<String, String>(
                // A few devices use a different firmware list code than the device itself
                new Dictionary<String, String>() {
                    {"BEL", "BLD"},
                    {"SPO", "SPK"},
                    {"BLA", "BBX"},
                    {"RAC", "RKT"}
                });
        }

        /// <summary>
        /// Statically sized translations from the device code.
        /// </summary>
        private static readonly IDictionary<String, String> _devToFwTranslations = InitDevToFwTranslations();

    }
}
