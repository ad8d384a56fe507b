// Shared scene-building helpers for the main mod's tests: the mod is started once per process (ModHarness), and each
// test builds the game's objects the way its scenes hold them, then destroys them.
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using TPCI.Rainier.FTUE;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class MainModTest : IDisposable
{
    private readonly List<GameObject> _roots = new List<GameObject>();

    protected MainModTest()
    {
        ModHarness.Start(typeof(PokemonTCGLiveAccessibility.Mod).Assembly);
        ModHarness.Frame();
        ModHarness.TakeSpoken();
    }

    /// <summary>Destroys every root the test built, runs a frame so polled screens notice, and drops leftover speech.</summary>
    public virtual void Dispose()
    {
        foreach (var r in _roots) if (r != null) UnityEngine.Object.Destroy(r);
        ModHarness.Frames(2);
        ModHarness.TakeSpoken();
    }

    protected GameObject Root(string name)
    {
        var go = new GameObject(name);
        _roots.Add(go);
        return go;
    }

    protected static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    protected static T Add<T>(GameObject parent, string name) where T : Component => Child(parent, name).AddComponent<T>();

    protected static TMP_Text Text(GameObject parent, string name, string text)
    {
        var t = Add<TextMeshProUGUI>(parent, name);
        t.text = text;
        return t;
    }

    /// <summary>A button labelled by a child text, with an optional click action.</summary>
    protected static Button Button(GameObject parent, string name, string label = null, Action onClick = null)
    {
        var b = Add<Button>(parent, name);
        if (label != null) Text(b.gameObject, "Text", label);
        if (onClick != null) b.onClick.AddListener(() => onClick());
        return b;
    }

    /// <summary>Sets a field by name through the base chain, as Unity's serializer fills private fields.</summary>
    protected static void Set(object obj, string field, object value)
    {
        for (var t = obj.GetType(); t != null; t = t.BaseType)
        {
            var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) { f.SetValue(f.IsStatic ? null : obj, value); return; }
        }
        throw new MissingFieldException(obj.GetType().Name, field);
    }

    protected static List<string> Spoken() => ModHarness.TakeSpoken();

    protected static string SpokenText() => string.Join(" | ", ModHarness.TakeSpoken());

    protected static void Frame(params KeyCode[] keys) => ModHarness.Frame(keys);

    /// <summary>Starts the tutorial with one control spotlighted; EndTutorial stops it and clears the spotlight, as the game does.</summary>
    protected MenuButtonController Spotlight(Selectable target)
    {
        var ftue = Root("Ftue").AddComponent<FTUEManager>();
        ftue.GuidedBehaviorSet = new GuidedBehaviorSet { RunningStrategy = new GuidedBehaviorRunningStrategy { IsRunning = true } };
        FTUEManager.instance = ftue;
        var spotlight = ftue.gameObject.AddComponent<MenuButtonController>();
        spotlight.previousElement = new PreviousElementData { elements = new List<Selectable> { target } };
        return spotlight;
    }

    protected static void EndTutorial(MenuButtonController spotlight)
    {
        FTUEManager.instance.GuidedBehaviorSet.RunningStrategy.IsRunning = false;
        spotlight.Unfocus();
        FTUEManager.instance = null;
    }
}
