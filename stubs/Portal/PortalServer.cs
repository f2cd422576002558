// Stand-in for the vendor's web portal (registration, configuration, downloads, updates, bad IP
// reports and billing). One TLS port serves both the service's socket link (one JSON message a
// line, each answered with a WebPortalAnswer) and the https requests of its downloads and updates.
// Sign-in is not rebuilt: any registration key registers a device. Billing: every account is
// unpaid until a caller's own MarkPaid says otherwise.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Compressors.LZMA;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace PortalStandIn
{
    public class PortalServer : IDisposable
    {
        private class Device
        {
            public string Account;
            public string Name;
        }

        private readonly TcpListener listener;
        private readonly X509Certificate2 certificate;
        private readonly JObject config;
        private readonly string dataFolder;
        private readonly string appFolder;
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly List<string> accounts = new List<string>();
        private readonly HashSet<string> paidAccounts = new HashSet<string>();

        /// <param name="port">0 takes a free port; Port tells which.</param>
        /// <param name="configFile">A ServerConfigurationMessage as JSON: the rules handed out.</param>
        /// <param name="dataFolder">Multiset, FlaggedMultiset and StaticResponse files, named {type}{id}.bin.</param>
        /// <param name="appFolder">The program files offered as updates.</param>
        public PortalServer(int port, string configFile, string dataFolder, string appFolder)
        {
            config = JObject.Parse(File.ReadAllText(configFile));
            this.dataFolder = dataFolder;
            this.appFolder = appFolder;
            using (var pfx = typeof(PortalServer).Assembly.GetManifestResourceStream("portal.pfx"))
            using (var ms = new MemoryStream())
            {
                pfx.CopyTo(ms);
                certificate = new X509Certificate2(ms.ToArray(), "portal");
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            // A thread a connection: the device link holds its own for as long as it lasts.
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return; // stopped
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// Billing: the account of this registration key has paid.
        /// </summary>
        public void MarkPaid(string registrationKey)
        {
            lock (devices)
                paidAccounts.Add(registrationKey);
        }

        /// <summary>
        /// The name the device registered under this key now has, or null.
        /// </summary>
        public string GetDeviceName(string registrationKey)
        {
            lock (devices)
                return devices.Values.LastOrDefault(x => x.Account == registrationKey)?.Name;
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var ssl = new SslStream(client.GetStream()))
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    var line = ReadLine(ssl);
                    if (line == null)
                        return;
                    if (line.StartsWith("{"))
                        ServeDevice(ssl, line);
                    else
                        ServeHttp(ssl, line);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Portal stand-in: " + ex.Message);
            }
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                    return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                bytes.Add((byte)b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        #region Device link

        /// <summary>
        /// The first message opens the link with the device's keys; then come reports and renames.
        /// </summary>
        private void ServeDevice(Stream stream, string line)
        {
            var hello = JObject.Parse(line);
            var deviceKey = (string)hello["DeviceKey"];
            var registrationKey = (string)hello["RegistrationKey"];
            lock (devices)
            {
                if (registrationKey != null)
                {
                    devices[deviceKey] = new Device { Account = registrationKey, Name = (string)hello["DeviceName"] };
                    if (!accounts.Contains(registrationKey))
                        accounts.Add(registrationKey);
                }
            }
            var answer = Answer(deviceKey, registrationKey != null ? "KeyAccepted" : "NewConfig");
            while (true)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None) + "\n");
                stream.Write(bytes, 0, bytes.Length);
                if ((string)answer["Answer"] == "WrongKey" || (line = ReadLine(stream)) == null)
                    return;

                var message = JObject.Parse(line);
                if (message["ServerName"] != null)
                {
                    lock (devices)
                    {
                        if (devices.TryGetValue(deviceKey, out var device))
                            device.Name = (string)message["ServerName"];
                    }
                    answer = Answer(deviceKey, "UpToDate");
                }
                else
                {
                    answer = Answer(deviceKey, (long)message["ConfigVer"] == (long)config["ConfigVer"] ? "UpToDate" : "NewConfig");
                }
            }
        }

        /// <summary>
        /// A device it never registered is refused, an unpaid account is told so, else the answer
        /// asked for; a new configuration carries the device's name.
        /// </summary>
        private JObject Answer(string deviceKey, string answer)
        {
            lock (devices)
            {
                if (deviceKey == null || !devices.TryGetValue(deviceKey, out var device))
                    return new JObject { ["Answer"] = "WrongKey" };
                if (!paidAccounts.Contains(device.Account))
                    return new JObject { ["Answer"] = "NoSubscription" };

                var result = new JObject { ["Answer"] = answer, ["UserId"] = accounts.IndexOf(device.Account) + 1 };
                if (answer == "NewConfig")
                {
                    var deviceConfig = (JObject)config.DeepClone();
                    deviceConfig["ServerName"] = device.Name;
                    result["Config"] = deviceConfig;
                }
                return result;
            }
        }

        #endregion

        #region Https

        private void ServeHttp(Stream stream, string requestLine)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                var colon = line.IndexOf(':');
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            var parts = requestLine.Split(' ');
            var method = parts[0];
            var uri = new Uri("https://portal" + parts[1]);
            var path = uri.AbsolutePath;

            if (method == "POST" && path == "/client/BadIps.ashx")
            {
                var body = new byte[int.Parse(headers["Content-Length"])];
                for (int read = 0; read < body.Length;)
                    read += stream.Read(body, read, body.Length - read);
                Respond(stream, "200 OK", new byte[0]);
            }
            else if (method == "GET" && path.StartsWith("/client/get/") && path.EndsWith(".ashx"))
            {
                var type = path.Substring("/client/get/".Length, path.Length - "/client/get/".Length - ".ashx".Length);
                var file = Path.Combine(dataFolder, type + System.Web.HttpUtility.ParseQueryString(uri.Query)["id"] + ".bin");
                if (!File.Exists(file))
                    Respond(stream, "404 Not Found", new byte[0]);
                else
                    SendFile(stream, type, file, headers.TryGetValue("X-Accept-Encoding", out var accept) ? accept.Split(',') : new string[0]);
            }
            else if (method == "GET" && path == "/client/CheckForUpdates.ashx")
            {
                var versions = Directory.GetFiles(appFolder).ToDictionary(Path.GetFileName,
                    x => VersionToInt(FileVersionInfo.GetVersionInfo(x).ProductVersion));
                Respond(stream, "200 OK", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(versions)));
            }
            else if (method == "GET" && path.StartsWith("/client/app/") && File.Exists(Path.Combine(appFolder, Path.GetFileName(path))))
            {
                Respond(stream, "200 OK", File.ReadAllBytes(Path.Combine(appFolder, Path.GetFileName(path))));
            }
            else
            {
                Respond(stream, "404 Not Found", new byte[0]);
            }
        }

        /// <summary>
        /// Multisets go LZMA-compressed, other files gzipped, where the client accepts that.
        /// </summary>
        private static void SendFile(Stream stream, string type, string file, string[] accepted)
        {
            var data = File.ReadAllBytes(file);
            var wanted = type.EndsWith("Multiset") ? "lzma" : "gzip";
            var encoding = accepted.Contains(wanted) ? wanted : accepted.Contains("gzip") ? "gzip" : "plain";
            var output = new MemoryStream();
            if (encoding == "gzip")
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress, true))
                    gzip.Write(data, 0, data.Length);
            }
            else if (encoding == "lzma")
            {
                // The LZMA SDK's .lzma layout: properties, the uncompressed size, the stream.
                using (var lzma = new LzmaStream(new LzmaEncoderProperties(false, 1 << 16), false, new MemoryStream()))
                    output.Write(lzma.Properties, 0, lzma.Properties.Length);
                output.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
                using (var lzma = new LzmaStream(new LzmaEncoderProperties(false, 1 << 16), false, output))
                    lzma.Write(data, 0, data.Length);
            }
            else
            {
                output.Write(data, 0, data.Length);
            }

            Respond(stream, "200 OK", output.ToArray(),
                "X-Name: " + Uri.EscapeDataString(Path.GetFileNameWithoutExtension(file)),
                "X-Build: " + File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-dd HH:mm"),
                "X-Content-Encoding: " + encoding);
        }

        private static void Respond(Stream stream, string status, byte[] body, params string[] headers)
        {
            var head = new StringBuilder($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n");
            foreach (var header in headers)
                head.Append(header).Append("\r\n");
            var bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// a.b.c.d as a * 1000000 + b * 10000 + c * 100 + d, the number form the updater compares.
        /// </summary>
        private static int VersionToInt(string version)
        {
            var numbers = (version ?? "0").Split('.').Select(int.Parse).Concat(new[] { 0, 0, 0, 0 }).Take(4).ToArray();
            return numbers[0] * 1_000_000 + numbers[1] * 10_000 + numbers[2] * 100 + numbers[3];
        }

        #endregion
    }
}
