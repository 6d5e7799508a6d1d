/*
 * Stand-in for the racing game's menus (namespaces Menus, Menus.UI and UI.UnlockableContentGrid):
 * the main menu's host button, the in-game menu's screen transition, the level select screen with
 * one card per stock level plus Random, the lobby rows and the car customisation selector (open in
 * the lobby), and two tiny UI pieces (a text label and a tinted image). Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game;
using Game.Levels;
using Menus.UI;
using Sounds;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Menus
{
    /// <summary>The title screen.</summary>
    public class MainMenu : MonoBehaviour
    {
        /// <summary>Hosts a local game.</summary>
        public static void HostLocalGame() => NetworkManager.Singleton.StartHost();
    }

    /// <summary>The in-game menu; runs screen transitions.</summary>
    public class InGameMenu
    {
        /// <summary>True from StartTransition until its exit action runs.</summary>
        public bool IsTransitioning { get; private set; }

        /// <summary>Starts a transition and calls onCovered at once with the action that ends it.</summary>
        public void StartTransition(Action<Action> onCovered, LevelEnvironmentBiome biome, Color color,
            float fadeInTime, float holdTime, float fadeOutTime)
        {
            IsTransitioning = true;
            onCovered(() => IsTransitioning = false);
        }
    }

    /// <summary>The level select screen.</summary>
    public class LevelSelect : MonoBehaviour
    {
        private List<LevelSelectElement> _levelElements = new List<LevelSelectElement>();
        private int _randomLevelIndex = -1;
        private int _currentSelectedLevel;
        private Level _level;

        /// <summary>Shows the selected level's name.</summary>
        public TextLabel mainLevelTitleLabel;
        /// <summary>Badge shown on locked levels.</summary>
        public TextLabel isLockedLevelLabel;
        /// <summary>The level preview.</summary>
        public ImageGraphic meshLevelPreviewImage;
        /// <summary>The preview's normal tint.</summary>
        public Color defaultPreviewColor = Color.white;
        /// <summary>Template of a level card.</summary>
        public LevelSelectElement levelSelectElementPrefab;
        /// <summary>Parent of the cards.</summary>
        public Transform levelElementContainer;
        /// <summary>Sound played when the selection changes.</summary>
        public SfxCollection levelSelectUpdateSfxCollection;

        /// <summary>Makes a card per stock level, then the Random card (if any), and selects the first.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildUI()
        {
            foreach (var element in _levelElements) Destroy(element.gameObject);
            _levelElements.Clear();
            foreach (var level in LevelManager.instance.levels) AddElement(level);
            _randomLevelIndex = LevelManager.instance.randomLevel != null ? _levelElements.Count : -1;
            if (_randomLevelIndex >= 0) AddElement(LevelManager.instance.randomLevel);
            SelectLevel(0);
        }

        private void AddElement(Level level)
        {
            var element = Instantiate(levelSelectElementPrefab.gameObject, levelElementContainer).GetComponent<LevelSelectElement>();
            element.Init(level, this, null, _levelElements.Count == 0);
            _levelElements.Add(element);
        }

        /// <summary>Selects card index and shows it.</summary>
        public void SelectLevel(int index)
        {
            _currentSelectedLevel = index;
            UpdateSelectedLevel();
        }

        /// <summary>Takes the selected card's level and writes its name into the title.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSelectedLevel()
        {
            _level = _levelElements[_currentSelectedLevel].level;
            if (mainLevelTitleLabel != null) mainLevelTitleLabel.text = _level != null ? _level.name : "";
        }

        /// <summary>Down selects the next card, up the previous one, stopping at the ends.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPlayerNavigate(InputAction.CallbackContext ctx)
        {
            float y = ctx.ReadValue<Vector2>().y;
            if (y != 0f) SelectLevel(Mathf.Clamp(_currentSelectedLevel + (y < 0f ? 1 : -1), 0, _levelElements.Count - 1));
        }

        /// <summary>Goes back to the lobby when performed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnToLobby(InputAction.CallbackContext ctx)
        {
            if (ctx.performed) Game.SceneManager.GoToLobby();
        }

        /// <summary>Selects the shown level and starts the game when performed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame(InputAction.CallbackContext ctx)
        {
            if (!ctx.performed || _level == null) return;
            GameManager.SelectLevel(_level);
            GameManager.StartGame();
        }
    }

    /// <summary>One level card on the level select screen.</summary>
    public class LevelSelectElement : MonoBehaviour
    {
        /// <summary>The card's level.</summary>
        public Level level;

        /// <summary>Sets the card's level.</summary>
        public void Init(Level level, LevelSelect levelSelect, Texture2D thumbnailOverride, bool selected) => this.level = level;
    }
}

namespace Menus.UI
{
    /// <summary>A text label.</summary>
    public class TextLabel : MonoBehaviour
    {
        /// <summary>The shown text.</summary>
        public string text { get; set; }
    }

    /// <summary>A tinted image.</summary>
    public class ImageGraphic : MonoBehaviour
    {
        /// <summary>The tint.</summary>
        public Color color { get; set; } = Color.white;
    }

    /// <summary>A player's row in the lobby, with a preview of the car.</summary>
    public class PlayerInLobby : MonoBehaviour
    {
#pragma warning disable CS0414 // read through reflection
        private Player.PlayerData _player;
#pragma warning restore CS0414

        /// <summary>Puts the player in this row.</summary>
        public void SetPlayer(Player.PlayerData player) => _player = player;

        /// <summary>Renderer of the preview car.</summary>
        public Renderer carRenderer;
        /// <summary>The preview car's body.</summary>
        public GameObject carBody;
        /// <summary>The car customisation selector of this row.</summary>
        public global::UI.UnlockableContentGrid.UnlockablePlayerCustomizationSelector customizationSelector;
    }
}

namespace UI.UnlockableContentGrid
{
    /// <summary>Lets a player pick car customisations; open while the game is in the lobby.</summary>
    public class UnlockablePlayerCustomizationSelector : MonoBehaviour
    {
        /// <summary>Root of the selector's UI; active while it is open.</summary>
        public GameObject rootContainer;

        private void Update()
        {
            if (rootContainer != null)
                rootContainer.SetActive(Game.GameManager.instance != null &&
                                        Game.GameManager.instance.networkVariables.state.Value == Game.GameManager.GameState.LOBBY);
        }
    }
}
