/*
 * Mirrors each message to the MelonLoader console and to a log file beside the mod's assembly.
 * Init must run first: until then the logger and the file path are both null, so messages are
 * dropped.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using MelonLoader;

namespace PokemonTCGLiveAccessibility.Util
{
    internal static class Log
    {
        // Separate lock object for file writes.
        private static readonly object _fileLock = new object();

        private static MelonLogger.Instance _logger;
        private static string _filePath;

        public static void Init(MelonLogger.Instance logger)
        {
            _logger = logger;
            InitFile();
        }

        /// <summary>
        /// The null-conditional lets calls made before Init go through without throwing.
        /// </summary>
        public static void Info(string msg)  { _logger?.Msg(msg);     WriteFile("INFO ", msg); }
        public static void Warn(string msg)  { _logger?.Warning(msg); WriteFile("WARN ", msg); }
        public static void Error(string msg) { _logger?.Error(msg);   WriteFile("ERROR", msg); }

        // ── file backend ──────────────────────────────────────────────────────

        private static void InitFile()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(Log).Assembly.Location);
                if (string.IsNullOrEmpty(dir)) return;

                _filePath = Path.Combine(dir, "PokemonTCGLiveAccessibility.log");

                // Deleting first means the file holds only the current session.
                if (File.Exists(_filePath))
                    File.Delete(_filePath);

                var sb = new StringBuilder();
                sb.AppendLine($"=== PokemonTCGLiveAccessibility log opened {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                var an = typeof(Log).Assembly.GetName();
                sb.AppendLine($"Assembly: {an.Name} v{an.Version}");

                File.WriteAllText(_filePath, sb.ToString());
            }
            catch (Exception e)
            {
                // Clearing the path turns later WriteFile calls into no-ops.
                _logger?.Warning($"Log: file init failed — {e.Message}");
                _filePath = null;
            }
        }

        private static void WriteFile(string level, string msg)
        {
            if (_filePath == null) return;
            try
            {
                // Serialises appends from concurrent callers; any IO error is swallowed so logging
                // never throws.
                lock (_fileLock)
                {
                    File.AppendAllText(_filePath, $"[{DateTime.Now:HH:mm:ss.fff}] {level} {msg}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
