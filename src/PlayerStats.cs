/*
 * Tracks player presence from repeated polls of the online list. It turns appearances into
 * sessions and keeps totals for peak online, distinct players and seconds of closed sessions.
 * Observe matches each polled player to an active session by KeyOf, opens new sessions at the
 * front, refreshes the last-seen time, closes sessions missing from the poll, raises OnJoin and
 * OnLeave, and trims old closed sessions. Load closes sessions left open before a restart at their
 * last-seen time and adds their time to the total. Save writes the totals and sessions back as
 * JSON with UTC times to the second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Wolf
{
    // Одно подключение
    public sealed class PlayerSession
    {
        public string key = "";          // SteamID64; без него — id:EntityID или имя
        public string name = "";
        public string steamId = "";
        public DateTime joinedUtc;
        public DateTime lastSeenUtc;
        public DateTime leftUtc;         // пусто, пока активна
        public bool active;

        // Сколько человек провёл на сервере. Активная сессия считается до «сейчас».
        public TimeSpan Duration(DateTime nowUtc)
        {
            // The end is now for an active session, lastSeenUtc for a closed one with no leave
            // time, and leftUtc otherwise. A session joined at 10:00 and left at 10:45 lasts 45
            // minutes; an end before the join gives zero.
            DateTime end = active ? nowUtc : (leftUtc == DateTime.MinValue ? lastSeenUtc : leftUtc);
            if (end < joinedUtc) return TimeSpan.Zero;
            return end - joinedUtc;
        }

        public Dictionary<string, object> ToJson()
        {
            var d = new Dictionary<string, object>();
            d["key"] = key; d["name"] = name; d["steam"] = steamId;
            d["joined"] = Stamp(joinedUtc);
            d["seen"] = Stamp(lastSeenUtc);
            // DateTime.MinValue, meaning not left, is written as an empty string. Parse maps empty
            // or unreadable text back to MinValue, so the round trip preserves it.
            d["left"] = leftUtc == DateTime.MinValue ? "" : Stamp(leftUtc);
            d["active"] = active;
            return d;
        }
        public static PlayerSession FromJson(Dictionary<string, object> d)
        {
            return new PlayerSession
            {
                key = Json.Str(d, "key", ""), name = Json.Str(d, "name", ""), steamId = Json.Str(d, "steam", ""),
                joinedUtc = Parse(Json.Str(d, "joined", "")),
                lastSeenUtc = Parse(Json.Str(d, "seen", "")),
                leftUtc = Parse(Json.Str(d, "left", "")),
                active = Json.Bool(d, "active", false)
            };
        }

        /// <summary>
        /// Stamp formats the value as given without converting it and drops fractions of a second,
        /// so callers must pass UTC.
        /// </summary>
        static string Stamp(DateTime utc) { return utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        static DateTime Parse(string text)
        {
            DateTime d;
            // AssumeUniversal plus ToUniversalTime read the stored text as UTC, without a shift by
            // the local time zone.
            if (DateTime.TryParseExact(text, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out d)) return d.ToUniversalTime();
            return DateTime.MinValue;
        }
    }

    // Журнал посетителей
    public sealed class PlayerStats
    {
        public const int KeepSessions = 200;

        public event Action<PlayerSession> OnJoin;
        public event Action<PlayerSession> OnLeave;

        public int PeakOnline;
        public int TotalPlayers;        // сколько разных людей вообще были на сервере
        public long TotalSeconds;       // сколько секунд набрали закрытые сессии
        public List<PlayerSession> Sessions = new List<PlayerSession>();

        public List<PlayerSession> Active
        {
            // Each read builds a new list.
            get { return Sessions.Where(s => s.active).ToList(); }
        }
        public int OnlineCount
        {
            get { return Sessions.Count(s => s.active); }
        }

        public static PlayerStats Load(string file)
        {
            var p = new PlayerStats();
            var data = Json.ReadFile(file);
            p.PeakOnline = Json.Int(data, "peak", 0);
            p.TotalPlayers = Json.Int(data, "players", 0);
            p.TotalSeconds = Json.Long(data, "seconds", 0);
            foreach (var item in Json.Arr(data, "sessions"))
            {
                var d = item as Dictionary<string, object>;
                if (d != null) p.Sessions.Add(PlayerSession.FromJson(d));
            }
            // После перезапуска считать, что все на месте, нельзя: за время простоя могли
            // и уйти. Открытое закрывается по своему последнему следу — лишнего не придумать.
            foreach (var s in p.Sessions) if (s.active)
            {
                s.active = false;
                if (s.leftUtc == DateTime.MinValue) s.leftUtc = s.lastSeenUtc;
                // Time for these sessions is added here, since Observe never saw them close.
                p.TotalSeconds += (long)s.Duration(s.leftUtc).TotalSeconds;
            }
            return p;
        }

        public void Save(string file)
        {
            var arr = new List<object>();
            foreach (var s in Sessions) arr.Add(s.ToJson());
            var d = new Dictionary<string, object>();
            d["peak"] = PeakOnline; d["players"] = TotalPlayers; d["seconds"] = TotalSeconds;
            d["sessions"] = arr;
            try { Json.WriteFile(file, d, true); } catch { }
        }

        // Разобрать очередной список игроков онлайн. Возвращает true, если что-то изменилось:
        // тогда список и сводку надо перерисовать.
        //
        // Активная сессия ищется по ключу KeyOf: SteamID, иначе EntityID, иначе имя.
        public bool Observe(IList<GamePlayer> players, DateTime nowUtc)
        {
            bool changed = false;
            // Collects the keys present in this poll; sessions whose keys are absent are closed
            // afterwards.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in players)
            {
                string key = KeyOf(p);
                // A player with no SteamId, EntityId or name is ignored and gets no session.
                if (string.IsNullOrEmpty(key)) continue;
                seen.Add(key);
                var current = Sessions.Find(x => x.active && string.Equals(x.key, key, StringComparison.OrdinalIgnoreCase));
                if (current == null)
                {
                    // TotalPlayers rises only for keys found nowhere in Sessions, closed sessions
                    // included. A key whose sessions were all trimmed away counts as new again.
                    bool known = Sessions.Any(x => string.Equals(x.key, key, StringComparison.OrdinalIgnoreCase));
                    var s = new PlayerSession
                    {
                        key = key, name = p.Name, steamId = p.SteamId,
                        joinedUtc = nowUtc, lastSeenUtc = nowUtc, active = true
                    };
                    // Newest sessions go first, so trimming from the end drops the oldest.
                    Sessions.Insert(0, s);
                    if (!known) TotalPlayers++;
                    changed = true;
                    // The event fires during Observe, after the session is already in the list.
                    if (OnJoin != null) OnJoin(s);
                }
                else
                {
                    // Only a name or SteamId change marks the poll as changed; refreshing
                    // lastSeenUtc alone does not.
                    if (!string.Equals(current.name, p.Name, StringComparison.Ordinal) ||
                        !string.Equals(current.steamId, p.SteamId, StringComparison.Ordinal))
                    {
                        current.name = p.Name; current.steamId = p.SteamId; changed = true;
                    }
                    current.lastSeenUtc = nowUtc;
                }
            }
            // Кого в списке нет — вышли. Точного времени нет: считаем, что ушли
            // в момент опроса, на котором это заметили.
            foreach (var s in Sessions) if (s.active && !seen.Contains(s.key))
            {
                s.active = false;
                s.leftUtc = nowUtc;
                // Whole seconds are added. A join at 12:00:00 that is noticed gone at 12:30:10
                // adds 1810.
                if (s.lastSeenUtc < nowUtc) s.lastSeenUtc = nowUtc;
                var dur = s.leftUtc - s.joinedUtc;
                if (dur.TotalSeconds > 0) TotalSeconds += (long)dur.TotalSeconds;
                changed = true;
                if (OnLeave != null) OnLeave(s);
            }
            int online = OnlineCount;
            // The peak only ever rises.
            if (online > PeakOnline) { PeakOnline = online; changed = true; }
            // Trimming runs only on polls that changed something.
            if (changed) TrimSessions();
            return changed;
        }

        // Срезать хвост закрытых встреч, оставив активные целиком
        void TrimSessions()
        {
            // Closed sessions are removed from the end, which holds the oldest, until 200 remain.
            // Active sessions are never removed, so more than 200 active players leave the list
            // above the limit.
            if (Sessions.Count <= KeepSessions) return;
            var closed = Sessions.Where(s => !s.active).ToList();
            while (Sessions.Count > KeepSessions && closed.Count > 0)
            {
                var last = closed[closed.Count - 1];
                if (!Sessions.Remove(last)) break;
                closed.RemoveAt(closed.Count - 1);
            }
            while (Sessions.Count > KeepSessions)
            {
                var last = Sessions.LastOrDefault(s => !s.active);
                if (last == null) break;
                Sessions.Remove(last);
            }
        }

        public void Reset()
        {
            Sessions.Clear();
            // The totals are cleared along with the sessions.
            PeakOnline = 0; TotalPlayers = 0; TotalSeconds = 0;
        }

        public static string KeyOf(GamePlayer p)
        {
            if (p == null) return "";
            // The key is chosen in priority order: SteamId, then "id:" plus EntityId (for example
            // "id:42"), then the name.
            if (!string.IsNullOrEmpty(p.SteamId)) return p.SteamId;
            if (!string.IsNullOrEmpty(p.EntityId)) return "id:" + p.EntityId;
            return p.Name ?? "";
        }

        public TimeSpan TotalPlaytime { get { return TimeSpan.FromSeconds(TotalSeconds); } }
    }
}
