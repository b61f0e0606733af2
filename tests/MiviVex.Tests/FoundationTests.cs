using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GALVITEC;
using GMThreading;
using RenroTor;
using Xunit;

namespace MiviVex.Tests
{
    /// <summary>
    /// The foundation layers' network clients against loopback peers written here, the thread
    /// pool batch wait, and the file, XML, bit and version helpers.
    /// </summary>
    public class FoundationTests
    {
        /// <summary>
        /// ISO-8859-1 maps each byte 0-255 to the char with the same code, so random binary data
        /// survives the trip through a string byte for byte.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>
        /// Binds port 0 so the OS picks a free loopback port, then releases it so that HttpListener
        /// can take the same number.
        /// </summary>
        private static int FreeTcpPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Serves each request with handler(request, body) until disposed; the body is read as
        /// Latin-1 so that binary data keeps one char per byte.
        /// </summary>
        private sealed class LoopbackHttp : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly NetworkLocation Location;

            public LoopbackHttp(Func<HttpListenerRequest, string, Tuple<int, string>> handler)
            {
                int port = FreeTcpPort();
                Location = new NetworkLocation("127.0.0.1", port);
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _listener.Start();
                // Background thread, so it never keeps the test process alive; it serves one
                // request at a time, in order.
                new Thread(() =>
                {
                    while (true)
                    {
                        HttpListenerContext ctx;
                        // GetContext throws once Dispose closes the listener, and that ends the
                        // loop.
                        try { ctx = _listener.GetContext(); }
                        catch { return; }
                        // The whole body is read before the handler runs, so the handler always
                        // gets it complete as one string.
                        string body = new StreamReader(ctx.Request.InputStream, Latin1).ReadToEnd();
                        var reply = handler(ctx.Request, body);
                        ctx.Response.StatusCode = reply.Item1;
                        byte[] bytes = Encoding.ASCII.GetBytes(reply.Item2);
                        // The length is set before the body is written, so the reply goes out with
                        // a fixed length.
                        ctx.Response.ContentLength64 = bytes.Length;
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                _listener.Close();
            }
        }

        [Fact]
        public void HttpGetTriesEachCredentialAndSendsVariables()
        {
            // The only header the server accepts is Basic for "admin:right".
            string right = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("admin:right"));
            using (var server = new LoopbackHttp((req, body) =>
                req.Headers["Authorization"] == right ? Tuple.Create(200, req.RawUrl) : Tuple.Create(401, "no")))
            {
                // The refused credential comes first, so the client must take the 401 and try the
                // next one; index 1 shows the second was used.
                var credentials = new List<NetworkCredential> { new NetworkCredential("admin", "wrong"), new NetworkCredential("admin", "right") };
                int index;
                var result = HTTP.SendGet(server.Location, "/status.xml", 5, credentials, out index, null,
                                          new List<HTTP.PostVariable> { new HTTP.PostVariable("a", "b c") });

                Assert.Equal(HttpStatusCode.OK, result.Code);
                Assert.Equal(1, index);
                // The handler echoes RawUrl, so this checks the query: the space in "b c" goes out
                // as %20.
                Assert.Equal("/status.xml?a=b%20c", result.Response);

                // With only the refused credential the status comes back in the block, not thrown.
                result = HTTP.SendGet(server.Location, "/status.xml", 5, credentials.Take(1).ToList());
                Assert.Equal(HttpStatusCode.Unauthorized, result.Code);
            }
        }

        [Fact]
        public void HttpPostSendsFormEncodedVariables()
        {
            // Only a request to /cfg with the form content type gets 200; anything else gets 500.
            using (var server = new LoopbackHttp((req, body) =>
                req.Url.AbsolutePath == "/cfg" && req.ContentType == HTTP.FormDataContentType
                    ? Tuple.Create(200, "got " + body) : Tuple.Create(500, "bad")))
            {
                var result = HTTP.SendPost(server.Location, "/cfg",
                                           new List<HTTP.PostVariable> { new HTTP.PostVariable("n", "1"), new HTTP.PostVariable("s", "a&b") }, 5);
                Assert.Equal(HttpStatusCode.OK, result.Code);
                // The "&" inside a value is sent as %26 so that it cannot be read as a separator
                // between variables.
                Assert.Equal("got n=1&s=a%26b", result.Response);

                // The plain string body overload; the 500 comes back as a code in the result, not
                // as an exception.
                result = HTTP.SendPost(server.Location, "/other", "x", 5, HTTP.FormDataContentType);
                Assert.Equal(HttpStatusCode.InternalServerError, result.Code);
            }
        }

        [Fact]
        public void HttpUploadVisitsPageThenSendsMultipartBody()
        {
            // A fixed seed keeps the 5000 bytes the same on every run.
            var data = new byte[5000];
            new Random(1).NextBytes(data);
            var paths = new List<string>();
            string contentType = null, uploaded = null;
            using (var server = new LoopbackHttp((req, body) =>
            {
                // The list is filled on the listener thread and read by the test thread once the
                // upload returns.
                lock (paths)
                    paths.Add(req.Url.AbsolutePath);
                if (req.Url.AbsolutePath == "/upload")
                {
                    contentType = req.ContentType;
                    uploaded = body;
                }
                return Tuple.Create(200, "ok");
            }))
            {
                var result = HTTP.UploadFile(data, "fw.bin", server.Location, "/upload",
                                             variables: new List<HTTP.PostVariable> { new HTTP.PostVariable("v", "1") },
                                             uploadPages: new List<string> { "/login" });

                Assert.Equal("ok", result.Response);
                // Each upload page is requested before the upload itself, in the order given.
                Assert.Equal(new[] { "/login", "/upload" }, paths);
                // The boundary is everything after "boundary=", which is 9 characters long.
                string boundary = contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9);
                // The file part comes first, then one part per variable, and the closing boundary
                // ends with "--" and CRLF.
                Assert.Equal("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"fw.bin\"\r\n" +
                             "Content-Type: application/octet-stream\r\n\r\n" + Latin1.GetString(data) +
                             "\r\n--" + boundary + "\r\nContent-Disposition: form-data; name=\"v\"\r\n\r\n1" +
                             "\r\n--" + boundary + "--\r\n", uploaded);
            }
        }

        /// <summary>
        /// A TFTP server for one write request: answers from a port of its own, drops the first
        /// copy of block 1 so that the client must send it again, and collects the data.
        /// </summary>
        private static Task<Tuple<string, byte[]>> TftpPeer(UdpClient listen, byte[] errorReply)
        {
            return Task.Run(() =>
            {
                // Receive fills this with the client's address and port, and the replies go there.
                var client = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = listen.Receive(ref client);
                // The first two bytes are the big-endian opcode; 2 is a TFTP write request.
                Assert.Equal(2, request[0] << 8 | request[1]);
                // After the opcode come the file name and the mode, each ending in a zero byte, so
                // fields[0] is the name and fields[1] the mode.
                string[] fields = Encoding.ASCII.GetString(request, 2, request.Length - 2).Split('\0');
                Assert.Equal("octet", fields[1]);
                // Replies come from a new ephemeral port, not the listen port, so the client has
                // to follow the transfer port it is answered from.
                using (var transfer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    // A client that stops sending ends the task with an exception after 10 s
                    // instead of hanging.
                    transfer.Client.ReceiveTimeout = 10000;
                    if (errorReply != null)
                    {
                        transfer.Send(errorReply, errorReply.Length, client);
                        return null;
                    }
                    var received = new MemoryStream();
                    // Opcode 4 with block 0 acknowledges the write request and asks for block 1.
                    transfer.Send(new byte[] { 0, 4, 0, 0 }, 4, client);
                    bool dropped = false;
                    int expected = 1;
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] packet = transfer.Receive(ref from);
                        // Bytes 2-3 hold the big-endian block number.
                        int block = packet[2] << 8 | packet[3];
                        // The first copy of block 1 gets no acknowledgement, so the client has to
                        // time out and send it again.
                        if (block == 1 && !dropped)
                        {
                            dropped = true;
                            continue;
                        }
                        // Only the expected block is stored, so a repeated block is acknowledged
                        // again but never written twice.
                        if (block == expected)
                        {
                            received.Write(packet, 4, packet.Length - 4);
                            expected++;
                        }
                        transfer.Send(new byte[] { 0, 4, packet[2], packet[3] }, 4, from);
                        // A data packet carrying under 512 bytes ends the transfer. 1024 bytes
                        // give 512 + 512 + 0, so the last packet is the bare 4-byte header.
                        if (packet.Length < 4 + 512)
                            return Tuple.Create(fields[0], received.ToArray());
                    }
                }
            });
        }

        [Fact]
        public void TftpWriteSendsBlocksAgainAfterLoss()
        {
            using (var listen = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // ServerPort is static; it points the client at this test's listen socket.
                TFTP.ServerPort = ((IPEndPoint)listen.Client.LocalEndPoint).Port;
                var peer = TftpPeer(listen, null);
                // 1024 bytes are two full blocks, so an empty third block must end the transfer.
                var data = new byte[1024];
                new Random(2).NextBytes(data);

                TFTP.UploadFile(new NetworkLocation("127.0.0.1"), "firmware.img", data, 3, GuiUpdater.DummyPrinter);

                Assert.True(peer.Wait(10000));
                Assert.Equal("firmware.img", peer.Result.Item1);
                Assert.Equal(data, peer.Result.Item2);
            }
        }

        [Fact]
        public void TftpErrorPacketEndsUpload()
        {
            using (var listen = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                TFTP.ServerPort = ((IPEndPoint)listen.Client.LocalEndPoint).Port;
                // Opcode 5, error code 2, then the message ending in a zero byte, which the
                // exception's message must not include.
                var error = new byte[] { 0, 5, 0, 2 }.Concat(Encoding.ASCII.GetBytes("Access violation\0")).ToArray();
                var peer = TftpPeer(listen, error);

                var ex = Assert.Throws<TFTP.TFTPException>(() =>
                    TFTP.UploadFile(new NetworkLocation("127.0.0.1"), "firmware.img", new byte[10], 3, GuiUpdater.DummyPrinter));

                Assert.Equal(2, ex.ErrorCode);
                Assert.Equal("Access violation", ex.Message);
                // Lets the peer task finish before the listen socket is disposed.
                peer.Wait(10000);
            }
        }

        [Fact]
        public void RecvMsgGivesOnlyTheReplyAndRecvDataThrowsWhenNothingComes()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    client.Connect((IPEndPoint)listener.LocalEndpoint);
                    using (var peer = listener.AcceptSocket())
                    {
                        peer.Send(Encoding.ASCII.GetBytes("220 ready\r\n"));
                        string msg;
                        // The reply comes back as the whole line, CRLF included.
                        client.RecvMsg(out msg);
                        Assert.Equal("220 ready\r\n", msg);

                        // Nothing more comes, so the receive times out.
                        client.SetSocketRecvTimeout(1);
                        byte[] buffer;
                        // Nothing more is sent, so the receive must fail with a SocketException.
                        Assert.Throws<SocketException>(() => client.RecvData(out buffer, 64));
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary>
        /// An FTP unit's control side. The client's control port is fixed at 21, so it listens
        /// there on a loopback address of its own; it greets each connection and answers each
        /// command with reply(command), or resets the connection where that gives null.
        /// </summary>
        private sealed class LoopbackFtp : IDisposable
        {
            private readonly TcpListener _listener;
            public readonly string Host;

            public LoopbackFtp(Func<string, string> reply)
            {
                var random = new Random();
                // Each instance gets its own loopback address, so port 21 can be bound more than
                // once on the same machine. The first two octets are 1-254 and the last is 2-254.
                Host = string.Format("127.{0}.{1}.{2}", random.Next(1, 255), random.Next(1, 255), random.Next(2, 255));
                _listener = new TcpListener(IPAddress.Parse(Host), 21);
                _listener.Start();
                new Thread(() =>
                {
                    while (true)
                    {
                        Socket control;
                        try { control = _listener.AcceptSocket(); }
                        catch { return; }
                        // Each connection gets its own thread, so a session in progress never
                        // holds up the next accept.
                        new Thread(() => Serve(control, reply)) { IsBackground = true }.Start();
                    }
                }) { IsBackground = true }.Start();
            }

            private static void Serve(Socket control, Func<string, string> reply)
            {
                try
                {
                    // The stream owns the socket, so disposing the reader closes the connection.
                    using (var reader = new StreamReader(new NetworkStream(control, true), Encoding.ASCII))
                    {
                        control.Send(Encoding.ASCII.GetBytes("220 ready\r\n"));
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string answer = reply(line);
                            if (answer == null)
                            {
                                // A zero linger makes the close send a reset instead of an orderly
                                // shutdown, and the using block closes the socket on return.
                                control.LingerState = new LingerOption(true, 0);
                                return;
                            }
                            control.Send(Encoding.ASCII.GetBytes(answer + "\r\n"));
                        }
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
            }

            public void Dispose()
            {
                _listener.Stop();
            }
        }

        [Fact]
        public void FtpOpenReportsTheDroppedCommandAndEndsTheSession()
        {
            // The unit drops the control connection at TYPE I, just after the login.
            using (var unit = new LoopbackFtp(command => command.StartsWith("USER") ? "331 password" :
                                                         command.StartsWith("PASS") ? "230 in" : null))
            {
                var ftp = new FTP();
                var ex = Assert.Throws<FTP.FTPException>(() => ftp.Open(unit.Host, "user", "pass", true));

                // The message names both the command that failed and the host.
                Assert.Equal("FTP Type I failed on " + unit.Host, ex.Message);
                Assert.False(ftp.Active);
            }
        }

        [Fact]
        public void FtpActiveModeGivesUpWhenTheUnitNeverConnectsBack()
        {
            // RETR and STOR get 150, but the unit never opens a data connection.
            using (var unit = new LoopbackFtp(command => command.StartsWith("USER") ? "331 password" :
                                                         command.StartsWith("PASS") ? "230 in" :
                                                         command.StartsWith("RETR") || command.StartsWith("STOR") ? "150 opening" :
                                                         command.StartsWith("QUIT") ? "221 bye" : "200 ok"))
            {
                var location = new NetworkLocation(unit.Host);
                var credentials = new List<NetworkCredential> { new NetworkCredential("user", "pass") };
                // Both calls run on tasks, so each can be waited on with a time limit.
                var tag = Task.Run(() => FTP.GetBuildTag(location, credentials, false, false, GuiUpdater.DummyPrinter));
                var upload = Task.Run(() => FTP.UploadFile(location, "webdata.bin", new byte[600], credentials, false, false, GuiUpdater.DummyPrinter));

                foreach (Task job in new Task[] { tag, upload })
                {
                    // Wait wraps what the call threw in an AggregateException.
                    var ex = Assert.Throws<AggregateException>(() => job.Wait(30000));
                    Assert.Equal("FTP data connection timed out on " + unit.Host, ex.InnerException.Message);
                }
            }
        }

        [Fact]
        public void ThreadPoolWaitBlocksUntilBatchDoneAndServesNextBatch()
        {
            var pool = new ThreadPoolWait();
            int finished = 0;
            for (int batch = 1; batch <= 2; batch++)
            {
                // The gate holds all three items of a batch until the test releases them.
                using (var gate = new ManualResetEvent(false))
                {
                    for (int i = 0; i < 3; i++)
                        pool.QueueUserWorkItem(o =>
                        {
                            gate.WaitOne();
                            Interlocked.Increment(ref finished);
                        });
                    // WaitOne runs on its own task, so the test can check that it is still
                    // blocked.
                    var wait = Task.Run(() => pool.WaitOne());

                    // 200 ms without completion shows that WaitOne waits while the items are held.
                    Assert.False(wait.Wait(200));
                    gate.Set();
                    Assert.True(wait.Wait(5000));
                    // Counts add up across batches (3, then 6), which shows the pool serves a
                    // second batch after WaitOne has returned.
                    Assert.Equal(3 * batch, finished);
                }
            }
        }

        [Fact]
        public void VersionNumberReadsReleaseCandidateAndBetaSuffixes()
        {
            // A leading "v" is accepted.
            var rc = new DorteVel.VersionNumber("v4.3.0-rc2");
            var beta = new DorteVel.VersionNumber("4.3.0-pre1");

            Assert.Equal(2, rc.ReleaseCandidate);
            Assert.Equal("-pre1", beta.BetaRev);
            Assert.Equal(0, beta.ReleaseCandidate);
            // A release compares above a release candidate of a lower patch number: 4.3.1 >
            // 4.3.0-rc2.
            Assert.True(new DorteVel.VersionNumber("4.3.1") > rc);
        }

        [Fact]
        public void FileReadFromAStartPositionHoldsTheRestOfTheFile()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, Encoding.ASCII.GetBytes("firmware"));
                // Start position 3 skips "fir" in "firmware", which leaves the 5 bytes of "mware".
                Assert.Equal(Encoding.ASCII.GetBytes("mware"), DorteVel.IO.ReadFileFromDisk(path, -1, 3));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void BitArrayBytesInEitherByteOrder()
        {
            // BitArray keeps the input bytes' order, bit 0 of byte 0 first.
            var bits = new System.Collections.BitArray(new byte[] { 1, 2, 3 });

            Assert.Equal(new byte[] { 1, 2, 3 }, DorteVel.UtilExtensions.GetBytes(bits, DorteVel.Endianness.Little));
            Assert.Equal(new byte[] { 3, 2, 1 }, DorteVel.UtilExtensions.GetBytes(bits, DorteVel.Endianness.Big));
        }

        [Fact]
        public void XmlFileLoadsFromARelativeFolder()
        {
            // The folder is relative, so it resolves against the current directory. That directory
            // is process-wide, which is why it is set here and restored in finally.
            string cwd = Directory.GetCurrentDirectory();
            string folder = "xmltest-" + Guid.NewGuid().ToString("N");
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "a.xsd"), "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"string\" type=\"xs:string\"/></xs:schema>");
                // The schema is named relative to the XML file, so it has to be found in the same
                // folder.
                File.WriteAllText(Path.Combine(folder, "a.xml"), "<string xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"a.xsd\">hello</string>");

                Assert.Equal("hello", DorteVel.Xml.DeserializeXmlFile<string>("a.xml", folder));
            }
            finally
            {
                // The folder is deleted before the directory is restored, because its path is
                // relative to the temp directory.
                Directory.Delete(folder, true);
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void SerializableDictionaryRoundTripsInsideAnotherElement()
        {
            var dictionary = new DorteVel.SerializableDictionary<string, int> { { "a", 1 }, { "b", 2 } };
            var text = new StringWriter();
            using (var writer = System.Xml.XmlWriter.Create(text))
            {
                // As XmlSerializer does: the member's element is written around WriteXml.
                writer.WriteStartElement("Settings");
                writer.WriteStartElement("Map");
                dictionary.WriteXml(writer);
                writer.WriteEndElement();
                writer.WriteElementString("After", "x");
                writer.WriteEndElement();
            }

            var read = new DorteVel.SerializableDictionary<string, int>();
            using (var reader = System.Xml.XmlReader.Create(new StringReader(text.ToString())))
            {
                reader.ReadStartElement("Settings");
                // ReadXml has to consume the whole Map element, end tag included, or the After
                // element would not come next.
                read.ReadXml(reader);
                Assert.Equal("x", reader.ReadElementString("After"));
            }
            // Equal compares the dictionaries entry by entry.
            Assert.Equal(dictionary, read);
        }
    }
}
