/*
 * Drives the multiplayer window through game commands and checks its rendered text. OpenWindow
 * creates a game, runs one frame so the menu row exists, and clicks MULTIPLAYER. Line returns the
 * first trimmed line that starts with the given prefix, or null. Tests that need a failing master
 * point the game at a free port where nothing listens.
 */
using System.IO;
using System.Linq;
using KSP2MultiplayerRedux.Networking;
using Xunit;
using static Tests.Harness;

namespace Tests
{
    public class MultiplayerWindowTests
    {
        static StandInGame.Game OpenWindow(string masterUrl)
        {
            var game = NewGame(masterUrl);
            game.Frame();
            game.Command("click MULTIPLAYER");
            return game;
        }

        static string Line(string ui, string start) =>
            ui.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(start));

        [Fact]
        public void WithoutMasterTheErrorHintAndDemoRowsShow()
        {
            using var game = OpenWindow($"http://127.0.0.1:{FreePort()}");
            Assert.True(game.RunUntil(() => !MasterServerClient.Instance.IsFetching, 5));
            var ui = game.Render();
            // With no master the window is expected to show the connect error, the command for
            // starting the master, and its built-in sample rows.
            Assert.Contains("List failed: Cannot connect", ui);
            Assert.Contains("(dotnet run --project MasterServer.csproj)", ui);
            Assert.Contains("Servidor do Fulano  127.0.0.1:7777  3/8  v0.2.7  12 ms", ui);
        }

        [Fact]
        public void RefreshShowsMasterServersAndMarksOtherProtocol()
        {
            using var game = OpenWindow(MasterUrl);
            // These servers are posted after the window has already started its first fetch. The
            // test waits for that fetch to finish and clicks refresh so the list includes them.
            Post("{\"id\":\"w-old\",\"name\":\"Velho\",\"port\":7300,\"ip\":\"203.0.113.40\",\"protocol\":\"legacy\",\"version\":\"0.1\"}");
            Post("{\"id\":\"w-cur\",\"name\":\"Atual\",\"port\":7301,\"ip\":\"203.0.113.41\",\"protocol\":\"3\",\"password\":true}");
            game.RunUntil(() => !MasterServerClient.Instance.IsFetching, 5);
            game.Command("click Atualizar");
            Assert.True(game.RunUntil(() => !MasterServerClient.Instance.IsFetching, 5));
            var ui = game.Render();
            // The legacy entry is marked as an incompatible protocol, and the password flag is
            // shown. A missing version leaves "v" alone, and the sample rows go away once the
            // master answers.
            Assert.Equal("Velho  203.0.113.40:7300  0/8  v0.1  [protocolo incompatível]", Line(ui, "Velho"));
            Assert.Equal("Atual  203.0.113.41:7301  0/8  v  [senha]", Line(ui, "Atual"));
            Assert.DoesNotContain("Servidor do Fulano", ui);
            Delete("w-old");
            Delete("w-cur");
        }

        [Fact]
        public void ListsThisServerAtTheMasterAndStops()
        {
            using var game = OpenWindow(MasterUrl);
            // The typed port and public IP are what get advertised. The test waits until the
            // window shows "Listado:" before checking the master.
            game.Command("type KSP2MP-Port 7302");
            game.Command("type KSP2MP-PublicIp 203.0.113.42");
            game.Command("click KSP2MP-Advertise");
            Assert.True(game.RunUntil(() => game.Render().Contains("Listado:"), 5));
            Assert.NotNull(Listed("203.0.113.42", 7302));
            // The public IP line must end with the address typed in.
            Assert.EndsWith(": 203.0.113.42", Line(game.Render(), "IP público (os jogadores"));
            game.Command("click KSP2MP-StopAdvertise");
            Assert.True(game.RunUntil(() => Listed("203.0.113.42", 7302) == null, 5));
        }

        [Fact]
        public void SavedFavouriteCanBeToggledAndRemoved()
        {
            using var game = OpenWindow($"http://127.0.0.1:{FreePort()}");
            // Favouriting the sample row on port 7778 saves it to servers.json as a favourite.
            // Toggling it writes Favorite false, and removing it leaves the empty-list message.
            game.Command("click KSP2MP-Fav-127.0.0.1:7778");
            Assert.NotNull(Line(game.Render(), "★ KSP2 Brasil  127.0.0.1:7778"));
            Assert.Contains("\"Name\":\"KSP2 Brasil\",\"Ip\":\"127.0.0.1\",\"Port\":7778",
                File.ReadAllText(Path.Combine(ModDir, "servers.json")));
            game.Command("click KSP2MP-Toggle-127.0.0.1:7778");
            Assert.NotNull(Line(game.Render(), "KSP2 Brasil  127.0.0.1:7778"));
            Assert.Contains("\"Favorite\":false", File.ReadAllText(Path.Combine(ModDir, "servers.json")));
            game.Command("click KSP2MP-Remove-127.0.0.1:7778");
            Assert.Contains("Nenhum servidor guardado.", game.Render());
        }
    }
}
