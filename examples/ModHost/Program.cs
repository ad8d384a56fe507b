// ModHost <path-to-mod.dll>: the loader's part. Creates the mod its [MelonInfo] names, then runs one frame per line read
// from stdin (a KeyCode name, several joined by '+' with the last one pressed and the others held, or empty for no key).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: ModHost <path-to-mod.dll>");
    return 2;
}
string path = Path.GetFullPath(args[0]);
// LoadFrom also resolves the mod's own references (the game's assembly and so on) from the mod's folder.
var asm = Assembly.LoadFrom(path);
// Native libraries (prism, user32) are found next to the host's executable, as the game's are next to the game's.
NativeLibrary.SetDllImportResolver(asm, (name, _, _) =>
    NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, $"lib{name}.so"), out var handle) ? handle : IntPtr.Zero);
var info = asm.GetCustomAttribute<MelonInfoAttribute>();
if (info == null)
{
    Console.Error.WriteLine($"{path} has no [MelonInfo]");
    return 1;
}
Console.WriteLine($"Loading {info.Name} v{info.Version} by {info.Author}");
new GameObject("EventSystem").AddComponent<EventSystem>();
var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
mod.OnInitializeMelon();
for (string line; (line = Console.ReadLine()) != null;)
{
    var keys = line.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(k => Enum.TryParse(k, true, out KeyCode c) ? c : Unknown(k)).Where(c => c != KeyCode.None).ToArray();
    Input.SetFrameKeys(keys.TakeLast(1), keys);
    mod.OnUpdate();
    MonoBehaviour.RunCoroutines();
    Time.Step();
}
mod.OnApplicationQuit();
return 0;

static KeyCode Unknown(string name)
{
    Console.Error.WriteLine($"unknown key: {name}");
    return KeyCode.None;
}
