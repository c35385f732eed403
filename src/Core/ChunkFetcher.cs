/*
 * Fills a chunk store with every requested chunk it lacks, fetching from up to three peers over
 * TCP and from an HTTP base URL at the same time. Fetch first drops chunks the store already has.
 * It splits the rest between one background peer thread and a pool of HTTP worker threads, waits
 * for both, then gives whatever is still missing one more HTTP pass. All threads share a Tally,
 * which serialises progress counting and callbacks under its own lock. They also share a volatile
 * cancel flag that every loop checks. Success is judged only by asking the store again at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace Wolf
{
    /// <summary>
    ///  оло сборки игры из кусочков.
    ///  
    ///  »сточники:
    ///   1) локальна€ папка (кеш после первой установки)
    ///   2) пир (у него уже есть этот кусочек)
    ///   3) наш HTTP-сервер
    /// </summary>
    public sealed class ChunkFetcher
    {
        /// <summary>
        /// FromHttp starts Math.Min of this and the chunk count, so 5 chunks get 5 threads and 40
        /// chunks get 12.
        /// </summary>
        private const int MaxHttpWorkers = 12;
        private readonly ChunkStore store;
        private readonly int timeoutMs;
        public event Action<string> OnEvent;
        public event Action<long, long, string> OnTransfer;
        /// <summary>
        /// Volatile so worker threads see Cancel without locking; nothing resets it, so every later
        /// Fetch on this instance returns false at once.
        /// </summary>
        private volatile bool cancelled;
        public bool Cancelled { get { return cancelled; } }

        public ChunkFetcher(ChunkStore store, int timeoutMs)
        {
            this.store = store;
            this.timeoutMs = timeoutMs;
        }

        public void Cancel() { cancelled = true; }

        /// <summary>
        ///  добивает в store все недостающие кусочки.
        ///  true = всЄ, чего не хватало, теперь есть.
        ///  false = отмена, или кусочки не добрались каким ни было путЄм.
        /// </summary>
        public bool Fetch(IList<ChunkRef> needed, IList<PeerInfo> peers,
                          string httpBase, Action<int, int, string> progress)
        {
            if (cancelled) return false;
            if (needed == null || needed.Count == 0) return true;

            // A chunk counts as present only when the store reports both its hash and its size.
            var missing = needed.Where(c => !store.Has(c.sha, c.size)).ToList();
            if (missing.Count == 0) return true;

            // Progress covers the whole request, but the byte total only covers what must be
            // downloaded: with 10 needed and 4 present, done starts at 4 of 10 and totalBytes sums
            // the 6 missing sizes.
            var tally = new Tally();
            tally.done = needed.Count - missing.Count;
            tally.total = needed.Count;
            tally.totalBytes = missing.Sum(c => c.size);
            tally.progress = progress;
            tally.transfer = OnTransfer;
            tally.log = OnEvent;

            string httpUrl = string.IsNullOrEmpty(httpBase) ? null : httpBase.TrimEnd('/');
            // Only the first three peers are ever tried, in list order.
            List<PeerInfo> livePeers = peers == null
                ? new List<PeerInfo>()
                : peers.Take(3).ToList();

            var httpWanted = new List<ChunkRef>(missing);
            var peerChunks = new List<ChunkRef>();
            bool hasHttp = httpUrl != null;

            if (livePeers.Count > 0 && missing.Count > 0)
            {
                // With HTTP available, peers get a share only when at least 8 chunks are missing:
                // 20 missing gives the first 5 to peers and 15 to HTTP, while 7 missing all go to
                // HTTP. Without HTTP, peers get everything.
                if (hasHttp && missing.Count >= 8)
                {
                    int part = Math.Max(1, missing.Count / 4);
                    {
                        peerChunks = httpWanted.GetRange(0, part);
                        httpWanted.RemoveRange(0, part);
                    }
                }
                else if (!hasHttp)
                {
                    peerChunks = new List<ChunkRef>(missing);
                    httpWanted.Clear();
                }
            }

            var peerLeft = new List<ChunkRef>();
            var peerGate = new object();
            Thread peerThread = null;
            if (peerChunks.Count > 0)
            {
                // Peers are tried one after another, each offered only the chunks the previous
                // peer did not deliver.
                peerThread = new Thread(delegate ()
                {
                    var mine = new List<ChunkRef>(peerChunks);
                    foreach (PeerInfo peer in livePeers)
                    {
                        if (mine.Count == 0 || cancelled) break;
                        List<ChunkRef> still = FromPeer(peer, mine,
                            chunk => tally.Add(chunk, peer.name + " (" + peer.ip + ")"));
                        mine = still;
                    }
                    // Written under peerGate here and read under it after Join, so the main thread
                    // sees the finished list.
                    lock (peerGate) peerLeft.AddRange(mine);
                });
                peerThread.IsBackground = true;
                peerThread.Name = "ChunkPeers";
                peerThread.Start();
            }

            // The first HTTP pass runs on the calling thread while the peer thread is working.
            // With no base URL the HTTP share is carried over unfetched.
            var httpLeft = httpUrl == null
                ? new List<ChunkRef>(httpWanted)
                : FromHttp(httpWanted, httpUrl, tally);

            // Must finish before peerLeft is merged, otherwise chunks still in flight with a peer
            // would be missed or fetched twice.
            if (peerThread != null) peerThread.Join();

            lock (peerGate) httpLeft.AddRange(peerLeft);
            // One retry pass covers chunks the peers could not supply and chunks that failed in
            // the first HTTP pass. Its result is not consulted again, because the final check asks
            // the store.
            if (httpLeft.Count > 0 && !cancelled && httpUrl != null)
                httpLeft = FromHttp(httpLeft, httpUrl, tally);

            if (cancelled) return false;
            // Without HTTP and with no peer holding a chunk, this is false even though no error
            // was raised.
            return missing.All(c => store.Has(c.sha, c.size));
        }

        // --- HTTP на до MaxHttpWorkers потоков ---

        private List<ChunkRef> FromHttp(List<ChunkRef> wanted, string baseUrl, Tally tally)
        {
            var failed = new List<ChunkRef>();
            if (wanted == null || wanted.Count == 0 || cancelled) return failed;
            string source = "сервер (HTTP)";
            var gate = new object();
            // Shared cursor into wanted: each worker claims the next index under gate, so each
            // chunk is handed out once.
            int next = 0;

            int workers = Math.Min(MaxHttpWorkers, wanted.Count);
            var threads = new List<Thread>();
            for (int t = 0; t < workers; t++)
            {
                var thread = new Thread(delegate ()
                {
                    while (!cancelled)
                    {
                        ChunkRef chunk;
                        lock (gate)
                        {
                            if (next >= wanted.Count) break;
                            chunk = wanted[next++];
                        }
                        // The chunk may already be in the store from a peer or an earlier pass; it
                        // is skipped without being counted again.
                        if (store.Has(chunk.sha, chunk.size)) continue;

                        byte[] data;
                        // Each chunk is requested by hash at baseUrl/chunk/<sha>, with 3 passed as
                        // the attempt count.
                        if (!Http.TryGetBytesRetry(baseUrl + "/chunk/" + chunk.sha, timeoutMs, 3, out data))
                        {
                            tally.Say("чанк " + Short(chunk.sha) + " не получен, пропускаю");
                            lock (gate) failed.Add(chunk);
                            continue;
                        }

                        bool stored;
                        // If Put throws, the chunk still counts as stored when Has then reports it
                        // present with the right size.
                        try { stored = store.Put(chunk.sha, data); }
                        catch { stored = store.Has(chunk.sha, chunk.size); }

                        if (!stored)
                        {
                            tally.Say("хэш не совпал: " + Short(chunk.sha));
                            lock (gate) failed.Add(chunk);
                            continue;
                        }

                        // Only chunks the store accepted advance the progress counters.
                        tally.Add(chunk, source);
                    }
                });
                thread.IsBackground = true;
                thread.Name = "ChunkHttp" + t;
                thread.Start();
                threads.Add(thread);
            }
            // Chunks never claimed because of cancellation are absent from failed, so the result
            // lists only actual failures.
            foreach (Thread t in threads) t.Join();
            return failed;
        }

        // --- пиры по TCP: want / get ---

        /// <summary>
        /// ¬ернуть то, что ещЄ нужно.
        /// </summary>
        private List<ChunkRef> FromPeer(PeerInfo peer, List<ChunkRef> wanted, Action<ChunkRef> onGot)
        {
            var left = new List<ChunkRef>(wanted);
            try
            {
                using (var client = new TcpClient())
                {
                    // The connect wait is bounded by timeoutMs; on timeout every wanted chunk is
                    // returned as still needed.
                    var connect = client.BeginConnect(peer.ip, peer.port, null, null);
                    if (!connect.AsyncWaitHandle.WaitOne(timeoutMs)) return left;
                    client.EndConnect(connect);
                    // Reads get double the timeout, since a get reply carries a whole base64
                    // chunk.
                    client.ReceiveTimeout = timeoutMs * 2;
                    client.SendTimeout = timeoutMs;

                    using (NetworkStream stream = client.GetStream())
                    {
                        var msg = new Dictionary<string, object>();
                        msg["cmd"] = "want";
                        // One want message lists every outstanding hash; the peer answers with the
                        // subset in its have array.
                        msg["chunks"] = left.Select(x => (object)x.sha).ToList();
                        Wire.Write(stream, Json.Serialize(msg));

                        Dictionary<string, object> res = Wire.ReadJson(stream);
                        if (res == null) return left;
                        // Hashes are matched case-insensitively. An empty have set ends the
                        // session without any get requests.
                        var have = new HashSet<string>(Json.Arr(res, "have").Select(o => Convert.ToString(o)),
                            StringComparer.OrdinalIgnoreCase);
                        if (have.Count == 0) return left;

                        // Each matching chunk is requested in turn on the same connection, with
                        // one get and one reply per hash.
                        foreach (ChunkRef chunk in left.Where(x => have.Contains(x.sha)).ToList())
                        {
                            if (cancelled) break;
                            var get = new Dictionary<string, object>();
                            get["cmd"] = "get";
                            get["h"] = chunk.sha;
                            Wire.Write(stream, Json.Serialize(get));

                            Dictionary<string, object> reply = Wire.ReadJson(stream);
                            // A missing or not-ok reply skips only that chunk; the loop moves on
                            // to the next hash.
                            if (reply == null || !Json.Bool(reply, "ok", false)) continue;
                            byte[] data;
                            try { data = Convert.FromBase64String(Json.Str(reply, "d", "")); }
                            catch { continue; }
                            // onGot fires only when the store accepts the data, so rejected chunks
                            // stay in the remaining list.
                            if (store.Put(chunk.sha, data) && onGot != null) onGot(chunk);
                        }
                    }
                }
            }
            catch
            {
                // Any exception, including a read timeout in the middle of the session, ends work
                // with this peer and is logged as the peer being unreachable.
                if (OnEvent != null) OnEvent("пир " + peer.ip + ":" + peer.port + " недоступен");
            }

            // The remainder is rebuilt from the store, so chunks received before a failure are not
            // asked of the next peer.
            return left.Where(x => !store.Has(x.sha, x.size)).ToList();
        }

        // --- прогресс ---

        private sealed class Tally
        {
            /// <summary>
            /// done and total count chunks for the progress callback; doneBytes and totalBytes
            /// count bytes for the transfer callback.
            /// </summary>
            public int done;
            public int total;
            public long doneBytes;
            public long totalBytes;
            public Action<int, int, string> progress;
            public Action<long, long, string> transfer;
            public Action<string> log;
            public readonly object gate = new object();

            public void Add(ChunkRef c, string source)
            {
                // Both callbacks run inside the lock on whichever worker thread finished the
                // chunk, so handlers must be quick and must marshal to the UI themselves.
                lock (gate)
                {
                    done++;
                    doneBytes += c.size;
                    if (progress != null) progress(done, total, source);
                    if (transfer != null) transfer(doneBytes, totalBytes, source);
                }
            }

            public void Say(string message)
            {
                // Not locked, so messages from different threads can arrive in any order.
                if (log != null) log(message);
            }
        }

        // --- мелочь ---

        private static string Short(string sha)
        {
            // A hash like "0123456789ab" becomes "01234567"; null and strings of 8 characters or
            // fewer pass through unchanged.
            return sha != null && sha.Length > 8 ? sha.Substring(0, 8) : sha;
        }
    }
}
