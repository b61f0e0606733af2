using System;
using FenvaRex.Devices;
using DorteVel;

namespace FenvaRex.Firmware
{
    /// <summary>
    /// One firmware package of any family. The comparison interfaces are part of it so that
    /// lists of IFirmware (Contains, Sort) use each firmware's own equality and order.
    /// </summary>
    internal interface IFirmware : IComparable, IComparable<IFirmware>, IEquatable<IFirmware>, IEquatable<GDevice>, IComparable<GDevice>
    {
        HardwareType HwType { get; }

        string SwType { get; }

        string OEM { get; }

        VersionNumber Version { get; }

        /// <summary>
        /// Name of the image entry inside the package, or empty when there is none.
        /// </summary>
        string FirmwareFileName { get; }

        string FirmwarePackageFile { get; }

        DateTime CreateDate { get; }

        byte[] GetFirmwareImage();
    }

    /// <summary>
    /// Result of checking for or performing a PIC update.
    /// </summary>
    internal enum PicUpdateStatus
    {
        NoneNeeded,
        UseFullFirmware,
        NoneAvailable,
        UpdateRequired,
        Ok
    }
}
