/*
 * Holds master-server settings read from master.json, looked for beside the plugin assembly with a
 * fallback under the game's mods folder. Values are pulled out by scanning for quoted keys rather
 * than by a JSON parser. Loading happens once until Reload resets every property to its default
 * and reads again. If the file is missing, a sample with the defaults is written and the defaults
 * stay in effect.
 */
using System;

namespace KSP2MultiplayerRedux.Networking
{
    /// <summary>
    /// Loaded from master.json next to KSP2MultiplayerRedux.dll.
    /// </summary>
    public static class MasterServerConfig
    {
        /// <summary>
        /// Used whenever the file lacks a non-blank Url; a loaded value has its trailing slashes
        /// trimmed.
        /// </summary>
        public static string Url { get; private set; } = "http://127.0.0.1:8700";

        /// <summary>Se false, nunca regista nem lista (útil em LAN privado).</summary>
        public static bool Enabled { get; private set; } = true;

        /// <summary>
        /// Unlike the others this can be set from outside, but Reload overwrites it with the file's
        /// value or "".
        /// </summary>
        public static string ServerName { get; set; } = "";
        public static int MaxPlayers { get; private set; } = 8;
        public static bool Password { get; private set; }

        /// <summary>Vote | HostOnly | Free — see master.json "WarpMode".</summary>
        public static string WarpMode { get; private set; } = "Vote";

        /// <summary>
        /// Set before reading, so a failed load is not retried until Reload.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Defaults are restored first so a key removed from the file falls back instead of keeping
        /// its old value.
        /// </summary>
        public static void Reload()
        {
            Url = "http://127.0.0.1:8700";
            Enabled = true;
            ServerName = "";
            MaxPlayers = 8;
            Password = false;
            WarpMode = "Vote";
            _loaded = false;
            EnsureLoaded();
        }

        public static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                var path = ResolvePath();
                // With no file, a sample is written and the defaults remain.
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    TryWriteDefault(path);
                    return;
                }

                var txt = System.IO.File.ReadAllText(path);
                var url = ExtractString(txt, "Url");
                if (!string.IsNullOrWhiteSpace(url))
                    Url = url.Trim().TrimEnd('/');

                // Enabled changes only when the key is present, so an absent key stays true;
                // Password below becomes false when absent.
                if (txt.IndexOf("\"Enabled\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    Enabled = ExtractBool(txt, "Enabled");

                var name = ExtractString(txt, "ServerName");
                if (!string.IsNullOrWhiteSpace(name))
                    ServerName = name.Trim();

                var max = ExtractInt(txt, "MaxPlayers", MaxPlayers);
                // Only 1–64 is accepted; 0 or 100 keeps the current value (8 after Reload).
                if (max > 0 && max <= 64) MaxPlayers = max;
                Password = ExtractBool(txt, "Password");

                var wm = ExtractString(txt, "WarpMode");
                if (!string.IsNullOrWhiteSpace(wm))
                {
                    // Matching ignores case, and the stored value is normalized, so "hostonly"
                    // becomes "HostOnly". Unknown text logs a warning and keeps the previous mode.
                    if (wm.Equals("Vote", StringComparison.OrdinalIgnoreCase) ||
                        wm.Equals("HostOnly", StringComparison.OrdinalIgnoreCase) ||
                        wm.Equals("Free", StringComparison.OrdinalIgnoreCase))
                    {
                        WarpMode = wm.Equals("HostOnly", StringComparison.OrdinalIgnoreCase) ? "HostOnly"
                                 : wm.Equals("Free", StringComparison.OrdinalIgnoreCase) ? "Free"
                                 : "Vote";
                    }
                    else
                        KSP2MultiplayerReduxPlugin.Logger?.LogWarning(
                            $"[MasterConfig] Invalid WarpMode '{wm}'. Using Vote.");
                }
            }
            catch (Exception ex)
            {
                KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[MasterConfig] Load failed: " + ex.Message);
            }
        }

        private static string ResolvePath()
        {
            try
            {
                // Prefer the DLL's own folder
                string dir = null;
                try { dir = System.IO.Path.GetDirectoryName(typeof(KSP2MultiplayerReduxPlugin).Assembly.Location); }
                catch { }

                // If the assembly location is empty or its folder is missing, the path is built
                // from the parent of Application.dataPath plus mods/KSP2MultiplayerRedux.
                if (string.IsNullOrEmpty(dir) || !System.IO.Directory.Exists(dir))
                {
                    var fullData = System.IO.Path.GetFullPath(System.IO.Path.Combine(UnityEngine.Application.dataPath, ".."));
                    dir = System.IO.Path.Combine(fullData, "mods", "KSP2MultiplayerRedux");
                }
                return !string.IsNullOrEmpty(dir) ? System.IO.Path.Combine(dir, "master.json") : null;
            }
            catch { }
            return null;
        }

        private static void TryWriteDefault(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                // The sample matches the property defaults, so writing it changes no behavior.
                const string sample =
                    "{\n" +
                    "  \"Url\": \"http://127.0.0.1:8700\",\n" +
                    "  \"Enabled\": true,\n" +
                    "  \"ServerName\": \"\",\n" +
                    "  \"MaxPlayers\": 8,\n" +
                    "  \"Password\": false,\n" +
                    "  \"WarpMode\": \"Vote\"\n" +
                    "}\n";
                System.IO.File.WriteAllText(path, sample);
            }
            catch { }
        }

        /// <summary>
        /// Finds the first case-insensitive occurrence of the quoted key and returns the next
        /// quoted string after the colon. A backslash skips one character, so "Url": "a\"b" yields
        /// a"b.
        /// </summary>
        private static string ExtractString(string obj, string key)
        {
            var q = "\"" + key + "\"";
            var i = obj.IndexOf(q, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            var colon = obj.IndexOf(':', i + q.Length);
            if (colon < 0) return null;
            var a = obj.IndexOf('"', colon + 1);
            if (a < 0) return null;
            var b = a + 1;
            while (b < obj.Length && obj[b] != '"') b += obj[b] == '\\' ? 2 : 1;
            // An unterminated string gives null, and the caller keeps its default.
            if (b >= obj.Length) return null;
            return obj.Substring(a + 1, b - a - 1).Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        private static int ExtractInt(string obj, string key, int def)
        {
            var q = "\"" + key + "\"";
            var i = obj.IndexOf(q, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return def;
            var colon = obj.IndexOf(':', i + q.Length);
            if (colon < 0) return def;
            var a = colon + 1;
            // Scans digits, minus signs and spaces after the colon: "MaxPlayers": 12, parses to
            // 12, while a quoted "12" stops the scan at once and returns def.
            while (a < obj.Length && (char.IsDigit(obj[a]) || obj[a] == '-' || obj[a] == ' '))
                a++;
            if (!int.TryParse(obj.Substring(colon + 1, a - colon - 1).Trim(), out var v)) return def;
            return v;
        }

        private static bool ExtractBool(string obj, string key)
        {
            var q = "\"" + key + "\"";
            var i = obj.IndexOf(q, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            var colon = obj.IndexOf(':', i + q.Length);
            if (colon < 0) return false;
            // True only if the text after the colon starts with "true" in any case; a missing key
            // or anything else gives false.
            return obj.Substring(colon + 1).TrimStart().StartsWith("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
