/*
 * Extension methods on GDevice that forward uploads, GETs and POSTs to the static HTTP helpers,
 * filling in the device's address and credentials. The device's ActivePrinter goes in as the GUI
 * argument only when useDevicePrinter is true, which is the default for uploads and posts and not
 * for gets. Gets and posts replace a timeout of zero or less with the device's MinHttpTimeout; the
 * uploads take no timeout at all. The altAddress overloads send to another location, still with
 * the device's credentials, and fall back to the device address when altAddress is null. One
 * SendGet overload adds retries on top of the single-shot one.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using FenvaRex.Devices;
using GALVITEC;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using ICSharpCode.SharpZipLib.Zip;


namespace FenvaRex.Network {
	internal static class HTTPWrapper {
		#region Useful file upload methods
		/// <summary>
		/// Uploads one entry of a zip archive; every other argument is handed to HTTP.UploadFile
		/// unchanged, with the device's address and credentials inserted.
		/// </summary>
		[DebuggerStepThrough]
		public static HttpResponseBlock UploadFile( this GDevice device, string zipFile, ZipEntry targetFile, string form, string queryString = null, string formInputName = null, string contentType = null, IList<PostVariable> variables = null, CookieContainer cookies = null, IList<string> uploadPages = null, bool useDevicePrinter = true, ResponseProcessor responseProcessor = null, bool useHttp11 = false, bool sendChunked = false) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			return HTTP.UploadFile( zipFile, targetFile, device.Address, form, queryString, formInputName, contentType, variables, cookies, device.Credentials, uploadPages, gui, responseProcessor, useHttp11, sendChunked );
		}
		/// <summary>
		/// Uploads a file by name; unlike the other two overloads, queryString has no default here,
		/// so callers must pass it, even as null.
		/// </summary>
		[DebuggerStepThrough]
		public static HttpResponseBlock UploadFile( this GDevice device, string uploadFileName, string form, string queryString, string formInputName = null, string contentType = null, IList<PostVariable> variables = null, CookieContainer cookies = null, IList<string> uploadPages = null, bool useDevicePrinter = true, ResponseProcessor responseProcessor = null, bool useHttp11 = false, bool sendChunked = false) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			return HTTP.UploadFile( uploadFileName, device.Address, form, queryString, formInputName, contentType, variables, cookies, device.Credentials, uploadPages, gui, responseProcessor, useHttp11, sendChunked );
		}
		/// <summary>
		/// Takes the upload content as an in-memory byte array instead of a path or zip entry.
		/// </summary>
		[DebuggerStepThrough]
		public static HttpResponseBlock UploadFile( this GDevice device, byte[] uploadData, string uploadFileName, string form, string queryString = null, string formInputName = null, string contentType = null, IList<PostVariable> variables = null, CookieContainer cookies = null, IList<string> uploadPages = null, bool useDevicePrinter = true, ResponseProcessor responseProcessor = null, bool useHttp11 = false, bool sendChunked = false) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			return HTTP.UploadFile( uploadData, uploadFileName, device.Address, form, queryString, formInputName, contentType, variables, cookies, device.Credentials, uploadPages, gui, responseProcessor, useHttp11, sendChunked );
		}
		#endregion Useful file upload methods

		#region Methods
		/// <summary>
		/// Calls the single-shot SendGet up to attempts times, with no pause between tries. An
		/// HTTPException is swallowed on every try except the last, where it is rethrown. A non-OK
		/// response is retried while tries remain, and the last response is returned even if it is
		/// not OK. With attempts = 3: an OK on try 2 returns at once; three non-OK responses return
		/// the third; and attempts of 0 or less still make one try.
		/// </summary>
		[DebuggerStepThrough]
		public static HttpResponseBlock SendGet( this GDevice device, string path, int attempts, IList<PostVariable> variables = null, int timeout = 0, bool useDevicePrinter = false ) {
			timeout = timeout <= 0 ? device.MinHttpTimeout : timeout;
			int attempt = 1;
			HttpResponseBlock rb = null;
			do {
				try {
					rb = SendGet( device, path, variables, timeout, useDevicePrinter );
				} catch (HTTPException) {
					if ( attempt >= attempts ) {
						throw;
					}
				}
				attempt++;
			} while ( rb == null || ( ( rb.Code != HttpStatusCode.OK ) && ( attempt <= attempts ) ) );
			return rb;
		}
		[DebuggerStepThrough]
		public static HttpResponseBlock SendGet( this GDevice device, string path, IList<PostVariable> variables = null, int timeout = 0, bool useDevicePrinter = false ) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			timeout = timeout <= 0 ? device.MinHttpTimeout : timeout;
			int responseCode;
			return HTTP.SendGet( device.Address, path, timeout, device.Credentials, out responseCode, gui, variables );
		}
		[DebuggerStepThrough]
		public static HttpResponseBlock SendGet( this GDevice device, NetworkLocation altAddress, string path, IList<PostVariable> variables = null, int timeout = 0, bool useDevicePrinter = false ) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			timeout = timeout <= 0 ? device.MinHttpTimeout : timeout;
			// A null altAddress falls back to the device-address overload, passing along the
			// timeout that has already been resolved.
			if ( altAddress == null ) {
				return HTTPWrapper.SendGet( device, path, variables, timeout, useDevicePrinter );
			}
			int responseCode;
			return HTTP.SendGet( altAddress, path, timeout, device.Credentials, out responseCode, gui, variables );
		}
		#endregion Methods



		/// <summary>
		/// Posts variables to a form at the device address. The device's credentials and
		/// credentialsIndex are passed together, and waitForResponse and getBeforePost go through
		/// unchanged.
		/// </summary>
		public static HttpResponseBlock SendPost( this GDevice device,  string form, IList<PostVariable> variables = null, bool useDevicePrinter = true, int timeout = 0, bool waitForResponse = true, bool getBeforePost = false, int credentialsIndex = 0 ) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			timeout = timeout <= 0 ? device.MinHttpTimeout : timeout;
			return HTTP.SendPost( device.Address, form, variables, timeout, null, gui, waitForResponse, getBeforePost, device.Credentials, credentialsIndex );
		}
		/// <summary>
		/// Sends the postData string with the given contentType in place of a variables list.
		/// </summary>
		public static HttpResponseBlock SendPost( this GDevice device, string form, string postData, string contentType, bool useDevicePrinter = true, int timeout = 0, bool waitForResponse = true, bool getBeforePost = false, int credentialsIndex = 0  ) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			timeout = timeout <= 0 ? device.MinHttpTimeout : timeout;
			return HTTP.SendPost( device.Address, form, postData, timeout, contentType, null, gui, waitForResponse, getBeforePost, device.Credentials, credentialsIndex );
		}
		public static HttpResponseBlock SendPost( this GDevice device, NetworkLocation altAddress, string form, IList<PostVariable> variables = null, bool useDevicePrinter = true, int timeout = 0, bool waitForResponse = true, bool getBeforePost = false, int credentialsIndex = 0  ) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			timeout = timeout <= 0 ? device.MinHttpTimeout : timeout;
			// Falls back to the device address when altAddress is null; the resolved timeout and
			// all flags carry over.
			if ( altAddress == null ) {
				return SendPost( device, form, variables, useDevicePrinter, timeout, waitForResponse, getBeforePost, credentialsIndex );
			}
			return HTTP.SendPost( altAddress, form, variables, timeout, null, gui, waitForResponse, getBeforePost, device.Credentials, credentialsIndex );
		}
		/// <summary>
		/// Takes the same raw postData body as the overload above, but useDevicePrinter is the last
		/// parameter here, whereas in the other SendPost overloads it comes before timeout. Callers
		/// who pass arguments by position must follow this order.
		/// </summary>
		public static HttpResponseBlock SendPost( this GDevice device, NetworkLocation altAddress, string form, string postData, string contentType, int timeout = 0, bool waitForResponse = true, bool getBeforePost = false, int credentialsIndex = 0, bool useDevicePrinter = true ) {
			var gui = useDevicePrinter ? device.ActivePrinter : null;
			timeout = timeout <= 0 ? device.MinHttpTimeout : timeout;
			if ( altAddress == null ) {
				return SendPost( device, form, postData, contentType, useDevicePrinter, timeout, waitForResponse, getBeforePost, credentialsIndex );
			}
			return HTTP.SendPost( altAddress, form, postData, timeout, contentType, null, gui, waitForResponse, getBeforePost, device.Credentials, credentialsIndex );
		}
	} // end static class HTTPWrapper
} // end namespace FenvaRex.Network
