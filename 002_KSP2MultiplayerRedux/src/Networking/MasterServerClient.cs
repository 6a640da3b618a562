/*
 * Advertises the running game server on an HTTP master list and fetches the servers listed there.
 * FetchList runs a coroutine that GETs /v1/servers, fills LastList, then raises OnListUpdated.
 * StartAdvertising fixes an id, name and port, then starts HeartbeatLoop. That loop POSTs a
 * registration at once and again every 20 seconds while an id is held. Unless an address is
 * supplied, it also asks outside echo services for the public IP. StopAdvertising stops both
 * coroutines and sends a DELETE for the id. Each entry point first reloads MasterServerConfig.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;

namespace KSP2MultiplayerRedux.Networking
{
    /// <summary>
    /// Registers this game server with the public master server list and lists other servers.
    /// The server does NOT need a tunnel — players connect to the public IP shown on the Master tab.
    /// </summary>
    public class MasterServerClient : MonoBehaviour
    {
        /// <summary>
        /// Claimed in Awake by the first component; a later one destroys itself, and OnDestroy
        /// releases the slot.
        /// </summary>
        public static MasterServerClient Instance { get; private set; }


        // ------------------------------------------------------------------
        // List (Master tab)
        // ------------------------------------------------------------------

        private readonly List<PublicServer> _lastList = new List<PublicServer>();
        /// <summary>
        /// Filled by ParseList. A failed HTTP request leaves the previous list in place, while a
        /// parse exception leaves it empty, because ParseList clears it first.
        /// </summary>
        public IReadOnlyList<PublicServer> LastList => _lastList;
        /// <summary>
        /// Null after a successful fetch; otherwise holds the reason for a disabled config, an HTTP
        /// failure or a parse failure.
        /// </summary>
        public string LastError { get; private set; }
        /// <summary>
        /// Blocks overlapping fetches; OnDestroy resets it because destroying the component stops
        /// the coroutine before it clears the flag.
        /// </summary>
        public bool IsFetching { get; private set; }

        /// <summary>Servidores registados no Master conforme atualizados com a última lista (Atualizar).</summary>
        public event Action OnListUpdated;

        /// <summary>
        /// Carries readable status text from advertising, public IP discovery and each registration
        /// attempt.
        /// </summary>
        public event Action<string> OnRegisterStatus;

        // ------------------------------------------------------------------
        // Advertise (this server)
        // ------------------------------------------------------------------

        private string _registeredId = "";
        private string _registeredName = "";
        private int    _registeredPort;
        /// <summary>
        /// Once set, it is sent as the "ip" field in every registration and keeps StartAdvertising
        /// from starting discovery.
        /// </summary>
        private string _publicIpOverride;    // optional: paste home/external IP or DNS
        /// <summary>
        /// An empty id means not advertising. StopAdvertising clears it, which also ends the
        /// HeartbeatLoop condition.
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(_registeredId);
        /// <summary>
        /// Mirrors the override for display; null until an override is set or discovered.
        /// </summary>
        public string LastPublicIp { get; private set; }
        private Coroutine _heartbeatCo;
        private Coroutine _ipDiscoverCo;
        /// <summary>
        /// Waited with WaitForSecondsRealtime, so game time scale or pause does not stretch the
        /// interval.
        /// </summary>
        private const float HeartbeatSeconds = 20f;

        // ------------------------------------------------------------------
        private void Awake()
        {
            // Destroy(this) removes only this duplicate component, not its GameObject.
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            MasterServerConfig.EnsureLoaded();
        }

        private void OnDestroy()
        {
            StopHeartbeat();
            // Discovery is stopped here as well as the heartbeat, so neither coroutine outlives
            // the component.
            if (_ipDiscoverCo != null) { StopCoroutine(_ipDiscoverCo); _ipDiscoverCo = null; }
            IsFetching = false;
            if (Instance == this) Instance = null;
        }

        // ==================== LIST ====================

        public void FetchList()
        {
            // A second call while a request is in flight is ignored, not queued.
            if (IsFetching) return;
            // Reloading each time means edits to the config file apply on the next refresh without
            // restarting.
            MasterServerConfig.Reload();
            // Listeners are still notified so the UI can show LastError instead of waiting.
            if (!MasterServerConfig.Enabled || string.IsNullOrEmpty(MasterServerConfig.Url))
            {
                LastError = "Master desligado ou URL vazia (master.json).";
                OnListUpdated?.Invoke();
                return;
            }
            StartCoroutine(FetchListCo());
        }

        private IEnumerator FetchListCo()
        {
            IsFetching = true;
            LastError = null;
            var http = MasterServerConfig.Url.TrimEnd('/');
            var url = http + "/v1/servers";
            using (var req = UnityWebRequest.Get(url))
            {
                // UnityWebRequest.timeout is a limit, not an artificial delay — completion is event-driven.
                req.timeout = 10;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    var hint = "";
                    // A startup hint is appended only when the error text contains one of three
                    // connection-failure phrases.
                    if (req.error != null && (req.error.IndexOf("Cannot connect", StringComparison.OrdinalIgnoreCase) >= 0
                                              || req.error.IndexOf("Failed to connect", StringComparison.OrdinalIgnoreCase) >= 0
                                              || req.error.IndexOf("Connection refused", StringComparison.OrdinalIgnoreCase) >= 0))
                        hint = " — suba o MasterServer em " + http + " (dotnet run --project MasterServer.csproj)";
                    LastError = "List failed: " + req.error + hint;
                    KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[Master] " + LastError);
                }
                else
                {
                    try
                    {
                        ParseList(req.downloadHandler.text);
                        LastError = null;
                        KSP2MultiplayerReduxPlugin.Logger?.LogInfo(
                            $"[Master] List OK: {_lastList.Count} server(s) from {http}");
                    }
                    catch (Exception ex)
                    {
                        LastError = "Parse failed: " + ex.Message;
                        KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[Master] " + LastError);
                    }
                }
            }
            // Both the failure and success branches end here, so every completed fetch notifies
            // listeners.
            IsFetching = false;
            OnListUpdated?.Invoke();
        }

        private void ParseList(string json)
        {
            // The list is cleared before the empty check, so a blank body yields an empty list.
            _lastList.Clear();
            if (string.IsNullOrWhiteSpace(json)) return;
            // With Ignore, JSON nulls leave the field initializers in place, e.g. a null port
            // stays 7777.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            var resp = JsonConvert.DeserializeObject<MasterServerListResponse>(json, settings);
            if (resp?.Servers == null) return;
            foreach (var s in resp.Servers)
            {
                // Entries with no IP or a port outside 1–65535 are dropped; ports 0 and 70000 are
                // both skipped.
                if (string.IsNullOrWhiteSpace(s.Ip) || s.Port <= 0 || s.Port > 65535) continue;
                // A missing protocol counts as compatible; otherwise it must equal "3" exactly, so
                // "03" is a mismatch.
                s.ProtocolMatch = string.IsNullOrEmpty(s.Protocol)
                                  || string.Equals(s.Protocol, "3", StringComparison.Ordinal);
                _lastList.Add(s);
            }
        }

        // ==================== ADVERTISE ====================

        public void StartAdvertising(int port, string displayName = null, int playerCount = 1, string publicIpOverride = null)
        {
            MasterServerConfig.Reload();
            if (!MasterServerConfig.Enabled || string.IsNullOrEmpty(MasterServerConfig.Url))
            {
                OnRegisterStatus?.Invoke("Master disabled — server not listed publicly.");
                return;
            }
            _registeredPort = port;
            // An override passed here replaces any earlier one; a blank argument keeps the
            // existing override.
            if (!string.IsNullOrWhiteSpace(publicIpOverride))
            {
                _publicIpOverride = publicIpOverride.Trim();
                LastPublicIp = _publicIpOverride;
            }
            // An existing id is kept, so calling again updates the same entry on the master
            // instead of adding another.
            if (string.IsNullOrEmpty(_registeredId))
                _registeredId = Guid.NewGuid().ToString("N");
            // The name comes from the argument, then the config ServerName, then the OS user name
            // plus "'s server".
            if (!string.IsNullOrWhiteSpace(displayName))
                _registeredName = displayName.Trim();
            else if (!string.IsNullOrWhiteSpace(MasterServerConfig.ServerName))
                _registeredName = MasterServerConfig.ServerName;
            else
                _registeredName = Environment.UserName + "'s server";
            // Restarting ensures only one loop runs and that it uses the new playerCount as its
            // fallback.
            StopHeartbeat();
            _heartbeatCo = StartCoroutine(HeartbeatLoop(playerCount));
            // Discovery starts only when no address is known and none is already running.
            if (string.IsNullOrEmpty(_publicIpOverride) && _ipDiscoverCo == null)
                _ipDiscoverCo = StartCoroutine(DiscoverPublicIpCo());
        }

        public void SetPublicIpOverride(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip)) return;
            _publicIpOverride = ip.Trim();
            LastPublicIp = _publicIpOverride;
            KSP2MultiplayerReduxPlugin.Logger?.LogInfo("[Master] Public IP override = " + _publicIpOverride);
        }

        public void UpdatePlayerCount(int count)
        {
            // Next heartbeat picks up NetworkManager.Instance — triggered by caller if needed
        }

        public void StopAdvertising()
        {
            StopHeartbeat();
            if (_ipDiscoverCo != null) { StopCoroutine(_ipDiscoverCo); _ipDiscoverCo = null; }
            // With no id nothing was registered, so there is nothing to delete.
            if (string.IsNullOrEmpty(_registeredId)) return;
            if (!MasterServerConfig.Enabled
                || string.IsNullOrEmpty(MasterServerConfig.Url))
                return;
            // The id is passed by value before it is cleared, so the DELETE still targets the old
            // entry.
            StartCoroutine(UnregisterCo(_registeredId));
            _registeredId = "";
        }

        private void StopHeartbeat()
        {
            if (_heartbeatCo != null) { StopCoroutine(_heartbeatCo); _heartbeatCo = null; }
        }

        private IEnumerator DiscoverPublicIpCo()
        {
            // Services are tried in order, and the first reply that passes the filter wins.
            string[] services =
            {
                "https://api.ipify.org",
                "https://ifconfig.me/ip",
                "https://icanhazip.com",
            };
            foreach (var svc in services)
            {
                using (var req = UnityWebRequest.Get(svc))
                {
                    req.timeout = 6;
                    yield return req.SendWebRequest();
                    // A failed service is skipped and the next one is tried.
                    if (req.result != UnityWebRequest.Result.Success) continue;
                    var ip = (req.downloadHandler.text ?? "").Trim();
                    if (ip.Length < 7 || ip.Length > 45 || ip.IndexOf(' ') >= 0 || ip.IndexOf('<') >= 0) continue;
                    SetPublicIpOverride(ip);
                    OnRegisterStatus?.Invoke("IP público detectado: " + ip);
                    // Clearing the handle lets a later StartAdvertising see that discovery has
                    // finished.
                    _ipDiscoverCo = null;
                    yield break;
                }
            }
            KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[Master] Could not discover public IP — list may show LAN/localhost address.");
            OnRegisterStatus?.Invoke("Aviso: IP público não detectado (lista pode mostrar 127.0.0.1).");
            _ipDiscoverCo = null;
        }

        private IEnumerator HeartbeatLoop(int initialPlayers)
        {
            // Registers immediately rather than waiting one interval.
            yield return RegisterOnce(initialPlayers);
            while (!string.IsNullOrEmpty(_registeredId))
            {
                yield return new WaitForSecondsRealtime(HeartbeatSeconds);
                int players = initialPlayers;
                try
                {
                    var nm = NetworkManager.Instance;
                    // The count comes from NetworkManager and is never below 1. Any exception
                    // while reading it is swallowed, and the loop falls back to initialPlayers.
                    if (nm != null) players = Math.Max(1, nm.Players.Count);
                }
                catch { }
                yield return RegisterOnce(players);
            }
        }

        private IEnumerator RegisterOnce(int players)
        {
            // Without an override the "ip" key is omitted, so the master chooses the address; the
            // success log then shows "ip=auto".
            var ipJson = string.IsNullOrEmpty(_publicIpOverride)
                ? ""
                : ",\"ip\":\"" + Escape(_publicIpOverride) + "\"";
            // The JSON is built by hand, and each string value passes through Escape. For example,
            // a name of Bob"s becomes "Bob\"s".
            var body =
                "{\"id\":\"" + Escape(_registeredId) + "\",\"name\":\"" + Escape(_registeredName) + "\"," +
                $"\"port\":{_registeredPort}," +
                "\"version\":\"" + Escape("0.2.7") + "\"," +
                "\"protocol\":\"" + Escape("3") + "\"," +
                $"\"players\":{players}," +
                $"\"maxPlayers\":{MasterServerConfig.MaxPlayers}," +
                $"\"password\":{(MasterServerConfig.Password ? "true" : "false")}" +
                ipJson + "}";

            var http = MasterServerConfig.Url.TrimEnd('/');
            var url = http + "/v1/servers";
            using (var req = new UnityWebRequest(url, "POST"))
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                req.uploadHandler   = new UploadHandlerRaw(bytes);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.timeout = 8;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // A failure is only reported; HeartbeatLoop keeps running, so the next
                    // heartbeat retries.
                    var err = "Register failed: " + req.error + " (" + url + ")";
                    KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[Master] " + err);
                    OnRegisterStatus?.Invoke(err);
                }
                else
                {
                    var ipLabel = string.IsNullOrEmpty(_publicIpOverride) ? "ip=auto" : "ip=" + _publicIpOverride;
                    var ok = $"Listado: '{_registeredName}' :{_registeredPort} ({ipLabel})";
                    KSP2MultiplayerReduxPlugin.Logger?.LogInfo("[Master] " + ok);
                    OnRegisterStatus?.Invoke(ok);
                }
            }
        }

        private IEnumerator UnregisterCo(string id)
        {
            var http = MasterServerConfig.Url.TrimEnd('/');
            // The id is URL-escaped because it becomes a path segment.
            var url = http + "/v1/servers/" + UnityWebRequest.EscapeURL(id);
            using (var req = UnityWebRequest.Delete(url))
            {
                req.timeout = 5;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    KSP2MultiplayerReduxPlugin.Logger?.LogInfo("[Master] Unregistered from public list.");
                else
                    KSP2MultiplayerReduxPlugin.Logger?.LogWarning("[Master] Unregister: " + req.error);
            }
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes are not doubled again:
        /// a"b\ becomes a\"b\\. Null becomes "".
        /// </summary>
        private static string Escape(string s) =>
            (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

        // ------------------------------------------------------------------
        // DTOs
        // ------------------------------------------------------------------

        public class PublicServer
        {
            /// <summary>
            /// Initializers are the defaults when the JSON omits a key or sends null.
            /// </summary>
            [JsonProperty("id")]         public string Id = "";
            [JsonProperty("name")]       public string Name = "";
            [JsonProperty("ip")]         public string Ip = "";
            [JsonProperty("port")]       public int    Port = 7777;
            [JsonProperty("players")]    public int    Players;
            [JsonProperty("maxPlayers")] public int    MaxPlayers = 8;
            [JsonProperty("password")]   public bool   Password;
            [JsonProperty("version")]    public string Version = "";
            [JsonProperty("protocol")]   public string Protocol = "";
            [JsonProperty("lastSeenUnix")] public long LastSeenUnix;

            /// <summary>
            /// Not part of the JSON; ParseList sets ProtocolMatch, and PingMs starts at -1 and is
            /// not changed in this class.
            /// </summary>
            [JsonIgnore] public bool ProtocolMatch = true;
            [JsonIgnore] public int  PingMs = -1;
        }

        public class MasterServerListResponse
        {
            [JsonProperty("servers")]
            public List<PublicServer> Servers { get; set; } = new List<PublicServer>();
        }
    }
}
