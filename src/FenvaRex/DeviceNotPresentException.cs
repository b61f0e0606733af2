/*
 * Adds a DeviceNumber to the base exception's message and address. Only the three-argument
 * constructor sets it; the other two leave it at 0, so a value of 0 does not tell an unset number
 * apart from device 0.
 */
using System.Diagnostics;
using RenroTor;


namespace FenvaRex {
	internal class DeviceNotPresentException : FenvaRexException {
		#region Construction
		[DebuggerStepThrough]
		public DeviceNotPresentException( string message ) : base( message ) {
			DeviceNumber = 0;
		}
		[DebuggerStepThrough]
		public DeviceNotPresentException( string message, NetworkLocation address ) : base( message, address ) {
			DeviceNumber = 0;
		}
		[DebuggerStepThrough]
		public DeviceNotPresentException( string message, NetworkLocation address, int deviceNumber )
				: base( message, address ) {
			DeviceNumber = deviceNumber;
		}
		#endregion Construction



		#region Properties
		public int DeviceNumber { get; private set; }
		#endregion Properties
	} // end class DeviceNotPresentException
} // end namespace FenvaRex
