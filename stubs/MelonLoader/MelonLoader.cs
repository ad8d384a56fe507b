// Stand-in for MelonLoader's mod API: MelonMod/MelonBase, MelonLogger.Instance and the assembly attributes a loader reads.
using System;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        private MelonLogger.Instance _logger;
        private Harmony _harmony;

        /// <summary>The mod's MelonInfo (read from its assembly), or null when it has none.</summary>
        public MelonInfoAttribute Info => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();

        private string Id => Info?.Name ?? GetType().Name;

        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Id);

        public Harmony HarmonyInstance => _harmony ??= new Harmony(Id);
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public class MelonLogger
    {
        /// <summary>A logger that writes each line to the console, prefixed by the mod's name.</summary>
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }

            public void Msg(string txt) => Write("", txt);
            public void Warning(string txt) => Write("Warning: ", txt);
            public void Error(string txt) => Write("Error: ", txt);

            /// <summary>
            /// Lines go only to the console here, while MelonLoader's logger also writes them to
            /// its log file.
            /// </summary>
            private void Write(string level, string txt) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{_name}] {level}{txt}");
        }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// This stub drops both arguments, while MelonLoader's MelonGameAttribute keeps them as its
        /// Developer and Name properties.
        /// </summary>
        public MelonGameAttribute(string developer = null, string name = null) { }
    }
}
