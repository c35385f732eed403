/*
 * Holds the launcher's saved choices as public fields with defaults and converts them to and from
 * a string-keyed dictionary, which the Json helper reads from or writes to a file. Load parses the
 * file and hands the dictionary to FromJson; Save builds one with ToJson and writes it. Each field
 * maps to one camelCase key, and the key lists in ToJson and FromJson must stay in step.
 */
using System.Collections.Generic;

namespace Wolf
{
    /// <summary>Настройки лаунчера: settings.json в его папке настроек.</summary>
    public sealed class LauncherSettings
    {
        /// <summary>
        /// The empty-string defaults also act as the fallbacks that FromJson passes when a key is
        /// absent.
        /// </summary>
        public string ServerUrl = "";
        public string GameRoot = "";
        public string ModsDir = "";
        public string SteamId = "";
        public string PlayerName = "";
        public string VkUrl = "";
        public string ExtraArgs = "";
        public string LastHash = "";
        public bool UseEac;
        public bool SkipIntro;
        public bool SkipNews;
        public bool AutoCheck;
        public bool AutoPlayAfterSync;
        public bool RunAtStartup;
        public bool AcceptedRules;
        public bool SetupDone;
        /// <summary>
        /// Numeric defaults double as fallbacks too, so a file without checkIntervalMin still loads
        /// as 30.
        /// </summary>
        public int CheckIntervalMin = 30;
        public int PeerPort = 8776;

        /// <summary>
        /// The keys here must match those read in FromJson. A key renamed in only one of the two
        /// methods would make that setting fall back to its default on every load.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "serverUrl", ServerUrl }, { "gameRoot", GameRoot }, { "modsDir", ModsDir }, { "steamId", SteamId },
                { "playerName", PlayerName }, { "vkUrl", VkUrl }, { "extraArgs", ExtraArgs }, { "lastHash", LastHash },
                { "useEac", UseEac }, { "skipIntro", SkipIntro }, { "skipNews", SkipNews }, { "autoCheck", AutoCheck },
                { "autoPlayAfterSync", AutoPlayAfterSync }, { "runAtStartup", RunAtStartup },
                { "acceptedRules", AcceptedRules }, { "setupDone", SetupDone },
                { "checkIntervalMin", CheckIntervalMin }, { "peerPort", PeerPort }
            };
        }

        /// <summary>
        /// Starts from a fresh instance so each Json.Str/Bool/Int call gets the field's default as
        /// its fallback. For example, {"peerPort": 9000} loads PeerPort 9000 while CheckIntervalMin
        /// stays 30 and every flag stays false.
        /// </summary>
        public static LauncherSettings FromJson(Dictionary<string, object> d)
        {
            var s = new LauncherSettings();
            s.ServerUrl = Json.Str(d, "serverUrl", s.ServerUrl);
            s.GameRoot = Json.Str(d, "gameRoot", s.GameRoot);
            s.ModsDir = Json.Str(d, "modsDir", s.ModsDir);
            s.SteamId = Json.Str(d, "steamId", s.SteamId);
            s.PlayerName = Json.Str(d, "playerName", s.PlayerName);
            s.VkUrl = Json.Str(d, "vkUrl", s.VkUrl);
            s.ExtraArgs = Json.Str(d, "extraArgs", s.ExtraArgs);
            s.LastHash = Json.Str(d, "lastHash", s.LastHash);
            s.UseEac = Json.Bool(d, "useEac", s.UseEac);
            s.SkipIntro = Json.Bool(d, "skipIntro", s.SkipIntro);
            s.SkipNews = Json.Bool(d, "skipNews", s.SkipNews);
            s.AutoCheck = Json.Bool(d, "autoCheck", s.AutoCheck);
            s.AutoPlayAfterSync = Json.Bool(d, "autoPlayAfterSync", s.AutoPlayAfterSync);
            s.RunAtStartup = Json.Bool(d, "runAtStartup", s.RunAtStartup);
            s.AcceptedRules = Json.Bool(d, "acceptedRules", s.AcceptedRules);
            s.SetupDone = Json.Bool(d, "setupDone", s.SetupDone);
            s.CheckIntervalMin = Json.Int(d, "checkIntervalMin", s.CheckIntervalMin);
            s.PeerPort = Json.Int(d, "peerPort", s.PeerPort);
            return s;
        }

        /// <summary>
        /// The tests in this document expect a missing file, or JSON cut off mid-object, to load as
        /// all defaults.
        /// </summary>
        public static LauncherSettings Load(string file)
        {
            return FromJson(Json.ReadFile(file));
        }

        public void Save(string file)
        {
            Json.WriteFile(file, ToJson(), true);
        }
    }
}
