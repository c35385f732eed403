/*
 * A small HTTP/1.1 server built on TcpListener. Bind starts a background accept thread, and each
 * accepted connection is handed to the thread pool. There one request is read into an HttpCtx and
 * matched to a handler, first by exact normalized path and then by path prefix. The handler writes
 * a single response, and the connection is closed. The route table is shared between Map callers
 * and pool threads, so it is guarded by a lock on the dictionary. HttpCtx parses the request line,
 * query, headers and body; only the first response written for a request reaches the stream.
 */
namespace Wolf
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    // ================================================================== маленький HTTP-сервер
    // Соединения принимаются в отдельном потоке, обработчики выполняются на пуле;
    // таблица маршрутов меняется под блокировкой.
    public sealed class MiniHttp : IDisposable
    {
        /// <summary>
        /// The handler writes its own response through the ctx helpers; if it writes nothing, the
        /// connection is closed without sending any response bytes.
        /// </summary>
        public delegate void HttpHandler(HttpCtx ctx);

        /// <summary>
        /// Raised on pool threads: connection failures arrive prefixed "http: ", and handler
        /// exceptions arrive as "path -&gt; message".
        /// </summary>
        public event Action<string> OnError;

        /// <summary>Порт, переданный в Bind.</summary>
        public int Port { get; private set; }

        /// <summary>
        /// Mirrors the flag that Stop clears; it does not show whether the accept thread has
        /// actually exited.
        /// </summary>
        public bool IsRunning { get { return running; } }

        private TcpListener listener;
        /// <summary>
        /// Volatile, so the accept thread sees the write made by Stop without taking a lock.
        /// </summary>
        private volatile bool running;
        private Thread worker;

        /// <summary>
        /// Keys are stored normalized and compared case-insensitively, so "/Pull/" and "/pull"
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, HttpHandler> routes = new Dictionary<string, HttpHandler>(StringComparer.OrdinalIgnoreCase);

        public void Map(string path, HttpHandler handler)
        {
            // Assigning through the indexer replaces an existing handler for the same path instead
            // of throwing.
            lock (routes) routes[Normalize(path)] = handler;
        }

        /// <summary>Раздача подкаталога: /pull/{hash} -> folder/{hash}. С защитой от выхода за пределы folder.</summary>
        public void MapFolder(string path, string folder)
        {
            // The prefix is computed once at mapping time, so each request only has to strip it;
            // e.g. "pull/" becomes "/pull".
            string prefix = Normalize(path);
            Map(path, delegate(HttpCtx ctx)
            {
                // With prefix "/pull", the path "/pull/ab12" yields "ab12". Leading slashes are
                // trimmed, so "/pull//ab12" gives the same result.
                string sub = ctx.Path.Length > prefix.Length ? ctx.Path.Substring(prefix.Length).TrimStart('/') : "";
                // Any ".." is refused outright, even inside a name like "a..b", before the
                // containment check below runs.
                if (sub.Contains("..")) { ctx.NotFound(); return; }

                // A request for the mapped path itself names no file.
                if (string.IsNullOrEmpty(sub)) { ctx.NotFound(); return; }

                // The root ends in a backslash so that StartsWith cannot accept a sibling folder
                // such as "C:\data2" under the root "C:\data".
                string root = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
                // Slashes become Windows separators, and GetFullPath resolves any remaining
                // relative segments, so the check below sees the real target.
                string full = Path.GetFullPath(root + sub.Replace('/', '\\'));
                // Both conditions must hold; a directory fails File.Exists and therefore also gets
                // 404.
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                {
                    ctx.NotFound();
                    return;
                }
                ctx.SendFile(full);
            });
        }

        /// <summary>
        /// Listens on every IPv4 interface. If Start throws, for example because the port is busy,
        /// Port and running stay unchanged and no thread starts.
        /// </summary>
        public void Bind(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Port = port;
            running = true;
            // A background thread, so the accept loop does not keep the process alive.
            worker = new Thread(AcceptLoop) { IsBackground = true, Name = "MiniHttp" };
            worker.Start();
        }

        public void Stop()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends the loop;
            // requests already running on the pool are not waited for.
            running = false;
            try { if (listener != null) listener.Stop(); } catch { }
        }

        public void Dispose() { Stop(); }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                // Any accept failure, including the one caused by Stop, ends the loop for good.
                try { client = listener.AcceptTcpClient(); }
                catch { break; }
                // The client is passed as the state argument, so each work item gets its own
                // connection.
                ThreadPool.QueueUserWorkItem(delegate(object state) { Serve((TcpClient)state); }, client);
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                // A client that sends nothing for 30 s fails the read. Each write may take up to
                // 120 s, which leaves room for slow file downloads.
                client.ReceiveTimeout = 30000;
                client.SendTimeout = 120000;
                // The using blocks close the stream and socket after exactly one request, which
                // matches the Connection: close header.
                using (client)
                using (var ns = client.GetStream())
                {
                    var ctx = HttpCtx.Read(ns, client);
                    // Null means the stream ended before the header block was read, or the request
                    // line was malformed.
                    if (ctx == null) return;
                    Route(ctx, ns);
                }
            }
            catch (Exception ex)
            {
                var cb = OnError;
                if (cb != null) cb("http: " + ex.Message);
            }
        }

        /// <summary>
        /// If several prefixes match, for example "/a" and "/a/b", dictionary enumeration order
        /// decides which handler runs. Handler exceptions are reported and turned into a 500
        /// response, unless a response was already written.
        /// </summary>
        private void Route(HttpCtx ctx, NetworkStream ns)
        {
            try
            {
                string path = Normalize(ctx.Path);
                HttpHandler handler;
                // The lock covers both the lookup and the prefix scan, so Map cannot change the
                // dictionary mid-enumeration; the handler itself runs outside the lock.
                lock (routes)
                    if (!routes.TryGetValue(path, out handler))
                    {
                        // префиксное совпадение: /files/123/face.png
                        foreach (var kv in routes)
                            if (path.StartsWith(kv.Key + "/", StringComparison.OrdinalIgnoreCase)) { handler = kv.Value; break; }
                    }
                if (handler == null) { ctx.NotFound(); return; }
                handler(ctx);
            }
            catch (Exception ex)
            {
                var cb = OnError;
                if (cb != null) cb(ctx.Path + " -> " + ex.Message);
                // This call is ignored if the handler already responded, and it is wrapped because
                // the client may already be gone.
                try { ctx.Error(ex.Message); }
                catch { }
            }
            finally
            {
                // Runs after NotFound, success or an exception alike; failures are ignored because
                // the connection is about to close.
                try { ns.Flush(); }
                catch { }
            }
        }

        /// <summary>
        /// null or "" gives "/"; " pull/ " gives "/pull"; "/" gives "/". Only one trailing slash is
        /// removed, so "/a//" becomes "/a/".
        /// </summary>
        private static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return "/";
            string p = path.Trim();
            if (!p.StartsWith("/")) p = "/" + p;
            if (p.EndsWith("/")) p = p.Substring(0, p.Length - 1);
            return p.Length == 0 ? "/" : p;
        }

        /// <summary>
        /// Chosen by extension alone; an unknown or missing extension falls back to the generic
        /// binary type.
        /// </summary>
        internal static string GuessMime(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            switch (ext)
            {
                case ".json": return "application/json; charset=utf-8";
                case ".xml":  return "application/xml; charset=utf-8";
                case ".txt":  return "text/plain; charset=utf-8";
                case ".html":
                case ".htm":  return "text/html; charset=utf-8";
                case ".css":  return "text/css; charset=utf-8";
                case ".js":   return "application/javascript; charset=utf-8";
                case ".svg":  return "image/svg+xml";
                case ".png":  return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".ico":  return "image/x-icon";
                case ".zip":  return "application/zip";
                default:      return "application/octet-stream";
            }
        }

    }

    /// <summary>
    /// Запрос и ответ клиента MiniHttp: разбирают и пишут заголовки, разбирают
    /// строку запроса, отдают JSON, текст или файл с диска целиком.
    /// Один оборот: маршрут читает строку, зовёт обработчик и пишет ответ.
    /// </summary>
    public sealed class HttpCtx
    {
        private readonly NetworkStream ns;
        /// <summary>
        /// Set by the first WriteBody or SendFile; later calls return silently, so a second header
        /// block is never appended.
        /// </summary>
        private bool responded;

        public string Method = "GET";
        public string Path = "/";
        public string RemoteIp = "";
        public string RawQuery = "";
        private byte[] body = new byte[0];
        /// <summary>
        /// Query parameters with case-insensitive keys; when a key repeats, the last value wins.
        /// </summary>
        private readonly Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private HttpCtx(NetworkStream stream) { ns = stream; }

        // ------------------------------------------------------------ чтение запроса
        public static HttpCtx Read(NetworkStream ns, TcpClient client)
        {
            // Best effort; left empty if the endpoint is not an IP endpoint.
            var ctx = new HttpCtx(ns);
            try { ctx.RemoteIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString(); }
            catch { }

            // заголовки до пустой строки
            var headBytes = new List<byte>(2048);
            // state counts how many bytes of CR LF CR LF have matched in a row. A mismatch resets
            // it to 1 if the byte is CR, otherwise to 0. Reading stops right after the blank line,
            // so the body stays unread in the stream.
            int state = 0;
            // Headers are capped at 64 KiB; when the cap is reached without a terminator, parsing
            // goes on with what was read.
            while (headBytes.Count < 65536)
            {
                int b = ns.ReadByte();
                if (b < 0) return null;
                headBytes.Add((byte)b);
                byte[] expect = { 13, 10, 13, 10 };
                state = (b == expect[state]) ? state + 1 : (b == expect[0] ? 1 : 0);
                if (state == 4) break;
            }
            string head = Encoding.ASCII.GetString(headBytes.ToArray());
            string[] lines = head.Replace("\r\n", "\n").Split('\n');
            if (lines.Length == 0) return null;

            // "GET /pull/ab?x=1 HTTP/1.1" splits into method, target and version; a line with
            // fewer than two parts is rejected.
            string[] first = lines[0].Split(' ');
            if (first.Length < 2) return null;
            ctx.Method = first[0].ToUpperInvariant();
            string target = first[1];
            // The path is decoded only after the query is split off, so an encoded "%3F" stays in
            // Path instead of starting a query.
            int q = target.IndexOf('?');
            if (q >= 0)
            {
                ctx.Path = UrlDecode(target.Substring(0, q));
                ctx.RawQuery = target.Substring(q + 1);
                // "a=1&b&c=%20x" gives a="1", b="" and c=" x". A '+' stays a literal plus, because
                // UnescapeDataString decodes only percent escapes.
                foreach (string pair in ctx.RawQuery.Split('&'))
                {
                    if (pair.Length == 0) continue;
                    int e = pair.IndexOf('=');
                    if (e < 0) ctx.args[UrlDecode(pair)] = "";
                    else ctx.args[UrlDecode(pair.Substring(0, e))] = UrlDecode(pair.Substring(e + 1));
                }
            }
            else ctx.Path = UrlDecode(target);

            // Content-Length is the only header used; an unparsable or non-positive value means no
            // body is read.
            int contentLength = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) break;
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out contentLength);
            }

            // Reads until the declared length or until the stream ends; a short body is kept as
            // received, without an error.
            if (contentLength > 0)
            {
                var received = new MemoryStream();
                byte[] buf = new byte[64 * 1024];
                int read = 0;
                while (read < contentLength)
                {
                    // Each read asks for at most the remaining length, so no bytes past the body
                    // are consumed.
                    int n = ns.Read(buf, 0, Math.Min(buf.Length, contentLength - read));
                    if (n <= 0) break;
                    received.Write(buf, 0, n);
                    read += n;
                }
                ctx.body = received.ToArray();
            }

            return ctx;
        }

        /// <summary>
        /// Returns null for an absent key and "" for a key given without "=".
        /// </summary>
        public string Query(string name)
        {
            string v;
            return args.TryGetValue(name, out v) ? v : null;
        }

        public string Body
        {
            get { return Encoding.UTF8.GetString(body); }
        }

        // ------------------------------------------------------------ ответ
        private void WriteHead(int status, string contentType, long length)
        {
            // Only 200, 400 and 404 get their standard reason phrases; every other code, including
            // the 500 sent by Error, is labelled "Error".
            string reason;
            switch (status)
            {
                case 200: reason = "OK"; break;
                case 400: reason = "Bad Request"; break;
                case 404: reason = "Not Found"; break;
                default: reason = "Error"; break;
            }
            var h = new StringBuilder();
            h.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            h.Append("Content-Type: ").Append(contentType).Append("\r\n");
            // Content-Length is always sent and the connection is declared closed, so the client
            // knows where the body ends.
            h.Append("Content-Length: ").Append(length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
            h.Append("Cache-Control: no-cache\r\n");
            h.Append("Access-Control-Allow-Origin: *\r\n");
            h.Append("Connection: close\r\n\r\n");
            var bytes = Encoding.ASCII.GetBytes(h.ToString());
            ns.Write(bytes, 0, bytes.Length);
        }

        public void WriteBody(int status, string contentType, byte[] data)
        {
            if (responded) return;
            responded = true;
            // data must not be null, because its length is read here.
            WriteHead(status, contentType, data.LongLength);
            if (data.Length > 0) ns.Write(data, 0, data.Length);
            ns.Flush();
        }

        public void Json(object value, int status)
        {
            // Fully qualified because this method is itself named Json.
            WriteBody(status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(Wolf.Json.Serialize(value)));
        }

        public void Ok(object value) { Json(value, 200); }

        public void Text(string text, int status)
        {
            WriteBody(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? ""));
        }

        public void Html(string html)
        {
            WriteBody(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html ?? ""));
        }

        public void NotFound() { Text("not found", 404); }
        public void Error(string message) { Text(message ?? "error", 500); }

        /// <summary>
        /// The file is streamed in 128 KiB chunks instead of being loaded whole; its length is read
        /// before it is opened.
        /// </summary>
        public void SendFile(string full)
        {
            if (responded) return;
            responded = true;
            long len = new FileInfo(full).Length;
            WriteHead(200, MiniHttp.GuessMime(full), len);
            using (var fs = File.OpenRead(full))
            {
                byte[] buf = new byte[128 * 1024];
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0) ns.Write(buf, 0, n);
            }
            ns.Flush();
        }

        // ------------------------------------------------------------ детали
        private static string UrlDecode(string raw)
        {
            // A malformed escape falls back to the raw text, and null becomes "".
            try { return Uri.UnescapeDataString(raw ?? ""); }
            catch { return raw ?? ""; }
        }

    }
}
