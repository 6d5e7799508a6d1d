/*
 * Packs a Gauntlet start into the one string that the stock StartLevelClientRpc carries in place
 * of a level name, and unpacks it on every peer. The string is a fixed prefix, the host's plug-in
 * version and the map names, each piece percent-escaped and joined by '|', so names with spaces
 * and punctuation survive and no ordinary level name can be mistaken for a payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SlipSkidGauntlet.Networking
{
    /// <summary>
    /// Encodes and decodes the Gauntlet payload sent as a level name.
    /// </summary>
    public static class GauntletPayload
    {
        private const string Prefix = "SlipSkidGauntlet:Gauntlet";
        private const char Separator = '|';

        /// <summary>
        /// Returns the payload for the given version and ordered map names.
        /// </summary>
        public static string Encode(string version, List<string> mapNames)
        {
            var parts = new[] { version }.Concat(mapNames).Select(Uri.EscapeDataString);
            return Prefix + Separator + string.Join(Separator.ToString(), parts);
        }

        /// <summary>
        /// Gives back the version and map names of a payload; false for any other text, such as an
        /// ordinary level name.
        /// </summary>
        public static bool TryDecode(string text, out string version, out List<string> mapNames)
        {
            version = null;
            mapNames = null;
            if (text == null || !text.StartsWith(Prefix + Separator, StringComparison.Ordinal))
            {
                return false;
            }

            string[] parts = text.Split(Separator);
            version = Uri.UnescapeDataString(parts[1]);
            mapNames = parts.Skip(2).Select(Uri.UnescapeDataString).ToList();
            return true;
        }
    }
}
