/*
 * Runs a peer that serves chunks from a ChunkStore over TCP and reports itself to a tracker over
 * HTTP on a timer. Start must come first: it binds the listener, sets running and starts the
 * accept thread, and AnnounceOnce refuses to send until running is true. Each accepted connection
 * is handed to the thread pool, where Serve answers JSON requests on one stream until the peer
 * closes, a timeout hits or running is cleared. Stop clears running and closes the listener, which
 * makes the blocking accept throw and ends AcceptLoop. QueryPeers is static and reads the
 * tracker's list without needing a started node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Wolf
{
    // P2P-узел: TCP-сервер, отдающий чанки, + периодический аннас на сервер-трекер.
    public sealed class PeerNode : IDisposable
    {
        private readonly ChunkStore store;
        private TcpListener listener;
        private Thread worker;
        private Thread announcer;
        /// <summary>
        /// Volatile because the accept, announce and pool threads read it while Stop clears it from
        /// another thread.
        /// </summary>
        private volatile bool running;

        public int Port { get; private set; }
        /// <summary>
        /// These public fields are read on each announce and each hello, so a change made after
        /// Start shows up in the next message.
        /// </summary>
        public string Hash = "";
        public string SteamId = "";
        public string DisplayName = "";
        public bool IsSeed;

        public event Action<string> OnEvent;
        public event Action<string, bool> OnChunkServed;

        public PeerNode(ChunkStore store) { this.store = store; }

        // слушаем порт с возможным автоподбором: вдруг занят
        public bool Start(int preferredPort)
        {
            // Tries preferredPort through preferredPort+7; for example, if 27000 is busy and 27001
            // is free, Port becomes 27001. Any bind failure just moves on to the next port.
            for (int i = 0; i < 8; i++)
            {
                int p = preferredPort + i;
                try
                {
                    var l = new TcpListener(IPAddress.Any, p);
                    l.Start();
                    listener = l;
                    Port = p;
                    break;
                }
                catch { }
            }
            if (listener == null)
            {
                if (OnEvent != null) OnEvent("P2P: не удалось открыть порт " + preferredPort + "…" + (preferredPort + 7));
                return false;
            }
            running = true;
            worker = new Thread(AcceptLoop) { IsBackground = true, Name = "PeerNode" };
            worker.Start();
            if (OnEvent != null) OnEvent("P2P: порт " + Port + " открыт");
            return true;
        }

        public void AnnounceTo(string serverUrl, int intervalSeconds)
        {
            // Only one announcer thread per node, so later calls with another URL or interval are
            // ignored.
            if (announcer != null) return;
            announcer = new Thread(() =>
            {
                while (running)
                {
                    AnnounceOnce(serverUrl);
                    // Sleeps in one-second steps so that Stop is noticed within about a second
                    // instead of after the whole interval.
                    for (int i = 0; i < intervalSeconds && running; i++) Thread.Sleep(1000);
                }
            }) { IsBackground = true, Name = "PeerAnnounce" };
            announcer.Start();
        }

        public bool AnnounceOnce(string serverUrl)
        {
            if (string.IsNullOrEmpty(serverUrl) || !running) return false;
            // Port is formatted with the invariant culture and the text fields are escaped. The
            // response body is thrown away, and only success or failure is returned.
            string url = serverUrl.TrimEnd('/') + "/announce"
                + "?port=" + Port.ToString(CultureInfo.InvariantCulture)
                + "&steamid=" + Uri.EscapeDataString(SteamId ?? "")
                + "&name=" + Uri.EscapeDataString(DisplayName ?? "")
                + "&hash=" + Uri.EscapeDataString(Hash ?? "")
                + "&server=" + (IsSeed ? "1" : "0")
                + "&bytes=" + store.TotalSize().ToString(CultureInfo.InvariantCulture);
            string body;
            return Http.TryGet(url, 6000, out body);
        }

        // список пиров с трекера
        public static List<PeerInfo> QueryPeers(string serverUrl, string hash, int timeoutMs)
        {
            var result = new List<PeerInfo>();
            string body;
            // On any HTTP failure the caller gets an empty list. The hash is not sent to the
            // tracker, so filtering happens here.
            if (!Http.TryGet(serverUrl.TrimEnd('/') + "/peers", timeoutMs, out body)) return result;
            var root = Json.ParseObject(body);
            foreach (var o in Json.Arr(root, "peers"))
            {
                var d = o as Dictionary<string, object>;
                if (d == null) continue;
                var info = PeerInfo.FromJson(d);
                // A peer is kept when either hash is empty; only two different non-empty hashes
                // drop it.
                if (!string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(info.hash) && info.hash != hash) continue;
                result.Add(info);
            }
            return result;
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                // Throws once Stop has closed the listener, which ends the loop.
                try { client = listener.AcceptTcpClient(); }
                catch { break; }
                // Each client is served on the pool, so one slow peer does not hold up new
                // accepts.
                ThreadPool.QueueUserWorkItem(state => Serve((TcpClient)state), client);
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    // An idle client's read fails after 20 s; the exception is swallowed below and
                    // the using blocks close the connection.
                    client.ReceiveTimeout = 20000;
                    client.SendTimeout = 60000;
                    using (NetworkStream s = client.GetStream())
                    {
                        while (running)
                        {
                            var req = Wire.ReadJson(s);
                            // A null request ends the session.
                            if (req == null) return;
                            string cmd = Json.Str(req, "cmd", "");
                            if (cmd == "hello")
                            {
                                Wire.Write(s, Json.Serialize(new Dictionary<string, object>
                                {
                                    { "ok", true },
                                    { "hash", Hash ?? "" },
                                    { "name", DisplayName ?? "" },
                                    { "seed", IsSeed }
                                }));
                            }
                            else if (cmd == "want")
                            {
                                // какие из запрошенных чанков действительно есть у нас
                                var have = new List<object>();
                                foreach (var h in Json.Arr(req, "chunks"))
                                {
                                    string cs = Convert.ToString(h);
                                    // Answers only with the requested hashes that the store
                                    // reports having, skipping entries that convert to null or
                                    // empty.
                                    if (!string.IsNullOrEmpty(cs) && store.Has(cs, 0)) have.Add(cs);
                                }
                                Wire.Write(s, Json.Serialize(new Dictionary<string, object> { { "ok", true }, { "have", have } }));
                            }
                            else if (cmd == "get")
                            {
                                string h = Json.Str(req, "h", "");
                                // A missing h or an absent chunk gives ok=false with no d or s
                                // fields.
                                byte[] data = string.IsNullOrEmpty(h) ? null : store.Read(h);
                                var resp = new Dictionary<string, object> { { "ok", data != null } };
                                if (data != null)
                                {
                                    // The chunk goes base64-encoded inside the JSON, and s carries
                                    // the raw byte count.
                                    resp["d"] = Convert.ToBase64String(data);
                                    resp["s"] = (long)data.Length;
                                }
                                // Also fires on a miss, with the flag false.
                                if (OnChunkServed != null) OnChunkServed(h, data != null);
                                Wire.Write(s, Json.Serialize(resp));
                            }
                            else
                            {
                                // Unknown commands get an error reply, but the connection stays
                                // open for the next request.
                                Wire.Write(s, Json.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", "unknown cmd" } }));
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Connections already being served are not closed here; each loop ends after its current
        /// request or on a timeout.
        /// </summary>
        public void Stop()
        {
            running = false;
            try { if (listener != null) listener.Stop(); } catch { }
        }

        public void Dispose() { Stop(); }
    }
}
