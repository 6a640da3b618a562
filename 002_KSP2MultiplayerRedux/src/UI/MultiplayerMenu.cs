/*
 * Builds a hidden UI Toolkit window on its own UIDocument in Awake, and shows it when IsWindowOpen
 * is set to true. The window reads the singleton MasterServerClient. Opening the window or
 * pressing Atualizar asks the client to fetch, then redraws the public list from the client's
 * IsFetching, LastError and LastList. The client's list and register-status events redraw the list
 * again when they are raised. Saved servers come from a ServerListStore that the menu creates, and
 * each saved row's buttons change the store and then redraw that section.
 */
using System.Linq;
using KSP2MultiplayerRedux.Networking;
using UnityEngine;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

namespace KSP2MultiplayerRedux.UI
{
    /// <summary>
    /// The Multiplayer window: the Master tab (public list, Atualizar), this server's listing with
    /// its public IP, and the saved favourite and recent servers.
    /// </summary>
    public class MultiplayerMenu : MonoBehaviour
    {
        public static MultiplayerMenu Instance { get; private set; }

        private ServerListStore _store;
        private VisualElement _window;
        private VisualElement _list;
        private VisualElement _saved;
        private Label _masterStatus;
        private Label _registerStatus;
        private Label _publicIpShown;
        private TextField _portField;
        private TextField _ipField;
        private bool _open;

        public bool IsWindowOpen
        {
            get => _open;
            set
            {
                // Setting the same value again does nothing, so reopening an open window neither
                // refetches nor rebuilds.
                if (_open == value) return;
                _open = value;
                _window.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
                // Closing only hides the window. Opening redraws the saved servers, asks for a new
                // list and redraws the list at once, so the status line shows the loading text
                // while the client reports IsFetching.
                if (!value) return;
                RebuildSaved();
                MasterServerClient.Instance?.FetchList();
                RebuildList();
            }
        }

        private void Awake()
        {
            Instance = this;
            _store = new ServerListStore();
            var doc = gameObject.AddComponent<UIDocument>();
            // A sortingOrder of 60 draws this document over documents with a lower sorting order
            // that share these panel settings.
            doc.panelSettings = UitkForKsp2.Configuration.PanelSettings;
            doc.sortingOrder = 60f;

            _window = new VisualElement { name = "KSP2MP-Window" };
            _window.style.position = Position.Absolute;
            _window.style.left = 420f;
            _window.style.top = 80f;
            _window.style.width = 560f;
            _window.style.backgroundColor = new Color(0.08f, 0.09f, 0.11f, 0.95f);
            // Starts hidden; the IsWindowOpen setter is the one place that shows it again.
            _window.style.display = DisplayStyle.None;
            doc.rootVisualElement.Add(_window);

            _window.Add(Title("MULTIPLAYER"));
            _window.Add(new Button(() => IsWindowOpen = false) { name = "KSP2MP-Close", text = "Fechar" });

            _window.Add(Title("Master"));
            _window.Add(new Button(() => { MasterServerClient.Instance?.FetchList(); RebuildList(); })
                { name = "KSP2MP-Refresh", text = "Atualizar" });
            _window.Add(_masterStatus = new Label { name = "KSP2MP-MasterStatus" });
            _window.Add(_list = new VisualElement { name = "KSP2MP-List" });

            _window.Add(Title("Este servidor"));
            _window.Add(new Label { text = "Porta" });
            _window.Add(_portField = new TextField { name = "KSP2MP-Port", value = "7777" });
            _window.Add(new Label { text = "IP público (home/external IP or DNS)" });
            _window.Add(_ipField = new TextField { name = "KSP2MP-PublicIp" });
            _window.Add(new Button(Advertise) { name = "KSP2MP-Advertise", text = "Listar no Master" });
            _window.Add(new Button(() => MasterServerClient.Instance?.StopAdvertising())
                { name = "KSP2MP-StopAdvertise", text = "Parar de listar" });
            _window.Add(_registerStatus = new Label { name = "KSP2MP-RegisterStatus" });
            _window.Add(_publicIpShown = new Label { name = "KSP2MP-PublicIpShown" });

            _window.Add(Title("Servidores guardados"));
            _window.Add(_saved = new VisualElement { name = "KSP2MP-Saved" });

            // The events are hooked only if a client exists when this Awake runs, which is why the
            // plugin adds the client's GameObject before this one. Without a client, the list is
            // redrawn only when the window opens or Atualizar is pressed.
            var client = MasterServerClient.Instance;
            if (client != null)
            {
                client.OnListUpdated += RebuildList;
                client.OnRegisterStatus += OnRegisterStatus;
            }
        }

        private void OnDestroy()
        {
            var client = MasterServerClient.Instance;
            if (client != null)
            {
                client.OnListUpdated -= RebuildList;
                client.OnRegisterStatus -= OnRegisterStatus;
            }
            // Cleared only when this is still the registered instance, so a newer menu's Instance
            // is not wiped when an older one is destroyed.
            if (Instance == this) Instance = null;
        }

        private static Label Title(string text)
        {
            var label = new Label { text = text };
            label.style.fontSize = 22f;
            label.style.marginTop = 8f;
            return label;
        }

        private void Advertise()
        {
            // Text that is not a whole number, such as "77a" or an empty field, leaves port at 0,
            // and 0 is passed on as it is.
            int.TryParse(_portField.value, out var port);
            MasterServerClient.Instance?.StartAdvertising(port, null, 1, _ipField.value);
        }

        private void OnRegisterStatus(string status)
        {
            _registerStatus.text = status;
            // With no client the appended IP is null, and string concatenation turns that into
            // nothing, leaving just the prefix.
            _publicIpShown.text = "IP público (os jogadores ligam-se aqui): " + MasterServerClient.Instance?.LastPublicIp;
        }

        private void RebuildList()
        {
            var client = MasterServerClient.Instance;
            if (client == null) return;
            // The loading text wins over an error, and an error wins over the count. With no fetch
            // running, no error and three servers, this reads "3 servidor(es) no Master."
            _masterStatus.text = client.IsFetching ? "A carregar lista do Master..."
                : client.LastError ?? $"{client.LastList.Count} servidor(es) no Master.";
            _list.Clear();
            // Sample servers appear only when the real list is empty and UseMockServers is on,
            // while the status line above still counts the real list.
            var servers = client.LastList.Count == 0 && ServerListStore.UseMockServers
                ? ServerListStore.GetMockServers()
                : client.LastList.ToList();
            foreach (var s in servers)
            {
                var text = $"{s.Name}  {s.Ip}:{s.Port}  {s.Players}/{s.MaxPlayers}  v{s.Version}"
                           + (s.Password ? "  [senha]" : "")
                           + (s.ProtocolMatch ? "" : "  [protocolo incompatível]")
                           + (s.PingMs >= 0 ? $"  {s.PingMs} ms" : "");
                _list.Add(new Label { text = text });
                // Each lambda captures its own s, because a foreach variable is new in each pass.
                // After saving, the saved section is redrawn so the entry shows at once.
                _list.Add(new Button(() => { _store.AddOrUpdate(s.Name, s.Ip, s.Port, favorite: true); RebuildSaved(); })
                    { name = $"KSP2MP-Fav-{s.Ip}:{s.Port}", text = "Guardar favorito" });
            }
        }

        private void RebuildSaved()
        {
            _saved.Clear();
            // When the store is empty, this message is added and the loop below adds nothing.
            if (_store.Entries.Count == 0)
                _saved.Add(new Label { text = "Nenhum servidor guardado." });
            // Ordering by a bool descending puts favourites first, and LINQ ordering is stable, so
            // each group keeps the store's order. ToList fixes the rows before any button can
            // change the store.
            foreach (var e in _store.Entries.OrderByDescending(e => e.Favorite).ToList())
            {
                var key = $"{e.Ip}:{e.Port}";
                _saved.Add(new Label { text = (e.Favorite ? "★ " : "") + $"{e.Name}  {key}" });
                _saved.Add(new Button(() => { _store.ToggleFavorite(e.Ip, e.Port); RebuildSaved(); })
                    { name = "KSP2MP-Toggle-" + key, text = e.Favorite ? "Tirar dos favoritos" : "Favorito" });
                _saved.Add(new Button(() => { _store.Remove(e.Ip, e.Port); RebuildSaved(); })
                    { name = "KSP2MP-Remove-" + key, text = "Remover" });
            }
        }
    }
}
