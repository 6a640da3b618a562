// Stand-in for the KSP2 game: runs the engine's frame loop in real time, loads every BepInEx
// plugin next to it as the mod loader does, shows the main menu as a UI document, prints the
// visible UI as indented text and takes commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using KSP.Game;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace StandInGame
{
    public class Game : IDisposable
    {
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>Seconds added to the real clock, so a test can jump ahead.</summary>
        public double ClockOffset;

        public UIDocument MainMenu { get; }

        public Game(bool portuguese = false)
        {
            GameManager.Instance = new GameManager();
            GameManager.Instance.Game.GlobalGameState.Current.GameState = GameState.MainMenu;
            MainMenu = new GameObject("MainMenu").AddComponent<UIDocument>();
            var rows = new VisualElement { name = "MenuRows" };
            foreach (var text in portuguese
                         ? new[] { "MODO DE UM JOGADOR", "CONFIGURAÇÕES", "SAIR" }
                         : new[] { "SINGLE PLAYER", "SETTINGS", "EXIT" })
                rows.Add(new Button { text = text });
            MainMenu.rootVisualElement.Add(rows);
        }

        /// <summary>Adds a component for every BepInEx plugin class found in the DLLs of a folder.</summary>
        public void LoadPlugins(string folder)
        {
            // Only DLLs directly in the folder are read, in file-name order, and any DLL that
            // fails to load or list its types is skipped whole; BepInEx instead searches its
            // plugins folder and subfolders and orders plugins by their declared dependencies.
            foreach (var dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch { continue; }
                // Each plugin class gets a GameObject of its own, named after the type, where
                // BepInEx puts every plugin on one shared manager object.
                foreach (var t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                    new GameObject(t.Name).AddComponent(t);
            }
        }

        public void Frame() => Time.RunFrame((float)(_clock.Elapsed.TotalSeconds + ClockOffset));

        /// <summary>Runs frames in real time until the condition holds or the seconds pass.</summary>
        public bool RunUntil(Func<bool> done, double seconds)
        {
            var end = _clock.Elapsed.TotalSeconds + seconds;
            while (true)
            {
                Frame();
                if (done()) return true;
                if (_clock.Elapsed.TotalSeconds >= end) return false;
                Thread.Sleep(15);
            }
        }

        /// <summary>One typed command; false for quit.</summary>
        public bool Command(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            var arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0].ToLowerInvariant())
            {
                case "quit":
                    return false;
                case "click":
                    var button = Visible().OfType<Button>().FirstOrDefault(b =>
                        string.Equals(b.name, arg, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(b.text, arg, StringComparison.OrdinalIgnoreCase));
                    if (button == null) Console.WriteLine($"no visible button '{arg}'");
                    else button.Click();
                    break;
                case "type":
                    var words = arg.Split(new[] { ' ' }, 2);
                    var field = Visible().OfType<TextField>().FirstOrDefault(f => f.name == words[0]);
                    if (field == null) Console.WriteLine($"no visible field '{words[0]}'");
                    else field.value = words.Length > 1 ? words[1] : "";
                    break;
                case "state":
                    if (Enum.TryParse<GameState>(arg, true, out var state))
                        GameManager.Instance.Game.GlobalGameState.Current.GameState = state;
                    else Console.WriteLine("states: " + string.Join(", ", Enum.GetNames(typeof(GameState))));
                    break;
                case "wait":
                    double.TryParse(arg, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds);
                    RunUntil(() => false, seconds);
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine("commands: click NAME|TEXT, type FIELD TEXT, state MainMenu|FlightView|Invalid, wait SECONDS, quit");
                    break;
            }
            Frame();
            return true;
        }

        private static System.Collections.Generic.IEnumerable<VisualElement> Visible() =>
            Resources.FindObjectsOfTypeAll<UIDocument>().SelectMany(d => Walk(d.rootVisualElement));

        private static System.Collections.Generic.IEnumerable<VisualElement> Walk(VisualElement e)
        {
            if (e.style.display.value == DisplayStyle.None) yield break;
            yield return e;
            foreach (var c in e.Children())
                foreach (var d in Walk(c)) yield return d;
        }

        /// <summary>The visible UI of every document, one element a line.</summary>
        public string Render()
        {
            var sb = new StringBuilder();
            foreach (var doc in Resources.FindObjectsOfTypeAll<UIDocument>())
            {
                sb.AppendLine($"== {doc.gameObject.name}");
                Render(sb, doc.rootVisualElement, 1);
            }
            return sb.ToString();
        }

        private static void Render(StringBuilder sb, VisualElement e, int depth)
        {
            if (e.style.display.value == DisplayStyle.None) return;
            var line = e switch
            {
                Button b => $"[{b.text}]" + (b.name != "" ? $" #{b.name}" : ""),
                Label l => l.text != "" ? l.text : null,
                TextField f => $"#{f.name}: [{f.value}]",
                _ => e.name != "" ? $"#{e.name}" : null,
            };
            if (line != null) sb.Append(' ', depth * 2).AppendLine(line);
            foreach (var c in e.Children()) Render(sb, c, line != null ? depth + 1 : depth);
        }

        /// <summary>Destroys every game object, as quitting the game does.</summary>
        public void Dispose()
        {
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(go);
            GameManager.Instance = null;
        }

        public static void Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            using var game = new Game(args.Contains("pt"));
            game.LoadPlugins(AppContext.BaseDirectory);
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string l;
                while ((l = Console.ReadLine()) != null) lines.Add(l);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            game.RunUntil(() => false, 0.5);
            Console.WriteLine(game.Render());
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out var line, 15))
                {
                    Console.WriteLine("> " + line);
                    if (!game.Command(line)) break;
                    Console.WriteLine(game.Render());
                }
                game.Frame();
            }
        }
    }
}
