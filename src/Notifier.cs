/*
 * Sends text notifications to a Telegram chat and a VK conversation, either at once through
 * SendNow or through a queue drained by one background thread. SendNow tries Telegram first and
 * falls back to VK only when Telegram did not confirm delivery; it collects error text per
 * channel. SendAsync enqueues under gate, starts the worker if it is not running, and wakes it
 * through the AutoResetEvent. The worker records each failure in LastError and FailedCount.
 * Dispose clears running and wakes the worker so its loop ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Wolf
{
    // Уведомления в Telegram и ВК
    // Отправка из очереди своим потоком, чтобы сбои и задержки сети не тормозили вызывающего.
    public sealed class Notifier : IDisposable
    {
        public const string VkMethodUrl = "https://api.vk.com/method/messages.send";

        public string TelegramToken = "";
        public string TelegramChat = "";
        public string VkToken = "";
        public string VkPeer = "";
        public string VkVersion = "5.199";

        readonly Queue<string> queue = new Queue<string>();
        readonly object gate = new object();
        readonly AutoResetEvent signal = new AutoResetEvent(false);
        Thread worker;
        volatile bool running;
        /// <summary>
        /// Each SendAsync call replaces this callback, so the worker reports failures through the
        /// callback of the most recent caller.
        /// </summary>
        volatile Action<string> log;
        public volatile string LastError = "";
        public volatile int FailedCount;

        public bool TelegramReady { get { return !string.IsNullOrEmpty(TelegramToken) && !string.IsNullOrEmpty(TelegramChat); } }
        public bool VkReady { get { return !string.IsNullOrEmpty(VkToken) && !string.IsNullOrEmpty(VkPeer); } }
        /// <summary>
        /// True when at least one channel has both a token and a destination. SendNow and SendAsync
        /// do nothing without it.
        /// </summary>
        public bool Enabled { get { return TelegramReady || VkReady; } }

        public static string TelegramUrl(string token)
        {
            return "https://api.telegram.org/bot" + (token ?? "") + "/sendMessage";
        }

        public static Dictionary<string, string> TelegramFields(string chatId, string text)
        {
            var f = new Dictionary<string, string>();
            f["chat_id"] = chatId ?? "";
            f["text"] = Clip(text);
            // Превью ссылок только шумят в чате
            f["disable_web_page_preview"] = "true";
            return f;
        }

        public static Dictionary<string, string> VkFields(string token, string peer, string text, int randomId, string version)
        {
            var f = new Dictionary<string, string>();
            f["peer_id"] = peer ?? "";
            f["message"] = Clip(text);
            f["random_id"] = randomId.ToString(CultureInfo.InvariantCulture);
            f["access_token"] = token ?? "";
            // An empty version falls back to the same default the VkVersion field starts with.
            f["v"] = string.IsNullOrEmpty(version) ? "5.199" : version;
            return f;
        }

        // Токены в логе показывать опасно — оставляем только края
        public static string Mask(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            // Tokens of eight characters or fewer are fully starred. Longer ones keep their first
            // and last four characters, so a 20-character token shows 4 characters, "…", then 4
            // characters.
            if (token.Length <= 8) return new string('*', token.Length);
            return token.Substring(0, 4) + "…" + token.Substring(token.Length - 4);
        }

        static string Clip(string text)
        {
            string t = (text ?? "").Trim();
            // Telegram режет сообщение на 4096, ВК — на 4096; с запасом на префиксы
            return t.Length > 3500 ? t.Substring(0, 3499) + "…" : t;
        }

        // Отправка прямо сейчас; вернёт true, если дошло хотя бы в один мессенджер.
        // Telegram пробуется первым; ВК только если Telegram не ответил — иначе
        // одно уведомление придёт дважды.
        public bool SendNow(string text, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(text)) return false;
            if (!Enabled) { error = "уведомления не настроены"; return false; }

            var parts = new List<string>();
            bool sent = false;
            if (TelegramReady)
            {
                try
                {
                    string body = Http.PostForm(TelegramUrl(TelegramToken), TelegramFields(TelegramChat, text), 10000);
                    var d = Json.ParseObject(body);
                    // Success is judged by the "ok" field of the reply JSON, not by the HTTP call
                    // alone. When it is missing or false, Telegram's description is recorded.
                    if (Json.Bool(d, "ok", false)) sent = true;
                    else parts.Add("telegram: " + Json.Str(d, "description", "отказ"));
                }
                catch (Exception e) { parts.Add("telegram: " + e.Message); }
            }
            if (!sent && VkReady)
            {
                try
                {
                    // random_id mixes the tick count with the text's hash, so the value varies
                    // with both the time and the text.
                    int rid = Math.Abs(Environment.TickCount) ^ text.GetHashCode();
                    string body = Http.PostForm(VkMethodUrl, VkFields(VkToken, VkPeer, text, rid, VkVersion), 10000);
                    var d = Json.ParseObject(body);
                    var err = Json.Obj(d, "error");
                    // The reply counts as a failure when it cannot be parsed or contains an
                    // "error" object. The message comes from error_msg, or else from the error
                    // code.
                    if (d == null || d.ContainsKey("error")) parts.Add("vk: " + Json.Str(err, "error_msg", "код " + Json.Int(err, "error_code", 0)));
                    else sent = true;
                }
                catch (Exception e) { parts.Add("vk: " + e.Message); }
            }
            // Channel errors are joined as "telegram: …; vk: …". When VK succeeds after Telegram
            // failed, error stays null and the Telegram failure is not reported.
            if (!sent) error = string.Join("; ", parts.ToArray());
            return sent;
        }

        public void SendAsync(string text, Action<string> log)
        {
            if (!Enabled || string.IsNullOrEmpty(text)) return;
            this.log = log;
            // The queue is touched only under gate, which the worker also locks when dequeuing.
            lock (gate) queue.Enqueue(text);
            StartWorker();
            // Set comes after the enqueue so a worker blocked in WaitOne wakes and finds the item.
            // An AutoResetEvent stays signalled if the worker is busy, so the wake-up is not lost.
            signal.Set();
        }

        void StartWorker()
        {
            lock (gate)
            {
                // running is checked and set under the lock, so concurrent calls start at most one
                // thread. Because the thread is a background thread, it does not keep the process
                // alive.
                if (running) return;
                running = true;
                worker = new Thread(Loop) { IsBackground = true, Name = "Notifier" };
                worker.Start();
            }
        }

        void Loop()
        {
            while (running)
            {
                string text = null;
                lock (gate) { if (queue.Count > 0) text = queue.Dequeue(); }
                // With an empty queue, the worker waits until signalled or for at most 5 seconds,
                // then rechecks running.
                if (text == null) { signal.WaitOne(5000); continue; }
                string err;
                // A failed message is counted and logged but not requeued, so it is dropped.
                if (!SendNow(text, out err)) { LastError = err; FailedCount++; if (log != null) log("уведомление не отправлено: " + err); }
            }
        }

        public void Dispose()
        {
            running = false;
            signal.Set();
            // The event is closed only when no worker was started or the worker exits within one
            // second. Otherwise it is left open for the still-running thread. Messages still
            // queued at this point are not sent.
            try { if (worker == null || worker.Join(1000)) signal.Close(); } catch { }
        }
    }
}
