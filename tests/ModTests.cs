/*
 * Tests the mod inside a test game: settings read from master.json, the multiplayer row added to
 * the main menu, the fallback overlay, list fetching and advertising through MasterServerClient,
 * and the saved server list in ServerListStore. Rows reads the button texts under the MenuRows
 * element. Serve gives fetches a fixed answer, so the client's filtering can be checked without
 * the real master. Several tests rewrite master.json between calls and expect the next fetch or
 * advertise call to use the new values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using KSP2MultiplayerRedux.Networking;
using KSP2MultiplayerRedux.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Tests.Harness;
using Button = UnityEngine.UIElements.Button;

namespace Tests
{
    public class ModTests
    {
        static string[] Rows(StandInGame.Game game) =>
            game.MainMenu.rootVisualElement.Q<VisualElement>("MenuRows").Children().Cast<Button>().Select(b => b.text).ToArray();

        /// <summary>A master stand-in that answers every request with the same body.</summary>
        static HttpListener Serve(string body)
        {
            // The thread answers each request with the same body until GetContext throws. That
            // happens once the listener is stopped, when the test's using block disposes it, and
            // the empty catch then ends the thread.
            var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{FreePort()}/" } };
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// Collecting the six settings in a tuple lets each case be checked with one comparison.
        /// </summary>
        static (string, bool, string, int, bool, string) Settings() =>
            (MasterServerConfig.Url, MasterServerConfig.Enabled, MasterServerConfig.ServerName,
             MasterServerConfig.MaxPlayers, MasterServerConfig.Password, MasterServerConfig.WarpMode);

        [Fact]
        public void SettingsComeFromMasterJson()
        {
            var path = Path.Combine(ModDir, "master.json");
            // Expected: the trailing slash is removed from Url, escaped quotes in ServerName are
            // decoded, and "hostonly" is normalised to "HostOnly".
            WriteConfig("{\"Url\": \"http://master.test:9000/\", \"Enabled\": false, \"ServerName\": \"Base \\\"Kerbin\\\"\"," +
                        " \"MaxPlayers\": 12, \"Password\": true, \"WarpMode\": \"hostonly\"}");
            MasterServerConfig.Reload();
            Assert.Equal(("http://master.test:9000", false, "Base \"Kerbin\"", 12, true, "HostOnly"), Settings());

            // MaxPlayers 65 and WarpMode "fast" fall back to 8 and "Vote". Keys left out of the
            // file take their defaults: the loopback URL on port 8700, Enabled true, an empty name
            // and no password.
            WriteConfig("{\"MaxPlayers\": 65, \"WarpMode\": \"fast\"}");
            MasterServerConfig.Reload();
            Assert.Equal(("http://127.0.0.1:8700", true, "", 8, false, "Vote"), Settings());

            // With master.json gone, Reload is expected to use the default Url and write a new
            // master.json that contains the default WarpMode.
            File.Delete(path);
            MasterServerConfig.Reload();
            Assert.Equal("http://127.0.0.1:8700", MasterServerConfig.Url);
            Assert.Contains("\"WarpMode\": \"Vote\"", File.ReadAllText(path));
        }

        [Fact]
        public void MainMenuGetsMultiplayerRowThatOpensTheWindow()
        {
            using var game = NewGame(MasterUrl);
            game.Frame();
            // The mod's row must sit between SINGLE PLAYER and SETTINGS. The row must not show in
            // FlightView, and it must come back after returning to MainMenu and moving the clock
            // forward one second.
            Assert.Equal(new[] { "SINGLE PLAYER", "MULTIPLAYER", "SETTINGS", "EXIT" }, Rows(game));
            game.Command("state FlightView");
            Assert.DoesNotContain("[MULTIPLAYER]", game.Render());
            game.Command("state MainMenu");
            game.ClockOffset += 1;
            game.Frame();
            game.Frame();
            // Showing the row does not open the window; only clicking it does.
            Assert.False(MultiplayerMenu.Instance.IsWindowOpen);
            game.Command("click MULTIPLAYER");
            Assert.True(MultiplayerMenu.Instance.IsWindowOpen);
        }

        [Fact]
        public void PortugueseMenuGetsPortugueseRow()
        {
            using var game = NewGame(MasterUrl, portuguese: true);
            game.Frame();
            // With the Portuguese menu the added row uses the Portuguese label.
            Assert.Equal(new[] { "MODO DE UM JOGADOR", "MODO DE MULTIJOGADOR", "CONFIGURAÇÕES", "SAIR" }, Rows(game));
        }

        [Fact]
        public void RowIsAddedAfterTheLabelledSinglePlayerRow()
        {
            using var game = NewGame(MasterUrl);
            var rows = game.MainMenu.rootVisualElement.Q<VisualElement>("MenuRows");
            // The rows are replaced with plain elements holding Labels instead of Buttons. The mod
            // is expected to find SINGLE PLAYER by the label text and insert its row at index 1.
            rows.Clear();
            foreach (var text in new[] { "SINGLE PLAYER", "SETTINGS", "EXIT" })
            {
                var row = new VisualElement();
                row.Add(new Label { text = text });
                rows.Add(row);
            }
            game.Frame();
            Assert.Equal("BTN-KSP2MP-MainMenu", rows.Children().ElementAt(1).name);
        }

        [Fact]
        public void ExistingMultiplayerRowIsHookedInsteadOfAdded()
        {
            using var game = NewGame(MasterUrl);
            var stock = new Button { text = "MULTIPLAYER" };
            // An existing MULTIPLAYER button placed at index 1 is renamed and hooked up rather
            // than duplicated, so the menu still has four rows.
            game.MainMenu.rootVisualElement.Q<VisualElement>("MenuRows").Insert(1, stock);
            game.Frame();
            Assert.Equal(4, Rows(game).Length);
            Assert.Equal("BTN-KSP2MP-MainMenu", stock.name);
            stock.Click();
            Assert.True(MultiplayerMenu.Instance.IsWindowOpen);
        }

        [Fact]
        public void WithoutMenuTheFallbackOverlayIsBuiltAfterFourTries()
        {
            using var game = NewGame(MasterUrl);
            game.MainMenu.rootVisualElement.Clear();
            var own = MainMenuMultiplayerButton.Instance.gameObject;
            // With no menu rows, three frames 0.7 seconds apart build no overlay yet. Two more
            // frames are expected to add a UIDocument to the mod's own object, using
            // KerbalUIPanelSettings.
            for (var i = 0; i < 3; i++) { game.Frame(); game.ClockOffset += 0.7; }
            Assert.Null(own.GetComponent<UIDocument>());
            game.Frame();
            game.Frame();
            Assert.Equal("KerbalUIPanelSettings", own.GetComponent<UIDocument>().panelSettings.name);
            game.Command("click MULTIPLAYER");
            Assert.True(MultiplayerMenu.Instance.IsWindowOpen);
        }

        [Fact]
        public void FetchListKeepsJoinableServersAndMarksProtocol()
        {
            // The entries are: a with a matching protocol, b with legacy, c with a blank ip, d
            // with port 70000 and e with port 0. Only a and b are expected to be kept.
            using var master = Serve("{\"servers\":[" +
                "{\"id\":\"a\",\"name\":\"A\",\"ip\":\"203.0.113.10\",\"port\":7777,\"protocol\":\"3\",\"lastSeenUnix\":5}," +
                "{\"id\":\"b\",\"ip\":\"203.0.113.11\",\"port\":7778,\"protocol\":\"legacy\"}," +
                "{\"id\":\"c\",\"ip\":\" \",\"port\":7779},{\"id\":\"d\",\"ip\":\"203.0.113.12\",\"port\":70000}," +
                "{\"id\":\"e\",\"ip\":\"203.0.113.13\",\"port\":0}]}");
            using var game = NewGame(master.Prefixes.Single());
            var client = MasterServerClient.Instance;
            client.FetchList();
            // FetchList works in the background: IsFetching is true right after the call, and
            // RunUntil runs frames until the fetch finishes, within a limit of 5.
            Assert.True(client.IsFetching);
            Assert.True(game.RunUntil(() => !client.IsFetching, 5));
            Assert.Null(client.LastError);
            Assert.Equal(new[] { "a", "b" }, client.LastList.Select(s => s.Id));
            Assert.True(client.LastList[0].ProtocolMatch);
            Assert.Equal(5, client.LastList[0].LastSeenUnix);
            Assert.False(client.LastList[1].ProtocolMatch);

            // A free port has nothing listening, so the fetch fails. LastError must carry the hint
            // for starting the master, and LastList keeps the two entries from the previous fetch.
            WriteConfig($"{{\"Url\": \"http://127.0.0.1:{FreePort()}\"}}");
            client.FetchList();
            Assert.True(game.RunUntil(() => !client.IsFetching, 5));
            Assert.Contains("Cannot connect", client.LastError);
            Assert.Contains("dotnet run --project MasterServer.csproj", client.LastError);
            Assert.Equal(2, client.LastList.Count);

            // With Enabled false, FetchList is expected to raise OnListUpdated and set LastError
            // before it returns, without running any frames.
            WriteConfig("{\"Enabled\": false}");
            var updated = false;
            client.OnListUpdated += () => updated = true;
            client.FetchList();
            Assert.True(updated);
            Assert.Contains("Master desligado", client.LastError);
        }

        [Fact]
        public void AdvertisingRegistersRenewsWithPlayerCountAndStops()
        {
            using var game = NewGame(MasterUrl);
            // The config is written after NewGame, so StartAdvertising must read the ServerName,
            // MaxPlayers and Password set here.
            WriteConfig($"{{\"Url\": \"{MasterUrl}\", \"ServerName\": \"Base Kerbin\", \"MaxPlayers\": 12, \"Password\": true}}");
            var client = MasterServerClient.Instance;
            string status = null;
            client.OnRegisterStatus += s => status = s;
            // Clears the status and then waits for the next OnRegisterStatus callback, so each
            // call sees a fresh registration or renewal.
            System.Text.Json.JsonElement Registered()
            {
                status = null;
                Assert.True(game.RunUntil(() => status != null, 5));
                return Listed("203.0.113.20", 7100).Value;
            }

            // The arguments are port 7100, no name, 1 player and the public IP to advertise.
            client.StartAdvertising(7100, null, 1, "203.0.113.20");
            var entry = Registered();
            Assert.Equal("Base Kerbin", entry.GetProperty("name").GetString());
            Assert.Equal(1, entry.GetProperty("players").GetInt32());
            Assert.Equal(12, entry.GetProperty("maxPlayers").GetInt32());
            Assert.True(entry.GetProperty("password").GetBoolean());
            Assert.Equal("203.0.113.20", client.LastPublicIp);

            // With two names in Players and the clock moved 21 seconds on, the renewal is expected
            // to report 2 players, the size of that list, not the 1 passed at start.
            NetworkManager.Instance.Players.AddRange(new[] { "Jeb", "Bill" });
            game.ClockOffset += 21;
            Assert.Equal(2, Registered().GetProperty("players").GetInt32());

            // An explicit name wins over the config. With no ServerName in the config, the name
            // falls back to the user name followed by "'s server".
            client.StartAdvertising(7100, "Named", 1, "203.0.113.20");
            Assert.Equal("Named", Registered().GetProperty("name").GetString());
            WriteConfig($"{{\"Url\": \"{MasterUrl}\"}}");
            client.StartAdvertising(7100, null, 1, "203.0.113.20");
            Assert.Equal(Environment.UserName + "'s server", Registered().GetProperty("name").GetString());

            // StopAdvertising is expected to remove the entry from the master.
            client.StopAdvertising();
            Assert.True(game.RunUntil(() => Listed("203.0.113.20", 7100) == null, 5));
        }

        [Fact]
        public void SavedServersKeepFavouritesApartFromTwentyRecents()
        {
            // Seeds servers.json with one old entry that is not a favourite.
            File.WriteAllText(Path.Combine(ModDir, "servers.json"),
                "[{\"Name\":\"Old\",\"Ip\":\"203.0.113.33\",\"Port\":7000,\"LastUsedUnix\":1,\"Favorite\":false}]");
            var store = new ServerListStore();
            store.AddOrUpdate("Fav \"quoted\"", "203.0.113.30", 7777, favorite: true);
            for (var i = 0; i < 19; i++)
                store.AddOrUpdate("R" + i, "203.0.113.31", 8000 + i);
            // One favourite, 19 new recents and Old make 21 entries. The favourite comes first,
            // then the newest recents, so Old ends up at index 20.
            Assert.Equal("Old", store.Entries[20].Name);
            // The same ip after trimming, with the same port, updates Old instead of adding a new
            // entry, and moves it to index 1 as the newest recent.
            store.AddOrUpdate("Old again", " 203.0.113.33 ", 7000);
            Assert.Equal(21, store.Entries.Count);
            Assert.Equal("Old again", store.Entries[1].Name);

            // The recents now reach 22: Old again, R0 to R18, R19 and R20. Only 20 recents are
            // kept, so the oldest two, R0 and R1, are dropped. A blank ip and port 65536 are
            // ignored, and the favourite stays at index 0.
            store.AddOrUpdate("R19", "203.0.113.31", 8019);
            store.AddOrUpdate("R20", "203.0.113.31", 8020);
            store.AddOrUpdate("no ip", " ", 7777);
            store.AddOrUpdate("bad port", "203.0.113.32", 65536);
            Assert.Equal(21, store.Entries.Count);
            Assert.Equal("Fav \"quoted\"", store.Entries[0].Name);
            Assert.Equal("R20", store.Entries[1].Name);
            Assert.DoesNotContain(store.Entries, e => e.Name == "R0" || e.Name == "R1");

            // ToggleFavorite turns the favourite off, and Remove takes the list from 21 to 20.
            store.ToggleFavorite("203.0.113.30", 7777);
            Assert.False(store.Entries[0].Favorite);
            store.Remove("203.0.113.31", 8020);
            Assert.Equal(20, store.Entries.Count);

            // A new store reads servers.json and must get the same entries in the same order,
            // which shows every change was saved.
            var reread = new ServerListStore();
            Assert.Equal(store.Entries.Select(e => (e.Name, e.Ip, e.Port, e.Favorite)),
                         reread.Entries.Select(e => (e.Name, e.Ip, e.Port, e.Favorite)));
        }
    }
}
