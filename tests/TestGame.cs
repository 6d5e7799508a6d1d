/*
 * Shared set-up of the tests. They run one at a time in one collection, since the plug-in and the
 * stand-ins keep static state. TestGame.Start gives each test a fresh engine and game folder, with
 * the plug-in loaded and the game created through example/'s own methods, and captures the log.
 */
using System;
using System.IO;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly, DisableTestParallelization = true)]

namespace SlipSkidGauntlet.Tests
{
    /// <summary>
    /// The game around the plug-in, fresh for each test.
    /// </summary>
    internal static class TestGame
    {
        public static string Folder { get; private set; }
        /// <summary>The game's NetworkManager, when Start made the game.</summary>
        public static NetworkManager Net { get; private set; }
        private static StringWriter _log = new StringWriter();

        /// <summary>Everything logged since Start.</summary>
        public static string Log => _log.ToString();

        /// <summary>
        /// Takes the last test's patches off (the plug-in patches on every load), resets the engine
        /// and loads the plug-in into a new game folder as example/ does; with game, also makes the
        /// game's managers, the local player and its car.
        /// </summary>
        public static Plugin Start(bool game = true)
        {
            new Harmony(PluginInfo.PLUGIN_GUID).UnpatchAll(PluginInfo.PLUGIN_GUID);
            EngineLoop.Reset();
            Console.SetOut(_log = new StringWriter());
            Folder = Path.Combine(Path.GetTempPath(), "ssg-test-" + Guid.NewGuid().ToString("N"));
            var plugin = ExampleGame.LoadPlugin(Folder);
            Net = game ? ExampleGame.CreateGame() : null;
            return plugin;
        }

        /// <summary>Appends a line to the dev command file and runs the 31 frames in which it is read.</summary>
        public static void DevCommand(string line)
        {
            File.AppendAllText(Path.Combine(Folder, "BepInEx", "plugins", PluginInfo.PLUGIN_NAME, "devcmd.txt"), line + "\n");
            Frames(31);
        }

        /// <summary>Runs n engine frames of dt seconds.</summary>
        public static void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++)
            {
                EngineLoop.Frame(dt);
            }
        }
    }
}
