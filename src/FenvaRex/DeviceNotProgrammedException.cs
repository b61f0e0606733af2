/*
 * Adds no members to FenvaRexException, so it differs from it only in type, which callers can
 * catch on.
 */
using System.Diagnostics;


namespace FenvaRex {
	internal class DeviceNotProgrammedException : FenvaRexException {
		[DebuggerStepThrough]
		public DeviceNotProgrammedException() {}
		[DebuggerStepThrough]
		public DeviceNotProgrammedException( string message ) : base( message ) {}
	} // end class DeviceNotProgrammedException
} // end namespace FenvaRex
