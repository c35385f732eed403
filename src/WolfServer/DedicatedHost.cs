/*
 * Supervises the dedicated game server while WolfServer runs. Start sets up a ServerController
 * that takes over a server already running or launches one with auto-restart, loads notification
 * tokens from notify.json, and sends player join and leave events and scheduler events to the log,
 * the notifier and in-game chat. When telnet is enabled in serverconfig, Start also starts a
 * background thread that polls the player list. Scheduled tasks run through Fire, which restarts
 * the server, backs up saves or posts a chat message. The telnet connection is shared by the
 * poller, scheduler warnings, restarts and Stop.
 */
using System;
using System.IO;
using System.Threading;

namespace Wolf
{
    /// <summary>
    /// Присмотр за выделенным сервером: процесс и его журнал, telnet-опрос игроков,
    /// уведомления, расписание перезапусков, бэкапов и сообщений в чат.
    /// </summary>
    public sealed class DedicatedHost
    {
        private readonly string root;
        private readonly string home;
        private readonly ServerConfig config;
        private readonly Log log;
        private readonly ServerController controller = new ServerController();
        private readonly Telnet telnet = new Telnet();
        private readonly Notifier notifier = new Notifier();
        private readonly Scheduler scheduler;
        private readonly PlayerStats stats;
        /// <summary>
        /// Stop clears it to end the poll loop; it is volatile because that loop reads it on
        /// another thread.
        /// </summary>
        private volatile bool running;

        public DedicatedHost(string root, string home, ServerConfig config, Log log)
        {
            this.root = root;
            this.home = home;
            this.config = config;
            this.log = log;
            // Both files live in the settings home, next to notify.json.
            scheduler = new Scheduler(Path.Combine(home, "schedule.json"));
            stats = PlayerStats.Load(Path.Combine(home, "players.json"));
        }

        public void Start()
        {
            controller.Root = root;
            controller.AutoRestart = true;
            controller.OnEvent += log.Add;
            // Server output lines classed as Noise are dropped; the rest are logged with a prefix.
            controller.OnLogLine += line => { if (ServerController.LevelOf(line) != LogLevel.Noise) log.Add("[сервер] " + line); };
            // A server that is already running is taken over instead of a second one being
            // launched.
            controller.DetectExternal();
            if (!controller.Running) controller.Start(GamePaths.ServerConfig(root), false);

            var keys = Json.ReadFile(Path.Combine(home, "notify.json"));
            notifier.TelegramToken = Json.Str(keys, "telegramToken", "");
            notifier.TelegramChat = Json.Str(keys, "telegramChat", "");
            notifier.VkToken = Json.Str(keys, "vkToken", "");
            notifier.VkPeer = Json.Str(keys, "vkPeer", "");
            log.Add(notifier.Enabled ? "уведомления включены" : "уведомления выключены: нет токенов в notify.json");

            stats.OnJoin += s => Tell("зашёл игрок " + s.name);
            stats.OnLeave += s => Tell("вышел игрок " + s.name + ", был " + WolfInfo.HumanDuration(s.Duration(DateTime.UtcNow)));

            scheduler.OnEvent += log.Add;
            // Warnings go to in-game chat as a countdown in minutes.
            scheduler.OnWarning += (task, minutes) => telnet.Send(Telnet.SayCommand("Перезапуск сервера через " + minutes + " мин"));
            scheduler.OnFire += Fire;
            scheduler.Start();

            running = true;
            // Without telnet nothing polls players, so join and leave notifications never fire.
            if (config.GetBool("TelnetEnabled", false))
                new Thread(PollLoop) { IsBackground = true, Name = "TelnetPoll" }.Start();
        }

        private void Tell(string text)
        {
            log.Add(text);
            notifier.SendAsync(text, log.Add);
        }

        private void PollLoop()
        {
            for (int tick = 0; running; tick++)
            {
                // One poll every 30 seconds, the first about 5 seconds after start (ticks 5, 35,
                // 65 and so on). Sleeping in one-second steps lets Stop end the loop within about
                // a second.
                if (tick % 30 == 5) Poll();
                Thread.Sleep(1000);
            }
        }

        private void Poll()
        {
            // Connects when needed on each poll, so a server that starts late or restarts is
            // picked up on a later tick.
            if (!telnet.Connected)
            {
                int port = config.GetInt("TelnetPort", 8081);
                string banner;
                if (!telnet.Connect("127.0.0.1", port, config.Get("TelnetPassword", ""), 5000, out banner))
                {
                    log.Add("telnet: нет связи с 127.0.0.1:" + port + " " + banner.Replace("\n", " ").Trim());
                    return;
                }
                log.Add("telnet: подключён к 127.0.0.1:" + port);
            }
            try
            {
                // The players file is rewritten only when Observe reports a change.
                if (stats.Observe(Telnet.ParsePlayers(telnet.Command("lp", 3000)), DateTime.UtcNow))
                    stats.Save(Path.Combine(home, "players.json"));
            }
            catch (Exception ex) { log.Add("telnet: " + ex.Message); }
        }

        private void Fire(ScheduleTask task)
        {
            switch (task.Kind)
            {
                case ScheduleKind.Restart:
                    // A restart is a graceful stop, a wait of up to 60 seconds for exit, then a
                    // start with the same config.
                    controller.GracefulStop(telnet);
                    WaitForExit(60);
                    controller.Start(GamePaths.ServerConfig(root), false);
                    break;
                case ScheduleKind.Backup:
                    // A new BackupManager for each run backs up the server's saves folder into the
                    // backups folder under home, labelled with the task's description.
                    new BackupManager(Path.Combine(home, "backups")).BackupAll(config.SavesFolder(root), task.Describe(), log.Add);
                    break;
                default:
                    telnet.Send(Telnet.SayCommand(task.Text));
                    break;
            }
        }

        private void WaitForExit(int seconds)
        {
            // Checks once a second up to the limit, then waits one more second whether the server
            // exited or the time ran out.
            for (int i = 0; i < seconds && controller.Running; i++) Thread.Sleep(1000);
            Thread.Sleep(1000);
        }

        public void Stop()
        {
            // The poll loop and scheduler stop before the server, which is asked to stop through
            // telnet while telnet is still open; telnet is disposed only after the wait.
            running = false;
            scheduler.Stop();
            controller.GracefulStop(telnet);
            WaitForExit(30);
            controller.Dispose();
            telnet.Dispose();
            notifier.Dispose();
        }
    }
}
