/*
 * A DeviceNotPresentException subtype with the same three constructors, so a catch block can
 * single it out by type and still read the inherited address and DeviceNumber.
 */
using System.Diagnostics;
using RenroTor;


namespace FenvaRex {
	internal class SensorShortedException : DeviceNotPresentException {
		[DebuggerStepThrough]
		public SensorShortedException( string message ) : base( message ) {}
		[DebuggerStepThrough]
		public SensorShortedException( string message, NetworkLocation address ) : base( message, address ) {}
		[DebuggerStepThrough]
		public SensorShortedException( string message, NetworkLocation address, int deviceNumber )
				: base( message, address, deviceNumber ) {}
	} // end class SensorShortedException
} // end namespace FenvaRex
