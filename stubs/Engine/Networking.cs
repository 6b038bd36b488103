// Stand-in for the engine's networking (UnityEngine.Networking). No server or client is rebuilt:
// the host is a server when the game says so, and objects are destroyed locally.
namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value;
        public override string ToString() => Value.ToString();
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; }
        public static void Destroy(GameObject go) => Object.Destroy(go);
    }

    public class NetworkManager : MonoBehaviour
    {
        private static NetworkManager instance;

        // The game keeps one network manager for the whole process.
        public static NetworkManager singleton
        {
            get
            {
                if (instance) return instance;
                var go = new GameObject("NetworkManager");
                DontDestroyOnLoad(go);
                return instance = go.AddComponent<NetworkManager>();
            }
        }


        public int networkPort { get; set; } = 7777;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
        public bool isLocalPlayer { get; internal set; }
    }

    public sealed class NetworkIdentity : NetworkBehaviour { }
}
