// Stand-in for the game's run, users and console (RoR2): a run started as the local host travels
// to its first stage and puts each player's body at a spawn point; the save system writes profile
// files; the console runs [ConCommand] methods. Networking beyond the local host is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public struct NetworkUserId
    {
        public uint value;
    }

    public sealed class UserProfile
    {
        public string name, fileName;
        public bool canSave = true, saveRequestPending;
    }

    public sealed class LocalUser
    {
        public UserProfile userProfile;
    }

    public static class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList => users;
        public static event Action<LocalUser> onUserSignIn;

        // The game saves every signed-in user's profile as the application quits.
        static LocalUserManager()
        {
            Application.quitting += () =>
            {
                foreach (LocalUser user in users) PlatformSystems.saveSystem.Save(user.userProfile, true);
            };
        }

        /// <summary>Signs a local user in with the named profile, as the title screen does.</summary>
        public static LocalUser SignIn(string profileName)
        {
            SaveSystem system = PlatformSystems.saveSystem;
            if (!system.loadedUserProfiles.TryGetValue(profileName, out UserProfile profile))
                system.loadedUserProfiles[profileName] = profile = new UserProfile { name = profileName, fileName = profileName + ".xml" };
            system.loggedInProfiles.Add(profile);
            SaveSystem.Changed();
            var user = new LocalUser { userProfile = profile };
            users.Add(user);
            onUserSignIn?.Invoke(user);
            return user;
        }
    }

    public sealed class FileOutput
    {
        public string fileReference;
        public string contents;
    }

    public abstract class SaveSystem
    {
        public static event Action onAvailableUserProfilesChanged;
        public UserProfile userProfile;
        public Dictionary<string, UserProfile> loadedUserProfiles = new Dictionary<string, UserProfile>();
        public List<UserProfile> loggedInProfiles = new List<UserProfile>();

        internal static void Changed() => onAvailableUserProfilesChanged?.Invoke();

        /// <summary>
        /// The blocking argument only passes through the hooks and is otherwise ignored, so the
        /// write always happens at once. Only the profile's name goes into the file, whereas the
        /// game writes the whole profile.
        /// </summary>
        public bool Save(UserProfile profile, bool blocking) =>
            On.RoR2.SaveSystem.Run(this, profile, blocking, (self, p, b) => self.Write(p));

        // A profile reaches the disk as a queued file output.
        private bool Write(UserProfile profile)
        {
            Queue(new FileOutput
            {
                fileReference = Path.Combine(AppContext.BaseDirectory, "UserProfiles", profile.fileName),
                contents = "<UserProfile name=\"" + profile.name + "\" />\n"
            });
            return true;
        }

        protected abstract void Queue(FileOutput output);
    }

    public sealed class SaveSystemSteam : SaveSystem
    {
        protected override void Queue(FileOutput output) => WriteToDisk(output);

        public void WriteToDisk(FileOutput output) => On.RoR2.SaveSystemSteam.Run(this, output, (self, o) =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(o.fileReference));
            File.WriteAllText(o.fileReference, o.contents);
        });
    }

    public static class PlatformSystems
    {
        public static SaveSystem saveSystem { get; } = new SaveSystemSteam();
    }

    public sealed class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList => instances;
        public LocalUser localUser;
        public NetworkUserId id;
        internal CharacterMaster userMaster;

        private void OnEnable() => instances.Add(this);
        private void OnDisable() => instances.Remove(this);

        public CharacterMaster master => userMaster;
        public bool isParticipating => userMaster;
        /// <summary>
        /// This is fixed to true in this stub. In the game it reports whether that user's client
        /// has finished loading the current scene.
        /// </summary>
        public bool serverIsClientLoaded => true;
        /// <summary>
        /// This is always the CommandoBody index in this stub. In the game it follows the survivor
        /// the player has chosen.
        /// </summary>
        public BodyIndex bodyIndexPreference => BodyCatalog.FindBodyIndex("CommandoBody");
    }

    public sealed class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;

        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }

        // Each player's body is put at one of the stage's spawn points.
        private void Start()
        {
            SpawnPoint[] points = FindObjectsOfType<SpawnPoint>();
            int next = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
                if (user.master)
                    user.master.SpawnBody(points.Length > 0 ? points[next++ % points.Length].transform.position : Vector3.zero, Quaternion.identity);
        }
    }

    public sealed class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public SceneCollection startingSceneGroup;
        private bool allowNewParticipants;
        private readonly Dictionary<uint, CharacterMaster> userMasters = new Dictionary<uint, CharacterMaster>();

        /// <summary>Starts a classic run with this process as the local host.</summary>
        public static Run StartLocalRun()
        {
            NetworkServer.active = true;
            GameObject go = Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/ClassicRun/ClassicRun.prefab").WaitForCompletion());
            DontDestroyOnLoad(go);
            return go.GetComponent<Run>();
        }

        private void OnEnable() => instance = this;
        private void OnDisable() { if (instance == this) instance = null; }

        private void Start()
        {
            allowNewParticipants = true;
            uint id = (uint)NetworkUser.readOnlyInstancesList.Count;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.ToArray()) OnUserAdded(user);
            // A local user keeps its network user from one run to the next.
            foreach (LocalUser local in LocalUserManager.readOnlyLocalUsersList)
            {
                if (NetworkUser.readOnlyInstancesList.Any(u => u.localUser == local)) continue;
                var go = new GameObject("NetworkUser");
                DontDestroyOnLoad(go);
                NetworkUser user = go.AddComponent<NetworkUser>();
                user.localUser = local;
                user.isLocalPlayer = true;
                user.id = new NetworkUserId { value = ++id };
                user.netId = new NetworkInstanceId { Value = id };
                OnUserAdded(user);
            }
            allowNewParticipants = false;
            // The first stage is drawn from the starting group by weight.
            var rng = new Xoroshiro128Plus((ulong)DateTime.Now.Ticks);
            SceneCollection.SceneEntry[] entries = startingSceneGroup.sceneEntries.ToArray();
            float pick = rng.RangeFloat(0, entries.Sum(e => e.weight));
            SceneCollection.SceneEntry first = entries.First(e => (pick -= e.weight) <= 0 || e.Equals(entries.Last()));
            AdvanceStage(first.sceneDef);
        }

        public void OnUserAdded(NetworkUser user)
        {
            if (!allowNewParticipants) return;
            GameObject master = Instantiate(AssetCatalog.playerMaster);
            DontDestroyOnLoad(master);
            master.GetComponent<CharacterMaster>().teamIndex = TeamIndex.Player;
            userMasters[user.id.value] = user.userMaster = master.GetComponent<CharacterMaster>();
        }

        public CharacterMaster GetUserMaster(NetworkUserId id) => userMasters.TryGetValue(id.value, out CharacterMaster m) ? m : null;

        public void AdvanceStage(SceneDef nextScene)
        {
            SceneManager.LoadScene(nextScene.cachedName);
            new GameObject("Stage").AddComponent<Stage>().sceneDef = nextScene;
        }
    }

    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeServer = 2, Cheat = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConCommandAttribute : Attribute
    {
        public string commandName, helpText;
        public ConVarFlags flags;
    }

    public struct ConCommandArgs
    {
        public NetworkUser sender;
        public string commandName;
        public List<string> userArgs;
    }

    public sealed class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message) { }
    }

    /// <summary>The game console: a line's first word names a [ConCommand] method of any loaded assembly.</summary>
    public sealed class Console
    {
        public static Console instance { get; } = new Console();

        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            // Words are split on spaces only, and neither recordSubmit nor the command's
            // ConVarFlags are read. Quoted arguments and the cheat and server checks of the game's
            // console do not happen here.
            string[] words = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            // The game and the mods built against it hold the commands.
            string game = typeof(Console).Assembly.GetName().Name;
            MethodInfo command = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name == game || a.GetReferencedAssemblies().Any(r => r.Name == game)).SelectMany(Types)
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<ConCommandAttribute>()?.commandName == words[0]);
            if (command == null)
            {
                Debug.LogError("Command \"" + words[0] + "\" not found.");
                return;
            }
            try
            {
                command.Invoke(null, new object[] { new ConCommandArgs { sender = sender, commandName = words[0], userArgs = words.Skip(1).ToList() } });
            }
            catch (TargetInvocationException e) when (e.InnerException is ConCommandException)
            {
                Debug.LogError(e.InnerException.Message);
            }
        }

        private static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }

    public sealed class CameraRigController : MonoBehaviour { }

    public sealed class SceneCamera : MonoBehaviour
    {
        public static Camera _camera;
        public CameraRigController cameraRigController;
        public Camera camera => GetComponent<Camera>();
    }
}

namespace RoR2.WwiseUtils
{
    public static class SoundbankLoader
    {
        private static int pendingLoads;
    }
}

/// <summary>
/// IsInitialized is fixed to false in this stub, while Wwise's reports true once its sound engine
/// has been initialized.
/// </summary>
public static class AkSoundEngine
{
    // No sound engine runs here.
    public static bool IsInitialized() => false;
}
