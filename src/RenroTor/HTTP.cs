using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Runtime.Serialization.Json;
using NLog;
using GALVITEC;
using DorteVel.Exceptions;
using DorteVel;
using ICSharpCode.SharpZipLib.Zip;

// ReSharper disable once CheckNamespace
namespace RenroTor {
    /// <summary>
    /// Functions relating to sending HTTP GET and POST requests.
    /// </summary>
    internal static class HTTP {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Upload chunk size is fairly small to enable more accurate progress reporting to the GUI.
        /// </summary>
        private const int UploadChunkSize = 2048;

        /// <summary>Set to ~5 minutes for all requests because many just take a long time be default.</summary>
        private const int WebResponseTimeout = 300000;

        public class UploadPackage {
            public UploadPackage() {
                ContentType = OctetStreamContentType;
            }

            public byte[] UploadData { get; set; }

            public string UploadFileName { get; set; }

            public string FormInputName { get; set; }

            public string ContentType { get; set; }
        }

        public enum Method {
            GET,
            POST
        }

        #region UploadFile Calls

        /// <summary>
        /// Wrapper of UploadFile that will unzip and the pass the specified file to using the same parameters.
        /// </summary>
        /// <returns>Result from the web server</returns>
        public static HttpResponseBlock UploadFile(string zipFile, ZipEntry targetFile, NetworkLocation nl, string form,
                                                     string queryString = null, string formInputName = null, string contentType = null,
                                                     IList<PostVariable> variables = null, CookieContainer cookies = null,
                                                     IList<NetworkCredential> credentials = null, IList<string> uploadPages = null,
                                                     GuiUpdater p = null, ResponseProcessor responseProcessor = null,
                                                     bool useHttp11 = false, bool sendChunked = false) {
            // Reads the whole zip entry into memory and uploads it under the entry's name.
            return UploadFile(DorteVel.IO.ReadFileFromZip(zipFile, targetFile, -1, 0), targetFile.Name, nl, form, queryString,
                                formInputName,
                                contentType, variables, cookies, credentials, uploadPages, p, responseProcessor, useHttp11, sendChunked);
        }

        /// <summary>
        /// Wrapper of UploadFile that will read the specified file to using the same parameters.
        /// </summary>
        /// <returns>Result from the web server</returns>
        public static HttpResponseBlock UploadFile(string uploadFileName, NetworkLocation nl, string form,
                                                     string queryString = null, string formInputName = null,
                                                     string contentType = null, IList<PostVariable> variables = null,
                                                     CookieContainer cookies = null, IList<NetworkCredential> credentials = null,
                                                     IList<string> uploadPages = null, GuiUpdater p = null,
                                                     ResponseProcessor responseProcessor = null, bool useHttp11 = false,
                                                     bool sendChunked = false) {
            // Reads the whole file into memory; the full path given is also sent as the multipart
            // filename.
            return UploadFile(DorteVel.IO.ReadFileFromDisk(uploadFileName, -1, 0), uploadFileName, nl, form, queryString,
                                formInputName, contentType, variables, cookies, credentials, uploadPages, p, responseProcessor,
                                useHttp11,
                                sendChunked);
        }

        /// <summary>
        /// Wrapper of the big UploadFile fucntion. Just puts single string and upload data byte array into a single UploadPackage.
        /// </summary>
        /// <returns>Result from the web server</returns>
        public static HttpResponseBlock UploadFile(byte[] uploadData, string uploadFileName, NetworkLocation nl,
                                                     string form, string queryString = null, string formInputName = null,
                                                     string contentType = null, IList<PostVariable> variables = null,
                                                     CookieContainer cookies = null,
                                                     IList<NetworkCredential> credentials = null, IList<string> uploadPages = null,
                                                     GuiUpdater p = null, ResponseProcessor responseProcessor = null,
                                                     bool useHttp11 = false, bool sendChunked = false) {
            // Wraps a single upload in a one-element list for the multi-file overload.
            var uploads = new List<UploadPackage>(1);
            uploads.Add(new UploadPackage {
                UploadData = uploadData,
                UploadFileName = uploadFileName,
                FormInputName = formInputName,
                ContentType = contentType
            });
            return UploadFile(uploads, nl, form, queryString, variables, cookies, credentials, uploadPages, p, responseProcessor,
                                useHttp11,
                                sendChunked);
        }

        /// <summary>
        /// Upload the specified byte array to the supplied network location.
        /// </summary>
        /// <param name="uploads">Upload specifications and data.</param>
        /// <param name="nl">Network location to send the specified data.</param>
        /// <param name="form">Form to utilize during the transmission.</param>
        /// <param name="queryString">String to put after the form in the URI.</param>
        /// <param name="variables">List of variables to put in POST Request</param>
        /// <param name="cookies">List of cookies to supply in the POST Request</param>
        /// <param name="credentials">List of Network Credentials to send</param>
        /// <param name="uploadPages">Pages to visit prior to the POST.</param>
        /// <param name="p">Printing interface to update GUI elements.</param>
        /// <param name="responseProcessor">Function to call with any response data.</param>
        /// <param name="useHttp11">Use HTTP 1.1.  Default is 1.0.</param>
        /// <param name="sendChunked">Sent data in chunks to gauge progress.  This may cause some data receivers to not receive data, or request a resend repeatedly.</param>
        /// <returns>The response that you receive from the web server after the upload</returns>
        public static HttpResponseBlock UploadFile(IList<UploadPackage> uploads, NetworkLocation nl, string form,
                                                     string queryString = null,
                                                     IList<PostVariable> variables = null, CookieContainer cookies = null,
                                                     IList<NetworkCredential> credentials = null,
                                                     IList<string> uploadPages = null, GuiUpdater p = null,
                                                     ResponseProcessor responseProcessor = null,
                                                     bool useHttp11 = false, bool sendChunked = false) {
            // Host is required before anything else; the thrown exception type is
            // NullReferenceException even for an empty string.
            if(String.IsNullOrEmpty(nl.Host)) {
                throw new NullReferenceException("IP address is null or empty.");
            }

            if(p == null) {
                p = GuiUpdater.DummyPrinter;
            }

            // Fills defaults in place, so the caller's UploadPackage objects are changed: an empty
            // input name becomes "file" and a null content type becomes octet-stream.
            foreach(UploadPackage upload in uploads) {
                if(String.IsNullOrEmpty(upload.FormInputName)) {
                    upload.FormInputName = "file";
                }
                if(upload.ContentType == null) {
                    upload.ContentType = OctetStreamContentType;
                }
            }

            int port;
            // Port 0, a value above 65535 or IgnorePort falls back to the scheme default, 443 for
            // HTTPS and 80 for HTTP.
            if(nl.Port64 == 0 || nl.Port64 > UInt16.MaxValue || nl.IgnorePort) {
                port = nl.UseHTTPS ? NetworkLocation.DefaultHttpsPort : NetworkLocation.DefaultHttpPort;
            }
            else {
                port = nl.Port;     // download Port (web port)
            }

            HttpResponseBlock result = null;

            HttpWebResponse webResponse = null;
            int errCount = 0;
            bool success;
            // Each attempt rebuilds the request, boundary and headers from scratch, because a
            // request stream cannot be reused after a failed write.
            do {
                errCount++;
                success = false;
                try {
                    Stream strmRequest = null;

                    p.Mode = AnimationMode.Spinner;
                    p.Percent = 0;

                    int credentialsIndex = 0;
                    int i = 0;
                    int timeOut = 10;

                    // With no credentials the index is set to -1 so no Authorization header is
                    // added, and the single blank credential keeps SendGet iterable.
                    if(credentials == null || credentials.Count == 0) {
                        credentialsIndex = -1;
                        credentials = DummyCredentials;
                    }

                    if(variables == null) {
                        variables = DummyVariables;
                    }

                    // HTTPS allows 60 seconds for pre-upload page visits instead of 10.
                    if(nl.UseHTTPS) {
                        timeOut = 60;
                    }

                    // Visits each pre-upload page in order until one returns OK; an Unauthorized
                    // reply or failure of the last page stops the upload by throwing, which the
                    // retry logic then handles.
                    if(uploadPages != null) {
                        for(; i < uploadPages.Count; i++) {
                            // SendGet reports which credential succeeded through credentialsIndex,
                            // and that same index is used for the upload's Authorization header
                            // below.
                            HttpResponseBlock hrb = SendGet(nl, uploadPages[i], timeOut, credentials, out credentialsIndex);
                            if(hrb.Code == HttpStatusCode.OK) {
                                break;
                            }
                            if(hrb.Code == HttpStatusCode.Unauthorized || i == uploadPages.Count - 1) {
                                throw new HTTPException(hrb.Response, hrb.Code);
                            }
                        }
                    }

                    UriBuilder ub = new UriBuilder(nl.UseHTTPS ? "https" : "http", nl.Host, port);
                    Uri nlUri = ub.Uri;

                    ub.Path = form;
                    ub.Query = queryString ?? "";
                    Uri uploadUri = ub.Uri;

                    // The boundary uses the current tick count in hex so it changes between
                    // attempts; it must not appear inside any uploaded data or variable value.
                    const string bStr = "-------------------------"; string boundaryString = bStr + DateTime.Now.Ticks.ToString("x");

                    //Formatting the body of the POST request to send the file.  Some of this information is read on the server-side, so a proper form is required. 
                    //Note: The form says the emmiter wants to accept text because we want the server to tell us what it thinks.  Hopefuly the server will elect to send binary data in return but it doesn't have to.
                    byte[] boundaryStringFormatBytes = Encoding.ASCII.GetBytes("\r\n--" + boundaryString + "--\r\n");

                    // Create the HTTP connection
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uploadUri);

                    //No time out
                    req.Timeout = -1;
                    req.ReadWriteTimeout = 45000;
                    // Chunked sending requires HTTP 1.1, so sendChunked forces the version up even
                    // when useHttp11 is false.
                    req.ProtocolVersion = useHttp11 || sendChunked ? HttpVersion.Version11 : HttpVersion.Version10;

                    req.CookieContainer = cookies;

                    // Set the HTTP headers for the actual upload operation.
                    req.ContentType = "multipart/form-data; boundary=" + boundaryString;
                    req.Method = "POST";
                    // Keep-alive follows sendChunked so the connection stays open while chunks are
                    // streamed.
                    req.KeepAlive = sendChunked; // True if you want to make sure all data is sent in a the request.
                    req.SendChunked = sendChunked;
                    req.Referer = (nl.UseHTTPS ? "https" : "http") + "://" + nl.Host + "/";
                    req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.3) Gecko/2008092417 Firefox/3.0.3";

                    req.Accept = "text/xml,application/xml,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
                    req.Headers.Add("Accept-Language", "en-us, en; q=0.5");
                    req.Headers.Add("Accept-Encoding", "gzip, deflate");

                    // A header is set directly as well as a credential cache so the first request
                    // carries Basic authorization without waiting for a challenge; the blank
                    // credential that stands in for none adds no header.
                    if(credentialsIndex >= 0 && !String.IsNullOrEmpty(credentials[credentialsIndex].UserName)) {
                        req.Headers.Add("Authorization", "Basic " + NetworkExtensions.GenerateCredentialsString(credentials[credentialsIndex]));
                        CredentialCache cc = new CredentialCache();
                        cc.Add(nlUri, "Basic", credentials[credentialsIndex]);
                        req.Credentials = cc;
                    }

                    // Disables the Expect: 100-continue handshake process-wide, so the body is
                    // sent immediately; this setting affects every request in the process.
                    ServicePointManager.Expect100Continue = false;

                    // Determine content length. All content is sent with a beginning and ending boundary.
                    int contentLength = boundaryStringFormatBytes.Length;
                    List<byte[]> headerValues = GenerateFileHeaders(uploads, boundaryString);
                    List<byte[]> variableValues = GenerateVariableBytes(variables, boundaryString);

                    for(int j = 0; j < uploads.Count; j++) {
                        // Each file contributes its header bytes plus its raw data; with one
                        // 5000-byte file and a 150-byte header the running total is 5150 before
                        // variables and the closing boundary are added.
                        contentLength += uploads[j].UploadData.Length + headerValues[j].Length;
                    }

                    foreach(byte[] t in variableValues) {
                        contentLength += t.Length;
                    }

                    // ContentLength must equal every byte written below, in the same order: file
                    // headers and data, then variables, then the closing boundary. Changing any
                    // generated text without updating this sum breaks the request.
                    req.ContentLength = contentLength;
                    try {
                        try {
                            strmRequest = req.GetRequestStream();
                            // Thirty-second limits on individual stream writes and reads, tighter
                            // than the request's ReadWriteTimeout.
                            strmRequest.WriteTimeout = 30000;
                            strmRequest.ReadTimeout = 30000;

                            // Write data
                            int totalWritten = 0;
                            p.Percent = 0;

                            // Without a response processor the bar shows upload percentage; with
                            // one, a spinner is shown since output lines will follow.
                            if(responseProcessor == null) {
                                p.Text = "";
                                p.Mode = AnimationMode.Percent;
                            }
                            else {
                                p.Text = "Sending Request";
                                p.Mode = AnimationMode.Spinner;
                            }

                            for(int f = 0; f < uploads.Count; f++) {
                                //Write the request headers for the fileupload
                                Logger.Debug("File {0} header: Writing {1} bytes. {2} bytes already written.", f + 1, headerValues[f].Length,
                                               totalWritten);
                                strmRequest.Write(headerValues[f], 0, headerValues[f].Length);
                                totalWritten += headerValues[f].Length;

                                //Write the specified upload file
                                int bytesWritten = 0;
                                while(bytesWritten < uploads[f].UploadData.Length) {
                                    // Writes at most UploadChunkSize bytes per pass, so a
                                    // 5000-byte file goes out as 2048, 2048 and 904 bytes, each
                                    // followed by a flush and a progress update.
                                    int bytesToWrite = Math.Min(UploadChunkSize, uploads[f].UploadData.Length - bytesWritten);
                                    Logger.Debug("File {0}: Writing {1} bytes. {2} bytes already written.", f + 1, bytesToWrite, totalWritten);
                                    strmRequest.Write(uploads[f].UploadData, bytesWritten, bytesToWrite);
                                    strmRequest.Flush();

                                    totalWritten += bytesToWrite;
                                    bytesWritten += bytesToWrite;
                                    // Progress is measured against the full content length, so
                                    // with 5150 of 10300 bytes written the bar shows 50 percent;
                                    // headers count toward the total but only data and variable
                                    // chunks update it.
                                    p.Percent = Convert.ToDouble(totalWritten) / contentLength * 100d;
                                    Thread.Sleep(0);
                                }
                            }

                            // Variables are written after all files, and each variable block
                            // starts with its own leading CRLF and boundary, so no separator is
                            // needed between the last file and the first variable.
                            for(int f = 0; f < variableValues.Count; f++) {
                                int bytesWritten = 0;
                                while(bytesWritten < variableValues[f].Length) {
                                    int bytesToWrite = Math.Min(UploadChunkSize, variableValues[f].Length - bytesWritten);
                                    Logger.Debug("Variable {0}: Writing {1} bytes. {2} bytes already written.", f + 1, bytesToWrite, totalWritten);
                                    strmRequest.Write(variableValues[f], bytesWritten, bytesToWrite);
                                    strmRequest.Flush();

                                    totalWritten += bytesToWrite;
                                    bytesWritten += bytesToWrite;
                                    p.Percent = Convert.ToDouble(totalWritten) / contentLength * 100d;
                                    Thread.Sleep(0);
                                }
                            }

                            // Write footer boundary
                            strmRequest.Write(boundaryStringFormatBytes, 0, boundaryStringFormatBytes.Length);
                            strmRequest.Flush();
                        }
                        catch(WebException ex) {
                            // BadRequest is the fallback code when the failure carries no HTTP
                            // response at all.
                            HttpStatusCode code = HttpStatusCode.BadRequest;
                            string strResult;
                            var resp = (HttpWebResponse)ex.Response;
                            if(resp != null) {
                                code = resp.StatusCode;
                            }

                            // A timeout without a response is reported as RequestTimeout; a
                            // protocol error without a response is reported as Unauthorized, so
                            // callers can tell login failures from unreachable units.
                            if(ex.Status == WebExceptionStatus.Timeout) {
                                if(resp == null) {
                                    code = HttpStatusCode.RequestTimeout;
                                }
                                strResult = "Timed out trying to contact unit.";
                            }
                            else if(ex.Status == WebExceptionStatus.ProtocolError) {
                                if(resp == null) {
                                    code = HttpStatusCode.Unauthorized;
                                }
                                strResult = "Unable to login to unit: " + code;
                            }
                            else {
                                strResult = "Unable to contact unit.";
                            }
                            throw new HTTPException(strResult, ex, code);
                        }
                    }
                    finally {
                        // Progress is forced to 100 whether the write succeeded or failed, so the
                        // bar never stays part-filled.
                        p.Percent = 100.0;

                        if(strmRequest != null) {
                            strmRequest.Close();
                            strmRequest.Dispose();
                        }
                    }

                    // The wait for the response is set only now, to WebResponseTimeout of 300000
                    // ms (five minutes), because devices may process the upload for a long time
                    // before replying.
                    req.Timeout = WebResponseTimeout;
                    webResponse = (HttpWebResponse)req.GetResponse();

                    // Reading the response through the processor streams each line to the caller
                    // as it arrives.
                    result = new HttpResponseBlock(webResponse, responseProcessor, p);
                    success = true;
                }
                catch(HTTPResponseException) {
                    //We don't want to catch web response exceptions here because we ONLY want to retry failed reqests
                    throw;
                }
                catch {
                    // Up to three attempts in total; errCount is incremented at the top of the
                    // loop, so the third failure is rethrown to the caller.
                    if(!success && errCount < 3) {
                        p.Text = "Upload failed.  Retry attempt " + errCount;
                        // continue jumps to the while test, so the finally block still runs before
                        // the next attempt.
                        continue;
                    }

                    throw;
                }
                finally {
                    if(webResponse != null) {
                        webResponse.Close();
                    }

                    // Guarantees a non-null result even on a retried attempt; a default block
                    // reports OK with an empty body.
                    if(result == null) {
                        result = new HttpResponseBlock();
                    }
                }
            } while(!success && errCount < 3);
            return result;
        }


        /// <summary>
        /// Generates the appropriate formatted POST request variables.
        /// </summary>
        /// <param name="variables">List of variables to add to the header.</param>
        /// <param name="boundary">Boundary string used for seperate each file transmitted.</param>
        /// <returns>Formatted variable string.</returns>
        private static List<byte[]> GenerateVariableBytes(IList<PostVariable> variables, string boundary) {
            // Null or empty input yields an empty list, so the content length and write loops
            // simply skip variables.
            if(variables == null || variables.Count == 0) {
                return new List<byte[]>(0);
            }

            var result = new List<byte[]>(variables.Count);
            for(int i = 0; i < variables.Count; i++) {
                var sb = new StringBuilder();
                sb.Append("\r\n");
                sb.Append("--");
                sb.Append(boundary);
                sb.Append("\r\n");

                sb.Append("Content-Disposition: form-data; name=\"");
                sb.Append(variables[i].Name);
                sb.Append("\"");
                sb.Append("\r\n");
                sb.Append("\r\n");

                sb.Append(variables[i].Value);

                // Encoded as UTF-8, so the byte count used in content length can exceed the
                // character count for non-ASCII names or values.
                result.Add(Encoding.UTF8.GetBytes(sb.ToString()));
            }
            return result;
        }

        /// <summary>
        /// Generates the appropriate formatted POST request headers.
        /// </summary>
        /// <param name="uploads"></param>
        /// <param name="boundary">Boundary string used for seperate each file transmitted.</param>
        /// <returns>Dictionary containing byte arrays encoded with ASCII that contain header data to be transmitted with each file upload.</returns>
        private static List<byte[]> GenerateFileHeaders(IList<UploadPackage> uploads, string boundary) {
            // Null or empty input yields an empty list; the caller still indexes headerValues by
            // upload position, so both lists must have equal length.
            if(uploads == null || uploads.Count == 0) {
                return new List<byte[]>(0);
            }

            var result = new List<byte[]>(uploads.Count);
            for(int i = 0; i < uploads.Count; i++) {
                var sb = new StringBuilder();

                // The first part starts directly with the boundary; later parts need the CRLF that
                // ends the previous file's data before their boundary line.
                if(i > 0) {
                    sb.Append("\r\n");
                }
                sb.Append("--");
                sb.Append(boundary);
                sb.Append("\r\n");

                sb.Append("Content-Disposition: form-data; name=\"");
                sb.Append(uploads[i].FormInputName);
                sb.Append("\"; filename=\"");
                sb.Append(uploads[i].UploadFileName);
                sb.Append("\"");
                sb.Append("\r\n");

                sb.Append("Content-Type: ");
                sb.Append(uploads[i].ContentType);
                sb.Append("\r\n");
                sb.Append("\r\n");

                // Header bytes are UTF-8 encoded, so file names with non-ASCII characters take
                // more bytes than characters.
                result.Add(Encoding.UTF8.GetBytes(sb.ToString()));
            }
            return result;
        }
        #endregion

        #region SendGet Calls

        /// <summary>
        /// Send an HTTP GET request to the given location, simplified version of SendGet.
        /// </summary>
        /// <param name="nl">Network Location of server to send GET request.</param>
        /// <param name="path">Path on the server to request using the GET command.</param>
        /// <param name="timeOut">Maximum amout of time in seconds to wait for the request finish.</param>
        /// <param name="credentials">List of credentials to supply to the device to verify access.</param>
        /// <returns>Result of HTTP response.</returns>
        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut, IList<NetworkCredential> credentials) {
            // Discards which credential matched.
            int unusedCredIndex;
            return SendGet(nl, path, timeOut, credentials, out unusedCredIndex);
        }

        /// <summary>
        /// Send an HTTP GET request to the given location, simplified version of SendGet.
        /// </summary>
        /// <param name="nl">Network Location of server to send GET request.</param>
        /// <param name="path">Path on the server to request using the GET command.</param>
        /// <param name="timeOut">Maximum amout of time in seconds to wait for the request finish.</param>
        /// <param name="credentials">List of credentials to supply to the device to verify access.</param>
        /// <param name="credentialsIndex">The index of the list of credentials that validated with the server.</param>
        /// <returns>Result of HTTP response.</returns>
        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut, IList<NetworkCredential> credentials, out int credentialsIndex) {
            return SendGet(nl, path, timeOut, credentials, out credentialsIndex, GuiUpdater.DummyPrinter);
        }

        /// <summary>
        /// Send an HTTP GET request to the given location, simplified version of SendGet.
        /// </summary>
        /// <param name="nl">Network Location of server to send GET request.</param>
        /// <param name="path">Path on the server to request using the GET command.</param>
        /// <param name="timeOut">Maximum amout of time in seconds to wait for the request finish.</param>
        /// <param name="credentials">List of credentials to supply to the device to verify access.</param>
        /// <param name="credentialsIndex">The index of the list of credentials that validated with the server.</param>
        /// <param name="p">GuiUpdater to print updates to gui.</param>
        /// <returns>Result of HTTP response.</returns>
        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut, IList<NetworkCredential> credentials, out int credentialsIndex, GuiUpdater p) {
            return SendGet(nl, path, timeOut, credentials, out credentialsIndex, p, DummyVariables);
        }

        /// <summary>
        /// Send an HTTP GET request to the given location, simplified version of SendGet.
        /// </summary>
        /// <param name="nl">Network Location of server to send GET request.</param>
        /// <param name="path">Path on the server to request using the GET command.</param>
        /// <param name="timeOut">Maximum amount of time in seconds to wait for the request finish.</param>
        /// <param name="credentials">List of credentials to supply to the device to verify access.</param>
        /// <param name="credentialsIndex">The index of the list of credentials that validated with the server.</param>
        /// <param name="p">GuiUpdater to print updates to gui.</param>
        /// <param name="variables">List of variables so be submitted with the GET string.</param>
        /// <returns>Result of HTTP response.</returns>
        public static HttpResponseBlock SendGet(NetworkLocation nl, string path, int timeOut, IList<NetworkCredential> credentials, out int credentialsIndex, GuiUpdater p = null, IList<PostVariable> variables = null) {
            if(String.IsNullOrEmpty(nl.Host)) {
                throw new NullReferenceException("IP address is null or emtpy.");
            }

            if(p == null) {
                p = GuiUpdater.DummyPrinter;
            }
            p.Mode = AnimationMode.Spinner;
            p.Text = "Sending Request";

            // Zero means the first credential; it becomes -1 only when no credentials were
            // supplied, and then stays -1 in the loop below.
            credentialsIndex = 0;

            if(path == null) {
                path = "";
            }

            if(credentials == null || credentials.Count == 0) {
                credentialsIndex = -1;
                credentials = DummyCredentials;
            }

            if(variables == null) {
                variables = DummyVariables;
            }

            int port;
            if(nl.Port64 == 0 || nl.Port64 > UInt16.MaxValue || nl.IgnorePort) {
                port = nl.UseHTTPS ? NetworkLocation.DefaultHttpsPort : NetworkLocation.DefaultHttpPort;
            }
            else {
                port = nl.Port;
            }

            HttpWebResponse response = null;
            HttpResponseBlock result = null;

            // One leading slash is removed before assigning the path.
            if(path.StartsWith("/")) {
                path = path.Substring(1, path.Length - 1);
            }

            UriBuilder ub = new UriBuilder(nl.UseHTTPS ? "https" : "http", nl.Host, port);
            Uri unitUri = ub.Uri;
            ub.Path = path;

            string varString = NetworkExtensions.GenerateVarsString(variables);
            // UriBuilder.Query returns the leading "?", so it is stripped before appending; a
            // length of 1 or less means there is no existing query.
            if(ub.Query != null && ub.Query.Length > 1) {
                ub.Query = ub.Query.Substring(1) + "&" + varString;
            }
            else {
                ub.Query = varString;
            }

            Uri getUri = ub.Uri;

            try {
                // Tries each credential in order and stops at the first one that gets a response;
                // errors on all but the last are ignored.
                for(int i = 0; i < credentials.Count; i++) {
                    if(credentialsIndex >= 0) {
                        credentialsIndex = i;
                    }

                    // Create the HTTP connection
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(getUri);

                    // timeOut is in seconds; 10 becomes 10000 ms for both the connect and the
                    // read/write limits.
                    req.Timeout = timeOut * 1000;
                    req.ReadWriteTimeout = timeOut * 1000;
                    req.KeepAlive = false;
                    req.ProtocolVersion = HttpVersion.Version10;
                    req.Method = "GET"; //GET

                    if(!String.IsNullOrEmpty(credentials[i].UserName)) {
                        string authInfo = NetworkExtensions.GenerateCredentialsString(credentials[i]);
                        req.Headers.Add("Authorization", "Basic " + authInfo);
                        CredentialCache cc = new CredentialCache();
                        cc.Add(unitUri, "Basic", credentials[credentialsIndex]);
                        req.Credentials = cc;
                    }

                    ServicePointManager.Expect100Continue = false;

                    // Get response
                    // Get the response stream
                    try {
                        response = (HttpWebResponse)req.GetResponse();
                        break;
                    }
                    catch(WebException ex) {
                        HttpWebResponse resp = (HttpWebResponse)ex.Response;
                        HttpStatusCode code = HttpStatusCode.BadRequest;
                        // Any failure, not only a login failure, moves on to the next credential
                        // while one remains, and its error response is released first.
                        if(i < credentials.Count - 1) {
                            if(resp != null) {
                                resp.Close();
                            }
                            continue;
                        }

                        if(resp != null) {
                            code = resp.StatusCode;
                        }

                        string strResult;
                        // Only the last credential's failure is turned into a message and status
                        // code.
                        switch(ex.Status) {
                            case WebExceptionStatus.Timeout:
                                if(resp == null) {
                                    code = HttpStatusCode.RequestTimeout;
                                }
                                strResult = "Timed out trying to contact unit.";
                                break;
                            case WebExceptionStatus.ProtocolError:
                                if(resp == null) {
                                    code = HttpStatusCode.Unauthorized;
                                }
                                strResult = "Unable to login to unit: " + code;
                                break;
                            default:
                                strResult = "Unable to contact unit.";
                                break;
                        }
                        throw new HTTPException(strResult, ex, code);
                    }
                }
                result = new HttpResponseBlock(response);
            }
            catch(HTTPException ex) {
                result = new HttpResponseBlock();
                p.Text = ex.Message;
                result.Code = ex.StatusCode;
                result.Response = ex.Message;
                return result;
            }
            catch(Exception ex) {
                p.Text = ex.Message;
                throw;
            }
            finally {
                if(response != null) {
                    response.Close();
                }

                if(result == null) {
                    result = new HttpResponseBlock();
                }

                // Runs on every exit path so the spinner always stops.
                p.Mode = AnimationMode.Static;
            }

            // Reached only on success; the catch for HTTPException returns earlier.
            p.Text = "OK";
            return result;
        }
        #endregion

        #region SendPost Calls

        ///<summary>First variable used in any manually constructed post actions.  This prevents applications from having to dance around null pointers.</summary>
        private static readonly IList<PostVariable> DummyVariables = new List<PostVariable>(0);

        ///<summary>Returns a list containing a single NetworkCredential that is blank so get functions do not attempt to place blank authorization headers and ultimately fail.</summary>
        private static readonly IList<NetworkCredential> DummyCredentials = InitDummyCredentials();

        public const string JsonContentType = "application/json";

        public const string FormDataContentType = "application/x-www-form-urlencoded";

        public const string OctetStreamContentType = "application/octet-stream";

        private static IList<NetworkCredential> InitDummyCredentials() {
            var ret = new List<NetworkCredential>(1);
            ret.Add(new NetworkCredential());
            return ret;
        }

        /// <summary>
        /// Returns true only when there are no certificate policy errors.
        /// </summary>
        public static bool AcceptValidCertificates(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors) {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Send an HTTP POST request to the given location
        /// </summary>
        /// <param name="nl">Network Location of server to send POST request.</param>
        /// <param name="form">Form to specify to the server that we will web browsing or not.</param>
        /// <param name="postData">String to place into the HTTP POST contents section.</param>
        /// <param name="timeout">Maximum amout of time in seconds to wait for the request finish.</param>
        /// <param name="contentType">Content Type string that specifies the structure of the POST data being submitted.</param>
        /// <param name="requestSent">After submission this event is signaled that we can continue.</param>
        /// <param name="p">GuiUpdater to print updates to gui.</param>
        /// <param name="waitForResponse">Specifies if the HTTP request will follow the POST with a GET to receive a response from the server.</param>
        /// <param name="getBeforePost">Specifies if the HTTP Post requires a GET request in before the sequence.</param>
        /// <param name="credentials">List of credentials to supply to the device to verify access.</param>
        /// <param name="credentialsIndex">Index of the last tested credentials in the list of credentials that validated with the server.</param>
        /// <returns>Result of HTTP response.</returns>
        /// <exception cref="NullReferenceException">If the IP address of the network location is null or empty.</exception>
        public static HttpResponseBlock SendPost(NetworkLocation nl, string form, string postData, int timeout,
                                                   string contentType, EventWaitHandle requestSent = null,
                                                   GuiUpdater p = null, bool waitForResponse = true,
                                                   bool getBeforePost = false,
                                                   IList<NetworkCredential> credentials = null,
                                                   int credentialsIndex = 0) {
            if(String.IsNullOrEmpty(nl.Host)) {
                throw new NullReferenceException("IP address is null or empty.");
            }

            if(p == null) {
                p = GuiUpdater.DummyPrinter;
            }
            p.Mode = AnimationMode.Spinner;
            p.Text = "Sending Request";

            if(postData == null) {
                postData = "";
            }

            // An empty list is replaced by the blank credential, and credentialsIndex must then be
            // 0 to index it.
            if(credentials == null || credentials.Count == 0) {
                credentials = DummyCredentials;
            }

            // One leading slash is removed before the form is used as the URI path and for the
            // optional GET.
            if(form.StartsWith("/")) {
                form = form.Substring(1, form.Length - 1);
            }

            int port;
            if(nl.Port64 == 0 || nl.Port64 > UInt16.MaxValue || nl.IgnorePort) {
                port = nl.UseHTTPS ? NetworkLocation.DefaultHttpsPort : NetworkLocation.DefaultHttpPort;
            }
            else {
                port = nl.Port;     // download Port (web port)
            }

            Stream requestStream = null;

            // Create the HTTP connection
            UriBuilder ub = new UriBuilder(nl.UseHTTPS ? "https" : "http", nl.Host, port);
            Uri nlUri = ub.Uri;
            ub.Path = form;
            Uri postUri = ub.Uri;

            HttpResponseBlock result = null;

            // The GET overwrites credentialsIndex with the index that succeeded, and a non-OK
            // reply stops the POST by throwing before any request is made.
            if(getBeforePost) {
                HttpResponseBlock rb;
                rb = SendGet(nl, form, 10, credentials, out credentialsIndex, p);
                if(rb.Code != HttpStatusCode.OK) {
                    throw new HTTPException("Unable to login to unit: " + rb.Code, rb.Code);
                }
            }

            HttpWebResponse webResponse = null;
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(postUri);

                // timeout is in seconds and is applied to both the overall request and each read
                // or write.
                req.Timeout = timeout * 1000;
                req.ReadWriteTimeout = timeout * 1000;
                req.KeepAlive = false;
                req.ProtocolVersion = HttpVersion.Version11;
                req.Method = "POST";

                req.Referer = (nl.UseHTTPS ? "https" : "http") + "://" + nl.Host + "/";
                req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.3) Gecko/2008092417 Firefox/3.0.3";

                req.Accept = "text/xml,application/xml,application/json,application/xhtml+xml,text/html;q=0.9,text/plain;q=0.8,image/png,*/*;q=0.5";
                req.Headers.Add("Accept-Language", "en-us, en; q=0.5");
                req.Headers.Add("Accept-Encoding", "gzip, deflate");

                req.PreAuthenticate = true;
                if(!String.IsNullOrEmpty(credentials[credentialsIndex].UserName)) {
                    string authInfo = NetworkExtensions.GenerateCredentialsString(credentials[credentialsIndex]);
                    req.Headers.Add("Authorization", "Basic " + authInfo);

                    CredentialCache cc = new CredentialCache();
                    cc.Add(nlUri, "Basic", credentials[credentialsIndex]);
                    req.Credentials = cc;
                }

                ServicePointManager.Expect100Continue = false;
                // ASCII encoding replaces non-ASCII characters, so post data must already be ASCII
                // or URL-encoded; ContentLength is taken from these bytes.
                byte[] postBytes = Encoding.ASCII.GetBytes(postData);

                req.ContentType = contentType;
                req.ContentLength = postBytes.Length;

                requestStream = req.GetRequestStream();
                requestStream.Write(postBytes, 0, postBytes.Length);
                // The body is fully sent before requestSent is signaled, so a waiting thread only
                // continues after transmission.
                requestStream.Close();

                if(requestSent != null) {
                    requestSent.Set();
                }

                // The critical region marks the response read so the runtime treats an
                // interruption here as affecting more than this thread.
                if(waitForResponse) {
                    Thread.BeginCriticalRegion();
                    try {
                        // Get the response stream
                        webResponse = (HttpWebResponse)req.GetResponse();

                        result = new HttpResponseBlock(webResponse);
                    }
                    finally {
                        Thread.EndCriticalRegion();
                    }
                }
                else {
                    result = new HttpResponseBlock();
                    result.Code = HttpStatusCode.OK;
                    result.Response = "";
                }
                p.Text = "OK";
            }
            catch(WebException ex) {
                HttpStatusCode code = HttpStatusCode.BadRequest;

                result = new HttpResponseBlock();
                HttpWebResponse resp = (HttpWebResponse)ex.Response;
                if(resp != null) {
                    code = resp.StatusCode;
                }

                if(ex.Status == WebExceptionStatus.Timeout) {
                    if(resp == null) {
                        code = HttpStatusCode.RequestTimeout;
                    }
                    result.Response = "Timed out trying to contact unit.";
                }
                else if(ex.Status == WebExceptionStatus.ProtocolError) {
                    if(resp == null) {
                        code = HttpStatusCode.Unauthorized;
                    }
                    result.Response = "Unable to login to unit: " + code;
                }
                else {
                    result.Response = "Unable to contact unit.";
                }
                result.Code = code;
                p.Text = result.Response;
            }
            finally {
                p.Mode = AnimationMode.Static;

                if(requestStream != null) {
                    requestStream.Close();
                }

                if(webResponse != null) {
                    webResponse.Close();
                }

                if(result == null) {
                    result = new HttpResponseBlock();
                }
            }
            return result;
        }

        /// <summary>
        /// Send an HTTP POST request to the given location
        /// </summary>
        /// <param name="nl">Network Location of server to send POST request.</param>
        /// <param name="form">Form to specify to the server that we will web browsing or not.</param>
        /// <param name="variables">List of variables to place into the HTTP POST contents section.</param>
        /// <param name="timeout">Maximum amout of time in seconds to wait for the request finish.</param>
        /// <param name="requestSent">After submission this event is signaled that we can continue.</param>
        /// <param name="p">GuiUpdater to print updates to gui.</param>
        /// <param name="waitForResponse">Specifies if the HTTP request will follow the POST with a GET to receive a response from the server.</param>
        /// <param name="getBeforePost">Specifies if the HTTP Post requires a GET request in before the sequence.</param>
        /// <param name="credentials">List of credentials to supply to the device to verify access.</param>
        /// <param name="credentialsIndex">Index of the last tested credentials in the list of credentials that validated with the server.</param>
        /// <returns>Result of HTTP response.</returns>
        public static HttpResponseBlock SendPost(NetworkLocation nl, string form, IList<PostVariable> variables, int timeout,
                                                   EventWaitHandle requestSent = null,
                                                   GuiUpdater p = null, bool waitForResponse = true,
                                                   bool getBeforePost = false,
                                                   IList<NetworkCredential> credentials = null,
                                                   int credentialsIndex = 0) {

            if(variables == null) {
                variables = DummyVariables;
            }

            string postData = NetworkExtensions.GenerateVarsString(variables);

            // Variables are sent URL-form encoded with the form-urlencoded content type.
            return SendPost(nl, form, postData, timeout, FormDataContentType, requestSent, p, waitForResponse, getBeforePost, credentials, credentialsIndex);
        }
        #endregion

        #region HttpResponseBlock
        [Serializable]
        public class PostVariable : IEqualityComparer<PostVariable> {
            private string _name;
            private string _val;

            [DebuggerStepThrough]
            public PostVariable() {
                _name = "";
                _val = "";
            }

            [DebuggerStepThrough]
            public PostVariable(string n, string v) {
                _name = n;
                _val = v;
            }

            public string Name {
                get { return _name; }
                set { _name = value; }
            }

            public string Value {
                get { return _val; }
                set { _val = value; }
            }

            public override string ToString() {
                return String.Format("N:{0} V:{1}", _name, _val);
            }

            /// <summary>
            /// Hash and equality are both based on the "N:name V:value" text, so two variables with
            /// equal name and value are equal.
            /// </summary>
            public override int GetHashCode() {
                return ToString().GetHashCode();
            }

            public int GetHashCode(PostVariable pv) {
                return pv.GetHashCode();
            }

            public override bool Equals(object obj) {
                // Comparing with anything other than a PostVariable throws rather than returning
                // false; a null argument also throws.
                if(obj.GetType() != typeof(PostVariable)) {
                    throw new ArgumentException(String.Format("Invalid comparison of PostVariable to {0}.", obj.GetType()), "obj");
                }
                return Equals(this, (PostVariable)obj);
            }

            public bool Equals(PostVariable x, PostVariable y) {
                return x.ToString().Equals(y.ToString());
            }
        }

        public class HttpResponseBlock {
            [DebuggerStepThrough]
            public HttpResponseBlock() {
                Code = HttpStatusCode.OK;
                Headers = new WebHeaderCollection();
                Server = "";
                ContentEncoding = "";
                ContentLength = 0;
                ContentType = "";
                Response = "";
            }

            [DebuggerStepThrough]
            public HttpResponseBlock(HttpWebResponse wr) {
                Stream strm = null;
                StreamReader stmRdr = null;
                try {
                    Code = wr.StatusCode;
                    Headers = wr.Headers;
                    Server = wr.Server;
                    ContentEncoding = wr.ContentEncoding;
                    ContentLength = wr.ContentLength;
                    ContentType = wr.ContentType;

                    strm = wr.GetResponseStream();
                    // Decompresses according to Content-Encoding, matching the gzip and deflate
                    // encodings requested in Accept-Encoding.
                    if(wr.ContentEncoding.ToLowerInvariant().Contains("gzip")) {
                        strm = new GZipStream(strm, CompressionMode.Decompress);
                    }
                    else if(wr.ContentEncoding.ToLowerInvariant().Contains("deflate")) {
                        strm = new DeflateStream(strm, CompressionMode.Decompress);
                    }

                    stmRdr = new StreamReader(strm);
                    Response = stmRdr.ReadToEnd();
                }
                finally {
                    if(strm != null) {
                        strm.Close();
                    }
                    if(stmRdr != null) {
                        stmRdr.Close();
                    }
                }
            }

            [DebuggerStepThrough]
            public HttpResponseBlock(HttpWebResponse wr, ResponseProcessor responseProcessor, GuiUpdater p) {
                Stream strm = null;
                StreamReader stmRdr = null;
                try {
                    Code = wr.StatusCode;
                    Headers = wr.Headers;
                    Server = wr.Server;
                    ContentEncoding = wr.ContentEncoding;
                    ContentLength = wr.ContentLength;
                    ContentType = wr.ContentType;
                    Response = "";

                    strm = wr.GetResponseStream();
                    // A missing response stream is raised as an error instead of producing an
                    // empty response.
                    if(strm == null) {
                        throw new GMException(String.Format("Null stream returned from {0}", wr.ResponseUri));
                    }
                    if(wr.ContentEncoding.ToLowerInvariant().Contains("gzip")) {
                        strm = new GZipStream(strm, CompressionMode.Decompress);
                    }
                    else if(wr.ContentEncoding.ToLowerInvariant().Contains("deflate")) {
                        strm = new DeflateStream(strm, CompressionMode.Decompress);
                    }

                    stmRdr = new StreamReader(strm);
                    // Lines are fed to the processor one at a time as they are read; line breaks
                    // are dropped when building Response.
                    while(!stmRdr.EndOfStream) {
                        string line = stmRdr.ReadLine();
                        if(responseProcessor != null) {
                            responseProcessor(line, p);
                        }
                        Response += line;
                    }
                }
                finally {
                    if(strm != null) {
                        strm.Close();
                    }
                    if(stmRdr != null) {
                        stmRdr.Close();
                    }
                }
            }

            public HttpStatusCode Code { get; set; }
            public string Response { get; set; }
            public WebHeaderCollection Headers { get; set; }
            public DateTime LastModified { get; set; }
            public string Server { get; set; }
            public long ContentLength { get; set; }
            public string ContentEncoding { get; set; }
            public string ContentType { get; set; }
        }

        public delegate void ResponseProcessor(String response, GuiUpdater p);

        public class HTTPException : GMException {
            [DebuggerStepThrough]
            public HTTPException(string message, HttpStatusCode code) : base(message) {
                StatusCode = code;
            }

            [DebuggerStepThrough]
            public HTTPException(string message, Exception innerException, HttpStatusCode code) : base(message, innerException) {
                StatusCode = code;
            }

            public HttpStatusCode StatusCode {
                get; set;
            }


            /// <summary>
            /// Prefixes the status code, so a 401 message reads "Unauthorized: Unable to login to
            /// unit: Unauthorized" when both carry it.
            /// </summary>
            public override string Message {
                get {
                    return string.Format("{0}: {1}", StatusCode, base.Message);
                }
            }
        }

        /// <summary>
        /// Thrown for errors in handling a response; the upload retry loop rethrows it without
        /// retrying.
        /// </summary>
        public class HTTPResponseException : HTTPException {

            [DebuggerStepThrough]
            public HTTPResponseException(string message, HttpStatusCode code) : base(message, code) { }
            [DebuggerStepThrough]
            public HTTPResponseException(string message, Exception innerException, HttpStatusCode code) : base(message, innerException, code) { }
        }
        #endregion
    }
}
