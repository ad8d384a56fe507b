using System.Reflection;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Navigation;
using PokemonTCGLiveAccessibility.Util;
using TPCI.Shared.Singletons;
using UnityEngine;
using UnityEngine.UI;

namespace PokemonTCGLiveAccessibility.Screens
{
    // DialogueScreen
    // the tutorial / FTUE dialogue box: Tommy's line plus coaching tooltips
    // ("Put Snorlax in play", "Draw 7 cards", "Attack to win").
    //
    // Hooked at the manager rather than polled: a Harmony postfix cannot lag a frame
    // behind the UI it observes.
    // SetSpeaker runs once per line of dialogue; HideDialogue when it is dismissed.
    //
    // The postfix is a notification, not a parser. The line itself is read from
    // DialogueManager.currentText.
    internal sealed class DialogueScreen : IScreenHandler
    {
        /// <summary>
        /// The handler that last installed. The static postfixes reach the router through it and do
        /// nothing while it is null.
        /// </summary>
        private static DialogueScreen _instance;
        private readonly ScreenRouter _router;

        private static DialogueManager Manager
        {
            get { return ManagerSingleton<DialogueManager>.instance; }
        }

        // Open while the manager holds a current dialogue.
        private static bool IsOpen
        {
            get
            {
                var m = Manager;
                // Reflection on currentDialogue can resolve to null. The null-conditional then
                // makes IsOpen false instead of throwing.
                return m != null && CurrentDialogueField?.GetValue(m) != null;
            }
        }

        private bool IsActiveHandler
        {
            get { return _router.Active == this; }
        }

        public string Name
        {
            get { return "Dialogue"; }
        }

        public DialogueScreen(ScreenRouter router)
        {
            _router = router;
            // Each construction replaces the static instance, so only the most recent handler
            // receives SetSpeaker and HideDialogue notifications.
            _instance = this;
        }

        public static void Install(Harmony harmony, ScreenRouter router)
        {
            new DialogueScreen(router);

            MethodInfo speaker = AccessTools.Method(typeof(DialogueManager), "SetSpeaker");
            // Without SetSpeaker no line is ever announced, so installation stops here and
            // HideDialogue is not patched either.
            if (speaker == null)
            {
                Log.Error("DialogueScreen: could not resolve DialogueManager.SetSpeaker");
                return;
            }
            harmony.Patch(speaker,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(DialogueScreen), "SetSpeaker_Postfix")));

            MethodInfo hide = AccessTools.Method(typeof(DialogueManager), "HideDialogue");
            // HideDialogue is optional. If it is missing, Tick still closes the screen once IsOpen
            // turns false.
            if (hide != null)
            {
                harmony.Patch(hide,
                    postfix: new HarmonyMethod(AccessTools.Method(typeof(DialogueScreen), "HideDialogue_Postfix")));
            }

            Log.Info("DialogueScreen installed");
        }

        // A new line while this screen is active is spoken straight away; otherwise the
        // screen is activated and OnEnter speaks it.
        private static void SetSpeaker_Postfix()
        {
            // SetSpeaker can run before a dialogue is current. Activating then would give the
            // router a screen with nothing to read.
            if (_instance == null || !IsOpen) return;
            if (_instance.IsActiveHandler)
            {
                _instance.AnnounceCurrent();
            }
            else
            {
                _instance._router.Activate(_instance);
            }
        }

        private static void HideDialogue_Postfix()
        {
            _instance?.Close();
        }

        private void Close()
        {
            // Clearing the last spoken text lets the same line be spoken again if the dialogue
            // reopens with it.
            _lastSpoken = string.Empty;
            _lastFocusAnnounced = null;
            _router.Deactivate(this);
        }

        public void OnEnter()
        {
            AnnounceCurrent();
        }

        public void OnResume()
        {
            // The dialogue may have ended while another screen was on top. Resuming then speaks
            // nothing, and the next Tick closes the screen.
            if (IsOpen) AnnounceCurrent();
        }

        public void OnExit()
        {
        }

        public void RespeakAll()
        {
            _lastSpoken = string.Empty;
            AnnounceCurrent();
        }

        public string StateSignature()
        {
            // A fixed signature for a closed dialogue, so every closed state compares equal.
            if (!IsOpen) return "Dialogue|dead";

            return "Dialogue|" + (ReadCurrentText() ?? string.Empty);
        }

        public void Tick()
        {
            // Closing here covers dialogues that end without HideDialogue being patched or called.
            if (!IsOpen) { Close(); return; }
            // Keys pressed while the game window is unfocused must not advance or press anything.
            if (!Application.isFocused) return;

            // A tooltip action is only offered while the FTUE runs and the dialogue cannot be
            // advanced by itself. Otherwise the keys below advance the dialogue.
            var focused = FTUEHook.FtueIsRunning && !DialogueAdvanceable()
                ? FTUEHook.FocusedElement as Selectable : null;
            if (IsUsableAction(focused))
            {
                // A tooltip has come up and the player is being asked to do something
                // in the game itself. Say what it is and let Return press it.
                if (focused != _lastFocusAnnounced)
                {
                    _lastFocusAnnounced = focused;
                    _router.Speech.Say(PokemonTCGLiveAccessibility.Navigation.KeyboardNavigator
                        .DefaultLabel(focused), interrupt: false);
                }

                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                    || Input.GetKeyDown(KeyCode.Space))
                {
                    // Selecting first keeps the game's own selection in step with the pressed
                    // control.
                    focused.Select();
                    var button = focused as Button;
                    if (button != null)
                    {
                        button.onClick?.Invoke();
                    }
                    else if (focused is Toggle toggle && !toggle.isOn)
                    {
                        toggle.isOn = true;
                    }
                    return;
                }

                // While an action is offered, the advance keys are swallowed so they cannot skip
                // the step the player must take.
                return;
            }

            // Forgetting the announced action makes it speak again if the same tooltip returns
            // later.
            _lastFocusAnnounced = null;

            // Return/Space/KeypadEnter/Escape/Backspace advance the dialogue.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Escape)
                || Input.GetKeyDown(KeyCode.Backspace))
            {
                Manager?.NextSpeaker();
            }
        }

        // Only an active, interactable Button or Toggle counts as an action to steer with.
        private static bool IsUsableAction(Selectable s)
        {
            return s != null && s.isActiveAndEnabled && s.IsInteractable()
                && (s is Button || s is Toggle);
        }

        private static bool DialogueAdvanceable()
        {
            DialogueManager m = Manager;
            // With no manager, nothing blocks advancing, so tooltip actions are not offered.
            if (m == null) return true;
            object v = typeof(DialogueManager)
                .GetField("hasExitCondition", BindingFlags.NonPublic | BindingFlags.Instance)
                ?.GetValue(m);
            // A missing field or a non-bool value counts as advanceable. Only an explicit false
            // blocks advancing.
            return !(v is bool b) || b;
        }

        private void AnnounceCurrent()
        {
            string text = ReadCurrentText();
            // Blank lines are skipped without updating the last spoken text.
            if (string.IsNullOrWhiteSpace(text)) return;

            // A re-announce must not restart a line already being read.
            // New text is always allowed through.
            if (text == _lastSpoken) return;
            _lastSpoken = text;

            _router.Speech.Say(text, interrupt: true);
        }

        private static string ReadCurrentText()
        {
            DialogueManager m = Manager;
            return m != null
                ? typeof(DialogueManager)
                    .GetField("currentText", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(m) as string
                : null;
        }

        // The tooltip action last announced, so it is spoken once per focus.
        private Selectable _lastFocusAnnounced;
        // The last text the player was told, used to keep a re-announce
        // from restarting a line that is already being read.
        private string _lastSpoken = string.Empty;

        /// <summary>
        /// Resolved once when the class is first used. A null here keeps IsOpen false for the whole
        /// session.
        /// </summary>
        private static readonly FieldInfo CurrentDialogueField =
            AccessTools.Field(typeof(DialogueManager), "currentDialogue");
    }
}
