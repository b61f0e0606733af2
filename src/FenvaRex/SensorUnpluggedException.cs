/*
 * Mirrors its DeviceNotPresentException base constructor for constructor, so it can be caught
 * apart from its siblings while it keeps the address and DeviceNumber they share.
 */
using System.Diagnostics;
using RenroTor;


namespace FenvaRex {
	internal class SensorUnpluggedException : DeviceNotPresentException {
		[DebuggerStepThrough]
		public SensorUnpluggedException( string message ) : base( message ) {}
		[DebuggerStepThrough]
		public SensorUnpluggedException( string message, NetworkLocation address ) : base( message, address ) {}
		[DebuggerStepThrough]
		public SensorUnpluggedException( string message, NetworkLocation address, int deviceNumber )
				: base( message, address, deviceNumber ) {}
	} // end class SensorUnpluggedException
} // end namespace FenvaRex
