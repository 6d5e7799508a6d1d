/*
 * Stand-in for the BepInEx mod loader's plug-in base: the [BepInPlugin] attribute, the folder
 * paths the loader sets, and BaseUnityPlugin, whose constructor makes the plug-in's config file
 * (named after its GUID) and its log source before the subclass's Awake runs.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    /// <summary>Names a plug-in class: GUID, display name and version.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>Unique id; the config file is named GUID + ".cfg".</summary>
        public string GUID { get; }
        /// <summary>Display name, used as the log source.</summary>
        public string Name { get; }
        /// <summary>Version string.</summary>
        public string Version { get; }

        /// <summary>Creates the attribute.</summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    /// <summary>Folders set by whoever loads the plug-in.</summary>
    public static class Paths
    {
        /// <summary>The plugins folder (BepInEx/plugins).</summary>
        public static string PluginPath { get; set; } = "";
        /// <summary>The config folder (BepInEx/config).</summary>
        public static string ConfigPath { get; set; } = "";
    }

    /// <summary>Base class of a plug-in component.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>The plug-in's config file, GUID + ".cfg" under <see cref="Paths.ConfigPath"/>.</summary>
        public ConfigFile Config { get; }
        /// <summary>Log source named after the plug-in.</summary>
        protected ManualLogSource Logger { get; }

        /// <summary>Reads the [BepInPlugin] attribute and makes Config and Logger.</summary>
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", (info?.GUID ?? GetType().FullName) + ".cfg"));
        }
    }
}
