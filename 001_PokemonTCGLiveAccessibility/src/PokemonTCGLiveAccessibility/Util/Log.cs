/*
 * Logs each message to the MelonLoader logger and appends it, with a timestamp and level tag, to a
 * log file beside the mod assembly. Init stores the logger and then creates the file. Until Init
 * runs, both _logger and _filePath are null, so earlier messages reach neither sink. Each InitFile
 * call deletes the file and rewrites it with a header. If that fails, only console output
 * continues.
 */
using System;
using System.IO;
using System.Text;

namespace PokemonTCGLiveAccessibility.Util
{
    // Central logger. Dumps to both MelonLoader's console and a log file
    // next to the mod DLL.
    internal static class Log
    {
        private static MelonLoader.MelonLogger.Instance _logger;
        private static string _filePath;
        /// <summary>
        /// Serializes appends so calls from several threads don't collide on the file.
        /// </summary>
        private static readonly object _fileLock = new object();

        public static void Init(MelonLoader.MelonLogger.Instance logger)
        {
            _logger = logger;
            InitFile();
        }

        public static void Info(string msg)
        {
            _logger?.Msg(msg);
            WriteFile("INFO ", msg);
        }

        public static void Warn(string msg)
        {
            _logger?.Warning(msg);
            WriteFile("WARN ", msg);
        }

        public static void Error(string msg)
        {
            _logger?.Error(msg);
            WriteFile("ERROR", msg);
        }

        private static void InitFile()
        {
            try
            {
                // Lands next to the mod DLL.
                var dir = Path.GetDirectoryName(typeof(Log).Assembly.Location);
                // When the assembly reports no location, _filePath stays null and file logging
                // stays off.
                if (string.IsNullOrEmpty(dir)) return;
                _filePath = Path.Combine(dir, "PokemonTCGLiveAccessibility.log");

                // Fresh every launch.
                if (File.Exists(_filePath)) File.Delete(_filePath);

                var sb = new StringBuilder();
                sb.AppendLine($"=== PokemonTCGLiveAccessibility log opened {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
                var asm = typeof(Log).Assembly.GetName();
                sb.AppendLine($"Assembly: {asm.Name} v{asm.Version}");
                File.WriteAllText(_filePath, sb.ToString());
            }
            catch (Exception ex)
            {
                _logger?.Warning($"Log: file init failed — {ex.Message}");
                // Clearing the path turns WriteFile into a no-op for the rest of the run, even if
                // the path had already been set before the failure.
                _filePath = null;
            }
        }

        private static void WriteFile(string level, string msg)
        {
            if (_filePath == null) return;
            try
            {
                lock (_fileLock)
                {
                    // Example line: "[14:03:07.512] WARN  msg". "INFO " and "WARN " are padded to
                    // the length of "ERROR", so messages line up.
                    File.AppendAllText(_filePath, $"[{DateTime.Now:HH:mm:ss.fff}] {level} {msg}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
