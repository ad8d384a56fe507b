/*
 * Entry point of a MelonLoader mod that makes the game speak its screens. OnInitializeMelon starts
 * one SpeechEngine, builds a ScreenRouter around it, then passes the speech engine, the router and
 * the Harmony instance to each reader's, hook's and screen handler's static Install. OnUpdate runs
 * every frame: it ticks the window fix, handles focus changes, polls a few screens directly, then
 * ticks the router and the hotkey readers. Focus state is kept across frames, so speech stops
 * while the game is in the background and the active screen is respoken on return only if its
 * state changed.
 */
using HarmonyLib;
using MelonLoader;
using PokemonTCGLiveAccessibility.Hooks;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Screens;
using PokemonTCGLiveAccessibility.Util;

[assembly: MelonInfo(typeof(PokemonTCGLiveAccessibility.Mod), PokemonTCGLiveAccessibility.BuildInfo.Name, PokemonTCGLiveAccessibility.BuildInfo.Version, PokemonTCGLiveAccessibility.BuildInfo.Author)]
[assembly: MelonGame("The Pokémon Company International", "Pokémon TCG Live")]

namespace PokemonTCGLiveAccessibility
{
    /// <summary>
    /// Pokémon TCG Live screen-reader accessibility mod.
    ///
    /// Installs Harmony hooks and per-screen handlers that read what the game
    /// shows and speak it through the speech engine.
    ///
    /// Architecture:
    ///   SpeechEngine  – speech output
    ///   Screens       – per-screen handlers routed by the ScreenRouter
    ///   Hooks         – Harmony patches around existing game code
    ///   Util          – hotkey readers and text helpers
    /// </summary>
    public class Mod : MelonMod
    {
        /// <summary>
        /// The single speech engine, passed to the router and to the readers and hooks that speak.
        /// </summary>
        private SpeechEngine _speech;
        /// <summary>
        /// Ticked first every frame; the ?. in OnUpdate skips it while it is still null.
        /// </summary>
        private WindowFix _windowFix;
        /// <summary>
        /// Holds the active screen handler, whose StateSignature() is what focus handling compares
        /// across a focus loss.
        /// </summary>
        private ScreenRouter _router;
        /// <summary>
        /// Focus state from the previous frame. It starts true, so a window that begins unfocused
        /// counts as a focus loss on the first frame and speech is stopped.
        /// </summary>
        private bool _wasFocused = true;
        /// <summary>
        /// The active screen's signature taken at the moment focus was lost; it is null when no
        /// screen was active then.
        /// </summary>
        private string _signatureAtFocusLoss;

        public override void OnInitializeMelon()
        {
            // Logging is set up first so that the start-up message below can be written.
            Log.Init(LoggerInstance);
            Log.Info("PokemonTCGLiveAccessibility v0.1.0 starting");

            // Started before it is handed out, so the router and readers are given an engine that
            // is already running.
            _speech = new SpeechEngine();
            _speech.Start();
            _windowFix = new WindowFix();
            // Built before the screen handlers below, since they take the router as an argument.
            _router = new ScreenRouter(_speech);
            CurrencyReader.Install(_speech);
            PlayerNameReader.Install(_speech, _router);
            HubTabShortcuts.Install(_speech);
            LocalizationHook.Install(HarmonyInstance, _speech);
            MatchReadyHook.Install(HarmonyInstance);
            BattleLogHook.Install(HarmonyInstance, _speech);
            MatchIntroHook.Install(HarmonyInstance, _speech);
            RankUpHook.Install(HarmonyInstance, _speech);

            // FTUE hook first, then the screens.
            FTUEHook.Install(HarmonyInstance);
            // Gets the router but no Harmony instance, and is ticked each frame from OnUpdate.
            FtueFocusFallback.Install(_router);
            LanguageSelectScreen.Install(HarmonyInstance, _router);
            SimpleMessageScreen.Install(HarmonyInstance, _router);
            LoadingScreen.Install(HarmonyInstance, _router);
            ConsentScreen.Install(HarmonyInstance, _router);
            ModalContainerScreen.Install(HarmonyInstance, _router);
            ProfessorTooltipScreen.Install(HarmonyInstance, _router);
            DialogueScreen.Install(HarmonyInstance, _router);

            // the hub screens
            HUBProfileScreen.Install(HarmonyInstance, _router);
            FriendsPanelScreen.Install(HarmonyInstance, _router);
            AddFriendOverlayScreen.Install(HarmonyInstance, _router);
            FriendOptionsOverlayScreen.Install(HarmonyInstance, _router);
            SendJoinMatchOverlayScreen.Install(HarmonyInstance, _router);
            MatchmakingOverlayScreen.Install(HarmonyInstance, _router);
            ConfirmOverlayScreen.Install(HarmonyInstance, _router);
            HUBHomeScreen.Install(HarmonyInstance, _router);
            HUBShopScreen.Install(HarmonyInstance, _router);
            HUBExpansionChallengeScreen.Install(HarmonyInstance, _router);
            HUBCardDexScreen.Install(HarmonyInstance, _router);
            CardDexCardOverlayScreen.Install(HarmonyInstance, _router);
            LeagueTowerScreen.Install(HarmonyInstance, _router);
            InfoPopupScreen.Install(HarmonyInstance, _router);
            BnbPopupScreen.Install(HarmonyInstance, _router);
            // Installed with the router only and polled every frame in OnUpdate.
            BnbLobbyScreen.Install(_router);
            ShopProductOverlayScreen.Install(HarmonyInstance, _router);
            BundlesOverlayScreen.Install(HarmonyInstance, _router);
            HUBDeckSelectScreen.Install(HarmonyInstance, _router);
            HUBEditDeckScreen.Install(HarmonyInstance, _router);
            LandscapeDeckOptionsScreen.Install(HarmonyInstance, _router);
            ItemGrantScreen.Install(HarmonyInstance, _router);
            ErrorOverlayScreen.Install(HarmonyInstance, _router);
            RewardOverlayScreen.Install(HarmonyInstance, _router);
            SeasonResetOverlayScreen.Install(HarmonyInstance, _router);
            GiftOverlayScreen.Install(HarmonyInstance, _router);
            NewsOverlayScreen.Install(HarmonyInstance, _router);
            HUBOverflowMenuScreen.Install(HarmonyInstance, _router);
            HUBSettingsScreen.Install(HarmonyInstance, _router);
            HUBOverflowSubOverlayScreen.Install(HarmonyInstance, _router);
            LearningLabSection.Install(HarmonyInstance);
            AvatarCategoryScreen.Install(HarmonyInstance, _router);
            FTUEBattleIntroScreen.Install(HarmonyInstance, _router);
            BattleScreen.Install(HarmonyInstance, _router);
            BattlePromptScreen.Install(HarmonyInstance, _router);
            MulliganRevealScreen.Install(HarmonyInstance, _router);
            MatchResultScreen.Install(HarmonyInstance, _router);
            // Installed with the router only; it receives no Harmony instance.
            BattleSettingsScreen.Install(_router);
        }

        public override void OnUpdate()
        {
            _windowFix?.Tick();
            // Runs before the polls and the router tick, so a focus change is dealt with before
            // that frame's screen logic.
            HandleFocusTransition();
            // These screens are polled directly each frame, ahead of the router tick.
            ConsentScreen.Poll();
            FriendsPanelScreen.Poll();
            AddFriendOverlayScreen.Poll();
            BnbLobbyScreen.Poll();
            _router?.Tick();
            CurrencyReader.Tick();      // hotkey: read out the currency balances
            PlayerNameReader.Tick();
            HubTabShortcuts.Tick();
            FtueFocusFallback.Tick();
        }

        private void HandleFocusTransition()
        {
            bool focused = UnityEngine.Application.isFocused;
            // Acts only when focus changes, so Stop and the signature capture run once per loss,
            // not on every background frame.
            if (focused == _wasFocused) return;
            _wasFocused = focused;

            if (focused)
            {
                // on regaining focus, respeak the current screen if it changed
                string sig = _router?.Active?.StateSignature();
                // A null signature (no router, no active screen, or a screen returning null) skips
                // the respeak, and so does an unchanged one, which leaves the speech stopped at
                // focus loss silent. Example: saved "A", now "B" gives a full respeak; now "A"
                // again says nothing.
                if (sig != null && sig != _signatureAtFocusLoss)
                {
                    _router.Active.RespeakAll();
                    return;
                }
            }
            else
            {
                // stop speech while in the background
                _speech?.Stop();
                // Taken after speech is stopped and compared on the next focus gain to decide
                // whether to repeat the screen.
                _signatureAtFocusLoss = _router?.Active?.StateSignature();
            }
        }

        public override void OnApplicationQuit()
        {
            // Null-conditional because initialization may never have created the engine.
            _speech?.Shutdown();
        }
    }
}
