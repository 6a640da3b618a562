/*
 * Tests the master's HTTP API through the shared master: registration and renewal, body
 * validation, IP resolution and defaults, list order and the protocol filter, TTL expiry, CORS and
 * unknown paths, and the port search. Count reads the number of listed servers from /health. Age
 * changes the private registry directly, so expiry can be tested without waiting. Each test uses
 * its own ids and ports and deletes what it registers, because every test shares one master.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using KSP2MpMaster;
using Xunit;
using static Tests.Harness;

namespace Tests
{
    public class MasterServerTests
    {
        static int Count() => Get("/health").GetProperty("servers").GetInt32();

        static JsonElement Answer(HttpResponseMessage res) =>
            JsonDocument.Parse(res.Content.ReadAsStringAsync().Result).RootElement;

        /// <summary>Moves an entry's last-seen time back, as if it had not renewed for that long.</summary>
        static void Age(string id, int seconds)
        {
            // Reflection depends on the private static field Servers being an IDictionary keyed by
            // id, and on its entries having a public LastSeenUnix field. Renaming either one
            // breaks these tests.
            var servers = (IDictionary)typeof(Program).GetField("Servers", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
            var entry = servers[id]!;
            var field = entry.GetType().GetField("LastSeenUnix")!;
            // LastSeenUnix is moved back by the given number of seconds. For example, Age(id, 61)
            // leaves the entry one second past the 60 second ttlSeconds that registration reports.
            field.SetValue(entry, (long)field.GetValue(entry)! - seconds);
        }

        [Fact]
        public void RegisterRenewAndDelete()
        {
            var before = Count();
            var res = Post("{\"id\":\"m-reg\",\"port\":7001,\"ip\":\"203.0.113.1\"}");
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            var answer = Answer(res);
            Assert.True(answer.GetProperty("ok").GetBoolean());
            Assert.Equal(60, answer.GetProperty("ttlSeconds").GetInt32());
            Assert.Equal(before + 1, Count());
            // Posting the same id again renews the entry instead of adding one, so Count stays at
            // before + 1 while players changes to 3.
            Post("{\"id\":\"m-reg\",\"port\":7001,\"ip\":\"203.0.113.1\",\"players\":3}");
            Assert.Equal(before + 1, Count());
            var listed = Listed("203.0.113.1", 7001)!.Value;
            Assert.Equal(3, listed.GetProperty("players").GetInt32());
            // The listed id must differ from the id used to register.
            Assert.NotEqual("m-reg", listed.GetProperty("id").GetString());

            Assert.Equal(HttpStatusCode.OK, Delete("m-reg"));
            Assert.Equal(before, Count());
            // A second delete of the same id answers 404.
            Assert.Equal(HttpStatusCode.NotFound, Delete("m-reg"));
        }

        /// <summary>
        /// The cases are: a body that is not JSON, a missing id, and the ports 0 and 65536, which
        /// fall outside 1 to 65535.
        /// </summary>
        [Theory]
        [InlineData("not json", "invalid json")]
        [InlineData("{\"port\":7777}", "id and port required")]
        [InlineData("{\"id\":\"m-bad\",\"port\":0}", "id and port required")]
        [InlineData("{\"id\":\"m-bad\",\"port\":65536}", "id and port required")]
        public void RegisterRejectsBadBodies(string body, string error)
        {
            var res = Post(body);
            Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
            Assert.Equal(error, Answer(res).GetProperty("error").GetString());
        }

        /// <summary>
        /// The cases are: an ip in the body wins over the header and is trimmed; only the first
        /// X-Forwarded-For address is used; X-Real-IP is used; with no header the test client's
        /// loopback address is used.
        /// </summary>
        [Theory]
        [InlineData("{\"id\":\"m-ip1\",\"port\":7002,\"ip\":\" 203.0.113.9 \"}", "X-Forwarded-For", "198.51.100.1", "203.0.113.9")]
        [InlineData("{\"id\":\"m-ip2\",\"port\":7002}", "X-Forwarded-For", "198.51.100.2, 10.0.0.1", "198.51.100.2")]
        [InlineData("{\"id\":\"m-ip3\",\"port\":7002}", "X-Real-IP", "198.51.100.3", "198.51.100.3")]
        [InlineData("{\"id\":\"m-ip4\",\"port\":7002}", null, null, "127.0.0.1")]
        public void RegisterResolvesIpAndDefaults(string body, string header, string value, string ip)
        {
            Assert.Equal(ip, Answer(Post(body, header, value)).GetProperty("ip").GetString());
            var entry = Listed(ip, 7002)!.Value;
            // Without a name the master lists ip:port, and without maxPlayers it lists 8.
            Assert.Equal(ip + ":7002", entry.GetProperty("name").GetString());
            Assert.Equal(8, entry.GetProperty("maxPlayers").GetInt32());
            Delete(JsonDocument.Parse(body).RootElement.GetProperty("id").GetString());
        }

        [Fact]
        public void RegisterFloorsPlayersAndDefaultsMaxPlayers()
        {
            // A negative player count is expected to be listed as 0, and maxPlayers 0 as the
            // default 8.
            Post("{\"id\":\"m-def\",\"port\":7003,\"ip\":\"203.0.113.3\",\"players\":-4,\"maxPlayers\":0}");
            var entry = Listed("203.0.113.3", 7003)!.Value;
            Assert.Equal(0, entry.GetProperty("players").GetInt32());
            Assert.Equal(8, entry.GetProperty("maxPlayers").GetInt32());
            Delete("m-def");
        }

        [Fact]
        public void ListIsNewestFirstAndFiltersByProtocol()
        {
            Post("{\"id\":\"m-old\",\"port\":7004,\"ip\":\"203.0.113.4\",\"protocol\":\"legacy\"}");
            // Moving m-old ten seconds back makes m-new the more recent entry, so newest-first
            // order puts port 7005 before 7004.
            Age("m-old", 10);
            Post("{\"id\":\"m-new\",\"port\":7005,\"ip\":\"203.0.113.4\",\"protocol\":\"3\"}");
            var all = Get("/v1/servers").GetProperty("servers").EnumerateArray().ToList();
            var ports = all.Select(s => s.GetProperty("port").GetInt32()).ToList();
            Assert.True(ports.IndexOf(7005) < ports.IndexOf(7004));
            Assert.True(all[0].GetProperty("lastSeenUnix").GetInt64() > 0);
            // With protocol=3 only entries that registered that protocol are returned, so the
            // legacy entry drops out.
            var v3 = Get("/v1/servers?protocol=3").GetProperty("servers").EnumerateArray()
                .Select(s => s.GetProperty("port").GetInt32()).ToList();
            Assert.Contains(7005, v3);
            Assert.DoesNotContain(7004, v3);
            Delete("m-old");
            Delete("m-new");
        }

        [Fact]
        public void EntryNotRenewedWithinTtlExpires()
        {
            Post("{\"id\":\"m-ttl\",\"port\":7006,\"ip\":\"203.0.113.6\"}");
            var before = Count();
            // 61 seconds passes the 60 second TTL, so the entry disappears from the count and the
            // list. No delete is needed afterwards.
            Age("m-ttl", 61);
            Assert.Equal(before - 1, Count());
            Assert.Null(Listed("203.0.113.6", 7006));
        }

        [Fact]
        public void OptionsAnswersCorsAndUnknownPathIsNotFound()
        {
            // An OPTIONS request to any path is expected to get 204 and a wildcard
            // Access-Control-Allow-Origin header.
            var options = Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, MasterUrl + "/anything")).Result;
            Assert.Equal(HttpStatusCode.NoContent, options.StatusCode);
            Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
            var missing = Http.GetAsync(MasterUrl + "/nope").Result;
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
            Assert.Equal("not found", Answer(missing).GetProperty("error").GetString());
        }

        [Fact]
        public void FindAvailablePortSkipsBusyPortAndRejectsOutOfRange()
        {
            // Holding a listener open forces FindAvailablePort to return some other port than the
            // one asked for. Starting ports 0 and 65536 throw ArgumentOutOfRangeException.
            var busy = new TcpListener(IPAddress.Loopback, FreePort());
            busy.Start();
            var port = ((IPEndPoint)busy.LocalEndpoint).Port;
            Assert.NotEqual(port, Program.FindAvailablePort(port));
            busy.Stop();
            Assert.Throws<ArgumentOutOfRangeException>(() => Program.FindAvailablePort(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => Program.FindAvailablePort(65_536));
        }
    }
}
