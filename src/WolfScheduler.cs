/*
 * Keeps a persisted task list and raises events when tasks come due. A background thread calls
 * Tick about every 20 seconds. Tick works on a copy of the list and treats a task as due either
 * daily at Hour:Minute or every EveryMinutes since LastRunAt; it records the run on the task and
 * saves the whole list before raising OnFire. Daily restart tasks also get countdown warnings,
 * deduplicated per day. One lock guards the list and the warning set, and Save runs after every
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Wolf
{
    public sealed class ScheduleTask
    {
        public ScheduleKind Kind;
        /// <summary>
        /// Hour and Minute are local time of day for daily tasks; Tick and Describe ignore them in
        /// interval mode.
        /// </summary>
        public int Hour = 4;
        public int Minute;
        public bool Enabled = true;
        public string Text = "";
        public int WarnMinutes = 5;       // предупредить чат за N минут до перезапуска
        /// <summary>
        /// Local date as yyyy-MM-dd of the last run; when it equals today, the daily check skips
        /// the task for the rest of the day.
        /// </summary>
        public string LastRunDay = "";
        public int EveryMinutes;          // 0 = ежедневно в Hour:Minute, иначе каждые N минут
        /// <summary>
        /// Stored as yyyy-MM-dd HH:mm:ss in UTC; an empty or unparseable value makes the next tick
        /// stamp the current time instead of firing, so a new interval task first fires one full
        /// interval later.
        /// </summary>
        public string LastRunAt = "";     // UTC-отметка последнего запуска для интервального режима

        public bool IsInterval { get { return EveryMinutes > 0; } }

        public string Describe()
        {
            string when = Hour.ToString("00", CultureInfo.InvariantCulture) + ":" +
                Minute.ToString("00", CultureInfo.InvariantCulture);
            if (IsInterval)
            {
                // Whole hours are shown in hours, e.g. 120 gives каждые 2 ч while 90 stays каждые
                // 90 мин.
                string every = (EveryMinutes % 60 == 0) ?
                    "каждые " + (EveryMinutes / 60).ToString(CultureInfo.InvariantCulture) + " ч" :
                    "каждые " + EveryMinutes.ToString(CultureInfo.InvariantCulture) + " мин";
                switch (Kind)
                {
                    case ScheduleKind.Restart: return every + ": перезапуск сервера";
                    case ScheduleKind.Backup: return every + ": бэкап сохранений";
                    default: return every + ": сообщение в чат: " + Text;
                }
            }
            switch (Kind)
            {
                case ScheduleKind.Restart: return when + "  перезапуск сервера";
                case ScheduleKind.Backup: return when + "  бэкап сохранений";
                default: return when + "  сообщение в чат: " + Text;
            }
        }

        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "kind", (int)Kind },
                { "hour", Hour },
                { "minute", Minute },
                { "enabled", Enabled },
                { "text", Text },
                { "warn", WarnMinutes },
                { "last", LastRunDay },
                { "every", EveryMinutes },
                { "lastAt", LastRunAt }
            };
        }

        /// <summary>
        /// Missing keys fall back to the same defaults as the field initializers, so an empty
        /// object gives an enabled daily task at 04:00 with a 5-minute warning.
        /// </summary>
        public static ScheduleTask FromJson(Dictionary<string, object> d)
        {
            return new ScheduleTask
            {
                Kind = (ScheduleKind)Json.Int(d, "kind", 0),
                Hour = Json.Int(d, "hour", 4),
                Minute = Json.Int(d, "minute", 0),
                Enabled = Json.Bool(d, "enabled", true),
                Text = Json.Str(d, "text", ""),
                WarnMinutes = Json.Int(d, "warn", 5),
                LastRunDay = Json.Str(d, "last", ""),
                EveryMinutes = Json.Int(d, "every", 0),
                LastRunAt = Json.Str(d, "lastAt", "")
            };
        }
    }

    // Простейший планировщик: раз в 20 секунд проверяет список задач и
    // дёргает колбек, если настало время и сегодня ещё не запускалось.
    public sealed class Scheduler : IDisposable
    {
        private readonly string storePath;
        private readonly List<ScheduleTask> tasks = new List<ScheduleTask>();
        private readonly object gate = new object();
        private Thread worker;
        private volatile bool running;
        /// <summary>
        /// Keys are day|hour:minute|minutes-left, so each countdown value is announced at most once
        /// per day per time slot.
        /// </summary>
        private readonly HashSet<string> warnedToday = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public event Action<ScheduleTask> OnFire;
        public event Action<ScheduleTask, int> OnWarning; // задача и минут до срабатывания
        public event Action<string> OnEvent;

        public Scheduler(string storePath)
        {
            this.storePath = storePath;
            Load();
        }

        /// <summary>
        /// A copy of the list holding the same task objects, so edits to a task reach the scheduler
        /// but persist only on the next Save.
        /// </summary>
        public List<ScheduleTask> Tasks
        {
            get { lock (gate) return new List<ScheduleTask>(tasks); }
        }

        public void Add(ScheduleTask task)
        {
            lock (gate) tasks.Add(task);
            Save();
        }

        public void Remove(ScheduleTask task)
        {
            lock (gate) tasks.Remove(task);
            Save();
        }

        /// <summary>
        /// Tasks are serialized under the lock and written outside it; a write failure goes to
        /// OnEvent instead of being thrown.
        /// </summary>
        public void Save()
        {
            List<object> arr = new List<object>();
            lock (gate)
                foreach (var t in tasks) arr.Add(t.ToJson());
            var root = new Dictionary<string, object> { { "tasks", arr } };
            try { Json.WriteFile(storePath, root, true); }
            catch (Exception ex) { if (OnEvent != null) OnEvent("расписание не сохранено: " + ex.Message); }
        }

        /// <summary>
        /// Replaces the whole list with the file's contents, skipping array items that are not
        /// objects.
        /// </summary>
        public void Load()
        {
            var root = Json.ReadFile(storePath);
            var loaded = new List<ScheduleTask>();
            foreach (var o in Json.Arr(root, "tasks"))
            {
                var d = o as Dictionary<string, object>;
                if (d != null) loaded.Add(ScheduleTask.FromJson(d));
            }
            lock (gate) { tasks.Clear(); tasks.AddRange(loaded); }
        }

        public void Start()
        {
            // A call while running does nothing; after Stop, a new call starts a fresh thread.
            if (running) return;
            running = true;
            worker = new Thread(Loop);
            worker.IsBackground = true;
            worker.Name = "Scheduler";
            worker.Start();
        }

        public void Stop()
        {
            // Only clears the flag; the loop notices within about a second, and the thread is not
            // joined.
            running = false;
        }

        public void Dispose() { Stop(); }

        private void Loop()
        {
            while (running)
            {
                // An exception from Tick or a handler is reported and the loop goes on, but the
                // remaining tasks of that tick are skipped.
                try { Tick(); }
                catch (Exception ex) { if (OnEvent != null) OnEvent("планировщик: " + ex.Message); }
                // Twenty one-second sleeps instead of one long sleep keep Stop responsive.
                for (int i = 0; i < 20 && running; i++) Thread.Sleep(1000);
            }
        }

        private void Tick()
        {
            DateTime now = DateTime.Now;
            string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            List<ScheduleTask> snapshot;
            // Iterating a copy lets handlers call Add or Remove without breaking the enumeration.
            lock (gate) snapshot = new List<ScheduleTask>(tasks);
            foreach (var t in snapshot)
            {
                if (!t.Enabled) continue;
                if (t.IsInterval)
                {
                    DateTime last;
                    if (!DateTime.TryParseExact(t.LastRunAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out last))
                    {
                        t.LastRunAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        Save();
                        continue;
                    }
                    // Elapsed time is measured in UTC, so daylight-saving shifts of local time do
                    // not move intervals.
                    if ((DateTime.UtcNow - last).TotalMinutes < t.EveryMinutes) continue;
                    // The run is recorded and saved before OnFire, so a handler that throws does
                    // not make the task fire again on the next tick.
                    t.LastRunAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    t.LastRunDay = today;
                    Save();
                    if (OnEvent != null) OnEvent("по расписанию: " + t.Describe());
                    if (OnFire != null) OnFire(t);
                    continue;
                }
                if (t.Kind == ScheduleKind.Restart && t.WarnMinutes > 0)
                {
                    // Due time is today's Hour:Minute; once it has passed, minsLeft is negative
                    // and no warning is given.
                    DateTime due = new DateTime(now.Year, now.Month, now.Day, t.Hour, t.Minute, 0);
                    double minsLeft = (due - now).TotalMinutes;
                    if (minsLeft > 0 && minsLeft <= t.WarnMinutes)
                    {
                        // Rounding up turns a restart at 04:00 seen at 03:57:30 into 3 minutes;
                        // several 20-second ticks map to the same whole minute, and the key lets
                        // only the first one warn.
                        int minsInt = (int)Math.Ceiling(minsLeft);
                        string key = today + "|" + t.Hour + ":" + t.Minute + "|" + minsInt;
                        bool first;
                        lock (gate) first = warnedToday.Add(key);
                        if (first && OnWarning != null) OnWarning(t, minsInt);
                    }
                }
                if (t.LastRunDay == today) continue;
                // An exact minute match works because about three ticks fall in each minute, and
                // LastRunDay stops the later ones; if no tick runs in that minute, the task waits
                // until the next day.
                if (now.Hour == t.Hour && now.Minute == t.Minute)
                {
                    t.LastRunDay = today;
                    Save();
                    if (OnEvent != null) OnEvent("по расписанию: " + t.Describe());
                    if (OnFire != null) OnFire(t);
                }
            }
            // Keys already carry the date, so clearing at midnight only keeps the set from
            // growing.
            if (now.Hour == 0 && now.Minute == 0)
            {
                lock (gate) warnedToday.Clear();
            }
        }
    }
}
