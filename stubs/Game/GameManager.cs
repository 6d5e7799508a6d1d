/*
 * Stand-in for the racing game's core managers (namespaces Game and Game.GameMode): GameManager
 * with its selected level, game state, game rules and in-game menu transition, and PlayerManager
 * with the player list. Each manager sets its static instance in Awake.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game.Levels;
using Menus;
using Player;
using Unity.Netcode;
using UnityEngine;

namespace Game
{
    /// <summary>Holds the game's flow: selected level, state, rules and the menu.</summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>The phases a session goes through.</summary>
        public enum GameState
        {
            /// <summary>In the lobby.</summary>
            LOBBY,
            /// <summary>On the level select screen.</summary>
            LEVEL_SELECT,
            /// <summary>Counting down before a race.</summary>
            COUNTDOWN,
        }

        /// <summary>The live manager, set in Awake.</summary>
        public static GameManager instance;
        /// <summary>The mode set by <see cref="SetGameMode"/>.</summary>
        public static GameMode.GameMode.GameModeType gameMode;

        /// <summary>The level the next start loads.</summary>
        public Level selectedLevel;
        /// <summary>The in-game menu, which runs screen transitions.</summary>
        public InGameMenu inGameMenu = new InGameMenu();
        /// <summary>The replicated state and rules.</summary>
        public GameNetworkVariables networkVariables = new GameNetworkVariables();

        /// <summary>The players of <see cref="PlayerManager"/>, or none.</summary>
        public static List<PlayerData> Players => PlayerManager.instance?.players ?? new List<PlayerData>();

        private void Awake() => instance = this;

        /// <summary>Sets the level the next start loads.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SelectLevel(Level level) => instance.selectedLevel = level;

        /// <summary>Starts the selected level through <see cref="SceneManager.StartLevel"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartGame() => SceneManager.StartLevel(instance.selectedLevel);

        /// <summary>Stores the game mode.</summary>
        public static void SetGameMode(GameMode.GameMode.GameModeType mode) => gameMode = mode;

        /// <summary>Writes the state into <see cref="GameNetworkVariables.state"/>.</summary>
        public void SetState(GameState state) => networkVariables.state.Value = state;
    }

    /// <summary>The game's replicated variables.</summary>
    public class GameNetworkVariables
    {
        /// <summary>The current game state.</summary>
        public NetworkVariable<GameManager.GameState> state = new NetworkVariable<GameManager.GameState>();
        /// <summary>The rules of the current game.</summary>
        public NetworkVariable<GameRules> currentGameRules = new NetworkVariable<GameRules>();

        /// <summary>Replaces the current rules.</summary>
        public void SetRules(GameRules rules) => currentGameRules.Value = rules;
    }

    /// <summary>The rules of a game.</summary>
    public struct GameRules
    {
        /// <summary>Racing time limit in seconds.</summary>
        public ulong racingTimerSec;
    }

    /// <summary>Keeps the list of players in the session.</summary>
    public class PlayerManager : MonoBehaviour
    {
        /// <summary>The live manager, set in Awake.</summary>
        public static PlayerManager instance;
        /// <summary>Every player, local and remote.</summary>
        public List<PlayerData> players = new List<PlayerData>();

        private void Awake() => instance = this;
    }
}

namespace Game.GameMode
{
    /// <summary>A game mode.</summary>
    public class GameMode
    {
        /// <summary>The kinds of game mode.</summary>
        public enum GameModeType
        {
            /// <summary>The classic single race.</summary>
            single,
        }
    }
}
