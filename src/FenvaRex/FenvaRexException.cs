using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using RenroTor;


namespace FenvaRex {
	[Serializable]
	internal class FenvaRexException : Exception {
		#region Attributes
		private int _portNumber;
		/// <summary>
		/// Starts as a real location, so Address is not null unless a caller passes null to a
		/// constructor or sets it through the property.
		/// </summary>
		private NetworkLocation _address = new NetworkLocation( "0.0.0.0" );
		#endregion Attributes Values



		#region Construction
		[DebuggerStepThrough]
		public FenvaRexException() {}
		[DebuggerStepThrough]
		public FenvaRexException( string message ) : base( message ) {}
		[DebuggerStepThrough]
		public FenvaRexException( string message, int portNumber ) : base( message ) {
			this._portNumber = portNumber;
		}
		[DebuggerStepThrough]
		public FenvaRexException( string message, NetworkLocation address ) : base( message ) {
			// Assigns the field directly, so unlike the Address setter this does not copy the
			// location's port into PortNumber, which stays 0.
			this._address = address;
		}
		[DebuggerStepThrough]
		public FenvaRexException( string message, NetworkLocation address, Exception innerException )
				: base( message, innerException ) {
			this._address = address;
		}

		[DebuggerStepThrough]
		public FenvaRexException( string message, Exception innerException ) : base( message, innerException ) {}
		[DebuggerStepThrough]
		public FenvaRexException( string message, int portNumber, Exception innerException )
				: base( message, innerException ) {
			this._portNumber = portNumber;
		}
		/// <summary>
		/// Deserialization restores only base Exception state, because nothing here writes the two
		/// extra fields into the serialized data; PortNumber and Address come back as their
		/// defaults.
		/// </summary>
		[DebuggerStepThrough]
		public FenvaRexException( SerializationInfo info, StreamingContext context ) : base( info, context ) {}
		#endregion Construction



		#region Properties
		public int PortNumber {
			[DebuggerStepThrough]
			get { return _portNumber; }
			[DebuggerStepThrough]
			set { _portNumber = value; }
		}
		public NetworkLocation Address {
			[DebuggerStepThrough]
			get { return _address; }
			[DebuggerStepThrough]
			set {
				_address = value;
				// Setting Address also overwrites PortNumber with the location's port, so set
				// PortNumber after Address if they must differ. A null Address leaves it as it is.
				if ( value != null ) {
					_portNumber = value.Port;
				}
			}
		}
		#endregion
	} // end class FenvaRexException
} // end namespace FenvaRex
