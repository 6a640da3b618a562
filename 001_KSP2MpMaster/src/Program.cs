/*
 * Runs an HTTP registry where game servers announce themselves and clients fetch the list. Main
 * picks a free port, then hands each request to a thread-pool worker running Handle, which routes
 * by path and method. All workers share the Servers dictionary keyed by registered id: a POST
 * inserts or overwrites an entry stamped with the current Unix time, GET lists entries, and DELETE
 * removes one by id. Entries not re-registered within TtlSeconds are purged at the start of every
 * non-OPTIONS request, so servers must re-POST periodically to stay listed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace KSP2MpMaster;

public static class Program
{
    const int DefaultPort = 8700;
    /// <summary>
    /// Entries whose last registration is older than this many seconds are dropped by
    /// RemoveExpired; the value is also returned to registrants so they know how often to renew.
    /// </summary>
    const int TtlSeconds = 60;

    /// <summary>
    /// Shared by all worker threads, hence concurrent; OrdinalIgnoreCase means ids differing only
    /// in letter case overwrite each other.
    /// </summary>
    static readonly ConcurrentDictionary<string, ServerEntry> Servers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used both for reading request bodies and writing responses: camelCase maps JSON keys like
    /// maxPlayers to the PascalCase properties, and null members are left out of output.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public static void Main(string[] args)
    {
        // A missing or non-numeric first argument falls back to DefaultPort; args ["abc"] gives
        // 8700, args ["9000"] gives 9000.
        var requested = args.Length > 0 && int.TryParse(args[0], out var p) ? p : DefaultPort;
        var port = FindAvailablePort(requested);
        var listener = CreateListener($"http://+:{port}/");
        listener.Start();
        if (port != requested)
            Console.WriteLine($"Port {requested} busy, using {port}.");
        Console.WriteLine($"KSP2 master server listening on http://0.0.0.0:{port}/ (Ctrl+C to stop)");
        // Cancelling the event keeps the process alive so that Stop makes GetContext throw, which
        // ends the loop and lets Main return normally.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = listener.GetContext(); }
            catch (HttpListenerException) { break; }
            // Each request runs on the thread pool so a slow client does not block accepting the
            // next one; ctx is declared inside the loop, so each closure captures its own context.
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    /// <summary>
    /// Probes requestedPort and the following ports in order, returning the first free one; 8700
    /// with 20 attempts tries 8700 through 8719. Near the top of the range the loop stops at 65535,
    /// so 65530 checks only six ports before throwing.
    /// </summary>
    public static int FindAvailablePort(int requestedPort, int maxAttempts = 20)
    {
        if (requestedPort is < 1 or > 65_535)
            throw new ArgumentOutOfRangeException(nameof(requestedPort), "Port must be between 1 and 65535.");

        for (var port = requestedPort; port < requestedPort + maxAttempts; port++)
        {
            if (port is < 1 or > 65_535)
                break;
            if (IsPortAvailable(port))
                return port;
        }

        throw new InvalidOperationException($"No free port found near {requestedPort} within {maxAttempts} attempts.");
    }

    static bool IsPortAvailable(int port)
    {
        try
        {
            // A port counts as free if a loopback bind succeeds; the listener is released at the
            // end of this scope, and any exception is read as busy.
            using var test = new System.Net.Sockets.TcpListener(IPAddress.Loopback, port);
            test.Start();
            return true;
        }
        catch
        {
            return false;
        }
    }

    static HttpListener CreateListener(string prefix)
    {
        return new HttpListener { Prefixes = { prefix } };
    }

    static void Handle(HttpListenerContext ctx)
    {
        try
        {
            var req = ctx.Request;
            var res = ctx.Response;
            // Headers are added before routing, so every response written after this point carries
            // them, including errors.
            res.Headers.Add("Access-Control-Allow-Origin", "*");
            res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS");
            res.Headers.Add("Access-Control-Allow-Headers", "Content-Type");

            // Preflight requests get an empty 204 and skip expiry and routing.
            if (req.HttpMethod == "OPTIONS")
            {
                res.StatusCode = 204;
                res.Close();
                return;
            }

            RemoveExpired();
            // Trailing slashes are trimmed so /v1/servers/ matches /v1/servers; the root path
            // trims to empty and is restored to /.
            var path = req.Url?.AbsolutePath?.TrimEnd('/') ?? "";
            if (string.IsNullOrEmpty(path)) path = "/";

            if (path.Equals("/health", StringComparison.OrdinalIgnoreCase))
            {
                WriteJson(res, 200, new { ok = true, servers = Servers.Count });
                return;
            }

            if (path.Equals("/v1/servers", StringComparison.OrdinalIgnoreCase))
            {
                if (req.HttpMethod == "GET")
                {
                    var protocol = req.QueryString["protocol"];
                    // An empty protocol query lists everything; otherwise the match is exact and
                    // case-sensitive. Most recently renewed servers come first.
                    var list = Servers.Values
                        .Where(s => string.IsNullOrEmpty(protocol) || string.Equals(s.Protocol, protocol, StringComparison.Ordinal))
                        .OrderByDescending(s => s.LastSeenUnix)
                        .Select(s => new
                        {
                            // The registered id is the owner's key to renew and delete, so the list shows only its hash.
                            id = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(s.Id)))[..16],
                            name = s.Name,
                            ip = s.Ip,
                            port = s.Port,
                            players = s.Players,
                            maxPlayers = s.MaxPlayers,
                            password = s.Password,
                            version = s.Version,
                            protocol = s.Protocol,
                            lastSeenUnix = s.LastSeenUnix,
                        })
                        .ToList();
                    WriteJson(res, 200, new { servers = list });
                    return;
                }

                if (req.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(req.InputStream, req.ContentEncoding);
                    var body = reader.ReadToEnd();
                    RegisterRequest? reg;
                    try
                    {
                        reg = JsonSerializer.Deserialize<RegisterRequest>(body, JsonOpts);
                    }
                    catch
                    {
                        WriteJson(res, 400, new { ok = false, error = "invalid json" });
                        return;
                    }

                    // A missing port deserializes to 0 and is rejected by the same range check as
                    // an out-of-range one.
                    if (reg == null || string.IsNullOrWhiteSpace(reg.Id) || reg.Port is < 1 or > 65_535)
                    {
                        WriteJson(res, 400, new { ok = false, error = "id and port required" });
                        return;
                    }

                    var clientIp = ResolveClientIp(req);
                    // An Ip in the body overrides the address taken from headers or the socket.
                    if (!string.IsNullOrWhiteSpace(reg.Ip))
                        clientIp = reg.Ip.Trim();

                    // Name falls back to ip:port, negative player counts become 0, and a
                    // non-positive maxPlayers becomes 8.
                    var entry = new ServerEntry
                    {
                        Id = reg.Id.Trim(),
                        Name = string.IsNullOrWhiteSpace(reg.Name) ? $"{clientIp}:{reg.Port}" : reg.Name.Trim(),
                        Ip = clientIp,
                        Port = reg.Port,
                        Players = Math.Max(0, reg.Players),
                        MaxPlayers = reg.MaxPlayers > 0 ? reg.MaxPlayers : 8,
                        Password = reg.Password,
                        Version = reg.Version ?? "",
                        Protocol = reg.Protocol ?? "",
                        LastSeenUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    };

                    // Assignment inserts new ids and replaces existing ones, which is how a
                    // repeated POST renews LastSeenUnix.
                    Servers[entry.Id] = entry;
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] REGISTER {entry.Name} {entry.Ip}:{entry.Port} players={entry.Players} proto={entry.Protocol}");

                    // Returns the stored address so the registrant learns how it will be listed.
                    WriteJson(res, 200, new { ok = true, ttlSeconds = TtlSeconds, ip = entry.Ip });
                    return;
                }
            }

            if (path.StartsWith("/v1/servers/", StringComparison.OrdinalIgnoreCase) && req.HttpMethod == "DELETE")
            {
                // The id is the percent-decoded remainder after the prefix; because of the earlier
                // trim, a DELETE with an empty id falls through to the final 404.
                var id = Uri.UnescapeDataString(path["/v1/servers/".Length..]);
                if (Servers.TryRemove(id, out var removed))
                {
                    Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] REMOVE  {removed.Name} {removed.Ip}:{removed.Port}");
                    WriteJson(res, 200, new { ok = true });
                }
                else
                    WriteJson(res, 404, new { ok = false, error = "not found" });
                return;
            }

            // Reached by unknown paths and by /v1/servers with a method other than GET or POST.
            WriteJson(res, 404, new { ok = false, error = "not found" });
        }
        catch (Exception ex)
        {
            // Writing the 500 can itself fail if the response was already closed, so that failure
            // is ignored.
            try
            {
                Console.WriteLine("[error] " + ex.Message);
                WriteJson(ctx.Response, 500, new { ok = false, error = "internal" });
            }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Enumerating the dictionary tolerates concurrent writes; TryRemove with the pair removes only
    /// if the stored value is still that same entry object, so a server re-registered meanwhile is
    /// kept.
    /// </summary>
    static void RemoveExpired()
    {
        // At time 1000 the cutoff is 940, so an entry last seen at 939 is removed and one at 940
        // stays.
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - TtlSeconds;
        foreach (var kv in Servers)
            if (kv.Value.LastSeenUnix < cutoff && Servers.TryRemove(kv))
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] EXPIRE  {kv.Value.Name} {kv.Value.Ip}:{kv.Value.Port}");
    }

    /// <summary>
    /// Prefers the first X-Forwarded-For address, then X-Real-IP, then the socket's remote address;
    /// a header "a, b" yields "a".
    /// </summary>
    static string ResolveClientIp(HttpListenerRequest req)
    {
        var xff = req.Headers["X-Forwarded-For"];
        if (!string.IsNullOrWhiteSpace(xff))
        {
            var first = xff.Split(',')[0].Trim();
            if (!string.IsNullOrEmpty(first))
                return first;
        }

        var realIp = req.Headers["X-Real-IP"];
        if (!string.IsNullOrWhiteSpace(realIp))
            return realIp.Trim();

        return req.RemoteEndPoint?.Address?.ToString() ?? "0.0.0.0";
    }

    /// <summary>
    /// Content length is set before writing, and the response is closed afterwards, so each
    /// response can be written only once.
    /// </summary>
    static void WriteJson(HttpListenerResponse res, int status, object payload)
    {
        var json = JsonSerializer.Serialize(payload, JsonOpts);
        var buffer = Encoding.UTF8.GetBytes(json);
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = buffer.Length;
        res.OutputStream.Write(buffer, 0, buffer.Length);
        res.Close();
    }

    /// <summary>
    /// A registration replaces the whole object rather than editing its fields.
    /// </summary>
    sealed class ServerEntry
    {
        public string Id = "";
        public string Name = "";
        public string Ip = "";
        public int Port;
        public int Players;
        public int MaxPlayers = 8;
        public bool Password;
        public string Version = "";
        public string Protocol = "";
        public long LastSeenUnix;
    }

    /// <summary>
    /// Absent value-type fields deserialize to 0 or false, except MaxPlayers, which keeps its
    /// initializer of 8.
    /// </summary>
    sealed class RegisterRequest
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Ip { get; set; }
        public int Port { get; set; }
        public int Players { get; set; }
        public int MaxPlayers { get; set; } = 8;
        public bool Password { get; set; }
        public string? Version { get; set; }
        public string? Protocol { get; set; }
    }
}
