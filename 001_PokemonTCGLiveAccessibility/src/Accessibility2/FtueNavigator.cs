/*
 * Exposes the buttons of the first-time-user battle canvas to speech and keyboard navigation. A
 * postfix on FTUEManager.ShowBattleCanvas pushes the single instance onto the ScreenManager, or
 * rebuilds and re-announces when it is already the active target. Postfixes on HideBattleCanvas
 * and UnenergizedPlayFtue remove it. Each rebuild reads the manager's parts through a reflected
 * property getter and hands the visible buttons to a GridNavigator set to vertical movement.
 */
using System.Collections.Generic;
using System.Reflection;
using Accessibility;
using Accessibility.MessageReader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Accessibility2;

internal sealed class FtueNavigator : INamedTarget
{
    private static FtueNavigator? Instance;

    private readonly ScreenManager mod;
    private readonly GridNavigator choices;
    /// <summary>
    /// Resolved once. When it is null, GetParts returns null and the screen reads as closed.
    /// </summary>
    private static readonly MethodInfo? FtuePartsGetter =
        AccessTools.PropertyGetter(typeof(FTUEManager), nameof(FTUEManager.ftueParts));

    public string Name => Loc.FtueScreen;

    public FtueNavigator(ScreenManager mod)
    {
        this.mod = mod;
        choices = new GridNavigator(mod.Speech);
        Instance = this;
    }

    public static void Install(Harmony harmony, ScreenManager mod)
    {
        _ = new FtueNavigator(mod);

        MethodInfo? showMethod = AccessTools.Method(typeof(FTUEManager), nameof(FTUEManager.ShowBattleCanvas));
        if (showMethod is null)
        {
            FileLogger.LogError(Loc.FtuePatchSkipped);
            return;
        }

        harmony.Patch(showMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(FtueNavigator), nameof(CanvasShown_Postfix))));

        // Each hide method is patched on its own, so a missing one is logged and the other still
        // gets the postfix.
        foreach (string hideName in new[] { nameof(FTUEManager.HideBattleCanvas), "UnenergizedPlayFtue" })
        {
            MethodInfo? hideMethod = AccessTools.Method(typeof(FTUEManager), hideName);
            if (hideMethod is null)
            {
                FileLogger.LogError(Loc.FtuePatchSkipped + hideName + Loc.FtuePatchSkippedHint);
                continue;
            }

            harmony.Patch(hideMethod, postfix: new HarmonyMethod(AccessTools.Method(typeof(FtueNavigator), nameof(CanvasHidden_Postfix))));
        }

        FileLogger.Log(Loc.FtuePatchWired);
    }

    private static void CanvasShown_Postfix()
    {
        if (Instance is null)
        {
            return;
        }

        // A canvas that was shown but is not active in the hierarchy counts as closed, so the
        // target is removed instead of pushed.
        if (!Instance.IsOpen)
        {
            Instance.Release();
        }
        else if (Instance.IsActiveHandler)
        {
            Instance.Rebuild();
            Instance.Announce();
        }
        else
        {
            Instance.mod.Push(Instance);
        }
    }

    private static void CanvasHidden_Postfix()
    {
        Instance?.Release();
    }

    private bool IsActiveHandler => ReferenceEquals(mod.Active, this);

    public void Activate()
    {
        Rebuild();
        Announce();
    }

    public void Focus()
    {
        Rebuild();
        choices.MoveVertical(true, true);
    }

    public void Enter()
    {
    }

    public void Exit()
    {
        Announce();
    }

    /// <summary>
    /// Combines the counter text, the battle text and the GridNavigator index through the position
    /// format.
    /// </summary>
    public string GetDescription()
    {
        if (!IsOpen)
        {
            return Loc.ScreenClosed;
        }

        (string? battleCount, string? battleText) = ReadText();
        return string.Format(Loc.FtuePositionFormat, battleCount, battleText, choices.Index);
    }

    /// <summary>
    /// Removes the target once the canvas is no longer active. Otherwise it only resets the
    /// GridNavigator position.
    /// </summary>
    public void Reset()
    {
        if (!IsOpen)
        {
            Release();
            return;
        }

        choices.ResetPosition();
    }

    private void Release()
    {
        mod.Remove(this);
    }

    /// <summary>
    /// Adds the play, skip-this and skip-all buttons in that order, each only when active in the
    /// hierarchy, so the navigator gets 0 to 3 items.
    /// </summary>
    private void Rebuild()
    {
        FTUEManagerParts? parts = GetParts();
        List<Selectable> actions = [];
        if (parts != null)
        {
            if (parts.playButton != null && parts.playButton.gameObject.activeInHierarchy)
            {
                actions.Add(parts.playButton);
            }

            if (parts.skipThisButton != null && parts.skipThisButton.gameObject.activeInHierarchy)
            {
                actions.Add(parts.skipThisButton);
            }

            if (parts.skipAllButton != null && parts.skipAllButton.gameObject.activeInHierarchy)
            {
                actions.Add(parts.skipAllButton);
            }
        }

        choices.SetItems(actions, null);
        choices.UseVerticalNavigation();
        choices.AllowTab = false;
    }

    /// <summary>
    /// Joins the counter and the battle text with the separator when both are non-blank, or else
    /// speaks whichever one is present. When both are blank nothing is spoken, but the navigator
    /// move still runs.
    /// </summary>
    private void Announce()
    {
        (string? battleCount, string? battleText) = ReadText();
        string? spoken = string.IsNullOrWhiteSpace(battleCount)
            ? battleText
            : string.IsNullOrWhiteSpace(battleText) ? battleCount : battleCount + Loc.Separator + battleText;
        if (!string.IsNullOrWhiteSpace(spoken))
        {
            mod.Speech.Speak(spoken, true);
        }

        choices.MoveHorizontal(true, false);
    }

    private (string? BattleCount, string? Text) ReadText()
    {
        FTUEManagerParts? parts = GetParts();
        return (parts?.battleCountText?.CurrentText, parts?.battleText?.CurrentText);
    }

    private bool IsOpen
    {
        get
        {
            GameObject? canvas = GetParts()?.battleCanvas;
            return canvas != null && canvas.activeInHierarchy;
        }
    }

    /// <summary>
    /// Fetches the singleton manager and invokes the property getter on every call, rather than
    /// caching the parts object.
    /// </summary>
    private FTUEManagerParts? GetParts()
    {
        FTUEManager? manager = ManagerSingleton<FTUEManager>.instance;
        if (manager == null || FtuePartsGetter is null)
        {
            return null;
        }

        return FtuePartsGetter.Invoke(manager, null) as FTUEManagerParts;
    }
}
