using BepInEx;
using BepInEx.Logging;
using KSP.Game;
using KSP2MultiplayerRedux.Networking;
using KSP2MultiplayerRedux.UI;
using UnityEngine;

namespace KSP2MultiplayerRedux
{
    /// <summary>
    /// The mod's start. Each part lives on its own GameObject named "...Multiplayer...", so the
    /// main-menu scan skips the mod's own UI documents.
    /// </summary>
    [BepInPlugin("KSP2MultiplayerRedux", "KSP2 Multiplayer Redux", "0.2.7")]
    public class KSP2MultiplayerReduxPlugin : BaseUnityPlugin
    {
        public static KSP2MultiplayerReduxPlugin Instance { get; private set; }
        public new static ManualLogSource Logger { get; private set; }

        /// <summary>The last state read from the game; Invalid until one is read.</summary>
        public static GameState CurrentGameState { get; private set; } = GameState.Invalid;

        public MultiplayerMenu MultiplayerMenu { get; private set; }

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            new GameObject("KSP2Multiplayer.MasterServerClient").AddComponent<MasterServerClient>();
            new GameObject("KSP2Multiplayer.NetworkManager").AddComponent<NetworkManager>();
            new GameObject("KSP2Multiplayer.MainMenuButton").AddComponent<MainMenuMultiplayerButton>();
            MultiplayerMenu = new GameObject("KSP2Multiplayer.Menu").AddComponent<MultiplayerMenu>();
            Logger.LogInfo("[Plugin] KSP2 Multiplayer Redux carregado.");
        }

        private void Update()
        {
            var config = GameManager.Instance?.Game?.GlobalGameState?.GetGameState();
            if (config != null)
                CurrentGameState = config.GameState;
        }
    }
}
