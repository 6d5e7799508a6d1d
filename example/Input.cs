/*
 * The player's keys and clicks, as the game's input would deliver them: each line typed (or piped)
 * into the example's console is applied at the start of the next frame. `f7` presses F7 on the
 * keyboard, `click X Y` clicks the left mouse button at screen point X, Y (pixels, origin
 * bottom-left), and on the level select screen `up` and `down` navigate, `start` and `back` press
 * Start and Back, each performed from the keyboard, the local player's device. The level select
 * screen's new title is printed after a move, since nothing is drawn. Any other line is said to be
 * unknown and ignored.
 */
using System;
using System.Globalization;
using Game;
using Menus;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

public static partial class ExampleGame
{
    /// <summary>Applies one typed line as the game's input would.</summary>
    public static void Press(string line)
    {
        var words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var screen = Object.FindObjectOfType<LevelSelect>();
        bool onScreen = screen != null && GameManager.instance.networkVariables.state.Value == GameManager.GameState.LEVEL_SELECT;
        var press = new InputAction.CallbackContext(InputActionPhase.Performed, Keyboard.current,
            new Vector2(0f, words.Length > 0 && words[0] == "up" ? 1f : -1f));
        switch (words.Length > 0 ? words[0] : "")
        {
            case "f7":
                Keyboard.current.f7Key.wasPressedThisFrame = true;
                break;
            case "click" when words.Length == 3 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                                                && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y):
                Mouse.current.position.value = new Vector2(x, y);
                Mouse.current.leftButton.wasPressedThisFrame = true;
                break;
            case "up" or "down" or "start" or "back" when !onScreen:
                Console.WriteLine($"'{line}': not on the level select screen.");
                break;
            case "up" or "down":
                screen.OnPlayerNavigate(press);
                Console.WriteLine($"Level select: {screen.mainLevelTitleLabel.text}");
                break;
            case "start":
                screen.StartGame(press);
                break;
            case "back":
                screen.ReturnToLobby(press);
                break;
            default:
                Console.WriteLine($"Unknown input '{line}': type f7, click X Y, up, down, start or back.");
                break;
        }
    }
}
