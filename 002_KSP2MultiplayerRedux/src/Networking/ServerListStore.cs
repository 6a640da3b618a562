/*
 * Keeps a list of saved server addresses, with favorites plus up to 20 recent non-favorites, in
 * memory and stores it as a JSON array of flat objects. The constructor resolves the file path and
 * then loads the file. AddOrUpdate and Remove call Save once they run to the end, and
 * ToggleFavorite does so only when it finds a match; each save rewrites the whole file. Reading
 * uses a hand-written scanner that cuts out each {...} object and pulls fields out by key, which
 * fits the flat layout Save writes. The class also supplies a fixed set of sample public servers
 * and a static flag for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using System.Text;

namespace KSP2MultiplayerRedux.Networking
{
    /// <summary>
    /// Manages server lists: favorites and recent connections.
    /// All data persists to a servers.json file next to the plugin DLL.
    /// </summary>
    public class ServerListStore
    {
        private const string FileName = "servers.json";
        /// <summary>
        /// The cap applies only to non-favorite entries, and only inside AddOrUpdate; favorites are
        /// never trimmed and Load keeps whatever the file holds.
        /// </summary>
        private const int MaxRecent = 20;

        /// <summary>
        /// The field defaults are the same fallbacks ParseSimple uses when a key is missing from a
        /// stored object.
        /// </summary>
        public class ServerEntry
        {
            public string Name = "";
            public string Ip = "127.0.0.1";
            public int Port = 7777;
            /// <summary>
            /// Seconds since the Unix epoch (UTC), set by AddOrUpdate and used to order recents
            /// newest first.
            /// </summary>
            public long LastUsedUnix;
            public bool Favorite;
        }

        /// <summary>
        /// Null when ResolvePath fails; Load and Save then return at once, so the list lives only
        /// in memory.
        /// </summary>
        private string _path;
        private readonly List<ServerEntry> _entries = new();

        /// <summary>
        /// A live read-only view: after AddOrUpdate it holds favorites first, each group newest
        /// first, while after Load it keeps file order.
        /// </summary>
        public IReadOnlyList<ServerEntry> Entries => _entries;

        public ServerListStore()
        {
            // The path must be set before Load, because Load reads from it.
            _path = ResolvePath();
            Load();
        }

        /// <summary>Resolve the JSON file path next to the plugin DLL.</summary>
        private static string? ResolvePath()
        {
            try
            {
                string? dir = null;
                try
                {
                    // The inner catch leaves dir null on any failure here, so the next check falls
                    // back to the game data folder.
                    string asmLoc = typeof(KSP2MultiplayerReduxPlugin).Assembly.Location;
                    dir = Path.GetDirectoryName(asmLoc);
                }
                catch { }
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    // The fallback is the parent of Application.dataPath joined with
                    // mods/KSP2MultiplayerRedux.
                    var dataParent = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
                    dir = Path.Combine(dataParent, "mods", "KSP2MultiplayerRedux");
                }
                if (!string.IsNullOrEmpty(dir))
                    return Path.Combine(dir, FileName);
            }
            catch { }
            // Reached only when an exception escaped or no directory could be formed.
            return null;
        }

        /// <summary>Load the server list from JSON.</summary>
        public void Load()
        {
            // Clearing first makes a repeated Load replace the list rather than append to it, and
            // a missing file leaves it empty.
            _entries.Clear();
            if (string.IsNullOrEmpty(_path) || !File.Exists(_path))
                return;
            try
            {
                var json = File.ReadAllText(_path);
                // Simple parse — List<ServerEntry>
                // We do manual parsing to avoid depending on a JSON serializer here.
                ParseSimple(json);
            }
            catch (Exception e)
            {
                // If parsing throws partway, the entries added before the failure stay in the
                // list.
                KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[ServerList] Load failed: " + e.Message);
            }
        }

        /// <summary>Save the server list to JSON.</summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(_path))
                return;
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Writes compact JSON with keys in a fixed order; ParseSimple looks values up by
                // key, so only the value shapes matter to it.
                var sb = new StringBuilder();
                sb.Append('[');
                for (var i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    if (i > 0) sb.Append(',');
                    sb.Append("{");
                    // Escape handles only backslashes and quotes; any other character is written
                    // as it is.
                    sb.Append("\"Name\":\"").Append(Escape(e.Name)).Append("\",");
                    sb.Append("\"Ip\":\"").Append(Escape(e.Ip)).Append("\",");
                    sb.Append("\"Port\":").Append(e.Port).Append(',');
                    sb.Append("\"LastUsedUnix\":").Append(e.LastUsedUnix).Append(',');
                    sb.Append("\"Favorite\":").Append(e.Favorite ? "true" : "false");
                    sb.Append("}");
                }
                sb.Append(']');
                File.WriteAllText(_path, sb.ToString());
            }
            catch (Exception e)
            {
                KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[ServerList] Save failed: " + e.Message);
            }
        }

        /// <summary>Add or update a server entry. Moves it to the top.</summary>
        public void AddOrUpdate(string name, string ip, int port, bool favorite = false)
        {
            // Blank addresses and ports outside 1..65535 are ignored with no save.
            if (string.IsNullOrWhiteSpace(ip) || port < 1 || port > 65535)
                return;
            ip = ip.Trim();
            name = string.IsNullOrWhiteSpace(name) ? $"{ip}:{port}" : name.Trim();

            // Matching ignores case on the address and needs the port to be exact.
            var existing = _entries.FirstOrDefault(e =>
                e.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase) && e.Port == port);
            if (existing != null)
            {
                existing.Name = name;
                existing.LastUsedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // This path can only set the flag, never clear it; clearing goes through
                // ToggleFavorite.
                if (favorite) existing.Favorite = true;
                _entries.Remove(existing);
                // Removing and then reinserting at index 0 moves the entry to the front before the
                // rebuild below.
                _entries.Insert(0, existing);
            }
            else
            {
                _entries.Insert(0, new ServerEntry { Name = name, Ip = ip, Port = port, LastUsedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), Favorite = favorite });
            }

            // De-duplicate and keep favorites separate from rolling recents
            var favs = _entries.Where(e => e.Favorite).ToList();
            // With 21 non-favorites, the one with the oldest LastUsedUnix is dropped here.
            var recent = _entries.Where(e => !e.Favorite).OrderByDescending(e => e.LastUsedUnix).Take(MaxRecent).ToList();
            _entries.Clear();
            // The group key lowercases the address, so entries that differ only in case collapse
            // to one. Favorites come first in the Concat, so a favorite wins over a non-favorite
            // duplicate. The result is then sorted with favorites first, newest first.
            _entries.AddRange(favs.Concat(recent)
                .GroupBy(e => e.Ip.ToLowerInvariant() + ":" + e.Port)
                .Select(g => g.First())
                .OrderByDescending(e => e.Favorite)
                .ThenByDescending(e => e.LastUsedUnix));
            Save();
        }

        /// <summary>Remove by address.</summary>
        public void Remove(string ip, int port)
        {
            // Removes every match and saves even when nothing matched.
            _entries.RemoveAll(e => e.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase) && e.Port == port);
            Save();
        }

        /// <summary>Toggle favorite flag.</summary>
        public void ToggleFavorite(string ip, int port)
        {
            var e = _entries.FirstOrDefault(x => x.Ip.Equals(ip, StringComparison.OrdinalIgnoreCase) && x.Port == port);
            if (e == null) return;
            // An entry taken off favorites joins the recents, but the 20-entry cap only applies at
            // the next AddOrUpdate.
            e.Favorite = !e.Favorite;
            Save();
        }

        /// <summary>Minimal JSON parser for the flat array of objects.</summary>
        private void ParseSimple(string json)
        {
            // Only '{' is searched for, so the array brackets and the commas between objects are
            // skipped over.
            int pos = 0;
            while (pos < json.Length)
            {
                var i = json.IndexOf('{', pos);
                if (i < 0) break;
                var j = i + 1;
                // Finds the first '}' outside a string. Inside a string a backslash skips the next
                // character, so an escaped quote does not end the string.
                for (var inString = false; j < json.Length && (inString || json[j] != '}'); j++)
                {
                    if (inString && json[j] == '\\') j++;
                    else if (json[j] == '"') inString = !inString;
                }
                // An unterminated object stops parsing, and the entries before it are kept.
                if (j >= json.Length) break;
                var obj = json.Substring(i, j - i + 1);
                var entry = new ServerEntry
                {
                    Name = ExtractString(obj, "Name") ?? "",
                    Ip = ExtractString(obj, "Ip") ?? "127.0.0.1",
                    Port = ExtractInt(obj, "Port", 7777),
                    LastUsedUnix = ExtractLong(obj, "LastUsedUnix", 0),
                    Favorite = ExtractBool(obj, "Favorite"),
                };
                // A missing Ip key gives the default address; only an explicit empty string drops
                // the entry.
                if (!string.IsNullOrEmpty(entry.Ip))
                    _entries.Add(entry);
                pos = j + 1;
            }
        }

        /// <summary>
        /// Finds the first quoted key, then the next colon and the next quote, and reads up to an
        /// unescaped closing quote. Returns null if any of these is absent. For example, "Name":"A
        /// \"b\"" yields A "b".
        /// </summary>
        private static string? ExtractString(string obj, string key)
        {
            var search = "\"" + key + "\"";
            int idx = obj.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return null;
            var colon = obj.IndexOf(':', idx + search.Length);
            if (colon < 0) return null;
            var q1 = obj.IndexOf('"', colon + 1);
            if (q1 < 0) return null;
            var q2 = q1 + 1;
            while (q2 < obj.Length && obj[q2] != '"') q2 += obj[q2] == '\\' ? 2 : 1;
            if (q2 >= obj.Length) return null;
            return Unescape(obj.Substring(q1 + 1, q2 - q1 - 1));
        }

        /// <summary>
        /// Takes the run of digits, minus signs and spaces after the colon and trims it. For
        /// example, "Port": 7777, gives "7777", so 7777. An empty or overflowing value returns def.
        /// </summary>
        private static int ExtractInt(string obj, string key, int def)
        {
            var search = "\"" + key + "\"";
            int idx = obj.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return def;
            var colon = obj.IndexOf(':', idx + search.Length);
            if (colon < 0) return def;
            int start = colon + 1;
            while (start < obj.Length && (char.IsDigit(obj[start]) || obj[start] == '-' || obj[start] == ' '))
                start++;
            var val = obj.Substring(colon + 1, start - colon - 1).Trim();
            return int.TryParse(val, out var v) ? v : def;
        }

        /// <summary>
        /// Works the same way as ExtractInt, but parses into a long.
        /// </summary>
        private static long ExtractLong(string obj, string key, long def)
        {
            var search = "\"" + key + "\"";
            int idx = obj.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return def;
            var colon = obj.IndexOf(':', idx + search.Length);
            if (colon < 0) return def;
            int start = colon + 1;
            while (start < obj.Length && (char.IsDigit(obj[start]) || obj[start] == '-' || obj[start] == ' '))
                start++;
            var val = obj.Substring(colon + 1, start - colon - 1).Trim();
            return long.TryParse(val, out var v) ? v : def;
        }

        /// <summary>
        /// True only when the text after the colon starts with "true" in any case; a missing key or
        /// any other value gives false.
        /// </summary>
        private static bool ExtractBool(string obj, string key)
        {
            var search = "\"" + key + "\"";
            int idx = obj.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return false;
            var colon = obj.IndexOf(':', idx + search.Length);
            if (colon < 0) return false;
            var after = obj.Substring(colon + 1).TrimStart();
            return after.StartsWith("true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Doubles backslashes and escapes quotes so a value can sit inside a quoted JSON string
        /// that ExtractString can step over.
        /// </summary>
        private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        private static string Unescape(string s) => (s ?? "").Replace("\\\"", "\"").Replace("\\\\", "\\");

        /// <summary>Sample servers for local testing when the master server doesn't exist yet.</summary>
        public static List<MasterServerClient.PublicServer> GetMockServers()
        {
            // Every sample shares one timestamp and uses the loopback address on ports 7777 to
            // 7780. They differ in player counts, password, version, protocol and ping.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new List<MasterServerClient.PublicServer>
            {
                new() { Id = "mock-001", Name = "Servidor do Fulano", Ip = "127.0.0.1", Port = 7777, Players = 3, MaxPlayers = 8,
                    Password = false, Version = "0.2.7", Protocol = "3", LastSeenUnix = now, PingMs = 12 },
                new() { Id = "mock-002", Name = "KSP2 Brasil", Ip = "127.0.0.1", Port = 7778, Players = 8, MaxPlayers = 8,
                    Password = true, Version = "0.2.7", Protocol = "3", LastSeenUnix = now, PingMs = 48 },
                new() { Id = "mock-003", Name = "Sandbox Server", Ip = "127.0.0.1", Port = 7779, Players = 1, MaxPlayers = 16,
                    Password = false, Version = "0.0.1-old", Protocol = "legacy", LastSeenUnix = now, PingMs = 105 },
                new() { Id = "mock-004", Name = "Servidor Distante", Ip = "127.0.0.1", Port = 7780, Players = 0, MaxPlayers = 8,
                    Password = false, Version = "0.2.7", Protocol = "3", LastSeenUnix = now, PingMs = 240 },
            };
        }

        /// <summary>Enable this to replace the empty "offline" state with demo data.</summary>
        public static bool UseMockServers = true;
    }
}
