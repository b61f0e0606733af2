/*
 * A FenvaRexException subtype that takes a message and an optional inner exception; both
 * constructors leave the base's port and address at their defaults.
 */
using System;
using System.Diagnostics;
using RenroTor;


namespace FenvaRex {
	internal class ToggleOutletsException : FenvaRexException {
		[DebuggerStepThrough]
		public ToggleOutletsException( string message ) : base( message ) {}
		[DebuggerStepThrough]
		public ToggleOutletsException( string message, System.Exception innerException ) : base( message, innerException ) {}
	} // end class ToggleOutletsException
} // end namespace FenvaRex
