/*
 * Speaks new battle-log entries as the game adds them, and holds back lines that arrive during the
 * opponent's animations. A postfix on BattleLog.AddMainEntries reads each entry's text. If
 * operation events are subscribed, animations are running and it is not the local player's turn,
 * the line is queued. Otherwise any queued lines are spoken first and then the new one. Queued
 * lines are also released in arrival order when a non-wrapper match operation or an operation
 * batch completes, and a reset postfix drops them.
 */
using System;
using System.Collections.Generic;
using _Rainier.Scripts.BattleLog;
using HarmonyLib;
using PokemonTCGLiveAccessibility.Speech;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Hooks
{
    internal static class BattleLogHook
    {
        private static SpeechEngine _speech;

        /// <summary>
        /// Must run before any patched method fires, because the postfixes read the stored speech
        /// engine. If AddMainEntries cannot be resolved, nothing is patched or subscribed. A
        /// missing reset method only skips that one patch.
        /// </summary>
        public static void Install(Harmony harmony, SpeechEngine speech)
        {
            _speech = speech;

            var target = AccessTools.Method(typeof(BattleLog), nameof(BattleLog.AddMainEntries));
            if (target == null)
            {
                Log.Error("BattleLogHook: could not resolve BattleLog.AddMainEntries");
                return;
            }
            var post = AccessTools.Method(typeof(BattleLogHook), nameof(AddMainEntries_Postfix));
            harmony.Patch(target, postfix: new HarmonyMethod(post));

            var reset = AccessTools.Method(typeof(MatchNetworkParser),
                                           nameof(MatchNetworkParser.ResetCachedStaticElements));
            if (reset != null)
                harmony.Patch(reset, postfix: new HarmonyMethod(
                                  AccessTools.Method(typeof(BattleLogHook),
                                                     nameof(ResetCachedStaticElements_Postfix))));
            else Log.Error("BattleLogHook: could not resolve MatchNetworkParser.ResetCachedStaticElements");

            SubscribeOperationHooks();

            Log.Info("BattleLogHook installed");
        }

        private static void SubscribeOperationHooks()
        {
            try
            {
                // Removing before adding keeps a handler from being attached twice when the reset
                // postfix calls this again.
                MatchNetworkParser.onOperationComplete -= OnOperationComplete;
                MatchNetworkParser.onOperationComplete += OnOperationComplete;
                MatchNetworkParser.onOperationBatchComplete -= OnOperationBatchComplete;
                MatchNetworkParser.onOperationBatchComplete += OnOperationBatchComplete;
                // Set only after both subscriptions succeed. Until then no entry is queued, so
                // every line is spoken at once.
                _opHooksReady = true;
            }
            catch (Exception e) { Log.Error("BattleLogHook: op-hook subscribe threw: " + e.Message); }
        }
        private static bool _opHooksReady;

        private static void ResetCachedStaticElements_Postfix()
        {
            // Lines queued in the previous match are dropped instead of being spoken into the next
            // one.
            _pending.Clear();
            SubscribeOperationHooks();
        }

        private static readonly Queue<string> _pending = new Queue<string>();

        private static void AddMainEntries_Postfix(IEnumerable<IBattleLogMainEntryData> newMainEntries)
        {
            if (newMainEntries == null) return;
            foreach (IBattleLogMainEntryData entry in newMainEntries)
            {
                if (entry == null) continue;
                string text = entry.PlainTextDisplayString;
                // Falls back to DisplayString when the plain-text form is empty or whitespace.
                if (string.IsNullOrWhiteSpace(text)) text = entry.DisplayString;

                Log.Info($"BattleLog entry [anim={AnimationsInFlight()} myTurn={IsMyTurn()}]: '{text}'");

                if (_speech == null || string.IsNullOrWhiteSpace(text)) continue;

                // For example, an attack line that arrives during animations on the opponent's
                // turn is queued, while a line on the local player's turn is spoken at once after
                // any backlog.
                if (_opHooksReady && AnimationsInFlight() && !IsMyTurn())
                {
                    _pending.Enqueue(text);
                }
                else
                {
                    FlushPending();
                    _speech.Say(text, interrupt: false);
                }
            }
        }

        private static bool AnimationsInFlight()
        {
            // An exception counts as no animations, so the line is spoken instead of queued.
            try { return MatchNetworkParser.PerformingAnimations(); }
            catch { return false; }
        }

        private static bool IsMyTurn()
        {
            try { return NetworkMatchController.currentMatchInfo?.myPlayerInfo?.isMyTurn == true; }
            catch { return false; }
        }

        private static void FlushPending()
        {
            if (_speech == null) return;
            while (_pending.Count > 0)
            {
                string line = _pending.Dequeue();
                _speech.Say(line, interrupt: false);
            }
        }

        /// <summary>
        /// Type names of operations whose completion does not release queued lines. They are
        /// matched against the runtime type name of the completed operation.
        /// </summary>
        private static readonly HashSet<string> _wrapperOps = new HashSet<string>
        {
            nameof(StartEndCapOperation),
            nameof(OpInputRequestOperation),
        };

        private static void OnOperationComplete(MatchOperation done, MatchOperation next)
        {
            string t = done?.GetType().Name ?? "null";
            Log.Info($"OP complete: {t} (pending={_pending.Count})");
            // A null operation maps to "null", which is not in the set, so it still flushes.
            if (_wrapperOps.Contains(t)) return;
            FlushPending();
        }

        private static void OnOperationBatchComplete()
        {
            Log.Info($"OP batch complete (pending={_pending.Count})");
            FlushPending();
        }
    }
}
