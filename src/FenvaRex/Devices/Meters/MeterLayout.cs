/*
 * Builds, caches and serialises per-firmware meter layouts. GetEMOEMData checks the OEM code and
 * software type against CompanySpecificInfo.Companies and the nested EMDeviceMappings table. It
 * then asks GenerateDeviceLayout for a fresh MeterLayout matching the mapped EMLayout, stamps it
 * with the OEM's company record, firmware names and default friendly names, and stores it in
 * EMLayouts for reuse. The instance methods GetEMBinary and GetDMBinary write that layout's fields
 * into byte arrays whose content depends on the requested format. Both enterprise-ID helpers
 * produce fixed-length blocks: two header bytes, then ASN-encoded values, then zero fill.
 */
using System;

using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using FenvaRex.Firmware;
using DorteVel;

namespace FenvaRex.Devices.Meters
{
	/// <summary>
	/// Information about a specific Firmware Layout.
	/// </summary>
	internal partial class MeterLayout
	{
		#region static methods

		/// <summary>
		/// Retreives the OEM specific data for a given firmware version
		/// </summary>
		/// <param name="swType">The internal test software type (i.e. "E11m1")</param>
		/// <param name="oem">The specific 2-3 letter OEM code</param>
		/// <returns>Pointer to the OEM Data for the given firmware</returns>
		public static MeterLayout GetEMOEMData(string swType, string oem)
		{
			// The cache is keyed by software type alone. Once a layout is stored, later calls with
			// the same swType return it without repeating the OEM checks below, whichever OEM is
			// passed.
			if (!EMLayouts.ContainsKey(swType))
			{
				// The three checks run in this order. An unknown OEM is reported before a missing
				// mapping table, and a missing table before an unmapped software type. Each throws
				// FenvaRexException naming the value that failed.
				if (!CompanySpecificInfo.Companies.ContainsKey(oem))
				{
					throw new FenvaRexException(string.Format("Unknown OEM: {0}.", oem));
				}

				if (!EMDeviceMappings.ContainsKey(oem))
				{
					throw new FenvaRexException(string.Format("No device mappings found for OEM: {0}.", oem));
				}

				if (!EMDeviceMappings[oem].ContainsKey(swType))
				{
					throw new FenvaRexException(string.Format("No layout information for software type: {0}.", swType));
				}

				try
				{
					CompanySpecificInfo oemInfo = CompanySpecificInfo.Companies[oem];
					// The mapped EMLayout selects the generator, and an enum value that
					// GenerateDeviceLayout has no case for comes back as null.
					MeterLayout layout = GenerateDeviceLayout(EMDeviceMappings[oem][swType]);

					// Turns the null from an unlisted layout into an exception. It is thrown
					// inside the try but is not a NullReferenceException, so it passes the catch
					// below unlogged. Nothing is cached, so a later call for the same swType tries
					// again.
					if (layout == null)
					{
						throw new FenvaRexException(string.Format("Layout generation failed for software type: {0}.", swType));
					}

					layout.CompanyInfo = oemInfo;

					layout.FirmwareName = swType;
					layout.FirmwareType = EMDevice.GenerateXmlSwType(swType);

					// Example: AuxCount 0 gets DefaultFriendlyEM8, while any nonzero AuxCount,
					// such as 4, gets DefaultFriendlyEM40.
					if (layout.AuxCount == 0)
					{
						layout.DefDevFriendly = oemInfo.DefaultFriendlyEM8;
					}
					else
					{
						layout.DefDevFriendly = oemInfo.DefaultFriendlyEM40;
					}

					// The DM name depends on the total channel count. With 8 main plus 10 aux the
					// total is 18, which is above 16, so DefaultFriendlyDM48 is used; a total of
					// exactly 16 still takes DefaultFriendlyDM16.
					if (layout.AuxCount + layout.MainCount > 16)
					{
						layout.DMDefDevFriendly = oemInfo.DefaultFriendlyDM48;
					}
					else
					{
						layout.DMDefDevFriendly = oemInfo.DefaultFriendlyDM16;
					}

					// Added only after every field is set, so the cache never holds a half-built
					// layout. Add would throw if swType were already present, which the
					// ContainsKey check at the top rules out for this call.
					EMLayouts.Add(swType, layout);
				}
				catch (NullReferenceException e)
				{
					// Only NullReferenceException is logged here, and throw without an argument
					// rethrows it with its original stack trace.
					Logger.Error(e);
					throw;
				}
			}

			// Reached both on a cache hit and right after a successful build, so callers share one
			// instance per software type.
			return EMLayouts[swType];
		}

		/// <summary>
		/// The product codes of an OEM's mapping table, none for an OEM without one.
		/// </summary>
		/// <param name="oem">The specific 2-3 letter OEM code</param>
		public static IEnumerable<string> GetAvailableOEMFirmware(string oem)
		{
			// Returns the live key collection of the OEM's mapping table, which lists the software
			// types that pass GetEMOEMData's mapping check for that OEM. An unknown OEM yields an
			// empty array rather than null or an exception.
			return EMDeviceMappings.ContainsKey(oem) ? EMDeviceMappings[oem].Keys : (IEnumerable<string>)new string[0];
		}

		/// <summary>
		/// Convenience overloads that take the software type and OEM code from a firmware or device
		/// object and share the same cache.
		/// </summary>
		internal static MeterLayout GetEMOEMData(EMFirmware firmware)
		{
			return GetEMOEMData(firmware.SwType, firmware.OEM);
		}

		internal static MeterLayout GetEMOEMData(EMDevice device)
		{
			return GetEMOEMData(device.SwType, device.OEM);
		}
		#endregion

		#region methods

		/// <summary>
		/// Generates a string of binary data for the EM using this layout format.
		/// </summary>
		/// <param name="format">The format to use.</param>
		public byte[] GetEMBinary(EMBinaryFormat format)
		{
			// The stream grows as fields are written, so the record length follows from the fields
			// and the padding at the end rather than from a size set up front.
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			// The padding loop at the end subtracts five from the stream length, so its 64-byte
			// blocks are counted from after the first five bytes written here.
			bw.Write("OEM".GetASCIIString());
			bw.Write((byte)0);
			bw.Write((byte)1);

			switch (format)
			{
				case EMBinaryFormat.V3:
					bw.Write((ushort)3);
					break;
				case EMBinaryFormat.V2:
					bw.Write((ushort)2);
					break;
				case EMBinaryFormat.V1:
					// Only V1 passes its version number through SwapEndianness before writing; V3
					// and V2 write theirs as BinaryWriter's little-endian ushort.
					bw.Write(((ushort)1).SwapEndianness());
					break;
			}

			// Each count is narrowed to one byte, so a value above 255 would wrap rather than
			// fail.
			bw.Write((byte)MainCount);
			bw.Write((byte)AuxCount);
			// The output carries no field markers, so the order of writes is the record layout.
			// Inserting, dropping or reordering a field shifts every later field in the output.
			bw.Write(CTPrintOrder, 0, 40, 0);
			bw.Write(CTtoChannelMap, 0, 40, 0);
			bw.Write(ChannelGroupNameIndex, 0, 40, 0);
			bw.Write(CTType, 0, 5, 0);

			bw.Write((byte)GroupCount);
			bw.Write(GroupBreaks, 0, 16, 0);
			bw.Write(GroupBgColors, 16, true);
			bw.Write(GroupTitleColors, 16, true);
			bw.Write(GroupNames, 16, 26, true);
			bw.Write(MainChannelNames, 8, 26, true);
			// The enterprise block is 8 bytes: two header bytes plus at most 3 encoded bytes each
			// for the enterprise and family IDs, so 2 + 3 + 3 fills it exactly at the limits.
			bw.Write(GetEncodedEnterpriseId(8, 3, 3));
			// DefDevFriendly was chosen in GetEMOEMData from AuxCount, and FirmwareName and
			// FirmwareType were set there from the software type.
			bw.Write(DefDevFriendly.GetASCIIString(26, true));
			bw.Write(FirmwareName.GetASCIIString(26, true));
			bw.Write(FirmwareType.GetASCIIString(26, true));
			bw.Write(XmlMaxAmps, 0, 40, 20);
			bw.Write(XmlFieldName, 40, 16, true);
			bw.Write(ChannelFriendlies, 40, 26, true);
			bw.Write(LEDDisplayCodes, 40, true);
			bw.Write(ChannelBgColors, 40, true);
			bw.Write(IndexPageNameTitle.GetASCIIString(16, true));
			bw.Write(DisplayPageMainsTitle.GetASCIIString(16, true));
			bw.Write(OutletWebNames, 32, 16, true);

			// CompanyInfo is assigned in GetEMOEMData, so layouts taken from that method carry the
			// OEM's name, email, phone and URL here.
			bw.Write(CompanyInfo.CompanyName.GetASCIIString(40, true));
			bw.Write(CompanyInfo.CompanyEmail.GetASCIIString(40, true));
			bw.Write(CompanyInfo.CompanyPhone.GetASCIIString(40, true));
			bw.Write(CompanyInfo.CompanyUrl.GetASCIIString(40, true));

			bw.Write((byte)Flags1);
			bw.Write((byte)Flags2);
			// V2 and V3 append a 16-byte extended enterprise block after the flag bytes, while V1
			// ends its fields at the flags.
			if (format == EMBinaryFormat.V2 || format == EMBinaryFormat.V3)
			{
				bw.Write(GetEncodedEnterpriseId(CompanyInfo.ExtendedEnterpriseId, 16));
			}

			// V3 alone adds NewCTType, converted to ints and packed by GetBytes2BitsPer before the
			// write.
			if (format == EMBinaryFormat.V3)
			{
				bw.Write(Array.ConvertAll(NewCTType, value => (int)value).GetBytes2BitsPer(), 0, 10, 0);
			}

			// Pads with 0xFF until the bytes after the first five fill whole 64-byte blocks.
			// Example: a 200-byte stream has 195 % 64 = 3, so 61 pad bytes are added for 261 in
			// total. A stream already at 5 plus a multiple of 64 gets none.
			while ((bw.BaseStream.Length - 5) % 64 != 0)
			{
				bw.Write((byte)0xFF);
			}

			// GetBuffer exposes the stream's whole internal buffer, which is usually larger than
			// the data, so only ms.Length bytes are copied. The copy is taken before Close
			// disposes the writer and its stream.
			byte[] ret = new byte[ms.Length];
			Array.Copy(ms.GetBuffer(), ret, ms.Length);
			bw.Close();
			return ret;
		}

		/// <summary>
		/// Generates a string of binary data for the EM using the data layout.
		/// </summary>
		/// <param name="format">The format to use.</param>
		/// <param name="serialNumber">The Serial number used for serial out formats.</param>
		public byte[] GetDMBinary(DMBinaryFormat format, string serialNumber = null)
		{
			// Which blocks appear depends on the format. File writes every block, and PICConfig
			// writes only the counts, CT types and LED codes, padded to 256 bytes. OwlFactory
			// writes a fixed word and the firmware name. OwlData writes what File writes minus the
			// header tag and the counts, CT type and LED block. SerialData writes only the
			// firmware name, a serial number and the CSV outlet names.
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);

			if (format == DMBinaryFormat.File)
			{
				bw.Write("MAGICHEADER".GetASCIIString());
			}

			// "MAGIC" word to verify it is an iColumn Priority unit
			// Next Byte = Total Outlet count
			// Second Byte = Number of Metered Channels
			// CT Type List
			if (format == DMBinaryFormat.File || format == DMBinaryFormat.PICConfig)
			{
				// The first byte is the total outlet count, main plus aux. With MainCount 16 and
				// AuxCount 32 it is 48, and the byte cast wraps totals above 255.
				bw.Write((byte)(MainCount + AuxCount));
				bw.Write((byte)MainCount);
				bw.Write(DMCTType, 0, 12, 0);
				bw.Write(LEDDisplayCodes, 48, true);
			}

			// These branches are exclusive, so a record carries either the fixed factory word or
			// the version word 1, never both; PICConfig and SerialData get neither.
			if (format == DMBinaryFormat.OwlFactory)
			{
				bw.Write((ushort)0x5555);
			}
			else if (format == DMBinaryFormat.File || format == DMBinaryFormat.OwlData)
			{
				bw.Write((ushort)1);

				// Remap the CT number
				bw.Write(DMCTPrintOrder, 0, 48, 0);

				// Remap the channel designations
				bw.Write(DMChannelGroupNameIndex, 0, 48, 0);

				// Fill in the Channel Group Break Info
				bw.Write((byte)GroupCount);
				bw.Write(GroupBreaks, 0, 16, 0);

				bw.Write(GroupTitleColors, 16, true);
				bw.Write(GroupNames, 16, 26, true);
				// DMDefDevFriendly was chosen in GetEMOEMData from the main plus aux total.
				bw.Write(DMDefDevFriendly.GetASCIIString(26, true));
			}

			// Device Name/Config Name String - Needed for "Valid Config" check.
			if (format == DMBinaryFormat.File || format == DMBinaryFormat.OwlData || format == DMBinaryFormat.OwlFactory)
			{
				// Every format except PICConfig writes DMFirmwareName once. File, OwlData and
				// OwlFactory write it here, and SerialData writes it in its own branch below.
				bw.Write(DMFirmwareName.GetASCIIString(26, true));
			}

			if (format == DMBinaryFormat.File || format == DMBinaryFormat.OwlData)
			{
				// Channel designations for XML data
				bw.Write(DMXmlFieldName, 48, 26, true);

				// Friendly Names for all Channels
				bw.Write(DMChannelFriendlies, 48, 26, true);

				bw.Write(IndexPageNameTitle.GetASCIIString(26, true));
				bw.Write(DisplayPageMainsTitle.GetASCIIString(26, true));

				// List of all the webpage Names for each Output
				bw.Write(DMOutletWebNames, 48, 26, true);
				bw.Write(DMFlags);
			}

			if (format == DMBinaryFormat.PICConfig)
			{
				// The length check runs before padding, so a PICConfig record is exactly 256 bytes
				// or the call throws.
				if (bw.BaseStream.Length > 256)
				{
					throw new InternalBufferOverflowException("DM Config string is longer than 256 bytes.");
				}
				// Example: a 150-byte config gets 106 bytes of 0xFF to reach 256.
				while (bw.BaseStream.Length < 256)
				{
					bw.Write((byte)0xFF);
				}
			}
			else if (format == DMBinaryFormat.SerialData)
			{
				bw.Write(DMFirmwareName.GetASCIIString(26, true));
				// A null serial number is replaced by a string of sixteen zero characters, encoded
				// into the same field a real one would use.
				bw.Write(serialNumber != null ? serialNumber.GetASCIIString(17, true) : "0000000000000000".GetASCIIString(17, true));
				bw.Write(DMCSVOutletWebNames, 48, 26, true);
			}

			// As in GetEMBinary, only the written length is copied out of the internal buffer, and
			// the copy is taken before the writer is closed.
			byte[] ret = new byte[ms.Length];
			Array.Copy(ms.GetBuffer(), ret, ms.Length);
			bw.Close();
			return ret;
		}
		#endregion

		/// <summary>
		/// Generates the meter layout for the given EM layout
		/// </summary>
		/// <param name="layout">The EM layout.</param>
		/// <returns>The generated meter layout, or null if the layout is unknown.</returns>
		private static MeterLayout GenerateDeviceLayout(EMLayout layout)
		{
			// Each EMLayout case delegates to its own generator, and an EMLayout value with no
			// case here falls through to default.
			switch (layout)
			{
				#region EM Layout Listing

				case EMLayout.Layout_1:
				{
					return GenerateLayout1();
				}

				case EMLayout.Layout_1_120:
				{
					return GenerateLayout1_120();
				}

				case EMLayout.Layout_1R:
				{
					return GenerateLayout1R();
				}
					
				case EMLayout.Layout_2:
				{
					return GenerateLayout2();
				}

				case EMLayout.Layout_2_14:
				{
					return GenerateLayout2_14();
				}

				case EMLayout.Layout_2P:
				{
					return GenerateLayout2P();
				}

				case EMLayout.Layout_2R:
				{
					return GenerateLayout2R();
				}
					
				case EMLayout.Layout_3:
				{
					return GenerateLayout3();
				}

				case EMLayout.Layout_3_AB:
				{
					return GenerateLayout3_AB();
				}

				case EMLayout.Layout_3NE:
				{
					return GenerateLayout3NE();
				}

				case EMLayout.Layout_3P:
				{
					return GenerateLayout3P();
				}

				case EMLayout.Layout_3PN:
				{
					return GenerateLayout3PN();
				}
				case EMLayout.Layout_3P_120:
				{
					return GenerateLayout3P_120();
				}
					
				case EMLayout.Layout_4:
				{
					return GenerateLayout4();
				}

				case EMLayout.Layout_4O:
				{
					return GenerateLayout4O();
				}

				case EMLayout.Layout_4_120:
				{
					return GenerateLayout4_120();
				}

				case EMLayout.Layout_4_3CT:
				{
					return GenerateLayout4_3CT();
				}

				case EMLayout.Layout_4P:
				{
					return GenerateLayout4P();
				}
					
				case EMLayout.Layout_4P_120:
				{
					return GenerateLayout4P_120();
				}

				case EMLayout.Layout_4PR:
				{
					return GenerateLayout4PR();
				}
					
				case EMLayout.Layout_5:
				{
					return GenerateLayout5();
				}
					
				case EMLayout.Layout_5_AB:
				{
					return GenerateLayout5_AB();
				}
					
				case EMLayout.Layout_5_120:
				{
					return GenerateLayout5_120();
				}
					
				case EMLayout.Layout_5T:
				{
					return GenerateLayout5T();
				}
					
				case EMLayout.Layout_6:
				{
					return GenerateLayout6();
				}

				case EMLayout.Layout_6_2F:
				{
					return GenerateLayout6_2F();
				}

				case EMLayout.Layout_6_3CP:
				{
					return GenerateLayout6_3CP();
				}

				case EMLayout.Layout_7D:
				{
					return GenerateLayout7D();
				}

				case EMLayout.Layout_7_4B:
				{
					return GenerateLayout7_4B();
				}

				case EMLayout.Layout_7_15:
				{
					return GenerateLayout7_15();
				}

				case EMLayout.Layout_7_3P4C:
				{
					return GenerateLayout7_3P4C();
				}

				case EMLayout.Layout_8D:
				{
					return GenerateLayout8D();
				}

				case EMLayout.Layout_8G:
				{
					return GenerateLayout8G();
				}

				case EMLayout.Layout_8O:
				{
					return GenerateLayout8O();
				}

				case EMLayout.Layout_9:
				{
					return GenerateLayout9();
				}

				case EMLayout.Layout_9_6CP_120:
				{
					return GenerateLayout9_6CP_120();
				}

				case EMLayout.Layout_9_120:
				{
					return GenerateLayout9_120();
				}
					
				case EMLayout.Layout_11:
				{
					return GenerateLayout11();
				}
					
				case EMLayout.Layout_11J:
				{
					return GenerateLayout11J();
				}
				case EMLayout.Layout_13D:
				{
					return GenerateLayout13D();
				}
					
				case EMLayout.Layout_15_80:
				{
					return GenerateLayout15_80();
				}

				case EMLayout.Layout_15_80W:
				{
					return GenerateLayout15_80W();
				}

				case EMLayout.Layout_15_120:
				{
					return GenerateLayout15_120();
				}

				case EMLayout.Layout_16:
				{
					return GenerateLayout16();
				}
					
				case EMLayout.Layout_17D:
				{
					return GenerateLayout17D();
				}
					
				case EMLayout.Layout_18D:
				{
					return GenerateLayout18D();
				}

				case EMLayout.Layout_18G:
				{
					return GenerateLayout18G();
				}
					
				case EMLayout.Layout_18_100:
				{
					return GenerateLayout18_100();
				}
					
				case EMLayout.Layout_19_32:
				{
					return GenerateLayout19_32();
				}
					
				case EMLayout.Layout_21D:
				{
					return GenerateLayout21D();
				}
					
				case EMLayout.Layout_21G:
				{
					return GenerateLayout21G();
				}
					
				case EMLayout.Layout_21_32:
				{
					return GenerateLayout21_32();
				}
					
				case EMLayout.Layout_22:
				{
					return GenerateLayout22();
				}
					
				case EMLayout.Layout_22T:
				{
					return GenerateLayout22T();
				}

				case EMLayout.Layout_22_30:
				{
					return GenerateLayout22_30();
				}
					
				case EMLayout.Layout_23_32:
				{
					return GenerateLayout23_32();
				}

				case EMLayout.Layout_23_80:
				{
					return GenerateLayout23_80();
				}
					
				case EMLayout.Layout_24:
				{
					return GenerateLayout24();
				}

				case EMLayout.Layout_24_60:
				{
					return GenerateLayout24_60();
				}
					
				case EMLayout.Layout_25D:
				{
					return GenerateLayout25D();
				}
					
				case EMLayout.Layout_27_32:
				{
					return GenerateLayout27_32();
				}

				case EMLayout.Layout_27_3C:
				{
					return GenerateLayout27_3C();
				}
					
				case EMLayout.Layout_27_3CP:
				{
					return GenerateLayout27_3CP();
				}

				case EMLayout.Layout_27_3P:
				{
					return GenerateLayout27_3P();
				}

				case EMLayout.Layout_27_3PY:
				{
					return GenerateLayout27_3PY();
				}

				case EMLayout.Layout_27_3P_80:
				{
					return GenerateLayout27_3P_80();
				}
					
				case EMLayout.Layout_27_6CM:
				{
					return GenerateLayout27_6CM();
				}
					
				case EMLayout.Layout_27_60:
				{
					return GenerateLayout27_60();
				}
					
				case EMLayout.Layout_28:
				{
					return GenerateLayout28();
				}
					
				case EMLayout.Layout_29_32:
				{
					return GenerateLayout29_32();
				}
					
				case EMLayout.Layout_30_3C:
				{
					return GenerateLayout30_3C();
				}
					
				case EMLayout.Layout_30_3P:
				{
					return GenerateLayout30_3P();
				}

				case EMLayout.Layout_30_3P_120:
				{
					return GenerateLayout30_3P_120();
				}
					
				case EMLayout.Layout_31:
				{
					return GenerateLayout31();
				}

				case EMLayout.Layout_31_32:
				{
					return GenerateLayout31_32();
				}
					
				case EMLayout.Layout_33:
				{
					return GenerateLayout33();
				}

				case EMLayout.Layout_33_3C:
				{
					return GenerateLayout33_3C();
				}
					
				case EMLayout.Layout_33_3C_2:
				{
					return GenerateLayout33_3C_2();
				}

				case EMLayout.Layout_33_3PY:
				{
					return GenerateLayout33_3PY();
				}

				case EMLayout.Layout_33_3PY_6A:
				{
					return GenerateLayout33_3PY_6A();
				}

				case EMLayout.Layout_33_60S:
				{
					return GenerateLayout33_60S();
				}

				case EMLayout.Layout_36_3CP:
				{
					return GenerateLayout36_3CP();
				}
					
				case EMLayout.Layout_40:
				{
					return GenerateLayout40();
				}
					
				case EMLayout.Layout_48:
				{
					return GenerateLayout48();
				}

				default:
				{
					// Null here makes GetEMOEMData throw its layout-generation exception instead
					// of caching anything.
					return null;
				}
				#endregion
			}
		}

		// Every layout is a blank placeholder: the field initialisers give empty members of the
		// widths the binaries write.
		private static MeterLayout GenerateLayout1() => new MeterLayout();
		private static MeterLayout GenerateLayout1_120() => new MeterLayout();
		private static MeterLayout GenerateLayout1R() => new MeterLayout();
		private static MeterLayout GenerateLayout2() => new MeterLayout();
		private static MeterLayout GenerateLayout2_14() => new MeterLayout();
		private static MeterLayout GenerateLayout2P() => new MeterLayout();
		private static MeterLayout GenerateLayout2R() => new MeterLayout();
		private static MeterLayout GenerateLayout3() => new MeterLayout();
		private static MeterLayout GenerateLayout3_AB() => new MeterLayout();
		private static MeterLayout GenerateLayout3NE() => new MeterLayout();
		private static MeterLayout GenerateLayout3P() => new MeterLayout();
		private static MeterLayout GenerateLayout3PN() => new MeterLayout();
		private static MeterLayout GenerateLayout3P_120() => new MeterLayout();
		private static MeterLayout GenerateLayout4() => new MeterLayout();
		private static MeterLayout GenerateLayout4O() => new MeterLayout();
		private static MeterLayout GenerateLayout4_120() => new MeterLayout();
		private static MeterLayout GenerateLayout4_3CT() => new MeterLayout();
		private static MeterLayout GenerateLayout4P() => new MeterLayout();
		private static MeterLayout GenerateLayout4P_120() => new MeterLayout();
		private static MeterLayout GenerateLayout4PR() => new MeterLayout();
		private static MeterLayout GenerateLayout5() => new MeterLayout();
		private static MeterLayout GenerateLayout5_AB() => new MeterLayout();
		private static MeterLayout GenerateLayout5_120() => new MeterLayout();
		private static MeterLayout GenerateLayout5T() => new MeterLayout();
		private static MeterLayout GenerateLayout6() => new MeterLayout();
		private static MeterLayout GenerateLayout6_2F() => new MeterLayout();
		private static MeterLayout GenerateLayout6_3CP() => new MeterLayout();
		private static MeterLayout GenerateLayout7D() => new MeterLayout();
		private static MeterLayout GenerateLayout7_4B() => new MeterLayout();
		private static MeterLayout GenerateLayout7_15() => new MeterLayout();
		private static MeterLayout GenerateLayout7_3P4C() => new MeterLayout();
		private static MeterLayout GenerateLayout8D() => new MeterLayout();
		private static MeterLayout GenerateLayout8G() => new MeterLayout();
		private static MeterLayout GenerateLayout8O() => new MeterLayout();
		private static MeterLayout GenerateLayout9() => new MeterLayout();
		private static MeterLayout GenerateLayout9_6CP_120() => new MeterLayout();
		private static MeterLayout GenerateLayout9_120() => new MeterLayout();
		private static MeterLayout GenerateLayout11() => new MeterLayout();
		private static MeterLayout GenerateLayout11J() => new MeterLayout();
		private static MeterLayout GenerateLayout13D() => new MeterLayout();
		private static MeterLayout GenerateLayout15_80() => new MeterLayout();
		private static MeterLayout GenerateLayout15_80W() => new MeterLayout();
		private static MeterLayout GenerateLayout15_120() => new MeterLayout();
		private static MeterLayout GenerateLayout16() => new MeterLayout();
		private static MeterLayout GenerateLayout17D() => new MeterLayout();
		private static MeterLayout GenerateLayout18D() => new MeterLayout();
		private static MeterLayout GenerateLayout18G() => new MeterLayout();
		private static MeterLayout GenerateLayout18_100() => new MeterLayout();
		private static MeterLayout GenerateLayout19_32() => new MeterLayout();
		private static MeterLayout GenerateLayout21D() => new MeterLayout();
		private static MeterLayout GenerateLayout21G() => new MeterLayout();
		private static MeterLayout GenerateLayout21_32() => new MeterLayout();
		private static MeterLayout GenerateLayout22() => new MeterLayout();
		private static MeterLayout GenerateLayout22T() => new MeterLayout();
		private static MeterLayout GenerateLayout22_30() => new MeterLayout();
		private static MeterLayout GenerateLayout23_32() => new MeterLayout();
		private static MeterLayout GenerateLayout23_80() => new MeterLayout();
		private static MeterLayout GenerateLayout24() => new MeterLayout();
		private static MeterLayout GenerateLayout24_60() => new MeterLayout();
		private static MeterLayout GenerateLayout25D() => new MeterLayout();
		private static MeterLayout GenerateLayout27_32() => new MeterLayout();
		private static MeterLayout GenerateLayout27_3C() => new MeterLayout();
		private static MeterLayout GenerateLayout27_3CP() => new MeterLayout();
		private static MeterLayout GenerateLayout27_3P() => new MeterLayout();
		private static MeterLayout GenerateLayout27_3PY() => new MeterLayout();
		private static MeterLayout GenerateLayout27_3P_80() => new MeterLayout();
		private static MeterLayout GenerateLayout27_6CM() => new MeterLayout();
		private static MeterLayout GenerateLayout27_60() => new MeterLayout();
		private static MeterLayout GenerateLayout28() => new MeterLayout();
		private static MeterLayout GenerateLayout29_32() => new MeterLayout();
		private static MeterLayout GenerateLayout30_3C() => new MeterLayout();
		private static MeterLayout GenerateLayout30_3P() => new MeterLayout();
		private static MeterLayout GenerateLayout30_3P_120() => new MeterLayout();
		private static MeterLayout GenerateLayout31() => new MeterLayout();
		private static MeterLayout GenerateLayout31_32() => new MeterLayout();
		private static MeterLayout GenerateLayout33() => new MeterLayout();
		private static MeterLayout GenerateLayout33_3C() => new MeterLayout();
		private static MeterLayout GenerateLayout33_3C_2() => new MeterLayout();
		private static MeterLayout GenerateLayout33_3PY() => new MeterLayout();
		private static MeterLayout GenerateLayout33_3PY_6A() => new MeterLayout();
		private static MeterLayout GenerateLayout33_60S() => new MeterLayout();
		private static MeterLayout GenerateLayout36_3CP() => new MeterLayout();
		private static MeterLayout GenerateLayout40() => new MeterLayout();
		private static MeterLayout GenerateLayout48() => new MeterLayout();

		/// <summary>
		/// Generates a listing of which OEM devices are mapped to which EM Layout.
		/// </summary>
		/// <returns>The EM layout mappings of the devices, keyed by OEM code.</returns>
		private static IDictionary<string, IDictionary<string, EMLayout>> GenerateEMDeviceMappings()
		{
			// Outer keys are OEM codes and inner keys are software types. Dictionary.Add throws
			// ArgumentException on a repeated key, so FirmwareList.DmOem must differ from every
			// literal code in this list.
			IDictionary<string, IDictionary<string, EMLayout>> ret = new Dictionary<string, IDictionary<string, EMLayout>>();
			ret.Add("GM", GenerateZalbezoEMDeviceMappings());
			ret.Add(FirmwareList.DmOem, GenerateDMDeviceMappings());
			ret.Add("CPI", GenerateSollenoEMDeviceMappings());
			ret.Add("DM", GenerateDemoEMDeviceMappings());
			ret.Add("GT", GenerateZalbezoTechEMDeviceMappings());
			ret.Add("DPS", GenerateDpsEMDeviceMappings());
			ret.Add("HM", GenerateRaltatraEMDeviceMappings());
			ret.Add("IT", GenerateItwEMDeviceMappings());
			ret.Add("OD", GeneratePelleTroEMDeviceMappings());
			ret.Add("PG", GenerateGarbezoEMDeviceMappings());
			ret.Add("PM", GenerateJalsarixEMDeviceMappings());
			ret.Add("SRA", GenerateSraEMDeviceMappings());
			ret.Add("PVQ", GenerateDalnetoEMDeviceMappings());
			ret.Add("RM", GenerateQuavavanEMDeviceMappings());
			ret.Add("XM", GenerateFentavoEMDeviceMappings());
			ret.Add("BSO", GenerateLegacyFentavoEMDeviceMappings());
			ret.Add("ST", GenerateSTEMDeviceMappings());
			ret.Add("SC", GenerateSyreliaEMDeviceMappings());
			return ret;
		}

		/// <summary>
		/// Fills a block of exactly maxLen bytes: the two header bytes, then each value's ASN
		/// encoding in array order, cut off where the block ends, then zeros. Example: with maxLen
		/// 16 and values encoding to 3 and 2 bytes, bytes 2–4 and 5–6 hold them and bytes 7–15 are
		/// zero. An empty array gives the header and 14 zeros.
		/// </summary>
		private static byte[] GetEncodedEnterpriseId(ushort[] bytes, int maxLen)
		{
			int num = 2; //num-bytes start at 3rd spot.
			byte[] ary = new byte[maxLen];
			ary[0] = 0x04; //Enterprise ASN.1 request
			ary[1] = 0x01; //Enterprise ASN.1 request

			// Stops taking values once the block is full. The inner loop copies only the bytes
			// that still fit, so a value straddling the end is truncated rather than written past
			// the array.
			for (int i = 0; (i < bytes.Length) && (num < maxLen); i++)
			{
				//Encode value.
				byte[] ret = bytes[i].GetASNEncoded();

				//Copy into this array.
				for (int j = 0; (j < ret.Length) && (num + j < maxLen); j++)
				{
					ary[num + j] = ret[j];
				}

				// num advances by the full encoded length even when part was cut off, so it can
				// pass maxLen, and the zero fill then does nothing.
				num += ret.Length;
			}

			//Empty the rest.
			while(num < maxLen)
			{
				ary[num] = 0x00;
				num++;
			}

			return ary;
		}

		/// <summary>
		/// Unlike the array overload, this one throws OverflowException instead of truncating when
		/// either ID encodes to more bytes than its limit. The copies below therefore fit whenever
		/// maxTotal is at least 2 + maxEin + maxFam.
		/// </summary>
		private byte[] GetEncodedEnterpriseId(byte maxTotal, byte maxEin, byte maxFam)
		{
			int num = 2; //num-bytes start at 3rd spot.
			byte[] ary = new byte[maxTotal];
			// Both IDs are read from CompanyInfo, so it has to be assigned first, as GetEMOEMData
			// does.
			byte[] enterpriseBytes = CompanyInfo.EnterpriseId.GetASNEncoded();
			byte[] familyBytes = CompanyInfo.FamilyId.GetASNEncoded();
			ary[0] = 0x04; //Enterprise ASN.1 request
			ary[1] = 0x01; //Enterprise ASN.1 request

			//Check limits
			if (enterpriseBytes.Length > maxEin)
			{
				// The reported maximum assumes seven value bits per encoded byte: with maxEin 3 it
				// shows 2^21 − 1, that is 2097151.
				throw new OverflowException(string.Format("Enterprise ID: {0} is too large.  Max is :{1}.", CompanyInfo.EnterpriseId, Math.Pow(2, 7 * maxEin) - 1));
			}

			if (familyBytes.Length > maxFam)
			{
				throw new OverflowException(string.Format("Family ID: {0} is too large.  Max is :{1}.", CompanyInfo.FamilyId, Math.Pow(2, 7 * maxFam) - 1));
			}

			//Copy EIN
			for (int i = 0; i < enterpriseBytes.Length; i++)
			{
				// The enterprise ID starts right after the header at index 2, and the family ID
				// follows immediately with no separator or length byte.
				ary[num + i] = enterpriseBytes[i];
			}

			num += enterpriseBytes.Length;

			//Copy FID
			for (int i = 0; i < familyBytes.Length; i++)
			{
				ary[num + i] = familyBytes[i];
			}

			num += familyBytes.Length;

			//Empty the rest.
			while (num < ary.Length)
			{
				// Any space the two IDs leave up to maxTotal is zero. With maxTotal 8 and
				// encodings of 2 and 1 bytes, indexes 5 to 7 are zero.
				ary[num] = 0x00;
				num++;
			}

			return ary;
		}
	}
}
