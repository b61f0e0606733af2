// Stand-in for a networked unit. No unit is rebuilt here: this is a small loopback HTTP server that
// answers the pages the program's device code reads, the way that code reads them, so the program can
// be run and tested without hardware. The family it plays is given by its console-id:
//   "rq", "r"  the JSON family: GET /data.xml is 404; POST /api/sys and /api answer
//         {"retCode":0,"data":{"sys":{"platform":<console-id>,"oem":..,"name":..,"version":..,"build":..}}};
//         POST /api/auth/<user> gives a token; POST /transfer/firmware takes the multipart firmware
//         upload, after which the unit reports the version from the package's header line.
//         GET /misc/appCfg.json answers in the later format, without "meastypes", and
//         GET /misc/meastypes.json holds the measurement types.
//   other a data.xml family: GET /data.xml answers <server console-id=.. oem=.. name=.. version=..>,
//         and GET / names the OEM in the Server header ("<oem> Embedded Web Server").
// Start: mono StandInUnit.exe <port> <console-id> [oem] [version]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn
{
    /// <summary>
    /// A stand-in unit serving http://127.0.0.1:port/ until disposed.
    /// </summary>
    public class StandInUnit : IDisposable
    {
        private static readonly string[] JsonConsoleIds = { "rq", "r" };
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private string _token;

        public StandInUnit(int port, string consoleId, string oem = "GEN", string version = "5.0.0")
        {
            ConsoleId = consoleId;
            Oem = oem;
            Version = version;
            Build = "1";
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string ConsoleId { get; private set; }
        public string Oem { get; private set; }
        public string Version { get; private set; }
        public string Build { get; private set; }

        /// <summary>
        /// retCodes that the next API reads answer with instead of data, as a restarting unit does.
        /// </summary>
        public Queue<int> BusyRetCodes { get; } = new Queue<int>();

        private bool IsJson
        {
            get { return Array.IndexOf(JsonConsoleIds, ConsoleId) >= 0; }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                ThreadPool.QueueUserWorkItem(o => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                bool post = context.Request.HttpMethod == "POST";
                byte[] body = ReadBody(context.Request);
                lock (_lock)
                {
                    if (!post && path == "/data.xml" && !IsJson)
                        Send(response, 200, "text/xml", DataXml());
                    else if (post && IsJson && (path == "/api/sys" || path == "/api"))
                        Send(response, 200, "application/json", ApiGet(body));
                    else if (!post && IsJson && path == "/misc/appCfg.json")
                        Send(response, 200, "application/json", "{\"version\":2}");
                    else if (!post && IsJson && path == "/misc/meastypes.json")
                        Send(response, 200, "application/json", "{\"temp\":{\"name\":\"Temperature\",\"units\":\"C\",\"min\":-40,\"max\":125}}");
                    else if (post && IsJson && path.StartsWith("/api/auth/"))
                        Send(response, 200, "application/json", Login());
                    else if (post && IsJson && path == "/transfer/firmware")
                        Send(response, 200, "application/json", TakeFirmware(context.Request.QueryString["token"], body));
                    else if (!post && path == "/")
                    {
                        response.Headers.Set("Server", Oem + " Embedded Web Server");
                        Send(response, 200, "text/html", "<html><body>stand-in unit</body></html>");
                    }
                    else
                        Send(response, 404, "text/plain", "Not Found");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                response.Abort();
            }
        }

        private string DataXml()
        {
            return string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<server console-id=\"{0}\" oem=\"{1}\" name=\"stand-in\" version=\"{2}\" build=\"{3}\">\r\n</server>\r\n",
                                 SecurityElement.Escape(ConsoleId), SecurityElement.Escape(Oem), SecurityElement.Escape(Version), SecurityElement.Escape(Build));
        }

        private string ApiGet(byte[] body)
        {
            JObject command;
            try
            {
                command = JObject.Parse(Encoding.UTF8.GetString(body));
            }
            catch (JsonException)
            {
                return Reply(2000, "Malformed JSON", null);
            }
            if ((string)command["cmd"] != "get")
                return Reply(4000, "Invalid Input", null);
            if (BusyRetCodes.Count > 0)
                return Reply(BusyRetCodes.Dequeue(), "Busy", null);
            var sys = new JObject(new JProperty("platform", ConsoleId), new JProperty("oem", Oem), new JProperty("name", "stand-in"),
                                  new JProperty("version", Version), new JProperty("build", Build));
            return Reply(0, null, new JObject(new JProperty("sys", sys)));
        }

        private string Login()
        {
            _token = Guid.NewGuid().ToString("N");
            return Reply(0, null, new JObject(new JProperty("token", _token)));
        }

        /// <summary>
        /// Takes the part named "file" of a multipart upload; the package's first line is a JSON header
        /// whose "version" the unit reports from then on.
        /// </summary>
        private string TakeFirmware(string token, byte[] body)
        {
            if (_token != null && token != _token)
                return Reply(1001, "Not Authorized", null);
            // Latin-1 maps each byte to one char, so offsets in the text are offsets in the body.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            int part = text.IndexOf("name=\"file\"", StringComparison.Ordinal);
            int start = part < 0 ? -1 : text.IndexOf("\r\n\r\n", part, StringComparison.Ordinal);
            int end = start < 0 ? -1 : text.IndexOf("\r\n", start + 4, StringComparison.Ordinal);
            if (end < 0)
                return Reply(2001, "Missing JSON Field", null);
            try
            {
                string version = (string)JObject.Parse(text.Substring(start + 4, end - start - 4))["version"];
                if (string.IsNullOrEmpty(version))
                    return Reply(2001, "Missing JSON Field", null);
                Version = version;
                return Reply(0, null, null);
            }
            catch (JsonException)
            {
                return Reply(2000, "Malformed JSON", null);
            }
        }

        private static string Reply(int retCode, string retMsg, JObject data)
        {
            var reply = new JObject(new JProperty("retCode", retCode));
            if (retMsg != null)
                reply.Add("retMsg", retMsg);
            if (data != null)
                reply.Add("data", data);
            return reply.ToString(Formatting.None);
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static void Send(HttpListenerResponse response, int code, string contentType, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = code;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StandInUnit <port> <console-id> [oem] [version]");
                Environment.Exit(2);
            }
            using (new StandInUnit(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : "GEN", args.Length > 3 ? args[3] : "5.0.0"))
            {
                Console.WriteLine("Stand-in unit \"{0}\" on http://127.0.0.1:{1}/", args[1], args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
