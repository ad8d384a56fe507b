/*
 * Turns the game's tutorial callout balloons into a spoken screen through one static handler
 * instance that two Harmony postfixes reach. The activation postfix records the balloon and pushes
 * the handler onto the ScreenRouter the first time, or only respeaks while it is already pushed.
 * The close postfix pops the handler only when the closing overlay group is that same balloon.
 * While on top, Tick turns key presses into the game's own dismiss call. The balloon's text is
 * read through reflection from a private field.
 */
using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    /// <summary>
    /// FTUE callout balloons with their "Next" button. Hooked at
    /// ProfessorTooltip.ActivateWithText and left on OverlayScreenGroup.OnDeActivate.
    /// While open: a repeated activation respeaks the text;
    /// Enter/Space/Escape/Backspace dismiss.
    /// </summary>
    internal sealed class ProfessorTooltipScreen : IScreenHandler
    {
        /// <summary>
        /// Static patches can only reach the handler through this; both postfixes do nothing until
        /// Install has constructed it.
        /// </summary>
        private static ProfessorTooltipScreen _instance;

        private readonly ScreenRouter _router;
        private ProfessorTooltip _tooltip;
        /// <summary>
        /// True while this handler is on the router's stack, so repeated activations respeak
        /// instead of pushing again.
        /// </summary>
        private bool _active;

        public string Name => "Tooltip";

        public ProfessorTooltipScreen(ScreenRouter router)
        {
            _router = router;
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            // The constructor stores itself in _instance, which is why the result is not kept.
            new ProfessorTooltipScreen(router);
            var act = AccessTools.Method(typeof(ProfessorTooltip), "ActivateWithText");
            // Without the activation hook nothing is patched, the close hook included.
            if (act == null) { Log.Error("ProfessorTooltipScreen: could not resolve ProfessorTooltip.ActivateWithText"); return; }
            harmony.Patch(act, postfix: new HarmonyMethod(AccessTools.Method(typeof(ProfessorTooltipScreen), nameof(Activate_Postfix))));
            var onDe = AccessTools.Method(typeof(OverlayScreenGroup), "OnDeActivate");
            // The close hook is optional; when it cannot be resolved only the activation hook is
            // installed.
            if (onDe != null) harmony.Patch(onDe, postfix: new HarmonyMethod(AccessTools.Method(typeof(ProfessorTooltipScreen), nameof(Deactivate_Postfix))));
            Log.Info("ProfessorTooltipScreen installed");
        }

        private static void Activate_Postfix(ProfessorTooltip __instance)
        {
            if (_instance == null) return;
            _instance._tooltip = __instance;
            if (!_instance._active)
            {
                _instance._active = true;
                _instance._router.Activate(_instance);
            }
            else _instance.AnnounceText();
        }

        private static void Deactivate_Postfix(OverlayScreenGroup __instance)
        {
            if (_instance == null) return;
            // Only the close of the tracked balloon counts; other overlay groups closing are
            // ignored.
            if (_instance._tooltip != (Component)__instance) return;
            if (!_instance._active) return;
            _instance._active = false;
            _instance._router.Deactivate(_instance);
            _instance._tooltip = null;
        }

        public void OnEnter()  { AnnounceText(); }
        public void OnResume() { AnnounceText(); }
        public void OnExit()   { }
        public void RespeakAll() { AnnounceText(); }
        /// <summary>
        /// Includes the spoken text, so the signature changes whenever the balloon shows new text.
        /// </summary>
        public string StateSignature() => _tooltip == null ? "Tooltip|dead" : "Tooltip|" + (ReadText() ?? string.Empty);

        public void Tick()
        {
            // With no balloon left, the handler removes itself from the router instead of reading
            // keys.
            if (_tooltip == null) { _active = false; _router.Deactivate(this); return; }
            // Keys are ignored while the game window is not focused.
            if (!Application.isFocused) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) ||
                Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Escape) ||
                Input.GetKeyDown(KeyCode.Backspace))
            {
                ((HUBGroupController)_tooltip).Deactivate();
            }
        }

        private void AnnounceText()
        {
            var text = ReadText();
            // Blank or missing text says nothing; otherwise it interrupts current speech.
            if (!string.IsNullOrWhiteSpace(text)) _router.Speech.Say(text, true);
        }

        private string ReadText()
        {
            if (_tooltip == null) return null;
            // The field is looked up on each call; a missing field or a non-Component value gives
            // null.
            var f = typeof(ProfessorTooltip).GetField("tooltipText", BindingFlags.Instance | BindingFlags.NonPublic);
            var comp = f?.GetValue(_tooltip) as Component;
            if (comp == null) return null;
            // The text may sit on the field's object itself or on a child.
            var tmp = comp.GetComponent<TMP_Text>() ?? comp.GetComponentInChildren<TMP_Text>();
            return tmp?.text;
        }
    }
}
