// Starts a mod once per test process the way examples/ModHost does, runs frames, and reads back what prism spoke.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;

public static class ModHarness
{
    private static readonly StringWriter ConsoleOut = new StringWriter();
    private static int _spokenRead;

    public static MelonMod Mod { get; private set; }

    /// <summary>The file libprism writes each line to (PRISM_SPEECH_LOG).</summary>
    public static string SpeechLogPath { get; private set; }

    /// <summary>Everything the mod logged to the console (MelonLogger) since it started.</summary>
    public static string LogText { get { lock (ConsoleOut) return ConsoleOut.ToString(); } }

    /// <summary>All lines prism has written since the start, "[prism] " prefix included.</summary>
    public static string[] SpokenLog => File.Exists(SpeechLogPath) ? File.ReadAllLines(SpeechLogPath) : new string[0];

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnv(string name, string value, int overwrite);

    /// <summary>Creates the type the assembly's [MelonInfo] names and calls OnInitializeMelon, once per process.</summary>
    public static MelonMod Start(Assembly modAssembly)
    {
        if (Mod != null) return Mod;
        SpeechLogPath = Path.Combine(Path.GetTempPath(), $"prism-speech-{Environment.ProcessId}.log");
        File.WriteAllText(SpeechLogPath, "");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => File.Delete(SpeechLogPath);
        // libprism reads the native environment, which Environment.SetEnvironmentVariable does not change on Unix.
        Environment.SetEnvironmentVariable("PRISM_SPEECH_LOG", SpeechLogPath);
        SetNativeEnv("PRISM_SPEECH_LOG", SpeechLogPath, 1);
        Console.SetOut(TextWriter.Synchronized(ConsoleOut));
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var info = modAssembly.GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        return Mod;
    }

    /// <summary>One frame with the given keys pressed, as ModHost runs it.</summary>
    public static void Frame(params KeyCode[] down) => Run(down, null);

    /// <summary>One frame with <paramref name="held"/> held down (e.g. LeftShift) and <paramref name="down"/> pressed.</summary>
    public static void FrameHolding(KeyCode held, params KeyCode[] down) => Run(down, new[] { held });

    private static void Run(KeyCode[] down, KeyCode[] held)
    {
        Input.SetFrameKeys(down, held);
        Mod.OnUpdate();
        MonoBehaviour.RunCoroutines();
        Time.Step();
    }

    public static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

    /// <summary>Lines spoken since the last call, "[prism] " stripped: "speak: text" (interrupting), "queue: text" or "stop".</summary>
    public static List<string> TakeSpoken()
    {
        var lines = SpokenLog;
        var taken = lines.Skip(_spokenRead).Select(l => l.StartsWith("[prism] ") ? l.Substring(8) : l).ToList();
        _spokenRead = lines.Length;
        return taken;
    }
}
