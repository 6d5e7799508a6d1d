/*
 * Stand-in for BepInEx's logging: a named log source that writes each message to standard output
 * as one flushed line, "[Level  :Source] message".
 */
using System;

namespace BepInEx.Logging
{
    /// <summary>A named source of log lines.</summary>
    public sealed class ManualLogSource
    {
        private static readonly object Gate = new object();
        private readonly string _name;

        /// <summary>Creates a source with the given name.</summary>
        public ManualLogSource(string sourceName) => _name = sourceName;

        /// <summary>Logs at Info level.</summary>
        public void LogInfo(object data) => Write("Info", data);
        /// <summary>Logs at Warning level.</summary>
        public void LogWarning(object data) => Write("Warning", data);
        /// <summary>Logs at Error level.</summary>
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{_name}] {data}";
            lock (Gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
