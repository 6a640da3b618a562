using System.Collections.Generic;
using UnityEngine;

namespace KSP2MultiplayerRedux.Networking
{
    /// <summary>The players connected to this session; the master heartbeat counts them.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Instance { get; private set; }
        public List<string> Players { get; } = new List<string>();

        private void Awake() => Instance = this;
    }
}
