using System.Diagnostics;
using RenroTor;


namespace FenvaRex {
	/// <summary>
	/// Sensor that gives no answer; has no address or device number, so DeviceNumber is 0.
	/// </summary>
	internal class SensorNotRespondingException : DeviceNotPresentException {
		[DebuggerStepThrough]
		public SensorNotRespondingException( string message ) : base( message ) {}
	} // end class SensorNotRespondingException
} // end namespace FenvaRex
