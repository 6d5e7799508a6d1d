/*
 * Stand-in for the racing game's scene manager (Game.SceneManager, not Unity's) and its
 * networking helper. StartLevel sends the level's name through StartLevelClientRpc, which the
 * host also sends to every connected client as the named message "Game.StartLevelClientRpc";
 * each peer then runs LoadLevel, which loads the level's scene with Unity's SceneManager. The
 * message's handler is registered as each networking session starts, before anything can arrive.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Game.Levels;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game
{
    /// <summary>Moves the game between lobby, level select and levels.</summary>
    public class SceneManager : MonoBehaviour
    {
        /// <summary>Name of the named message that carries StartLevelClientRpc to clients.</summary>
        public const string StartLevelMessage = "Game.StartLevelClientRpc";

        /// <summary>The live manager, set in Awake.</summary>
        public static SceneManager instance;

        /// <summary>Sets the instance and registers the RPC's message handler as each networking session starts.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            instance = this;
            var nm = NetworkManager.Singleton;
            if (nm == null) return;
            nm.OnClientStarted += () => nm.CustomMessagingManager.RegisterNamedMessageHandler(StartLevelMessage, (sender, reader) =>
            {
                reader.ReadValueSafe(out string levelName);
                LoadLevel(levelName);
            });
        }

        /// <summary>Starts a level on every peer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartLevel(Level selectedLevel) => instance.StartLevelClientRpc(selectedLevel.name);

        /// <summary>Loads the level here and, on the host, on every connected client.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartLevelClientRpc(string levelName)
        {
            var nm = NetworkManager.Singleton;
            if (nm != null && nm.IsServer)
            {
                using var writer = new FastBufferWriter(8 + levelName.Length * 2, Allocator.Temp);
                writer.WriteValueSafe(levelName);
                foreach (var id in nm.ConnectedClientsIds.Where(id => id != nm.LocalClientId))
                    nm.CustomMessagingManager.SendNamedMessage(StartLevelMessage, id, writer);
            }
            LoadLevel(levelName);
        }

        /// <summary>Loads the named level's scene (an unknown name is loaded as a scene name).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(string selectedLevelName)
        {
            var level = LevelManager.instance?.levels?.FirstOrDefault(l => l != null && l.name == selectedLevelName);
            UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(level != null ? level.sceneName : selectedLevelName, LoadSceneMode.Single);
        }

        /// <summary>Returns to the lobby: sets the LOBBY state.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GoToLobby() => GameManager.instance?.SetState(GameManager.GameState.LOBBY);

        /// <summary>Opens level select: sets the LEVEL_SELECT state and builds the screen's cards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GoToLevelSelect()
        {
            GameManager.instance?.SetState(GameManager.GameState.LEVEL_SELECT);
            FindObjectOfType<Menus.LevelSelect>()?.BuildUI();
        }
    }
}

namespace Utils.Networking
{
    /// <summary>Shows connection notifications; the stand-in only has its Start.</summary>
    public class ConnectionNotificationManager : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
        }
    }
}
