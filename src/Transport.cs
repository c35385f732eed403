/*
 * Outbound HTTP helpers on HttpWebRequest, plus address discovery, newline framing for TCP
 * messages, and the peer record exchanged as JSON. Get, GetBytes, Post and PostForm throw on
 * failure. The Try variants turn failures into false. The Retry variants repeat only failures
 * judged transient, pausing a little longer each time. PublicIp and PublicIpCached share a
 * 30-minute cache under one lock, so repeated calls within that window query no external service.
 */
namespace Wolf
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Исходящий HTTP-клиент и обнаружение адреса: GET / POST / POST-форма и
    /// повторные запросы с паузой, собственные адреса узла и публичный адрес.
    /// </summary>
    public static class Http
    {
        static Http()
        {
            // Runs once, before Http is first used, and sets process-wide ServicePointManager
            // values that affect every HttpWebRequest in the process. The protocol assignment is
            // wrapped because a runtime may reject one of the listed values.
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls
                    | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
            // Allows up to 32 concurrent connections per host.
            ServicePointManager.DefaultConnectionLimit = 32;
        }

        // ------------------------------------------------------------ GET
        public static string Get(string url, int timeoutMs)
        {
            // A non-success status surfaces as a WebException from GetResponse. The body is
            // decoded as UTF-8 whatever charset the server declares, and gzip or deflate content
            // is unpacked automatically.
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "WolfSuite/1.0";
            req.KeepAlive = false;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static byte[] GetBytes(string url, int timeoutMs, Action<long> onProgress)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            // Timeout covers waiting for the response headers, while ReadWriteTimeout covers each
            // body read; for example, 10000 ms gives 40 s per read on a large download.
            req.ReadWriteTimeout = timeoutMs * 4;
            req.UserAgent = "WolfSuite/1.0";
            req.KeepAlive = true;
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var stream = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                byte[] buf = new byte[64 * 1024];
                long total = 0;
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    total += n;
                    // Reports the running total after each chunk, e.g. 65536, then 131072; the
                    // whole body is still held in memory and returned as one array.
                    if (onProgress != null) onProgress(total);
                }
                return ms.ToArray();
            }
        }

        // ------------------------------------------------------------ POST
        public static string Post(string url, string body, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "WolfSuite/1.0";
            req.ContentType = "application/json; charset=utf-8";
            req.KeepAlive = false;
            // A null body is sent as an empty request body; ContentLength must be set before the
            // request stream is opened.
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            req.ContentLength = data.Length;
            using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>POST формы application/x-www-form-urlencoded.</summary>
        public static string PostForm(string url, IDictionary<string, string> fields, int timeoutMs)
        {
            // Keys and values pass through EscapeDataString, so a space becomes "%20"; {a:"x y",
            // b:""} gives "a=x%20y&b=". A null dictionary sends an empty body.
            var sb = new StringBuilder();
            if (fields != null)
                foreach (var kv in fields)
                {
                    if (sb.Length > 0) sb.Append('&');
                    sb.Append(Uri.EscapeDataString(kv.Key ?? ""));
                    sb.Append('=');
                    sb.Append(Uri.EscapeDataString(kv.Value ?? ""));
                }
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "WolfSuite/1.0";
            req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
            req.KeepAlive = false;
            req.ContentLength = data.Length;
            using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        // ------------------------------------------------------------ повторы
        public static string GetRetry(string url, int timeoutMs, int attempts)
        {
            // Fewer than one attempt counts as one. Pauses grow linearly: 250 ms after the first
            // failure and 500 ms after the second, so three attempts wait at most 750 ms in total.
            attempts = Math.Max(1, attempts);
            Exception last = null;
            for (int i = 1; i <= attempts; i++)
            {
                try { return Get(url, timeoutMs); }
                catch (Exception ex)
                {
                    last = ex;
                    // A non-retryable error, or the final attempt, stops the loop at once.
                    if (!Retryable(ex) || i == attempts) break;
                    System.Threading.Thread.Sleep(250 * i);
                }
            }
            // The last caught exception is rethrown to the caller.
            throw last ?? new Exception("request failed");
        }

        /// <summary>
        /// Every failure, including a non-retryable one, becomes false with text set to null.
        /// </summary>
        public static bool TryGetRetry(string url, int timeoutMs, int attempts, out string text)
        {
            try { text = GetRetry(url, timeoutMs, attempts); return true; }
            catch { text = null; return false; }
        }

        /// <summary>
        /// Uses the same retry schedule as GetRetry, but reports failure as false with data null,
        /// and passes no progress callback.
        /// </summary>
        public static bool TryGetBytesRetry(string url, int timeoutMs, int attempts, out byte[] data)
        {
            attempts = Math.Max(1, attempts);
            data = null;
            for (int i = 1; i <= attempts; i++)
            {
                try { data = GetBytes(url, timeoutMs, null); return true; }
                catch (Exception ex)
                {
                    data = null;
                    if (!Retryable(ex) || i == attempts) break;
                    System.Threading.Thread.Sleep(250 * i);
                }
            }
            return false;
        }

        /// <summary>
        /// Сбой временный: соединение оборвалось, таймаут, сервер отдал 5xx.
        /// На 4xx повтор бессмысленен.
        /// </summary>
        private static bool Retryable(Exception ex)
        {
            // A WebException with no HTTP response (refused connection, name lookup failure,
            // timeout) or with status 500 or above is retried; a 404 is not. An IOException is
            // also retried, and anything else fails at once.
            var we = ex as WebException;
            if (we != null)
            {
                var http = we.Response as HttpWebResponse;
                bool retry = http == null || (int)http.StatusCode >= 500;
                // The error response is closed here, because nothing reads it after this decision.
                if (we.Response != null) we.Response.Close();
                return retry;
            }
            return ex is IOException;
        }

        /// <summary>
        /// Any exception, including an HTTP error status, yields false after a single try.
        /// </summary>
        public static bool TryGet(string url, int timeoutMs, out string text)
        {
            try { text = Get(url, timeoutMs); return true; }
            catch { text = null; return false; }
        }

        public static bool TryGetBytes(string url, int timeoutMs, out byte[] data)
        {
            // Single try, no progress reporting; any failure leaves data null.
            try { data = GetBytes(url, timeoutMs, null); return true; }
            catch { data = null; return false; }
        }

        // ------------------------------------------------------------ адрес
        /// <summary>IPv4-адреса работающих сетевых интерфейсов, кроме loopback и link-local.</summary>
        public static List<string> LocalIps()
        {
            // Addresses come back in interface order without duplicates; the list is empty if
            // enumeration fails.
            var list = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties props;
                    // If one interface's properties can't be read, only that interface is skipped.
                    try { props = nic.GetIPProperties(); }
                    catch { continue; }
                    foreach (var ua in props.UnicastAddresses)
                    {
                        var a = ua.Address;
                        if (a == null || a.AddressFamily != AddressFamily.InterNetwork) continue;
                        if (IPAddress.IsLoopback(a)) continue;
                        string s = a.ToString();
                        if (s.StartsWith("169.254.")) continue;          // link-local
                        if (!list.Contains(s)) list.Add(s);
                    }
                }
            }
            catch { }
            return list;
        }

        // ------------------------------------------------------------ публичный адрес

        private static readonly object publicIpGate = new object();
        private static string publicIpCache;
        /// <summary>
        /// MinValue marks a cache that has never been filled.
        /// </summary>
        private static DateTime publicIpCacheUtc = DateTime.MinValue;
        private static readonly TimeSpan PublicIpTtl = TimeSpan.FromMinutes(30);

        /// <summary>Уже найденный публичный адрес - сеть не трогает.</summary>
        public static string PublicIpCached()
        {
            // Returns null if nothing is cached or the entry is 30 minutes old or more; it never
            // refreshes, so only PublicIp refills the cache.
            lock (publicIpGate)
                if (publicIpCache != null && DateTime.UtcNow - publicIpCacheUtc < PublicIpTtl)
                    return publicIpCache;
            return null;
        }

        /// <summary>
        /// Публичный IPv4 узла, спрошенный у внешних сервисов простыми GET.
        /// Ответ кэшируется на полчаса.
        /// </summary>
        public static string PublicIp()
        {
            var cached = PublicIpCached(); // есть в памяти - сеть не трогаем
            if (!string.IsNullOrEmpty(cached)) return cached;

            // Services are tried in order with 2500 ms each. The first reply that parses as an
            // IPv4 address wins, and IPv6 or other text falls through to the next service.
            string[] services = {
                "https://api.ipify.org",
                "https://ipv4.icanhazip.com",
                "http://checkip.amazonaws.com"
            };
            for (int i = 0; i < services.Length; i++)
            {
                string text;
                if (!TryGet(services[i], 2500, out text)) continue;
                string ip = (text ?? "").Trim();
                IPAddress parsed;
                if (IPAddress.TryParse(ip, out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Written under the same lock the reader uses, so the address and its
                    // timestamp always change together.
                    lock (publicIpGate)
                    {
                        publicIpCache = ip;
                        publicIpCacheUtc = DateTime.UtcNow;
                    }
                    return ip;
                }
            }
            // A failure is not cached, so the next call queries the services again.
            return null;
        }

        /// <summary>Адрес принимает TCP-соединение за отведённое время.</summary>
        public static bool TcpAlive(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    // The connect is started asynchronously and waited on for up to timeoutMs; on
                    // timeout the client is disposed, abandoning the pending attempt, and false is
                    // returned.
                    var iar = client.BeginConnect(host, port, null, null);
                    if (!iar.AsyncWaitHandle.WaitOne(timeoutMs)) return false;
                    client.EndConnect(iar);
                    return client.Connected;
                }
            }
            catch { return false; }
        }
    }

    // ================================================================== TCP-протокол

    internal static class Wire
    {
        public static void Write(Stream s, string payload)
        {
            // One message per line: the payload plus "\n", in UTF-8, flushed so the peer sees it
            // at once. The payload must not contain its own newline, or the reader will see two
            // messages.
            byte[] bytes = Encoding.UTF8.GetBytes(payload + "\n");
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        /// <summary>Читает строку до перевода строки; длиннее 8 МБ - ошибка.</summary>
        public static string ReadLine(Stream s)
        {
            // Reads byte by byte, so nothing after the newline is taken from the stream; once a
            // line grows past 8 MiB, reading stops with an IOException.
            var ms = new MemoryStream(4096);
            int b;
            while ((b = s.ReadByte()) >= 0)
            {
                if (b == '\n') break;
                ms.WriteByte((byte)b);
                if (ms.Length > 8 * 1024 * 1024) throw new IOException("line too long");
            }
            // Null only when the stream ends with no bytes read; a final line without a newline is
            // still returned.
            if (b < 0 && ms.Length == 0) return null;
            // Bytes are decoded only after the whole line is collected, so multi-byte characters
            // stay intact; Trim also drops a CR from CRLF endings.
            return Encoding.UTF8.GetString(ms.ToArray()).Trim();
        }

        public static Dictionary<string, object> ReadJson(Stream s)
        {
            string line = ReadLine(s);
            // Null at end of stream; otherwise the single line is parsed as one JSON object.
            return line == null ? null : Json.ParseObject(line);
        }
    }

    /// <summary>
    /// Узел сети: адрес с портом, учётная запись Steam, имя, хэш сборки,
    /// число и объём файлов, время последнего появления.
    /// </summary>
    public sealed class PeerInfo
    {
        public string ip;
        public int port;
        public string steamid = "";
        public string name = "";
        public string hash = "";
        public int files;
        public long bytes;
        /// <summary>
        /// Defaults to the moment of construction; FromJson does not read "seen", so a parsed peer
        /// is stamped with the time it was parsed.
        /// </summary>
        public DateTime seenUtc = DateTime.UtcNow;
        public bool isServer;

        public Dictionary<string, object> ToJson()
        {
            var d = new Dictionary<string, object>();
            d["ip"] = ip;
            d["port"] = port;
            d["steamid"] = steamid;
            d["name"] = name;
            d["hash"] = hash;
            d["files"] = files;
            d["bytes"] = bytes;
            // Only the time of day is written; the date is not included.
            d["seen"] = seenUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            // The flag is written under the key "server", which FromJson reads back.
            d["server"] = isServer;
            return d;
        }

        /// <summary>
        /// Reads the keys that ToJson writes, except "seen", passing an empty string, 0 or false as
        /// the default for each.
        /// </summary>
        public static PeerInfo FromJson(Dictionary<string, object> d)
        {
            return new PeerInfo
            {
                ip = Json.Str(d, "ip", ""),
                port = Json.Int(d, "port", 0),
                steamid = Json.Str(d, "steamid", ""),
                name = Json.Str(d, "name", ""),
                hash = Json.Str(d, "hash", ""),
                files = Json.Int(d, "files", 0),
                bytes = Json.Long(d, "bytes", 0),
                isServer = Json.Bool(d, "server", false),
            };
        }
    }
}
