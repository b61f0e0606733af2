/*
 * Implements a small FTP client over raw sockets for sending a file to a unit and reading its
 * 128-byte app_desc tag. Open connects the control socket to port 21 and waits for a 220 greeting.
 * It then logs in with USER/PASS, switches to binary with TYPE I, and in active mode starts a
 * local listening socket. GetTag and UploadImage each set up a fresh data connection, either PORT
 * plus accept or PASV plus connect, before issuing RETR or STOR. Every control reply is matched
 * against an anchored response-code pattern. The static UploadFile and GetBuildTag wrap login,
 * transfer and Close around a progress updater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NLog;

namespace RenroTor
{
    /// <summary>
    /// This class implements a minimal subset of FTP to accomplish mass
    /// firmware updates and retrieval of appDesc.  All status messages
    /// coming back from the server are validated.  Both active and
    /// passive mode are supported.
    /// 
    /// <p>FTP code resources:<br/>
    /// http://tools.ietf.org/html/rfc959</p>
    /// </summary>
    internal sealed class FTP : IDisposable
    {
        #region

        /// <summary>
        /// Shared by all instances; UploadFile uses it to record that passive mode was refused for
        /// Digi targets.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The three specific exceptions derive from FTPException, so any catch block for them must
        /// come before a catch for FTPException, as LoginWithCredentials does.
        /// </summary>
        public class FTPConnectionTimeoutException : FTPException
        {
            public FTPConnectionTimeoutException(string theMessage)
                : base(theMessage)
            { }
        }

        public class FTPNotReadyException : FTPException
        {
            public FTPNotReadyException(string theMessage)
                : base(theMessage)
            { }

            public FTPNotReadyException(string theMessage, Exception innerException)
                : base(theMessage, innerException)
            { }
        }

        public class FTPConnectionRefusedException : FTPException
        {
            public FTPConnectionRefusedException(string theMessage)
                : base(theMessage)
            { }
        }

        /// <summary>
        /// Base type for every failure this class raises, so callers can catch FTPException to
        /// handle any FTP-level error.
        /// </summary>
        public class FTPException : DorteVel.Exceptions.GMException
        {
            public FTPException(string theMessage) : base(theMessage) { }
            public FTPException(string theMessage, Exception innerException)
                : base(theMessage, innerException) { }
        }

        #endregion

        /// <summary>
        /// Starts with no sockets, all flags false and both ports at -1, which marks "no port
        /// known". LoginAttempted false means the first LoginWithCredentials call skips the
        /// one-second spacing delay.
        /// </summary>
        public FTP()
        {
            _lastLoginAttempt = DateTime.UtcNow;
            _loginAttempted = false;
            _passiveMode = false;
            _commSock = null;
            _listSock = null;
            _sendSock = null;
            _theAddress = null;
            _localIpAddr = null;
            _localPort = -1;
            _remotePort = -1;
            _active = false;
            _loggedIn = false;
            _listening = false;
        }

        public DateTime LastLoginAttempt { get { return _lastLoginAttempt; } }
        public bool LoginAttempted { get { return _loginAttempted; } }
        public string LocalIPAddr { get { return _localIpAddr; } }
        public int LocalPort { get { return _localPort; } }
        public int RemotePort { get { return _remotePort; } }
        public bool Active { get { return _active; } }
        /// <summary>
        /// The flags are stacked: LoggedIn needs an established control connection, and Listening
        /// needs a login as well, so clearing _active in Close turns all three false at once.
        /// </summary>
        public bool LoggedIn { get { return _active && _loggedIn; } }
        public bool Listening { get { return _active && _loggedIn && _listening; } }

        /// <summary>
        /// Abstracts the FTP upload process into a "one-shot" action.
        /// Opens an FTP connection, upload the image, and then closes
        /// the connection.  Throws an exception on failure.  Supports
        /// progress reporting through the supplied updater.
        /// </summary>
        /// <param name="address">Address of the target unit</param>
        /// <param name="fileName">Name of the file to be created on the
        /// target unit</param>
        /// <param name="image">Byte sequence of the file to be written</param>
        /// <param name="credentials">List of credentials (sequenced lookup)</param>
        /// <param name="isDigi">True if target unit is Digi</param>
        /// <param name="usePassiveMode">If true, will attempt to use passive mode</param>
        /// <param name="p">Progress and status updater (cannot be null)</param>
        public static void UploadFile(NetworkLocation address, string fileName, byte[] image, IList<NetworkCredential> credentials, bool isDigi, bool usePassiveMode, GALVITEC.GuiUpdater p)
        {
            FTP ftpClient = null;
            // When true, both the 226 check after the upload and the QUIT in Close are skipped.
            bool isEMfirmwareImage = false;

            // Digi targets always use active mode, whatever the caller asked for.
            if (isDigi && usePassiveMode)
            {
                usePassiveMode = false;
                Logger.Info("Ignoring passive mode requests for Digi");
            }

            if (!isDigi && fileName.Contains(@"firmware.img"))
            {
                isEMfirmwareImage = true;
            }

            try
            {
                p.Mode = GALVITEC.AnimationMode.Spinner;
                p.Text = "Connecting to unit";
                ftpClient = new FTP();

                DateTime startTime = DateTime.UtcNow;
                // The unit gets 30 seconds to become ready. Each LoginWithCredentials call already
                // retries a not-ready unit up to five times, so this loop adds further rounds, 500
                // ms apart, until the deadline passes.
                DateTime defeatTime = startTime.AddSeconds(30);

                while (!ftpClient.LoggedIn)
                {
                    try
                    {
                        // A false return means every credential was rejected. The resulting
                        // FTPException is not a FTPNotReadyException, so it leaves the loop at
                        // once instead of being retried.
                        if (!ftpClient.LoginWithCredentials(address, credentials, null, usePassiveMode))
                            throw new FTP.FTPException("Unable to login to unit: Unauthorized");
                    }
                    catch (FTP.FTPNotReadyException e)
                    {
                        if (DateTime.UtcNow > defeatTime)
                        {
                            throw new FTP.FTPNotReadyException("FTP service not responding.", e);
                        }
                        Thread.Sleep(500);
                    }
                }

                ftpClient.UploadImage(image, fileName, isEMfirmwareImage, "", p);
                // The finally block calls Close again with the same flag. By then LoggedIn is
                // false, so that second call sends no QUIT and only releases sockets and resets
                // state.
                ftpClient.Close(isEMfirmwareImage);
            }
            catch (SocketException ex)
            {
                // Reports how far the transfer had got, with two decimals, e.g. "Connection lost
                // at 39.38%." when 512 of 1300 bytes had been sent.
                string m = String.Format(@"Connection lost at {0:F2}%.", p.Percent);
                p.Text = m;
                throw new FTPException(m, ex);
            }
            catch (Exception ex)
            {
                p.Text = ex.Message;
                throw;
            }
            finally
            {
                if (ftpClient != null)
                {
                    ftpClient.Close(isEMfirmwareImage);
                }
                p.Mode = GALVITEC.AnimationMode.Static;
            }
        }
        /// <summary>
        /// Logs in once and reads the app_desc tag, with no retry window beyond the retries inside
        /// LoginWithCredentials. A not-ready unit is rethrown with a clearer message, and any
        /// failure sets the progress text to "Failed". isDigi is passed to GetTag, where it decides
        /// whether a 226 reply is awaited, and also to Close.
        /// </summary>
        public static string GetBuildTag(NetworkLocation address, IList<NetworkCredential> credentials, bool isDigi, bool usePassiveMode, GALVITEC.GuiUpdater p)
        {
            FTP ftpClient = null;

            try
            {
                ftpClient = new FTP();

                p.Mode = GALVITEC.AnimationMode.Spinner;
                p.Text = "Gathering version information";

                try
                {
                    if (!ftpClient.LoginWithCredentials(address, credentials, null, usePassiveMode))
                        throw new FTP.FTPException("Unable to login to unit: Unauthorized");
                }
                catch (FTP.FTPNotReadyException e)
                {
                    throw new FTP.FTPNotReadyException("FTP service not responding.", e);
                }

                string tag = ftpClient.GetTag(true);
                p.Text = "OK";
                return tag;
            }
            catch
            {
                p.Text = "Failed";
                throw;
            }
            finally
            {
                p.Mode = GALVITEC.AnimationMode.Static;
                if (ftpClient != null) ftpClient.Close(isDigi);
            }
        }

        /// <summary>
        /// Public begin communications with an FTP site.
        /// NOTE: All supporting methods assume that this has already been done.
        /// </summary>
        /// <param name="address">Web address of the unit</param>
        /// <param name="username">User name in use</param>
        /// <param name="password">FTP password required for access to main FTP directory</param>
        /// <param name="usePassiveMode">If true, use passive mode ftp (not allowed when updating units with Digi modems)</param>
        public void Open(NetworkLocation address, string username, string password, bool usePassiveMode)
        {
            Open(address.Host, username, password, usePassiveMode);
        }

        /// <summary>
        /// Connects, checks the greeting, logs in, selects binary type and, in active mode, opens
        /// the listening socket, all in that order. Any failure closes everything before
        /// rethrowing. Calling Close first lets the same instance be reopened, sending QUIT only if
        /// a previous session is still logged in.
        /// </summary>
        public void Open(string address, string username, string password, bool usePassiveMode)
        {
            Close();
            _theAddress = address;
            _passiveMode = usePassiveMode;

            try
            {
                // Recorded before the connect so that the one-second spacing in
                // LoginWithCredentials counts from when this attempt started, even if it fails.
                _loginAttempted = true;
                _lastLoginAttempt = DateTime.UtcNow;
                _commSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _commSock.MakeSocketLinger(TimeoutStandard);
                _commSock.MakeSocketKeepAlive();

                // The host must be a literal IPv4 address, because IPAddress.Parse does no name
                // lookup. Port 21 is fixed.
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(_theAddress), 21);

                _active = false;
                DateTime ConnectStartTime = DateTime.UtcNow;
                IAsyncResult connectionResult = _commSock.BeginConnect(remoteEP, null, null);
                
                // Polls the asynchronous connect every millisecond. If the attempt has not
                // completed within TimeoutStandard seconds, FTPConnectionTimeoutException is
                // raised, and LoginWithCredentials retries that exception with the same
                // credential.
                while (connectionResult.IsCompleted == false)
                {
                    TimeSpan ConnectWaitTime = DateTime.UtcNow - ConnectStartTime;
                    if (ConnectWaitTime.TotalSeconds >= TimeoutStandard)
                    {
                        throw new FTPConnectionTimeoutException(_theAddress);
                    }

                    Thread.Sleep(1);
                }

                _active = true;

                _commSock.SetSocketRecvTimeout(TimeoutStandard);
                _commSock.SetSocketSendTimeout(TimeoutStandard);

                string Message;
                _commSock.RecvMsg(out Message);
                // The greeting must begin with "220 ". Any other reply, including a multi-line
                // "220-" banner, raises FTPNotReadyException, which the callers treat as the unit
                // still booting.
                if (!Regex.Match(Message, CodeConnReady).Success)
                {
                    throw new FTPNotReadyException(_theAddress);
                }

                Login(username, password);

                TypeI();

                if (!_passiveMode)
                {
                    Listen();
                }
            }
            catch (Exception e)
            {
                // A QUIT that fails on a dropped connection must not hide the error that ended
                // the open; Close has released the sockets all the same.
                try
                {
                    Close();
                }
                catch (FTPException)
                {
                }

                // A socket error with this message text is reported as
                // FTPConnectionRefusedException. All other errors propagate unchanged.
                if (e.Message.StartsWith("A request to send or receive data was disallowed"))
                {
                    throw new FTPConnectionRefusedException(_theAddress);
                }
                throw;
            }
        }

        public void Close()
        {
            Close(false);
        }

        /// <summary>
        /// Sends QUIT (unless the flag is set) and then, in the finally block, releases all three
        /// sockets and clears the address, local endpoint and listening state even when QUIT fails.
        /// The flag is true after an EM firmware upload, so no QUIT exchange is attempted.
        /// _remotePort and _passiveMode are left as they were.
        /// </summary>
        public void Close(bool isEMfirmwareImage)
        {
            try
            {
                Logout(isEMfirmwareImage);
            }
            finally
            {
                _commSock.SocketKill();
                _listSock.SocketKill();
                _sendSock.SocketKill();
                _active = false;
                _theAddress = null;
                _localIpAddr = null;
                _localPort = -1;
                _listening = false;
            }
        }

        /// <summary>
        /// Retrieves the appDesc tag as an ASCII string.
        /// </summary>
        /// <returns>Tag string (128 chars)</returns>
        public string GetTag(bool isDigi)
        {
            // Each retrieval needs a new data channel. Passive mode connects _sendSock to the
            // unit. Active mode requires the listening socket from Open and announces its address
            // with PORT.
            if (_passiveMode)
            {
                Pasv();
            }
            else
            {
                if (!Listening)
                {
                    throw new FTPException(@"Cannot retrieve tag on closed FTP connection");
                }
                Port();
            }
            // The unit must answer RETR with 150 before any data is read.
            RetrAppDesc();

            Socket retrieveSocket;
            if (_passiveMode)
            {
                retrieveSocket = _sendSock;
            }
            else
            {
                // In active mode the unit connects back only after RETR, so the accept must follow
                // the 150 reply. The data socket is kept in _sendSock as well, so that Close
                // releases it when the read fails.
                if (!_listSock.Poll(TimeoutStandard * 1000000, SelectMode.SelectRead))
                {
                    throw new FTPException(string.Format(@"FTP data connection timed out on {0}", _theAddress));
                }
                retrieveSocket = _sendSock = _listSock.Accept();
            }
            retrieveSocket.SetSocketRecvTimeout(TimeoutStandard);

            byte[] buffer;
            // Asks the receive helper for 128 bytes, the tag length. The bytes are decoded as
            // ASCII, so any byte above 127 becomes '?'.
            retrieveSocket.RecvData(out buffer, 128);

            string tag = Encoding.ASCII.GetString(buffer);

            retrieveSocket.SocketKill();

            // The 226 transfer-complete reply is read from the control socket only when isDigi is
            // true, which leaves that reply unread for other units.
            if (isDigi)
            {
                XferCheck();
            }

            return tag;
        }

        /// <summary>
        /// Transfers a byte buffer up to the selected FTP site.
        /// </summary>
        /// <param name="buffer">Byte buffer containing file to be sent</param>
        /// <param name="fileName">Name of the file to create up in FTP directory</param>
        /// <param name="isEMfirmwareImage"></param>
        /// <param name="message">Message to include in non-default status</param>
        public void UploadImage(byte[] buffer, string fileName, bool isEMfirmwareImage, string message, GALVITEC.GuiUpdater p)
        {
            // Sets up the data channel the same way as GetTag: PASV and connect, or PORT and later
            // accept. STOR must then be acknowledged with 150.
            if (_passiveMode)
            {
                Pasv();
            }
            else
            {
                if (!Listening)
                {
                    throw new FTPException(@"Cannot UploadImage on closed FTP connection");
                }
                Port();
            }
            StorImage(fileName);

            Socket uploadSocket;
            if (_passiveMode)
            {
                uploadSocket = _sendSock;
            }
            else
            {
                // Kept in _sendSock as well, so that Close releases it when a send fails.
                if (!_listSock.Poll(TimeoutStandard * 1000000, SelectMode.SelectRead))
                {
                    throw new FTPException(string.Format(@"FTP data connection timed out on {0}", _theAddress));
                }
                uploadSocket = _sendSock = _listSock.Accept();
            }

            p.Text = message;
            p.Mode = GALVITEC.AnimationMode.Percent;
            p.Percent = 0;

            // The image is sent in 512-byte chunks followed by a final short chunk. For 1300
            // bytes: packets = 2 and remainder = 1300 - 1024 = 276. Progress reads 39.38% after
            // the first chunk and 78.77% after the second. It is set to 100 once the 276-byte tail
            // has gone, so the tail itself reports no intermediate value.
            int packets = buffer.Length / 512;
            int remainder = buffer.Length - (packets * 512);

            const int NO_TIME_OUT = 0;
            // The send timeout on this data socket is set to zero, named NO_TIME_OUT, instead of
            // the 10 seconds used elsewhere, so a slow unit does not end the upload partway
            // through.
            uploadSocket.SetSocketSendTimeout(NO_TIME_OUT);
            for (int i = 0; i < packets; i++)
            {
                uploadSocket.SendData(buffer, 512, i * 512);
                p.Percent = Convert.ToDouble((i+1) * 512) / buffer.Length * 100.0;
            }
            if (remainder > 0)
            {
                uploadSocket.SendData(buffer, remainder, packets * 512);
            }

            // 100% complete on the image transfer
            p.Percent = 100;

            // Wait 10 seconds before closing the socket.
            // This allows time for the destination to save the file to flash.
            Thread.Sleep(10000);
            
            uploadSocket.SocketKill();

            // For EM firmware images the 226 reply is not awaited, and UploadFile then closes with
            // QUIT suppressed as well.
            if (!isEMfirmwareImage)
            {
                XferCheck();
            }
        }

        /// <summary>
        /// Iterates over credentials until a login is established or there
        /// are no more credentials to try.  If a cancellation event is supplied,
        /// it is checked before each credential is tried.
        /// </summary>
        /// <param name="address">Network address</param>
        /// <param name="credentials">A list of user credentials</param>
        /// <param name="cancel">A cancellation event (can be null)</param>
        /// <returns>True if login succeeds.</returns>
        public bool LoginWithCredentials(NetworkLocation address, IList<NetworkCredential> credentials, ManualResetEvent cancel, bool usePassiveMode)
        {
            return LoginWithCredentials(address, credentials, cancel, usePassiveMode, 5);
        }

        /// <summary>
        /// The retry budget is shared by every credential: tries is never reset. Timeouts and
        /// not-ready errors step i back so the same credential is tried again, and the last of
        /// these errors ends the whole call. Any other FTPException, such as a rejected password or
        /// a refused connection, moves on to the next credential. Returns LoggedIn, which is false
        /// if every credential fails.
        /// </summary>
        public bool LoginWithCredentials(NetworkLocation address, IList<NetworkCredential> credentials, ManualResetEvent cancel, bool usePassiveMode, int retries)
        {
            int tries = 0;

            for (int i = 0; i < credentials.Count; i++)
            {
                if (cancel != null && cancel.WaitOne(0))
                    throw new DorteVel.Exceptions.CancelledException();

                try
                {
                    // Keep a one second delay between open actions
                    TimeSpan elaspedSinceLast = DateTime.UtcNow - LastLoginAttempt;
                    // Keeps Open calls at least one second apart. For example, if the last attempt
                    // started 300 ms ago, this sleeps 700 ms before the next one.
                    if (LoginAttempted && (elaspedSinceLast < ftpLoginDelay))
                    {
                        System.Threading.Thread.Sleep(ftpLoginDelay - elaspedSinceLast);
                    }

                    Open(address, credentials[i].UserName, credentials[i].Password, usePassiveMode);
                }
                catch (FTP.FTPConnectionTimeoutException)
                {
                    i--;
                    tries++;

                    if (tries < retries)
                        continue;
                    else
                        throw new FTPConnectionTimeoutException(@"FTP service timed out.");
                }
                // We were able to connect to the unit, but the unit is not ready for an ftp connection.
                // Sometimes, this happens if we continually attempt to login during boot, hence the retries.
                catch (FTP.FTPNotReadyException)
                {
                    i--;
                    tries++;

                    if (tries < retries)
                        continue;
                    else
                        throw new FTPNotReadyException(@"FTP service unavailable.");
                }
                catch (FTP.FTPException)
                {
                    // Inside the loop i is always below credentials.Count, so this branch always
                    // continues with the next credential. A false result comes from the return
                    // after the loop.
                    if (i < credentials.Count)
                        continue;
                    else
                        return false;
                }
                // Reached only when Open returned without throwing, that is, after a successful
                // login.
                break; // Login succeeded ...
            }

            return LoggedIn;
        }

        /// <summary>
        /// Reply patterns are anchored at the start and include the trailing space, so only the
        /// final single-line form of a reply matches, never a "nnn-" continuation line.
        /// </summary>
        private const string CodeXferAbort = "^426 ";
        private const string CodeUserOK = "^331 ";
        private const string CodePassOK = "^230 ";
        private const string CodeXferClose = "^226 ";
        private const string CodeConnClose = "^221 ";
        private const string CodeConnReady = "^220 ";
        private const string CodeCmdOK = "^200 ";
        private const string CodeXferOpen = "^150 ";
        private const string CodePasvOK = "^227 ";

        // FTP command strings
        private const string MsgUser = @"USER ";
        private const string MsgPass = @"PASS ";
        private const string MsgEOL = "\r\n";
        private const string MsgTypeI = @"TYPE I" + MsgEOL;
        private const string MsgRetrAppDesc = @"RETR app_desc" + MsgEOL;
        private const string MsgStorImage = @"STOR ";
        private const string MsgQuit = @"QUIT" + MsgEOL;
        private const string MsgPasvStr = @"PASV" + MsgEOL;

        /// <summary>
        /// Both values are in seconds: they are compared against TotalSeconds and multiplied by
        /// 1000000 for Socket.Poll. TimeoutLong applies only to the 226 wait in XferCheck.
        /// </summary>
        private const int TimeoutStandard = 10;
        private const int TimeoutLong = 15;

        private DateTime _lastLoginAttempt = DateTime.UtcNow;

        private bool _loginAttempted;
        private bool _passiveMode;

        /// <summary>
        /// Minimum spacing between successive Open attempts in LoginWithCredentials.
        /// </summary>
        private static readonly TimeSpan ftpLoginDelay = new TimeSpan(0, 0, 1);
        
        // TCP/IP setup
        private Socket _commSock;
        private Socket _listSock;
        /// <summary>
        /// Holds the data socket in both modes: connected by Pasv, or accepted from _listSock in
        /// active mode. Close releases it along with the others.
        /// </summary>
        private Socket _sendSock;
        private string _theAddress;
        private string _localIpAddr;
        private int _localPort = -1;
        private int _remotePort = -1;

        // Affecting behaviors
        private bool _active;
        private bool _loggedIn;
        private bool _listening;

        private static void RecvAndTestForCode(Socket sock, string code)
        {
            RecvAndTestForCode(sock, code, false);
        }

        /// <summary>
        /// Reads one receive of at most 64 bytes and requires it to start with the given code. With
        /// ignoreReset set, a ConnectionReset error skips the check. This lets QUIT succeed when
        /// the unit drops the connection as it answers 221.
        /// </summary>
        private static void RecvAndTestForCode(Socket sock, string code, bool ignoreReset)
        {
            byte[] buffer;
            SocketError error;
            sock.RecvData(out buffer, 64, out error);

            // ConnectionReset means that a 221 response was sent consistent with a TCP/FIN operation
            if ((!ignoreReset) || (error != SocketError.ConnectionReset))
            {
                string test = Encoding.ASCII.GetString(buffer);

                if (!Regex.Match(test, code).Success)
                {
                    // error
                    throw new FTPException(string.Format("Failed test for code '{0}'", code));
                }
            }
        }

        /// <summary>
        /// Any failure in the USER/PASS exchange, whether a socket error or an unexpected code,
        /// becomes a single FTPException. _loggedIn is set only after PASS has been answered with
        /// 230.
        /// </summary>
        private void Login(string username, string password)
        {
            try
            {
                _commSock.SendMsg(MsgUser + username + MsgEOL);
                RecvAndTestForCode(_commSock, CodeUserOK);
                _commSock.SendMsg(MsgPass + password + MsgEOL);
                RecvAndTestForCode(_commSock, CodePassOK);
            }
            catch
            {
                throw new FTPException(string.Format(@"FTP login failed on {0}", _theAddress));
            }
            _loggedIn = true;
        }

        /// <summary>
        /// QUIT is sent only while logged in and not after an EM firmware image. _loggedIn is
        /// cleared in every case, even when QUIT fails.
        /// </summary>
        private void Logout(bool isEMfirmwareImage)
        {
            try
            {
                if (LoggedIn && (!isEMfirmwareImage))
                {
                    _commSock.SendMsg(MsgQuit);
                    RecvAndTestForCode(_commSock, CodeConnClose, true);
                }
            }
            catch
            {
                throw new FTPException(string.Format(@"FTP logout failed on {0}", _theAddress));
            }
            finally
            {
                _loggedIn = false;
            }
        }

        private void TypeI()
        {
            try
            {
                _commSock.SendMsg(MsgTypeI);
                RecvAndTestForCode(_commSock, CodeCmdOK);
            }
            catch
            {
                throw new FTPException(string.Format(@"FTP Type I failed on {0}", _theAddress));
            }
        }

        /// <summary>
        /// Binds to the same local IPv4 address the control connection uses, so the address sent in
        /// PORT is one the unit can reach over the same route. Port 0 lets the OS pick a free port,
        /// which is then read back from the bound endpoint's text.
        /// </summary>
        private void Listen()
        {
            try
            {
                // Since this socket is listening, we have to extract the actual address            
                Match m = Regex.Match(_commSock.LocalEndPoint.ToString(), @"^(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
                _localIpAddr = m.Groups[1].Value;

                _listSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _listSock.MakeSocketLinger(TimeoutStandard);
                _listSock.MakeSocketKeepAlive();

                IPEndPoint localEP = new IPEndPoint(IPAddress.Parse(_localIpAddr), 0);

                _listSock.Bind(localEP);
                _listSock.Listen(0);

                m = Regex.Match(_listSock.LocalEndPoint.ToString(), @":(\d{1,5})$");
                _localPort = Convert.ToInt32(m.Groups[1].Value);
            }
            catch
            {
                throw new FTPException(string.Format(@"FTP Listen failed on {0}", _theAddress));
            }

            _listening = true;
        }

        /// <summary>
        /// Encodes the listening endpoint as PORT h1,h2,h3,h4,p1,p2 with p1 = port / 256 and p2 =
        /// port % 256. For port 50000: q = 195 and r = 50000 - 49920 = 80, so the command ends in
        /// ",195,80".
        /// </summary>
        private void Port()
        {
            Match m = Regex.Match(_localIpAddr, @"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})$");
            string a1 = m.Groups[1].Value;
            string a2 = m.Groups[2].Value;
            string a3 = m.Groups[3].Value;
            string a4 = m.Groups[4].Value;
            int q = _localPort / 256;
            int r = _localPort - (256 * q);
            // PORT h1,h2,h3,h4,p1,p2
            string msg = @"PORT " + a1 + "," + a2 + "," + a3 + "," + a4 + "," + q + "," + r + MsgEOL;

            try
            {
                _commSock.SendMsg(msg);
                RecvAndTestForCode(_commSock, CodeCmdOK);
            }
            catch
            {
                throw new FTPException(string.Format(@"FTP Port failed on {0}", _theAddress));
            }
        }

        private void Pasv()
        {
            // Send a PASV and connect to the data port the unit returns
            try
            {
                _commSock.SendMsg(MsgPasvStr);
                byte[] buffer;
                _commSock.RecvData(out buffer, 64);
                string test = Encoding.ASCII.GetString(buffer);
                // Takes the last two of the six comma-separated numbers as the port. A reply
                // ending in ",19,137)" gives 19 * 256 + 137 = 5001. The four address numbers are
                // ignored, and the connection goes to the control host in _theAddress.
                Match match = Regex.Match(test, @"(\d{1,3},\s*){4}(\d{1,3})\s*,(\d{1,3})");

                if (match.Success)
                {
                    _remotePort = (Convert.ToInt32(match.Groups[2].Value) * 256) + Convert.ToInt32(match.Groups[3].Value);
                }
                else
                {
                    throw new FTPException(string.Format("Invalid PASV response: {0}", test));
                }

                _sendSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _sendSock.MakeSocketLinger(TimeoutStandard);
                _sendSock.MakeSocketKeepAlive();

                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(_theAddress), _remotePort);

                DateTime connectStartTime = DateTime.UtcNow;
                // Uses the same polled connect as Open with the same 10 second limit. Any failure
                // here, including that timeout, is wrapped as a plain FTPException carrying the
                // original message, so a caller sees no FTPConnectionTimeoutException from this
                // step.
                IAsyncResult connectionResult = _sendSock.BeginConnect(remoteEP, null, null);
                
                while (connectionResult.IsCompleted == false)
                {
                    TimeSpan elapsedTime = DateTime.UtcNow - connectStartTime;
                    if (elapsedTime.TotalSeconds >= TimeoutStandard)
                    {
                        throw new FTPConnectionTimeoutException(_theAddress);
                    }

                    Thread.Sleep(1);
                }

                _sendSock.SetSocketRecvTimeout(TimeoutStandard);
                _sendSock.SetSocketSendTimeout(TimeoutStandard);
            }
            catch (Exception e)
            {
                throw new FTPException(string.Format(@"FTP PASV failed on {0} : {1}", _theAddress, e.Message));
            }
        }

        private void RetrAppDesc()
        {
            try
            {
                _commSock.SendMsg(MsgRetrAppDesc);
                RecvAndTestForCode(_commSock, CodeXferOpen);
            }
            catch
            {
                throw new FTPException(string.Format(@"FTP RetrAppDesc failed on {0}", _theAddress));
            }
        }

        private void StorImage(string fileName)
        {
            try
            {
                _commSock.SendMsg(MsgStorImage + fileName + MsgEOL);
                RecvAndTestForCode(_commSock, CodeXferOpen);
            }
            catch
            {
                throw new FTPException(string.Format(@"FTP StorImage failed on {0}", _theAddress));
            }
        }

        /// <summary>
        /// Waits up to TimeoutLong seconds on the control socket for the 226 transfer-complete
        /// reply. The longer receive timeout stays set on the control socket afterwards.
        /// </summary>
        private void XferCheck()
        {
            _commSock.SetSocketRecvTimeout(TimeoutLong);
            string Message;
            _commSock.RecvMsg(out Message);
            if (!Regex.Match(Message, CodeXferClose).Success)
            {
                // error
                throw new FTPException(string.Format(@"FTP XferCheck failed on {0}", _theAddress));
            }
        }

        /// <summary>
        /// Closes whichever sockets exist without sending QUIT and without resetting the state
        /// flags. Close is the call that performs the orderly logout.
        /// </summary>
        public void Dispose()
        {
            if (_commSock != null)
            {
                _commSock.Close();
            }

            if(_listSock != null)
            {
                _listSock.Close();
            }

            if(_sendSock != null)
            {
                _sendSock.Close();
            }
        }
    }
}
