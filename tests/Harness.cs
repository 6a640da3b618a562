/*
 * Runs one master server inside the test process and loads the mod into test games that point at
 * it. The master starts on a background thread on first use of MasterUrl, and the harness polls
 * its /health endpoint until it answers. All tests share the static HttpClient, that master and
 * the mod directory, where master.json and servers.json are written. Parallel test runs are
 * disabled for the whole assembly, so tests never overwrite these files or the master's list under
 * each other. The HTTP helpers block on each call and parse the master's JSON answers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using KSP2MultiplayerRedux;
using StandInGame;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>One master started through its Main on a free loopback port, and games that load the mod.</summary>
    static class Harness
    {
        public static readonly HttpClient Http = new HttpClient();
        public static readonly string ModDir = Path.GetDirectoryName(typeof(KSP2MultiplayerReduxPlugin).Assembly.Location);
        /// <summary>
        /// Lazy starts the master only once for the whole run. It then tries /health up to 100
        /// times, 50 ms apart, which is about five seconds, before giving up with a
        /// TimeoutException.
        /// </summary>
        static readonly Lazy<string> Master = new Lazy<string>(() =>
        {
            var port = FreePort();
            new Thread(() => KSP2MpMaster.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            var url = $"http://127.0.0.1:{port}";
            for (var i = 0; i < 100; i++)
            {
                try { Http.GetStringAsync(url + "/health").Wait(); return url; }
                catch { Thread.Sleep(50); }
            }
            throw new TimeoutException("master did not start");
        });

        public static string MasterUrl => Master.Value;

        /// <summary>
        /// Binding to port 0 lets the operating system pick an unused loopback port. The port is
        /// read and then released, so the caller can bind it, or can use it as an address where
        /// nothing listens.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static void WriteConfig(string json) => File.WriteAllText(Path.Combine(ModDir, "master.json"), json);

        /// <summary>A stand-in game with the mod loaded and master.json pointing at url.</summary>
        public static Game NewGame(string url, bool portuguese = false)
        {
            // The doubled braces produce literal JSON braces in the interpolated string. The
            // config is written and servers.json deleted before the game loads plugins, so each
            // game starts with this master and no saved servers.
            WriteConfig($"{{\"Url\": \"{url}\", \"Enabled\": true}}");
            File.Delete(Path.Combine(ModDir, "servers.json"));
            var game = new Game(portuguese);
            game.LoadPlugins(ModDir);
            return game;
        }

        public static JsonElement Get(string pathAndQuery) =>
            JsonDocument.Parse(Http.GetStringAsync(MasterUrl + pathAndQuery).Result).RootElement;

        /// <summary>
        /// Entries are matched by ip and port rather than by id, because the list does not give
        /// back the id a server registered with. Returns null when no entry matches.
        /// </summary>
        public static JsonElement? Listed(string ip, int port)
        {
            foreach (var s in Get("/v1/servers").GetProperty("servers").EnumerateArray())
                if (s.GetProperty("ip").GetString() == ip && s.GetProperty("port").GetInt32() == port) return s;
            return null;
        }

        public static HttpStatusCode Delete(string id) => Http.DeleteAsync(MasterUrl + "/v1/servers/" + id).Result.StatusCode;

        /// <summary>
        /// The optional header lets tests send forwarding headers such as X-Forwarded-For with a
        /// registration.
        /// </summary>
        public static HttpResponseMessage Post(string json, string header = null, string value = null)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, MasterUrl + "/v1/servers") { Content = new StringContent(json) };
            if (header != null) req.Headers.Add(header, value);
            return Http.SendAsync(req).Result;
        }
    }
}
