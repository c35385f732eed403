/*
 * Runs the launcher's main window, which keeps launcher settings in a JSON file, checks and
 * downloads a server's mod set on thread-pool workers, and then starts the game. The constructor
 * loads settings and fills empty values by detection. It then builds the controls, replays the
 * log, starts a peer node and looks for a newer launcher build in the background. A check can
 * start from a button, the auto-check timer or Play, and runs a ModSync engine: fetch the
 * manifest, diff, ask for consent, download from the server and peers, move obsolete folders and
 * record the content hash. Worker code reaches the controls only through Ui, BeginInvoke or
 * Invoke. The volatile syncing and playWhenReady flags link the UI thread and the worker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Wolf.Launcher
{
    /// <summary>
    /// Window that owns the settings object, the log, the chunk store and the peer node for the
    /// life of the process; Dispose of these is not done here, and closing only stops the timer and
    /// the peer, saves, and swaps in a staged exe.
    /// </summary>
    public sealed class LauncherForm : Form
    {
        // Высота баннера. Картинка вписывается в область с сохранением пропорций (Zoom).
        private const int BannerHeight = 199;
        /// <summary>
        /// The hero panel is taller than the banner, so the 101 pixels below the banner hold the
        /// server name, note, state label and the action buttons placed at y 194 to 292.
        /// </summary>
        private const int HeroHeight = 300;

        private readonly LauncherSettings settings;
        private readonly string settingsFile;
        private readonly Log log;
        private readonly ChunkStore store;
        /// <summary>
        /// Engine of the latest check, assigned by the worker thread so that CancelSync can reach
        /// it; it is replaced at the start of each check.
        /// </summary>
        private ModSync sync;
        private PeerNode peer;
        private System.Windows.Forms.Timer autoTimer;
        /// <summary>
        /// True from the moment CheckMods accepts a run until FinishCheck's UI callback resets it,
        /// so a timer tick or a second click during a check returns at once instead of starting a
        /// parallel worker.
        /// </summary>
        private volatile bool syncing;
        private TrayIcon tray;
        /// <summary>
        /// Set by Play to ask the running or next check to launch the game when it succeeds;
        /// FinishCheck(false) clears it, and the launch paths clear it before launching so a later
        /// check does not launch again.
        /// </summary>
        private volatile bool playWhenReady;

        // Обновление лаунчера. Скачанный новый exe ждёт закрытия старого процесса.
        private string pendingExe;
        /// <summary>
        /// Written on a pool thread after pendingExe; OnFormClosing tests only this field, so
        /// pendingExe must already hold the target path when this becomes non-empty.
        /// </summary>
        private string pendingStaging;

        private Label lblServerName;
        private Label lblServerNote;
        private Label lblState;
        private Label lblModsCount;
        private Label lblProgress;
        private ProgressBar progress;
        private Button btnSync;
        private Button btnPlay;
        private Button btnCancel;
        private Button btnVerify;
        private TextBox txtUrl;
        private ListView modList;
        private RichTextBox logView;
        private RichTextBox newsView;

        // Данные для расчёта скорости и оставшегося времени.
        private long transferStartBytes;
        /// <summary>
        /// Recent (time, bytes done) pairs used for the windowed speed in TransferText; FinishCheck
        /// clears it so one transfer's samples never skew the next.
        /// </summary>
        private readonly Queue<KeyValuePair<DateTime, long>> speedSamples = new Queue<KeyValuePair<DateTime, long>>();
        /// <summary>
        /// MinValue means no transfer has reported yet; TransferText stamps the first report and
        /// FinishCheck resets it.
        /// </summary>
        private DateTime transferStartUtc = DateTime.MinValue;
        /// <summary>
        /// Throttles the speed lines written to the log to one per 5 seconds; MinValue makes the
        /// very first report log at once.
        /// </summary>
        private DateTime lastSpeedLogUtc = DateTime.MinValue;

        // Порт игрового сервера из последнего ответа сервера; подставляется в
        // строку подключения игры.
        private int lastGamePort = 26900;

        /// <summary>
        /// Returns a standalone Bitmap copy of an embedded resource, or null when the resource is
        /// missing or cannot be decoded; every failure is caught, so a bad image never stops the
        /// window from being built.
        /// </summary>
        private static Image LoadResource(string name)
        {
            try
            {
                // Читаем через MemoryStream и рисуем в свою Bitmap. Image.FromStream
                // требует, чтобы поток жил, пока жив Image, поэтому сначала копируем
                // байты в память и поток ресурса сразу закрываем.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    // A resource name that does not exist in the assembly yields a null stream,
                    // and this ends in null rather than an exception.
                    if (s == null) return null;
                    using (MemoryStream mem = new MemoryStream())
                    {
                        // Copies the resource in 16 KB blocks until Read returns 0, so the whole
                        // image is in memory before decoding.
                        byte[] buffer = new byte[16 * 1024];
                        int read;
                        while ((read = s.Read(buffer, 0, buffer.Length)) > 0) mem.Write(buffer, 0, read);
                        // The copy loop left the position at the end; without rewinding,
                        // Image.FromStream would see no data and throw.
                        mem.Position = 0;
                        // The new Bitmap copies the pixels, so the returned image stays valid
                        // after the memory stream and the source image are disposed at the end of
                        // the using blocks.
                        using (Image source = Image.FromStream(mem))
                            return new Bitmap(source);
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Order matters: settings must be loaded and filled before BuildUi, because the tabs read
        /// their initial values; the labels must exist before LoadState writes to them; and
        /// StartPeer needs the final SteamId and player name.
        /// </summary>
        public LauncherForm()
        {
            // One per-user folder holds the settings file, the log and the chunk cache.
            string appDir = GamePaths.SettingsDir("WolfLauncher");
            settingsFile = Path.Combine(appDir, "settings.json");
            settings = LauncherSettings.Load(settingsFile);
            log = new Log(appDir, "launcher.log", 1500);
            store = new ChunkStore(Path.Combine(appDir, "chunks"));

            // An empty string is stored when detection fails, so the IsNullOrEmpty checks here and
            // in Play keep treating the game folder as unknown and try detection again.
            if (string.IsNullOrEmpty(settings.GameRoot)) settings.GameRoot = GamePaths.ClientRoot(null) ?? "";
            // The Mods folder is derived only when it is empty and a game folder is known; a
            // folder chosen by the user is never overwritten here.
            if (string.IsNullOrEmpty(settings.ModsDir) && !string.IsNullOrEmpty(settings.GameRoot))
                settings.ModsDir = GamePaths.ClientModsDir(settings.GameRoot);
            // Only an empty SteamId is filled by detection; a value typed in settings wins.
            if (string.IsNullOrEmpty(settings.SteamId)) settings.SteamId = ModSync.DetectSteamId();
            if (string.IsNullOrEmpty(settings.VkUrl)) settings.VkUrl = "https://vk.ru/examplegroup";

            BuildUi();
            // Created after BuildUi because the tray helper receives the finished form.
            tray = new TrayIcon(this, "WolfLauncher", "Лаунчер свернулся в трей и продолжает работать. Двойной щелчок по значку вернёт окно.");
            LoadState();
            StartPeer();
            // Starts last so that the log and settings it uses are ready; it returns immediately
            // and does its network work on the thread pool.
            CheckSelfUpdate();
        }

        // Лаунчер обновляется сам. При каждом старте он спрашивает сервер о своей
        // версии; если на сервере сборка новее, он в фоне скачивает её и применяет
        // подмену при закрытии.
        private void CheckSelfUpdate()
        {
            // Staging cleanup runs on every start, before the server check, so leftovers are
            // removed even when no server address is set.
            string current = LauncherUpdate.CurrentExePath();
            LauncherUpdate.CleanStaging(current);

            if (string.IsNullOrEmpty(settings.ServerUrl)) return;

            // Version query and download run on a pool thread with 15 s and 60 s timeouts, so the
            // window stays responsive on a slow or dead server.
            ThreadPool.QueueUserWorkItem(delegate
            {
                LauncherUpdate.Info info = LauncherUpdate.Fetch(settings.ServerUrl, 15000);
                if (info == null || !LauncherUpdate.IsNewer(info, current)) return;
                // Shows the server's version string, or the first 8 characters of the sha when the
                // version is empty.
                log.Add("на сервере новая версия лаунчера (" + (string.IsNullOrEmpty(info.version) ? info.sha.Substring(0, 8) : info.version) + "), скачиваю");
                string staging = LauncherUpdate.Download(info, current, log.Add, 60000);
                // A null staging path means the download failed; nothing is marked pending and the
                // current exe stays as it is.
                if (staging == null) return;
                pendingExe = current;
                pendingStaging = staging;
                // The state label is a control, so the message is posted to the UI thread rather
                // than set from the pool thread.
                BeginInvoke((Action)(delegate
                {
                    SetState("лаунчер обновится при закрытии", Theme.Warn);
                }));
            });
        }

        /// <summary>
        /// Builds the window in docking order: hero panel at the top, tabs filling the middle, and
        /// progress bar plus text at the bottom.
        /// </summary>
        private void BuildUi()
        {
            Text = "WolfLauncher " + WolfInfo.Version + " — 7 Days to Die";
            Width = 1000;
            Height = 860;
            MinimumSize = new Size(900, 760);
            StartPosition = FormStartPosition.CenterScreen;
            Theme.Apply(this);

            // Верхняя панель с баннером и кнопкой Играть
            Panel hero = new Panel();
            hero.Dock = DockStyle.Top;
            hero.Height = HeroHeight;
            hero.BackColor = Theme.BgPanel;
            Controls.Add(hero);

            PictureBox banner = new PictureBox();
            banner.Location = new Point(0, 0);
            // Starts at the initial window width and, being anchored left and right, stretches
            // with the form while Zoom keeps the picture's proportions.
            banner.Size = new Size(1000, BannerHeight);
            banner.SizeMode = PictureBoxSizeMode.Zoom;
            banner.BackColor = Theme.BgPanel;
            banner.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            banner.Image = LoadResource("WolfLauncher.Banner.jpg");
            hero.Controls.Add(banner);

            lblServerName = new Label();
            lblServerName.Text = "сервер не выбран";
            // Placed just below the banner's 199 pixels.
            lblServerName.Location = new Point(22, 206);
            lblServerName.AutoSize = true;
            lblServerName.Font = Theme.Font(12f, FontStyle.Bold);
            lblServerName.ForeColor = Theme.Text;
            hero.Controls.Add(lblServerName);

            lblServerNote = Theme.Dim("", 22, 232);
            // Caps the note at 500 pixels wide; a height of 0 puts no limit on its height.
            lblServerNote.MaximumSize = new Size(500, 0);
            hero.Controls.Add(lblServerNote);

            lblState = new Label();
            lblState.Text = "готов к работе";
            lblState.Location = new Point(22, 274);
            lblState.AutoSize = true;
            lblState.ForeColor = Theme.TextDim;
            hero.Controls.Add(lblState);

            ImageButton play = new ImageButton();
            play.Text = "▶  Играть";
            play.Font = Theme.Font(12f, FontStyle.Bold);
            play.Location = new Point(692, 196);
            play.Size = new Size(286, 62);
            play.Radius = 8;
            play.GlowInset = 8;
            play.GlowColor = Color.FromArgb(205, 45, 40);
            play.PanelColor = Theme.BgPanel;
            play.BorderColor = Color.FromArgb(255, 100, 84);
            play.FallbackFill = Theme.AccentDark;
            play.Face = LoadResource("WolfLauncher.Blood.png");
            // The play button does not launch directly: Play validates the paths and runs a mod
            // check first.
            play.Click += delegate { Play(); };
            hero.Controls.Add(play);
            btnPlay = play;

            // Кнопка-ссылка на сообщество с неоновым контуром своего цвета.
            NeonButton vkBtn = new NeonButton("Группа ВК", Color.FromArgb(64, 160, 255), Theme.BgPanel);
            vkBtn.Location = new Point(540, 194);
            vkBtn.Size = new Size(148, 66);
            vkBtn.Click += delegate { OpenVk(); };
            hero.Controls.Add(vkBtn);

            // The interactive flag makes missing settings show a message box, unlike the silent
            // timer checks.
            btnSync = Theme.Button("⟳  Проверить моды", 620, 262, 132, 30, delegate { CheckMods(true); }, false);
            hero.Controls.Add(btnSync);

            btnCancel = Theme.Button("Отмена", 762, 262, 96, 30, delegate { CancelSync(); }, false);
            // Enabled only while a check is running; CheckMods enables it, and CancelSync and
            // FinishCheck disable it again.
            btnCancel.Enabled = false;
            hero.Controls.Add(btnCancel);

            // Кнопка глубокой сверки файлов.
            btnVerify = Theme.Button("Проверить файлы", 868, 262, 112, 30, delegate { CheckMods(true, true); }, false);
            hero.Controls.Add(btnVerify);

            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            tabs.Padding = new Point(14, 6);
            Controls.Add(tabs);
            // Moving the tab control to index 0 makes it the last control docked, so it fills only
            // the space the top hero panel and the bottom progress controls leave; otherwise it
            // would be docked before the hero and overlap it.
            Controls.SetChildIndex(tabs, 0);

            tabs.TabPages.Add(BuildMainTab());
            tabs.TabPages.Add(BuildNewsTab());
            tabs.TabPages.Add(BuildLogTab());
            tabs.TabPages.Add(BuildSettingsTab());

            progress = new ProgressBar();
            progress.Dock = DockStyle.Bottom;
            progress.Height = 14;
            // Hidden between checks; CheckMods shows it and FinishCheck hides it again.
            progress.Visible = false;
            Controls.Add(progress);

            lblProgress = Theme.Dim("", 0, 0);
            lblProgress.Dock = DockStyle.Bottom;
            lblProgress.Height = 20;
            lblProgress.Padding = new Padding(12, 2, 0, 0);
            Controls.Add(lblProgress);
        }

        private TabPage NewTab(string caption)
        {
            TabPage page = new TabPage(caption);
            page.BackColor = Theme.Bg;
            page.Padding = new Padding(10);
            return page;
        }

        /// <summary>
        /// Controls are added in reverse of their on-screen stacking: the fill list goes first, and
        /// the last Top-docked control (the server card) is docked first and ends up topmost.
        /// </summary>
        private TabPage BuildMainTab()
        {
            TabPage page = NewTab("Моды");

            modList = Theme.StyleList(new ListView());
            modList.View = View.Details;
            modList.FullRowSelect = true;
            modList.Dock = DockStyle.Fill;
            modList.Columns.Add("Мод", 460);
            modList.Columns.Add("Версия", 110);
            modList.Columns.Add("Статус", 200);
            modList.Columns.Add("Размер", 120);
            page.Controls.Add(modList);

            lblModsCount = Theme.Dim("", 0, 0);
            lblModsCount.Dock = DockStyle.Top;
            lblModsCount.Padding = new Padding(10, 6, 0, 8);
            page.Controls.Add(lblModsCount);

            Panel serverCard = Theme.Card(0, 0, 960, 80);

            serverCard.Controls.Add(Theme.Label("Адрес сервера", 14, 10));
            txtUrl = Theme.Input(14, 34, 700);
            // Shows the saved address, but edits are not stored until Connect normalises and saves
            // them.
            txtUrl.Text = settings.ServerUrl;
            txtUrl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            serverCard.Controls.Add(txtUrl);

            Button connect = Theme.Button("Подключиться", 724, 32, 140, 28, delegate { ConnectAndCheck(); }, true);
            connect.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            serverCard.Controls.Add(connect);

            // The delegate reads settings.ModsDir at click time, so a folder changed later in
            // settings is the one opened.
            Button openMods = Theme.Button("Открыть Mods", 874, 32, 82, 28, delegate { OpenFolder(settings.ModsDir); }, false);
            openMods.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            serverCard.Controls.Add(openMods);
            serverCard.Dock = DockStyle.Top;
            page.Controls.Add(serverCard);

            return page;
        }

        private TabPage BuildNewsTab()
        {
            TabPage page = NewTab("Что нового");
            newsView = new RichTextBox();
            newsView.Dock = DockStyle.Fill;
            newsView.BackColor = Color.FromArgb(18, 20, 24);
            newsView.ForeColor = Theme.Text;
            newsView.BorderStyle = BorderStyle.None;
            newsView.Font = Theme.Font(9.5f, FontStyle.Regular);
            newsView.WordWrap = true;
            newsView.ReadOnly = true;
            newsView.DetectUrls = true;
            newsView.Text = "Нажмите «Проверить моды», чтобы получить сведения о наборе сервера.";
            page.Controls.Add(newsView);
            return page;
        }

        /// <summary>
        /// Rebuilds the news tab from the server info and manifest; it writes controls directly, so
        /// it must be called on the UI thread, as the check worker does through Ui.
        /// </summary>
        private void ShowNews(ServerInfo info, ModManifest manifest)
        {
            if (newsView == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Title falls back from the server's name to the manifest's server name and then to a
            // generic caption when neither info nor manifest is available.
            string title = info == null || string.IsNullOrEmpty(info.Name) ? (manifest == null ? "набор сервера" : manifest.serverName) : info.Name;
            sb.AppendLine(title);
            if (info != null)
            {
                if (!string.IsNullOrEmpty(info.Version)) sb.AppendLine("Версия набора: " + info.Version);
                if (!string.IsNullOrEmpty(info.Built)) sb.AppendLine("Опубликовано: " + info.Built);
                if (!string.IsNullOrEmpty(info.World)) sb.AppendLine("Мир: " + info.World);
                // Numbers use the invariant culture so the text does not depend on the user's
                // regional settings.
                if (info.Slots > 0) sb.AppendLine("Слотов: " + info.Slots.ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (!string.IsNullOrEmpty(info.Note)) { sb.AppendLine(); sb.AppendLine(info.Note); }
            }
            if (manifest != null)
            {
                sb.AppendLine();
                sb.AppendLine("Модов: " + manifest.loadOrder.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "   файлов: " + manifest.files.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "   размер: " + GamePaths.HumanSize(manifest.TotalBytes));
            }
            sb.AppendLine();
            sb.AppendLine("Что изменилось в этом наборе:");
            // Without server info or with an empty change list a placeholder bullet is shown, so
            // the section is never blank.
            if (info == null || info.Changes.Count == 0) sb.AppendLine("• сервер не передал список изменений");
            else foreach (string c in info.Changes) sb.AppendLine("• " + c);
            newsView.Text = sb.ToString();
            // Moves the caret to the start so the tab opens at the title and not at the end of the
            // replaced text.
            newsView.SelectionStart = 0;
            newsView.ScrollToCaret();
        }

        private TabPage BuildLogTab()
        {
            TabPage page = NewTab("Журнал");
            logView = new RichTextBox();
            logView.Dock = DockStyle.Fill;
            logView.BackColor = Color.FromArgb(18, 20, 24);
            logView.ForeColor = Theme.Text;
            logView.BorderStyle = BorderStyle.None;
            // A monospaced font without word wrap keeps each log line on one row so columns line
            // up.
            logView.Font = new Font("Consolas", 9f);
            logView.WordWrap = false;
            logView.ReadOnly = true;
            page.Controls.Add(logView);
            return page;
        }

        /// <summary>
        /// Lays out rows with a running y cursor; each row helper adds its controls at y and
        /// returns the y for the next row.
        /// </summary>
        private TabPage BuildSettingsTab()
        {
            TabPage page = NewTab("Настройки");

            // Всё, что не влезает по высоте, прокручивается колесом.
            Panel scroller = new Panel();
            scroller.Dock = DockStyle.Fill;
            scroller.AutoScroll = true;
            scroller.BackColor = Theme.Bg;
            page.Controls.Add(scroller);
            Control parent = scroller;

            int y = 8;
            // The Mods folder follows the game folder only while it is empty or still equals the
            // default derived from the old game folder, so a custom Mods path survives; the test
            // must run before GameRoot is replaced. Example: root C:\G with the default Mods under
            // it, change to D:\G, and Mods moves to the default under D:\G.
            y = PathRow(parent, y, "Папка игры", settings.GameRoot, delegate(string v)
            {
                if (string.IsNullOrEmpty(settings.ModsDir) || settings.ModsDir == GamePaths.ClientModsDir(settings.GameRoot))
                    settings.ModsDir = GamePaths.ClientModsDir(v);
                settings.GameRoot = v;
                Save();
            });

            y = PathRow(parent, y, "Папка Mods", settings.ModsDir, delegate(string v) { settings.ModsDir = v; Save(); });
            // Text rows save on every keystroke, so the settings file is rewritten as the user
            // types.
            y = TextRow(parent, y, "SteamID", settings.SteamId, delegate(string v) { settings.SteamId = v; Save(); });
            y = TextRow(parent, y, "Ник", settings.PlayerName, delegate(string v) { settings.PlayerName = v; Save(); });

            y += 10;
            Label h1 = Theme.Label("Запуск игры", 12, y);
            parent.Controls.Add(h1.Bold());
            y += 28;

            y = CheckRow(parent, y, "использовать EAC", settings.UseEac, delegate(bool v) { settings.UseEac = v; Save(); });
            y = CheckRow(parent, y, "пропускать интро", settings.SkipIntro, delegate(bool v) { settings.SkipIntro = v; Save(); });
            y = CheckRow(parent, y, "пропускать новости", settings.SkipNews, delegate(bool v) { settings.SkipNews = v; Save(); });
            y = TextRow(parent, y, "доп. параметры", settings.ExtraArgs, delegate(string v) { settings.ExtraArgs = v; Save(); });

            y += 10;
            Label h2 = Theme.Label("Синхронизация", 12, y);
            parent.Controls.Add(h2.Bold());
            y += 28;

            // Toggling rebuilds the timer at once, so switching off stops pending ticks and
            // switching on starts a fresh interval.
            y = CheckRow(parent, y, "проверять обновления автоматически", settings.AutoCheck, delegate(bool v) { settings.AutoCheck = v; Save(); ApplyAutoTimer(); });

            NumericUpDown interval = new NumericUpDown();
            interval.Minimum = 5; interval.Maximum = 240;
            // The stored value is clamped to 5..240 before assignment, because NumericUpDown
            // throws when Value is outside Minimum and Maximum; those bounds are set first for the
            // same reason.
            interval.Value = Math.Max(5, Math.Min(240, settings.CheckIntervalMin));
            interval.Location = new Point(300, y);
            interval.Width = 80;
            interval.BackColor = Theme.BgInput;
            interval.ForeColor = Theme.Text;
            // Each change restarts the timer, so its countdown begins again from the full new
            // interval.
            interval.ValueChanged += delegate { settings.CheckIntervalMin = (int)interval.Value; Save(); ApplyAutoTimer(); };
            parent.Controls.Add(interval);
            parent.Controls.Add(Theme.Dim("интервал, минут", 390, y + 4));
            y += 34;

            y = CheckRow(parent, y, "запускать игру сразу после обновления модов", settings.AutoPlayAfterSync, delegate(bool v) { settings.AutoPlayAfterSync = v; Save(); });
            // Saving first and then applying updates the Windows Run entry to match the new flag
            // immediately.
            y = CheckRow(parent, y, "запускать лаунчер вместе с Windows", settings.RunAtStartup, delegate(bool v) { settings.RunAtStartup = v; Save(); ApplyStartup(); });
            Label peerInfo = Theme.Dim("P2P-порт: " + settings.PeerPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + "   (раздаёт скачанные моды другим игрокам)", 12, y);
            parent.Controls.Add(peerInfo);
            y += 26;

            Button openSettings = Theme.Button("Открыть папку настроек", 12, y, 220, 30, delegate { OpenFolder(Path.GetDirectoryName(settingsFile)); }, false);
            parent.Controls.Add(openSettings);
            Button vk = Theme.Button("Группа ВК", 242, y, 130, 30, delegate { OpenVk(); }, false);
            parent.Controls.Add(vk);
            // Unlike the game folder row, rediscovery overwrites both the game folder and the Mods
            // folder with detected values.
            Button detect = Theme.Button("Найти игру заново", 382, y, 190, 30, delegate
            {
                string found = GamePaths.ClientRoot(null);
                if (found == null)
                {
                    MessageBox.Show(this, "Игра не найдена. Укажите папку вручную.", "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                settings.GameRoot = found;
                settings.ModsDir = GamePaths.ClientModsDir(found);
                Save();
                MessageBox.Show(this, "Найдено: " + found, "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }, true);
            parent.Controls.Add(detect);

            return page;
        }

        /// <summary>
        /// Adds a caption, a path box and a browse button; typed text is committed only when the
        /// box loses focus, while a folder picked in the dialog is committed at once. Returns y +
        /// 34.
        /// </summary>
        private int PathRow(Control parent, int y, string caption, string value, Action<string> onChanged)
        {
            // The label is offset 4 pixels down so its text lines up with the text box.
            Label l = Theme.Label(caption, 12, y + 4);
            l.Width = 200;
            parent.Controls.Add(l);
            TextBox box = Theme.Input(220, y, 620);
            box.Text = value ?? "";
            // Leave fires even when nothing changed, so leaving the box also saves the same value
            // again.
            box.Leave += delegate { onChanged(box.Text.Trim()); };
            parent.Controls.Add(box);
            Button b = Theme.Button("…", 848, y - 1, 34, 26, delegate
            {
                using (FolderBrowserDialog d = new FolderBrowserDialog())
                {
                    d.Description = caption;
                    // The dialog opens at the current text only when that folder exists; otherwise
                    // it starts with no selection.
                    d.SelectedPath = Directory.Exists(box.Text) ? box.Text : "";
                    if (d.ShowDialog() == DialogResult.OK) { box.Text = d.SelectedPath; onChanged(d.SelectedPath); }
                }
            }, false);
            parent.Controls.Add(b);
            return y + 34;
        }

        /// <summary>
        /// Fills the box before subscribing to TextChanged, so building the tab does not trigger a
        /// save; after that every edit is trimmed and committed.
        /// </summary>
        private int TextRow(Control parent, int y, string caption, string value, Action<string> onChanged)
        {
            Label l = Theme.Label(caption, 12, y + 4);
            l.Width = 200;
            parent.Controls.Add(l);
            TextBox box = Theme.Input(220, y, 420);
            box.Text = value ?? "";
            box.TextChanged += delegate { onChanged(box.Text.Trim()); };
            parent.Controls.Add(box);
            return y + 34;
        }

        /// <summary>
        /// Sets Checked before subscribing to CheckedChanged, so the initial value does not fire
        /// the callback and save during layout.
        /// </summary>
        private int CheckRow(Control parent, int y, string caption, bool value, Action<bool> onChanged)
        {
            CheckBox chk = new CheckBox();
            chk.Text = caption;
            chk.Checked = value;
            chk.Location = new Point(12, y);
            chk.AutoSize = true;
            chk.ForeColor = Theme.Text;
            chk.BackColor = Color.Transparent;
            chk.CheckedChanged += delegate { onChanged(chk.Checked); };
            parent.Controls.Add(chk);
            return y + 28;
        }

        /// <summary>
        /// A failed write is only logged, so UI handlers that save never throw because of a locked
        /// or read-only settings file.
        /// </summary>
        private void Save()
        {
            try { settings.Save(settingsFile); }
            catch (Exception ex) { log.Add("настройки не сохранены: " + ex.Message); }
        }

        /// <summary>
        /// Subscribes to new log lines and then replays the lines the log already holds, so the
        /// journal tab shows earlier history followed by everything logged later.
        /// </summary>
        private void LoadState()
        {
            log.Add("WolfLauncher " + WolfInfo.Version + " запущен");
            log.OnLine += delegate(string line) { AppendLog(line); };
            foreach (string old in log.Snapshot()) AppendLog(old);

            lblServerName.Text = string.IsNullOrEmpty(settings.ServerUrl) ? "сервер не выбран" : settings.ServerUrl;
            lblModsCount.Text = string.IsNullOrEmpty(settings.ModsDir) ? "папка Mods не найдена — задайте её в настройках" : "папка Mods: " + settings.ModsDir;
            if (!string.IsNullOrEmpty(settings.GameRoot) && !string.IsNullOrEmpty(settings.ServerUrl))
            {
                lblState.Text = "готов к работе";
                lblState.ForeColor = Theme.TextDim;
            }
            // Timer and autostart registry entry are brought in line with the loaded settings on
            // every start.
            ApplyAutoTimer();
            ApplyStartup();
            // The first run is marked done and saved once; later starts skip the save.
            if (!settings.SetupDone) { settings.SetupDone = true; Save(); }
        }

        /// <summary>
        /// Always disposes any existing timer first, so repeated calls never leave two timers
        /// ticking; without auto-check or a server address no timer exists at all.
        /// </summary>
        private void ApplyAutoTimer()
        {
            if (autoTimer != null) { autoTimer.Stop(); autoTimer.Dispose(); autoTimer = null; }
            if (!settings.AutoCheck || string.IsNullOrEmpty(settings.ServerUrl)) return;
            autoTimer = new System.Windows.Forms.Timer();
            // Minutes to milliseconds with a floor of 5 minutes, even if the settings file holds
            // less; for example 30 gives 30 * 60 * 1000 = 1,800,000 ms.
            autoTimer.Interval = Math.Max(5, settings.CheckIntervalMin) * 60 * 1000;
            // Timer checks are non-interactive, so they never show message boxes, and CheckMods
            // drops a tick that arrives while a check is running.
            autoTimer.Tick += delegate { CheckMods(false); };
            autoTimer.Start();
        }

        /// <summary>
        /// Log lines arrive from worker threads as well as the UI, so the append goes through the
        /// form's Ui helper.
        /// </summary>
        private void AppendLog(string line)
        {
            if (logView == null) return;
            this.Ui(delegate
            {
                // The callback can run after the window is torn down; a disposed box is left
                // alone.
                if (logView.IsDisposed) return;
                logView.SelectionStart = logView.TextLength;
                logView.SelectionColor = Theme.Text;
                logView.AppendText(line + Environment.NewLine);
                // Once the box passes 500,000 characters the first 100,000 are cut, e.g. 500,040
                // becomes 400,040, which keeps the control's size bounded during long sessions;
                // the cut can fall mid-line.
                if (logView.TextLength > 500000) { logView.Select(0, 100000); logView.SelectedText = ""; }
                logView.SelectionStart = logView.TextLength;
                logView.ScrollToCaret();
            });
        }

        /// <summary>
        /// Callable from the worker, since the label update goes through Ui.
        /// </summary>
        private void SetState(string text, Color color)
        {
            this.Ui(delegate
            {
                lblState.Text = text;
                lblState.ForeColor = color;
            });
        }

        private void OpenVk()
        {
            try
            {
                // Only absolute http or https links are handed to the shell; an empty or other
                // link falls back to the default group address.
                string url = string.IsNullOrEmpty(settings.VkUrl) || !IsWebLink(settings.VkUrl) ? "https://vk.ru/examplegroup" : settings.VkUrl;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                log.Add("открыта группа ВК: " + url);
            }
            catch (Exception ex) { log.Add("не удалось открыть ссылку: " + ex.Message); }
        }

        /// <summary>
        /// A link without a scheme, such as a bare host and path, fails the absolute parse and
        /// returns false.
        /// </summary>
        private static bool IsWebLink(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void OpenFolder(string path)
        {
            try
            {
                // The path is quoted so folders with spaces open correctly; a missing folder or
                // any failure does nothing.
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Mirrors the RunAtStartup flag into the current user's Run key: writes the quoted exe
        /// path when on, removes the value when off; errors are only logged.
        /// </summary>
        private void ApplyStartup()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // If the Run key cannot be opened the flag is silently left unapplied.
                    if (key == null) return;
                    if (settings.RunAtStartup)
                        key.SetValue("WolfLauncher", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                    else if (key.GetValue("WolfLauncher") != null)
                        key.DeleteValue("WolfLauncher", false);
                }
            }
            catch (Exception ex) { log.Add("автозапуск: " + ex.Message); }
        }

        private void StartPeer()
        {
            // The peer serves chunks from the same store the mod sync writes into.
            peer = new PeerNode(store);
            peer.SteamId = settings.SteamId;
            // Display name falls back to the SteamId when no nickname is set.
            peer.DisplayName = string.IsNullOrEmpty(settings.PlayerName) ? settings.SteamId : settings.PlayerName;
            peer.Hash = settings.LastHash;
            if (peer.Start(settings.PeerPort))
            {
                log.Add("P2P-порт " + peer.Port);
                // The port reported by the peer is saved back, so the next start asks for it
                // again.
                settings.PeerPort = peer.Port;
                Save();
            }
            else log.Add("P2P-порт занят, раздача другим игрокам недоступна");
        }

        /// <summary>
        /// Stops background activity before saving, and applies the staged launcher exe last, so
        /// the swap happens after everything that might still be using the process's state.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            try { if (autoTimer != null) autoTimer.Stop(); } catch { }
            try { if (peer != null) peer.Stop(); } catch { }
            Save();
            // Если скачан новый лаунчер, подменяем exe при закрытии.
            if (!string.IsNullOrEmpty(pendingStaging))
            {
                LauncherUpdate.ApplyStaged(pendingExe, pendingStaging, log.Add);
                // Cleared so a second closing pass does not apply the same staging folder again.
                pendingStaging = null;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Normalises the typed address, saves it, rebuilds the timer and starts an interactive
        /// check.
        /// </summary>
        private void ConnectAndCheck()
        {
            string url = (txtUrl.Text ?? "").Trim();
            if (url.Length == 0)
            {
                MessageBox.Show(this, "Введите адрес сервера, например http://203.0.113.10:8775", "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "http://" + url;
            settings.ServerUrl = url.TrimEnd('/');
            txtUrl.Text = settings.ServerUrl;
            Save();
            lblServerName.Text = settings.ServerUrl;
            // The timer is skipped while no address is set, so it must be rebuilt once an address
            // exists.
            ApplyAutoTimer();
            CheckMods(true);
        }

        private void CheckMods(bool interactive)
        {
            CheckMods(interactive, false);
        }

        /// <summary>
        /// Runs one full check on a pool thread: fetch the manifest, diff (deep compares file
        /// contents), fill the list, clean up, ask for consent, download, and optionally launch.
        /// Each exit path calls FinishCheck exactly once to restore the buttons.
        /// </summary>
        private void CheckMods(bool interactive, bool deep)
        {
            // The flag is read and set on the UI thread, so two clicks or a click plus a timer
            // tick cannot both pass this point.
            if (syncing) return;
            if (string.IsNullOrEmpty(settings.ServerUrl))
            {
                if (interactive) MessageBox.Show(this, "Сначала укажите адрес сервера.", "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrEmpty(settings.ModsDir))
            {
                if (interactive) MessageBox.Show(this, "Не найдена папка Mods. Укажите её в настройках.", "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            syncing = true;
            btnSync.Enabled = false;
            btnPlay.Enabled = false;
            btnCancel.Enabled = true;
            // Resets the caption in case the previous run left it as the retry text.
            btnSync.Text = "⟳  Проверить моды";
            progress.Visible = true;
            SetState(deep ? "глубокая проверка файлов..." : "проверка модов...", Theme.Info);

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    ModSync engine = new ModSync(store, settings.ModsDir, log);
                    // Published for CancelSync before any long-running call, so cancellation can
                    // reach this engine.
                    sync = engine;
                    engine.BaseUrl = settings.ServerUrl;
                    engine.OnProgress += delegate(int done, int total, string source)
                    {
                        // Multiplies in long to avoid overflow; for example 37 of 250 chunks gives
                        // 3700 / 250 = 14 percent, and a zero total shows 0 instead of dividing by
                        // zero.
                        int percent = total == 0 ? 0 : (int)(done * 100L / total);
                        Theme.ReportProgress(this, progress, percent, lblProgress, "скачано " + done + " / " + total + " чанков  (" + source + ")");
                    };
                    engine.OnTransfer += delegate(long doneBytes, long totalBytes, string source)
                    {
                        // Reports with an unknown or zero total are skipped; for example 512 MB of
                        // 2048 MB gives 25 percent.
                        if (totalBytes <= 0) return;
                        int percent = (int)(doneBytes * 100L / totalBytes);
                        Theme.ReportProgress(this, progress, percent, lblProgress, TransferText(doneBytes, totalBytes, source));
                    };
                    engine.OnStep += delegate(string s) { SetState(s, Theme.TextDim); };

                    string error;
                    if (!engine.FetchManifest(out error))
                    {
                        // Read before FinishCheck(false), which clears playWhenReady, so the
                        // launch-anyway prompt still knows the user wanted to play.
                        bool wanted = playWhenReady;
                        if (engine.Cancelled)
                        {
                            SetState("проверка отменена", Theme.TextDim);
                            log.Add("проверка отменена");
                        }
                        else
                        {
                            SetState("сервер недоступен: " + error, Theme.Err);
                            log.Add("манифест не получен: " + error);
                        }
                        FinishCheck(false);
                        // The prompt appears only when the user pressed Play and the failure was
                        // not a cancellation.
                        AskLaunchAnyway(wanted && !engine.Cancelled, error);
                        return;
                    }

                    ServerInfo info = engine.Info;
                    ModManifest manifest = engine.Manifest;
                    // The game port is remembered for the autoconnect file written at launch.
                    if (info.Port > 0) lastGamePort = info.Port;
                    this.Ui(delegate
                    {
                        lblServerName.Text = string.IsNullOrEmpty(info.Name) ? settings.ServerUrl : info.Name;
                        lblServerNote.Text = (string.IsNullOrEmpty(info.Note) ? "" : info.Note + "   ")
                            + (string.IsNullOrEmpty(info.World) ? "" : "мир: " + info.World + "   ")
                            + (info.Slots > 0 ? "слотов: " + info.Slots : "");
                        // A group link from the server is adopted and saved only when it is an
                        // http or https link.
                        if (!string.IsNullOrEmpty(info.Vk) && IsWebLink(info.Vk)) { settings.VkUrl = info.Vk; Save(); }
                        // Сведения о наборе выносятся на отдельную вкладку, чтобы основной
                        // список модов виден был сразу, без лишней прокрутки.
                        ShowNews(info, manifest);
                    });

                    // Diff and size calculation run on the worker because a deep check reads the
                    // files on disk.
                    List<ManifestFile> changed = engine.Diff(deep);
                    long needBytes = engine.DownloadSize(changed);
                    log.Add((deep ? "глубокая проверка" : "проверка") + ": файлов в наборе " + manifest.files.Count + ", требуют обновления: " + changed.Count + ", к загрузке: " + GamePaths.HumanSize(needBytes));

                    // Groups manifest files by their first path segment, so "ModA/Config/x.xml"
                    // counts toward ModA. A mod row is marked outdated when any changed file
                    // starts with that folder plus a slash, compared case-insensitively. Rows
                    // follow the load order, so files outside listed folders get no row.
                    this.Ui(delegate
                    {
                        modList.Items.Clear();
                        HashSet<string> changedRel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ManifestFile f in changed) changedRel.Add(f.rel);
                        Dictionary<string, long> sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                        Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        foreach (ManifestFile f in manifest.files)
                        {
                            string top = f.rel.Split('/')[0];
                            long cur; sizes.TryGetValue(top, out cur); sizes[top] = cur + f.size;
                            int c; counts.TryGetValue(top, out c); counts[top] = c + 1;
                        }
                        foreach (string dir in manifest.loadOrder)
                        {
                            string version;
                            manifest.modVersions.TryGetValue(dir, out version);
                            bool outdated = false;
                            foreach (string rel in changedRel)
                                if (rel.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase)) { outdated = true; break; }
                            long bytes; sizes.TryGetValue(dir, out bytes);
                            ListViewItem item = new ListViewItem(new string[] {
                                dir,
                                string.IsNullOrEmpty(version) ? "—" : version,
                                outdated ? "нужно обновить" : "актуален",
                                GamePaths.HumanSize(bytes)
                            });
                            item.ForeColor = outdated ? Theme.Warn : Theme.Text;
                            modList.Items.Add(item);
                        }
                        lblModsCount.Text = "модов: " + manifest.loadOrder.Count + "   файлов: " + manifest.files.Count + "   хэш: " + manifest.ContentHash;
                    });

                    // The list is still filled so the user sees the result, but a cancel requested
                    // during the diff stops the run here.
                    if (engine.Cancelled)
                    {
                        SetState("проверка отменена", Theme.TextDim);
                        FinishCheck(false);
                        return;
                    }

                    // Лишние папки убираются до сверки результата (при новых файлах — лишь
                    // после согласия игрока), чтобы на клиенте не оставались аддоны, которых
                    // на сервере нет. Каждая папка логируется отдельно, чтобы было видно, что именно ушло.
                    List<string> moved = new List<string>();
                    if (changed.Count == 0 || settings.AcceptedRules)
                        moved = engine.RemoveObsolete(delegate(string name)
                        {
                            log.Add("удалён лишний мод: " + name);
                        });
                    // The list is empty when removal was skipped, so nothing is logged in that
                    // case.
                    if (moved.Count > 0) log.Add("лишних модов убрано: " + moved.Count + " (перенесены в disabled_mods)");

                    // Nothing to download: the manifest hash is recorded and given to the peer, so
                    // it advertises the set this client now fully holds.
                    if (changed.Count == 0)
                    {
                        settings.LastHash = manifest.ContentHash;
                        Save();
                        if (peer != null) peer.Hash = settings.LastHash;
                        SetState(deep ? "все файлы целы" : "всё актуально", Theme.Ok);
                        Theme.ReportProgress(this, progress, 100, lblProgress, deep ? "проверка файлов завершена: расхождений нет" : "обновление не требуется");
                        // Buttons are restored before launching, so the window is usable again
                        // when the game starts.
                        FinishCheck(true);
                        if (playWhenReady)
                        {
                            playWhenReady = false;
                            log.Add("набор совпал с сервером — запускаю игру");
                            this.Ui(delegate { LaunchGameNow(); });
                        }
                        return;
                    }

                    // Consent is asked once and stored; Invoke blocks the worker until the user
                    // answers on the UI thread.
                    if (!settings.AcceptedRules)
                    {
                        DialogResult ask = (DialogResult)Invoke((Func<DialogResult>)delegate { return MessageBox.Show(this,
                            "Сервер предлагает набор модов (" + changed.Count + " файлов, " + GamePaths.HumanSize(needBytes) + ").\n\n" +
                            "Моды будут скачаны в папку:\n" + settings.ModsDir + "\n\n" +
                            "Продолжить?",
                            "Синхронизация модов", MessageBoxButtons.OKCancel, MessageBoxIcon.Information); });
                        if (ask != DialogResult.OK)
                        {
                            SetState("синхронизация отменена", Theme.TextDim);
                            FinishCheck(false);
                            return;
                        }
                        settings.AcceptedRules = true;
                        Save();
                    }

                    // Peers holding the same content hash are looked up with an 8 second timeout
                    // and used as extra sources during Apply.
                    List<PeerInfo> peers = PeerNode.QueryPeers(settings.ServerUrl, manifest.ContentHash, 8000);
                    if (peer != null)
                    {
                        // The peer switches to the new hash and announces itself before the
                        // download runs.
                        peer.Hash = manifest.ContentHash;
                        peer.AnnounceTo(settings.ServerUrl, 60);
                    }

                    SetState("загрузка модов...", Theme.Info);
                    int plannedChunks = 0;
                    // Counts chunks only for the log line; progress itself is reported by the
                    // engine's callbacks.
                    foreach (ManifestFile f in changed) plannedChunks += f.chunks.Count;
                    log.Add("к загрузке: " + GamePaths.HumanSize(needBytes) + ", файлов " + changed.Count + ", чанков " + plannedChunks);
                    Theme.ReportProgress(this, progress, 0, lblProgress, "к загрузке " + GamePaths.HumanSize(needBytes) + " (" + changed.Count + " файлов)");
                    if (!engine.Apply(changed, peers, out error))
                    {
                        // Captured before FinishCheck clears the flag, exactly as in the manifest
                        // failure path.
                        bool wanted = playWhenReady;
                        if (engine.Cancelled)
                        {
                            SetState("загрузка отменена — нажмите «Повторить»", Theme.Warn);
                            log.Add("загрузка отменена, скачанные чанки сохранены");
                        }
                        else
                        {
                            SetState("ошибка загрузки: " + error, Theme.Err);
                            log.Add("ошибка синхронизации: " + error);
                        }
                        FinishCheck(false);
                        AskLaunchAnyway(wanted && !engine.Cancelled, error);
                        return;
                    }

                    // Runs again after a successful download; this covers the case where removal
                    // was skipped earlier while consent was still pending.
                    engine.RemoveObsolete(delegate(string name)
                    {
                        log.Add("удалён лишний мод: " + name);
                    });
                    settings.LastHash = manifest.ContentHash;
                    Save();
                    if (peer != null) peer.Hash = settings.LastHash;
                    SetState("моды обновлены", Theme.Ok);
                    Theme.ReportProgress(this, progress, 100, lblProgress, "готово");
                    this.Ui(delegate
                    {
                        // After a full apply every listed mod is current, so the rows are updated
                        // without another diff.
                        foreach (ListViewItem item in modList.Items)
                        {
                            item.SubItems[2].Text = "актуален";
                            item.ForeColor = Theme.Text;
                        }
                    });
                    FinishCheck(true);

                    // Launches when auto-play is enabled or Play started this check, and clears
                    // the flag first so one press launches only once.
                    if (settings.AutoPlayAfterSync || playWhenReady)
                    {
                        playWhenReady = false;
                        log.Add("моды обновлены — запускаю игру");
                        this.Ui(delegate { LaunchGameNow(); });
                    }
                }
                catch (Exception ex)
                {
                    // Any unexpected exception ends the run as a failure; unlike the handled
                    // failures, it does not offer a launch without checking.
                    log.Add("исключение: " + ex.Message);
                    SetState("ошибка: " + ex.Message, Theme.Err);
                    FinishCheck(false);
                }
            });
        }

        /// <summary>
        /// Only asks the engine to stop; the worker sees Cancelled, sets the final state and calls
        /// FinishCheck.
        /// </summary>
        private void CancelSync()
        {
            // Copies the field once so that the null test and the call use the same engine.
            ModSync engine = sync;
            if (engine == null) return;
            engine.Cancel();
            // Disabled at once so repeated clicks do not send more cancel requests.
            btnCancel.Enabled = false;
            SetState("останавливаю загрузку...", Theme.Warn);
            log.Add("запрошена отмена синхронизации");
        }

        /// <summary>
        /// Does nothing unless wanted is true; otherwise it asks on the UI thread and launches
        /// without checking only on Yes.
        /// </summary>
        private void AskLaunchAnyway(bool wanted, string reason)
        {
            if (!wanted) return;
            this.Ui(delegate
            {
                DialogResult res = MessageBox.Show(this,
                    "Не удалось сверить моды с сервером:\n" + reason + "\n\n" +
                    "Запустить игру без сверки? Недостающие или битые моды могут помешать зайти на сервер.",
                    "WolfLauncher", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (res == DialogResult.Yes) LaunchGameNow();
            });
        }

        // Текст под полосой прогресса: сколько уже сделано, общий объём, текущая скорость
        // и грубая оценка оставшегося времени. Скорость считается по окну последних секунд,
        // а не по всей передаче, иначе после паузы она была бы заниженной на всё время.
        private string TransferText(long doneBytes, long totalBytes, string source)
        {
            // The first report of a transfer stamps its start; later reports only add samples.
            DateTime now = DateTime.UtcNow;
            if (transferStartUtc == DateTime.MinValue)
            {
                transferStartUtc = now;
                transferStartBytes = doneBytes;
            }
            speedSamples.Enqueue(new KeyValuePair<DateTime, long>(now, doneBytes));
            while (speedSamples.Count > 2 && (now - speedSamples.Peek().Key).TotalSeconds > 6) speedSamples.Dequeue();

            KeyValuePair<DateTime, long> head = speedSamples.Peek();
            // A floor of 0.5 s avoids dividing by zero on the first sample, which gives a speed of
            // 0.
            double span = Math.Max(0.5, (now - head.Key).TotalSeconds);
            double speed = (doneBytes - head.Value) / span;
            // Speed is clamped at zero when the byte count drops below an older sample.
            if (speed < 0) speed = 0;

            if ((now - lastSpeedLogUtc).TotalSeconds >= 5)
            {
                lastSpeedLogUtc = now;
                log.Add("[скорость] " + GamePaths.HumanSize((long)speed) + "/с, сделано " + GamePaths.HumanSize(doneBytes) + " из " + GamePaths.HumanSize(totalBytes) + " (" + source + ")");
            }

            string text = GamePaths.HumanSize(doneBytes) + " / " + GamePaths.HumanSize(totalBytes) + "   " + GamePaths.HumanSize((long)speed) + "/с";
            // A time estimate is shown only above 1 KB per second and with bytes still left; 320
            // MB left at 2 MB per second is 160 s, shown as 3 minutes.
            if (speed > 1024 && totalBytes > doneBytes) text += "   осталось ~" + EtaText((totalBytes - doneBytes) / speed);
            return text + "   (" + source + ")";
        }

        /// <summary>
        /// Formats seconds: under 1 is a fixed phrase, under 60 is rounded seconds, under 3600 is
        /// rounded minutes, and above that whole hours plus truncated minutes, so 5000 s gives 1
        /// hour 23 minutes.
        /// </summary>
        private static string EtaText(double seconds)
        {
            if (seconds < 1) return "меньше секунды";
            if (seconds < 60) return Math.Round(seconds).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " с";
            if (seconds < 3600) return Math.Round(seconds / 60).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " мин";
            int hours = (int)(seconds / 3600);
            return hours.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ч " + ((int)((seconds % 3600) / 60)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " мин";
        }

        /// <summary>
        /// Resets transfer timing at once on the calling thread, and restores the UI through Ui;
        /// syncing is cleared in that same callback, so a new check cannot start before the buttons
        /// are restored.
        /// </summary>
        private void FinishCheck(bool success)
        {
            transferStartUtc = DateTime.MinValue;
            transferStartBytes = 0;
            speedSamples.Clear();
            if (!success) playWhenReady = false;
            this.Ui(delegate
            {
                syncing = false;
                btnSync.Enabled = true;
                btnPlay.Enabled = true;
                btnCancel.Enabled = false;
                progress.Visible = false;
                // After a failure the check button shows the retry caption until the next run
                // resets it.
                btnSync.Text = success ? "⟳  Проверить моды" : "⟳  Повторить";
                if (success && string.IsNullOrEmpty(settings.GameRoot))
                    lblProgress.Text = "игра не найдена — укажите папку в настройках";
            });
        }

        /// <summary>
        /// Validates the address, game folder (trying detection once) and Mods folder with message
        /// boxes, then marks playWhenReady and runs a silent check whose success launches the game.
        /// </summary>
        private void Play()
        {
            if (string.IsNullOrEmpty(settings.ServerUrl))
            {
                MessageBox.Show(this, "Сначала укажите адрес сервера.", "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrEmpty(settings.GameRoot))
            {
                string found = GamePaths.ClientRoot(null);
                if (found == null)
                {
                    MessageBox.Show(this, "Не найдена установленная игра. Укажите папку в настройках.", "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // When detection finds the game, both folders are set together and saved before
                // continuing.
                settings.GameRoot = found;
                settings.ModsDir = GamePaths.ClientModsDir(found);
                Save();
            }
            if (string.IsNullOrEmpty(settings.ModsDir))
            {
                MessageBox.Show(this, "Не найдена папка Mods. Укажите её в настройках.", "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Лаунчер сначала сверяет моды с сервером и только потом запускает игру.
            playWhenReady = true;
            // A running check reads playWhenReady when it finishes, so no second check is started
            // here.
            if (syncing)
            {
                SetState("идёт проверка модов — игра запустится после неё", Theme.Info);
                log.Add("нажато «Играть» во время проверки: запуск после сверки");
                return;
            }
            SetState("сверяю моды перед запуском...", Theme.Info);
            // Non-interactive because every precondition has already been checked with a message
            // above.
            CheckMods(false);
        }

        /// <summary>
        /// Writes the autoconnect file and then starts the game; on success it minimises to the
        /// tray and announces the peer again, and on failure it logs and shows the error.
        /// </summary>
        private void LaunchGameNow()
        {
            if (string.IsNullOrEmpty(settings.GameRoot)) return;
            // Адрес сервера и порт передаются игре через файл автоподключения.
            ModSync.WriteAutoConnect(settings.ServerUrl, lastGamePort);
            string error;
            if (ModSync.LaunchGame(settings.GameRoot, settings, out error))
            {
                log.Add("игра запущена: " + settings.GameRoot);
                SetState("игра запущена", Theme.Ok);
                if (tray != null) tray.MinimizeToTray();
                if (!string.IsNullOrEmpty(settings.ServerUrl) && peer != null) peer.AnnounceTo(settings.ServerUrl, 60);
            }
            else
            {
                log.Add("ошибка запуска: " + error);
                MessageBox.Show(this, "Не удалось запустить игру:\n" + error, "WolfLauncher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
