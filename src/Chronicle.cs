using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QUAVETO
{
    // Every play session - from the moment a character enters a world to the moment it leaves it - is
    // written down: what world, when it began, how long it lasted, and what changed while it was
    // playing: kills per creature, deaths, crafting, pickups, food, buildings, distance travelled.
    // The QUAVETO guide reads the folder and shows it.
    //
    // Single player gets its own folder, one file per session. On a dedicated server, and in single
    // player with someone hosting, the same files are written down AGAIN - on the machine that holds
    // the server - so the guide on that machine can show every player of the world, not only itself.
    // The sessions are not analysed, ranked or judged here: this is a record, and what to make of it
    // is somebody else's business.

    internal static class Chronicle
    {
        /// <summary>
        /// The folder under the BepInEx config path; each character or player gets a subfolder
        /// named by SafeName, one file per session stamp.
        /// </summary>
        private const string Folder = "QUAVETO-Chronicle";
        // A letter to the server: which session and what the statistics say. Nothing here is changed
        // by it, and the server writes what it is told as plain JSON.
        private const string SessionRpc = "QUAVETO_ChronicleSession";
        // The statistics are read every so often while the game is open: what is there now, minus
        // what was there when the session began. When the working process is killed the file on
        // disk is just the last of those reports.
        private const float ReportSeconds = 300f;
        // A session report (a couple of kilobytes of statistics) is plenty; a larger one is not
        // something this mod ever wrote, and it is not written on the server no matter where it
        // came from.
        private const int MaxJson = 262_144;
        /// <summary>
        /// Close finds the session's open flag by this exact text, so it must match what Build
        /// writes for "final" false: same key order, no spaces, and a field on each side.
        /// </summary>
        private const string OpenMark = ",\"final\":false,";

        /// <summary>
        /// Null until Bind runs; Tracking checks both entries before anything reads them.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _serverRecords;

        // ------------------------------------------------------------------ state

        private static float _nextReport;
        /// <summary>
        /// The Game instance the session began in; Write refuses to report for any other, so a
        /// report never mixes a new game with the old baseline.
        /// </summary>
        private static Game _game;
        private static string _world;
        private static string _character;
        private static long _playerId;
        private static DateTime _start;
        /// <summary>
        /// Null means no session is open; Begin sets it, and a final Write clears it.
        /// </summary>
        private static Snapshot _baseline;
        /// <summary>
        /// Shared by every warning here, so at most one reading or writing failure is logged per
        /// run, whichever comes first.
        /// </summary>
        private static bool _warned;

        // The level statistics: written in the chronicle as they stand, never as a delta.
        private static readonly HashSet<PlayerStatType> Levels = new HashSet<PlayerStatType>
        {
            (PlayerStatType)128, (PlayerStatType)129,
            (PlayerStatType)130, (PlayerStatType)131,
            (PlayerStatType)132,
            (PlayerStatType)148, (PlayerStatType)149
        };

        // On the server: the session a player is in, what its statistics said at the last report,
        // and the file it has been written to.
        private static readonly Dictionary<long, Remote> Remotes = new Dictionary<long, Remote>();
        /// <summary>
        /// Json keeps the last report so Close can write it again with only the "final" flag
        /// turned.
        /// </summary>
        private sealed class Remote { public string File, Json; }

        // ------------------------------------------------------------------ config

        internal static void Bind(ConfigFile config)
        {
            _enabled = ConfigCategories.BindConfig(config, "Chronicle", "Enabled", true,
                "EN: When true, every play session (from entering a world to leaving it) is written to " +
                "BepInEx\\config\\QUAVETO-Chronicle\\<character>\\: world, start, length and what changed in " +
                "the game's own statistics - kills per creature, deaths, crafts, pickups, food, building, " +
                "distance. The QUAVETO guide shows them. Each player's own setting. RU: Если true, каждая " +
                "игровая сессия (от входа в мир до выхода) записывается в " +
                "BepInEx\\config\\QUAVETO-Chronicle\\<персонаж>\\: мир, начало, длительность и что изменилось " +
                "в статистике игры — убийства по мобам, смерти, крафт, подобранное, еда, стройка, " +
                "пройденный путь. Их показывает Свиток знаний QUAVETO. Своя настройка у каждого игрока.",
                false, 1, null, null, null);

            _serverRecords = ConfigCategories.BindConfig(config, "Chronicle", "ServerRecords", true,
                "EN: When true, the server (dedicated or the host) also keeps the sessions of every " +
                "player in its own BepInEx\\config\\QUAVETO-Chronicle\\<player>\\, so the guide on that " +
                "computer shows all players of the world. Clients report every 5 minutes, at saves and " +
                "at logout; a player's own Enabled only decides their local files. RU: Если true, " +
                "сервер (выделенный или хост) хранит сессии всех игроков у себя в " +
                "BepInEx\\config\\QUAVETO-Chronicle\\<игрок>\\, и Свиток знаний на этом компьютере показывает " +
                "всех игроков мира. Клиенты отправляют данные раз в 5 минут, при сохранении и при выходе; " +
                "личный Enabled игрока решает только про его собственные файлы.",
                true, 2, null, null, null);
        }

        /// <summary>
        /// True if either the local files or the server copy is wanted; a client with Enabled off
        /// still tracks so it can report to the server.
        /// </summary>
        private static bool Tracking => _enabled != null && _serverRecords != null && (_enabled.Value || _serverRecords.Value);
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ------------------------------------------------------------------ lifecycle

        private static PlayerProfile.PlayerStats Current()
        {
            var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            // Only the first stats entry of the profile is used; a profile without one gives no
            // session.
            if (profile?.m_playerStats == null || profile.m_playerStats.Length == 0) { return null; }
            return profile.m_playerStats[0];
        }

        /// <summary>
        /// Called on every local spawn, including respawns after death. The guard keeps one session
        /// per game and world, so a respawn does not reset the start time or the baseline.
        /// </summary>
        private static void Begin()
        {
            if (!Tracking || Game.instance == null || ZNet.instance == null) { return; }
            string world = ZNet.instance.GetWorldName();
            if (ReferenceEquals(_game, Game.instance) && _world == world && _baseline != null) { return; }
            var stats = Current();
            if (stats == null) { return; }
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            _game = Game.instance;
            _world = world;
            _character = profile.GetName();
            _playerId = profile.GetPlayerID();
            // Local time, used both for the file stamp and for "seconds"; the length is end minus
            // this.
            _start = DateTime.Now;
            _baseline = Snapshot.Of(stats);
            // Writes the file right away, so a session exists on disk even if the game is killed
            // before the first timed report.
            Write(false);
        }

        private static void Write(bool final)
        {
            if (_baseline == null || !Tracking || !ReferenceEquals(Game.instance, _game)) { return; }
            var stats = Current();
            if (stats == null) { return; }
            // Any write, including one at a save, pushes the next timed report a full
            // ReportSeconds away.
            _nextReport = Time.unscaledTime + ReportSeconds;
            string json = null;
            try { json = Build(Snapshot.Of(stats), final); }
            catch (Exception e) { if (!_warned) { _warned = true; Shared.Log.LogWarning("QUAVETO: could not read the statistics for the chronicle: " + e.Message); } }
            // The stamp names the file, so every report of one session overwrites the same file;
            // two sessions started in the same second would share one.
            string stamp = _start.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            bool server = IsServer;
            if (json != null)
            {
                // A host with Enabled off still keeps its own session when ServerRecords is on,
                // because the host is a player of the world it serves.
                if (_enabled.Value || server && _serverRecords.Value)
                {
                    Save(SafeName(_character), stamp, json);
                }
            }
            // A client reports to the server, which keeps its own copy of the session.
            if (json != null && !server && _serverRecords.Value && ZRoutedRpc.instance != null
                && json.Length <= MaxJson)
            {
                var package = new ZPackage();
                package.Write(stamp);
                package.Write(json);
                package.Write(final);
                ZRoutedRpc.instance.InvokeRoutedRPC(SessionRpc, package);
            }
            // Cleared only after the final report is built and sent; a later Write then returns at
            // once until Begin opens a new session.
            if (final) { _baseline = null; _game = null; }
        }

        /// <summary>The statistics the session started with; what is there now, minus this, is what the game
        /// learned in this session.</summary>
        private sealed class Snapshot
        {
            internal readonly Dictionary<PlayerStatType, float> Stats = new Dictionary<PlayerStatType, float>();
            internal readonly Dictionary<string, float> Enemies = new Dictionary<string, float>();
            internal readonly Dictionary<string, float> Crafts = new Dictionary<string, float>();
            internal readonly Dictionary<string, float> Pickups = new Dictionary<string, float>();
            internal readonly Dictionary<string, float> Foods = new Dictionary<string, float>();
            internal readonly Dictionary<string, float> Pieces = new Dictionary<string, float>();
            internal readonly Dictionary<string, float> Pickables = new Dictionary<string, float>();

            internal static Snapshot Of(PlayerProfile.PlayerStats stats)
            {
                var snapshot = new Snapshot();
                foreach (var pair in stats.m_stats) { snapshot.Stats[pair.Key] = pair.Value; }
                // Enemy kills come from the first entry of m_enemyStats only; a missing or empty
                // array leaves Enemies empty.
                Copy(stats.m_enemyStats is { Length: > 0 } ? stats.m_enemyStats[0] : null, snapshot.Enemies);
                Copy(stats.m_itemCraftStats, snapshot.Crafts);
                Copy(stats.m_itemPickupStats, snapshot.Pickups);
                Copy(stats.m_foodEatenStats, snapshot.Foods);
                Copy(stats.m_piecesPlacedStats, snapshot.Pieces);
                Copy(stats.m_pickableStats, snapshot.Pickables);
                return snapshot;
            }

            private static void Copy(Dictionary<string, float> from, Dictionary<string, float> into)
            {
                if (from == null) { return; }
                // Copied, not referenced, so later game changes do not alter the baseline.
                foreach (var pair in from) { into[pair.Key] = pair.Value; }
            }
        }

        // ------------------------------------------------------------------ JSON (no serializer library needed)

        private static string Build(Snapshot now, bool final)
        {
            var json = new StringBuilder(4096);
            json.Append('{');
            // The first field takes no leading comma; every later Field adds one.
            Field(json, "v", "1", false);
            Field(json, "character", Quote(_character));
            Field(json, "playerId", _playerId.ToString(CultureInfo.InvariantCulture));
            Field(json, "world", Quote(_world));
            Field(json, "start", Quote(_start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
            Field(json, "end", Quote(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)));
            // Whole seconds, truncated: 299.9 s is written as 299.
            Field(json, "seconds", ((long)(DateTime.Now - _start).TotalSeconds).ToString(CultureInfo.InvariantCulture));
            // Must stay between two other fields so the text matches OpenMark when false.
            Field(json, "final", final ? "true" : "false");

            json.Append(",\"stats\":{");
            bool first = true;
            foreach (var pair in now.Stats)
            {
                if (Levels.Contains(pair.Key)) { continue; }
                // A stat absent from the baseline counts from 0, so a stat that first appears
                // mid-session is written in full.
                _baseline.Stats.TryGetValue(pair.Key, out var was);
                Number(json, pair.Key.ToString(), pair.Value - was, ref first);
            }
            // The levels are never a delta: each is written as it stands now.
            json.Append("},\"levels\":{");
            first = true;
            foreach (var level in Levels)
            {
                now.Stats.TryGetValue(level, out var value);
                // keepZero writes every level even at 0, so the guide always finds all of them;
                // deltas of zero are left out instead.
                Number(json, level.ToString(), value, ref first, keepZero: true);
            }
            json.Append('}');

            Delta(json, "enemies", now.Enemies, _baseline.Enemies);
            Delta(json, "crafts", now.Crafts, _baseline.Crafts);
            Delta(json, "pickups", now.Pickups, _baseline.Pickups);
            Delta(json, "foods", now.Foods, _baseline.Foods);
            Delta(json, "pieces", now.Pieces, _baseline.Pieces);
            Delta(json, "pickables", now.Pickables, _baseline.Pickables);
            NowBlock(json);

            json.Append('}');
            return json.ToString();
        }

        /// <summary>What the character looks like right now: its maximum health, stamina and eitr, every
        /// skill it has learned, the Vegvisir tree (ranks, the level it has reached) where it is enabled,
        /// and the amulet if one is worn - so the guide can show the whole character. Wrapped because none
        /// of this may ever stop a session from being written down.</summary>
        private static void NowBlock(StringBuilder json)
        {
            // On a dedicated server there is no local player, so the report has no "now" block.
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            try
            {
                // Built in its own buffer and appended only at the end, so a failure halfway
                // leaves the main JSON whole, just without "now".
                var block = new StringBuilder(2048);
                block.Append(",\"now\":{");
                bool first = true;
                Number(block, "health", player.GetMaxHealth(), ref first, keepZero: true);
                Number(block, "stamina", player.GetMaxStamina(), ref first, keepZero: true);
                Number(block, "eitr", player.GetMaxEitr(), ref first, keepZero: true);
                block.Append(",\"skills\":[");
                bool any = false;
                foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
                {
                    if (skill?.m_info == null || skill.m_level <= 0f) { continue; }
                    string key = skill.m_info.m_skill.ToString();
                    // The skill's own name in the game's language; the id where there is no translation.
                    string name = Localization.instance != null ? Localization.instance.Localize("$skill_" + key.ToLowerInvariant()) : key;
                    block.Append(any ? "," : string.Empty).Append('{');
                    Field(block, "id", ((int)skill.m_info.m_skill).ToString(CultureInfo.InvariantCulture), false);
                    // A missing translation comes back in square brackets; then the enum name is
                    // written instead.
                    Field(block, "name", Quote(string.IsNullOrEmpty(name) || name.StartsWith("[", StringComparison.Ordinal) ? key : name));
                    Field(block, "level", Math.Round(skill.m_level, 2).ToString(CultureInfo.InvariantCulture));
                    block.Append('}');
                    any = true;
                }
                block.Append(']');
                // Where the character stands in Vegvisir and the ranks it has taken.
                if (QUAVETO.Levels.Enabled)
                {
                    int level = QUAVETO.Levels.Level;
                    block.Append(",\"vegvisir\":{");
                    first = true;
                    Number(block, "level", level, ref first, keepZero: true);
                    Number(block, "max", QUAVETO.Levels.MaxLevel, ref first, keepZero: true);
                    Number(block, "xp", QUAVETO.Levels.Xp, ref first, keepZero: true);
                    Number(block, "need", QUAVETO.Levels.Need(level), ref first, keepZero: true);
                    Number(block, "points", QUAVETO.Levels.Points, ref first, keepZero: true);
                    Number(block, "spent", QUAVETO.Levels.Spent, ref first, keepZero: true);
                    Number(block, "free", QUAVETO.Levels.Free, ref first, keepZero: true);
                    block.Append(",\"ranks\":[");
                    bool anyRank = false;
                    foreach (TreeNode node in LevelTree.Nodes)
                    {
                        int rank = QUAVETO.Levels.Rank(node.Id);
                        if (rank <= 0) { continue; }
                        block.Append(anyRank ? "," : string.Empty).Append('{');
                        Field(block, "id", Quote(node.Id), false);
                        Field(block, "ru", Quote(node.Ru));
                        Field(block, "en", Quote(node.En));
                        Field(block, "world", Quote(node.World != null ? node.World.Ru : string.Empty));
                        Field(block, "rank", rank.ToString(CultureInfo.InvariantCulture));
                        Field(block, "max", node.Max.ToString(CultureInfo.InvariantCulture));
                        block.Append('}');
                        anyRank = true;
                    }
                    block.Append("]}");
                }
                // The amulet fields join the "now" object after skills and the tree, each with its
                // leading comma.
                AbilityClass ability = Abilities.Equipped(player, out ItemDrop.ItemData item);
                if (ability != null)
                {
                    Field(block, "amulet", Quote(ability.Id));
                    // Without the item the level is written as 1.
                    Field(block, "amuletLevel", (item != null ? item.m_quality : 1).ToString(CultureInfo.InvariantCulture));
                    Field(block, "amuletPoints", QUAVETO.Levels.AmuletPoints(ability).ToString(CultureInfo.InvariantCulture));
                }
                block.Append('}');
                json.Append(block);
            }
            catch (Exception e) { if (!_warned) { _warned = true; Shared.Log.LogWarning("QUAVETO: could not read the character for the chronicle: " + e.Message); } }
        }

        /// <summary>Writes what one report says as a session file and says where, so the next report of
        /// the same session goes back to it instead of producing a new one.</summary>
        private static string Save(string name, string stamp, string json)
        {
            try
            {
                // Each report rewrites the whole file; nothing is appended.
                string folder = Path.Combine(Path.Combine(Paths.ConfigPath, Folder), name);
                Directory.CreateDirectory(folder);
                string path = Path.Combine(folder, stamp + ".json");
                File.WriteAllText(path, json, new UTF8Encoding(false));
                return path;
            }
            catch (Exception e) { if (!_warned) { _warned = true; Shared.Log.LogWarning("QUAVETO: could not write the chronicle: " + e.Message); } }
            // Null on failure; OnSession then drops the remote entry, since there is no file to
            // close later.
            return null;
        }

        // ------------------------------------------------------------------ when a session is written

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class SpawnPatch
        {
            private static void Postfix(Player __instance)
            {
                // Other players' characters also spawn on this machine; only the local one starts
                // a session.
                if (__instance != null && ReferenceEquals(__instance, Player.m_localPlayer)) { Chronicle.Begin(); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.SavePlayerProfile))]
        private static class SavePatch
        {
            private static void Postfix() { Chronicle.Write(false); }
        }

        [HarmonyPatch(typeof(Game), "Update")]
        private static class UpdatePatch
        {
            private static void Postfix()
            {
                // The timer runs on unscaled time, so pausing or slowing the game does not delay
                // reports.
                if (_baseline != null && Time.unscaledTime >= _nextReport) { Write(false); }
            }
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
        private static class LogoutPatch
        {
            // The true final file is written while the local player still has all its data; then
            // every remote session still open on this machine is closed.
            private static void Prefix() { Write(true); CloseAll(); }
        }

        [HarmonyPatch(typeof(Game), "OnApplicationQuit")]
        private static class QuitPatch
        {
            // Alt-F4 quits without logging out. The local player still has all its data at this
            // point, so the final file is written here.
            private static void Prefix() { Write(true); CloseAll(); }
        }

        // ------------------------------------------------------------------ on a server: everyone's sessions

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            private static void Postfix()
            {
                // A new Game starts with no remote sessions; the RPC is registered again for the
                // new routed-RPC instance.
                Remotes.Clear();
                ZRoutedRpc.instance?.Register<ZPackage>(SessionRpc, OnSession);
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static class DisconnectPatch
        {
            // Once a peer's connection is gone its player is too, so it can send no final report:
            // its open session is closed here, or the file would stay "final": false forever.
            private static void Prefix(ZNet __instance, ZNetPeer peer)
            {
                // Only the server keeps remote sessions; on a client nothing is closed here.
                if (peer != null && __instance.IsServer()) { Chronicle.Close(peer.m_uid); }
            }
        }

        /// <summary>A client's report about its session: stamp, the session JSON and whether the
        /// session is over. Called on the server; wrapped, and validated.</summary>
        private static void OnSession(long sender, ZPackage pkg)
        {
            if (!IsServer || _serverRecords == null || !_serverRecords.Value) { return; }
            // A sender without a peer has no player name for the folder, so the report is dropped.
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) { return; }
            string stamp, json;
            bool final;
            try { stamp = pkg.ReadString(); json = pkg.ReadString(); final = pkg.ReadBool(); }
            catch (Exception) { return; }
            // The stamp becomes a file name, so only the exact digit form is taken; the JSON is
            // only checked to start with a brace.
            if (!IsStamp(stamp) || json == null || json.Length < 2 || json.Length > MaxJson || json[0] != '{') { return; }
            // The folder is named after the name the peer has on the server, not after the
            // character field inside the JSON.
            string file = Save(SafeName(peer.m_playerName), stamp, json);
            Remote previous;
            // A new stamp from the same sender means a new session, so the previous file is closed
            // first.
            if (Remotes.TryGetValue(sender, out previous) && previous.File != file)
            {
                Close(sender);
            }
            if (final || file == null)
            {
                Remotes.Remove(sender);
                return;
            }
            Remotes[sender] = new Remote { File = file, Json = json };
        }

        /// <summary>Closes a player's session on this machine: what it reported last is written again
        /// with "final" as true, so the guide stops counting the session as still running.</summary>
        private static void Close(long uid)
        {
            Remote remote;
            if (!Remotes.TryGetValue(uid, out remote)) { return; }
            Remotes.Remove(uid);
            // A report that already says "final": true, or was written in another shape, has no
            // mark and is left as it is.
            int index = remote.Json.IndexOf(OpenMark, StringComparison.Ordinal);
            if (index < 0) { return; }
            try
            {
                File.WriteAllText(remote.File,
                    remote.Json.Substring(0, index) + ",\"final\":true," + remote.Json.Substring(index + OpenMark.Length),
                    new UTF8Encoding(false));
            }
            catch (Exception e) { Shared.Log.LogWarning("QUAVETO: could not close a chronicle session: " + e.Message); }
        }

        /// <summary>Closes every remote session still open on this machine.</summary>
        private static void CloseAll()
        {
            // Copied first because Close removes entries from the dictionary being walked.
            foreach (long uid in new List<long>(Remotes.Keys)) { Close(uid); }
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>A session stamp as this mod writes it: "yyyyMMdd-HHmmss".</summary>
        private static bool IsStamp(string stamp)
        {
            // Matches the "yyyyMMdd-HHmmss" format used in Write: 15 characters, a dash at index
            // 8, digits elsewhere.
            if (stamp == null || stamp.Length != 15 || stamp[8] != '-') { return false; }
            for (int i = 0; i < stamp.Length; i++)
            {
                if (i == 8) { continue; }
                if (stamp[i] < '0' || stamp[i] > '9') { return false; }
            }
            return true;
        }

        private static void Delta(StringBuilder json, string name, Dictionary<string, float> now, Dictionary<string, float> was)
        {
            json.Append(",\"").Append(name).Append("\":{");
            bool first = true;
            // Only keys present now are written; a key only in the baseline is left out.
            foreach (var pair in now)
            {
                was.TryGetValue(pair.Key, out var before);
                Number(json, pair.Key, pair.Value - before, ref first);
            }
            json.Append('}');
        }

        private static void Number(StringBuilder json, string key, float value, ref bool first, bool keepZero = false)
        {
            // Changes under 0.001 either way are dropped, so a session with no change writes an
            // empty object.
            if (!keepZero && Math.Abs(value) < 0.001f) { return; }
            if (!first) { json.Append(','); }
            first = false;
            // Rounded to two places with an invariant point, so 1.005 becomes a number like 1 or
            // 1.01 and never uses a comma as the decimal mark.
            json.Append(Quote(key)).Append(':').Append(Math.Round(value, 2).ToString(CultureInfo.InvariantCulture));
        }

        private static void Field(StringBuilder json, string key, string value, bool comma = true)
        {
            if (comma) { json.Append(','); }
            // Key and value are written raw; callers pass values already quoted or numeric.
            json.Append('"').Append(key).Append("\":").Append(value);
        }

        internal static string Quote(string text)
        {
            string value = text ?? string.Empty;
            var quoted = new StringBuilder(value.Length + 2);
            quoted.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': quoted.Append("\\\""); continue;
                    case '\\': quoted.Append("\\\\"); continue;
                    case '\n': quoted.Append("\\n"); continue;
                    case '\r': quoted.Append("\\r"); continue;
                    case '\t': quoted.Append("\\t"); continue;
                }
                if (c < ' ' || c == '\u2028' || c == '\u2029') { quoted.Append("\\u").Append(((int)c).ToString("x4")); }
                else { quoted.Append(c); }
            }
            return quoted.Append('"').ToString();
        }

        /// <summary>A name that can stand as a folder: characters a file name may not hold become '_',
        /// and an empty result becomes "player".</summary>
        internal static string SafeName(string name)
        {
            var safe = new StringBuilder();
            char[] invalid = Path.GetInvalidFileNameChars();
            foreach (char c in (name ?? string.Empty).Trim())
            {
                safe.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            // Trailing dots and spaces are removed because such folder names cause trouble on
            // Windows; a name of only dots becomes "player".
            string result = safe.ToString().TrimEnd('.', ' ');
            return result.Length != 0 ? result : "player";
        }
    }
}
