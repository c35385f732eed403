/*
 * Keeps an in-memory table of peers keyed by "ip:port" and serves it through MiniHttp at
 * /announce, /peers and /who. An announce upserts the caller's record, using the IP taken from the
 * connection, and replies with up to 25 matching neighbours. Entries whose seenUtc is older than
 * four minutes are hidden from Neighbours and All and are deleted by Prune. All table access goes
 * through one lock, so handlers may run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wolf
{
    public sealed class Tracker
    {
        private readonly object gate = new object();
        /// <summary>
        /// Keys match ignoring case.
        /// </summary>
        private readonly Dictionary<string, PeerInfo> peers = new Dictionary<string, PeerInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly TimeSpan ttl = TimeSpan.FromMinutes(4);

        public event Action<string> OnEvent;

        public void Register(PeerInfo p)
        {
            // Records without an ip or a positive port are dropped silently.
            if (string.IsNullOrEmpty(p.ip) || p.port <= 0) return;
            string key = p.ip + ":" + p.port;
            lock (gate)
            {
                PeerInfo old;
                // The rename event fires only for an existing key with a different non-empty name,
                // and it is raised while the lock is held.
                if (peers.TryGetValue(key, out old))
                    if (!string.IsNullOrEmpty(p.name) && old.name != p.name && OnEvent != null)
                        OnEvent("переименовался: " + old.name + " -> " + p.name);
                // The new record replaces the old one entirely.
                peers[key] = p;
            }
        }

        public List<PeerInfo> Neighbours(string hash, string selfKey, int max)
        {
            var list = new List<PeerInfo>();
            DateTime cutoff = DateTime.UtcNow - ttl;
            lock (gate)
            {
                foreach (var kv in peers)
                {
                    if (kv.Value.seenUtc < cutoff) continue;
                    // Same rule as on the client side: only two different non-empty hashes exclude
                    // a peer.
                    if (!string.IsNullOrEmpty(hash) && !string.IsNullOrEmpty(kv.Value.hash) && kv.Value.hash != hash) continue;
                    // selfKey keeps the caller out of its own neighbour list.
                    if (selfKey != null && string.Equals(kv.Key, selfKey, StringComparison.OrdinalIgnoreCase)) continue;
                    list.Add(kv.Value);
                }
            }
            // серверы — первыми, потом свежие
            return list.OrderByDescending(p => p.isServer).ThenByDescending(p => p.seenUtc).Take(max).ToList();
        }

        // все живые узлы
        public List<PeerInfo> All()
        {
            DateTime cutoff = DateTime.UtcNow - ttl;
            // Returns only live peers, newest first.
            lock (gate) return peers.Values.Where(p => p.seenUtc >= cutoff).OrderByDescending(p => p.seenUtc).ToList();
        }
        public void Drop(string ip, int port)
        {
            // Builds the key the same way Register does, so ip and port must match exactly.
            lock (gate) peers.Remove(ip + ":" + port);
        }

        public void Prune()
        {
            DateTime cutoff = DateTime.UtcNow - ttl;
            lock (gate)
            {
                // Keys are collected first because removing entries while enumerating the
                // dictionary would throw.
                var dead = peers.Where(kv => kv.Value.seenUtc < cutoff).Select(kv => kv.Key).ToList();
                foreach (var k in dead) peers.Remove(k);
            }
        }

        public void Map(MiniHttp http)
        {
            http.Map("/announce", ctx =>
            {
                // A POST sends JSON in the body, while a GET passes the same fields in the query
                // string.
                var obj = ctx.Method == "POST" ? Json.ParseObject(ctx.Body) : QueryAsObject(ctx);
                var info = PeerInfo.FromJson(obj);
                // Any ip the client sent is overwritten with the address the request actually came
                // from.
                info.ip = ctx.RemoteIp;
                Register(info);
                var peerList = new List<object>();
                foreach (var n in Neighbours(info.hash, info.ip + ":" + info.port, 25)) peerList.Add(n.ToJson());
                ctx.Ok(new Dictionary<string, object> { { "interval", 60 }, { "peers", peerList } });
            });
            http.Map("/peers", ctx =>
            {
                var list = new List<object>();
                foreach (var p in All()) list.Add(p.ToJson());
                ctx.Ok(new Dictionary<string, object> { { "count", list.Count }, { "peers", list } });
            });
            http.Map("/who", ctx =>
            {
                string ip = ctx.RemoteIp;
                var list = new List<object>();
                // Returns a bare list of the records whose IP matches the caller's.
                foreach (var p in All().Where(p => p.ip == ip)) list.Add(p.ToJson());
                ctx.Ok(list);
            });
        }

        /// <summary>
        /// Mirrors the announce fields under the same keys so that FromJson reads GET and POST
        /// requests alike.
        /// </summary>
        private static Dictionary<string, object> QueryAsObject(HttpCtx ctx)
        {
            return new Dictionary<string, object>
            {
                { "ip", ctx.Query("ip") },
                { "port", ctx.Query("port") },
                { "steamid", ctx.Query("steamid") },
                { "name", ctx.Query("name") },
                { "hash", ctx.Query("hash") },
                { "server", ctx.Query("server") },
                { "bytes", ctx.Query("bytes") }
            };
        }
    }
}
