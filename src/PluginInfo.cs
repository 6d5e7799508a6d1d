/*
 * The plug-in's identity: the GUID the mod loader and the config file are keyed by, the name that
 * every log line prints in brackets, and the version that the handshake and the Gauntlet payload
 * compare between players.
 */
namespace SlipSkidGauntlet
{
    /// <summary>
    /// Constants that name and version the plug-in.
    /// </summary>
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "slipskid.gauntlet";
        public const string PLUGIN_NAME = "SlipSkidGauntlet";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
