// Stand-in for KSP2's game state (KSP.Game): only the path the mod reads,
// GameManager.Instance.Game.GlobalGameState.GetGameState().GameState, which the stand-in game sets.
namespace KSP.Game
{
    public enum GameState { Invalid, MainMenu, FlightView }

    public class GameManager
    {
        public static GameManager Instance { get; set; }
        public GameInstance Game { get; } = new GameInstance();
    }

    public class GameInstance
    {
        public GameStateComponent GlobalGameState { get; } = new GameStateComponent();
    }

    public class GameStateComponent
    {
        public GameStateConfiguration Current { get; } = new GameStateConfiguration();
        public GameStateConfiguration GetGameState() => Current;
    }

    public class GameStateConfiguration
    {
        public GameState GameState { get; set; }
    }
}
