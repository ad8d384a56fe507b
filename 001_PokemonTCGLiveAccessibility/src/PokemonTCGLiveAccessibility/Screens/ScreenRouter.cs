/*
 * Keeps a stack of screen handlers in which only the top one receives Tick. Activate pushes a
 * handler and sends OnExit to the one it covers. Deactivate pops the top and sends OnResume to the
 * one below, or removes a handler from deeper down without touching the top. ActivateBackground
 * inserts a handler directly under the top. Every handler callback runs through Safe, so an
 * exception is logged and the stack stays usable. Titles recorded per handler are dropped when
 * that handler leaves.
 */
using System;
using System.Collections.Generic;
using PokemonTCGLiveAccessibility.Util;

namespace PokemonTCGLiveAccessibility.Screens
{
    internal sealed class ScreenRouter
    {
        /// <summary>
        /// Top is the active handler; Activate and ActivateBackground check Contains, so each
        /// handler appears at most once.
        /// </summary>
        private readonly Stack<IScreenHandler> _stack = new Stack<IScreenHandler>();
        // Panel titles set by whoever opened them, keyed by handler.
        private readonly Dictionary<IScreenHandler, string> _titles = new Dictionary<IScreenHandler, string>();

        public Speech.SpeechEngine Speech { get; }

        public ScreenRouter(Speech.SpeechEngine speech)
        {
            Speech = speech;
        }

        public IScreenHandler Active => _stack.Count > 0 ? _stack.Peek() : null;
        public bool HasActive => _stack.Count > 0;

        // The handler one step below the stack top.
        public IScreenHandler Paused
        {
            get
            {
                if (_stack.Count < 2) return null;
                int i = 0;
                // A Stack enumerates from the top down, so the second element is the one just
                // below the top.
                foreach (var h in _stack) { if (i++ == 1) return h; }
                return null;
            }
        }

        // Title recorded for the paused handler; null when there is none.
        public string PausedTitle => Paused != null && _titles.TryGetValue(Paused, out var t) ? t : null;

        // Record the title announced for a handler's panel.
        public void SetCurrentTitle(IScreenHandler handler, string title) { _titles[handler] = title; }

        public void Activate(IScreenHandler handler)
        {
            // Already on top: nothing happens and no callbacks run.
            if (_stack.Count > 0 && ReferenceEquals(_stack.Peek(), handler))
                return;

            // A handler deeper in the stack gets OnResume but keeps its place below the current
            // top.
            if (_stack.Contains(handler))
            {
                Log.Info("Screen re-activate (in stack): " + handler.Name);
                Safe(handler, "OnResume", () => handler.OnResume());
                return;
            }

            if (_stack.Count > 0)
            {
                var previous = _stack.Peek();
                Log.Info("Screen pause: " + previous.Name);
                // The covered handler gets OnExit now and OnResume when it becomes the top again.
                Safe(previous, "OnExit", () => previous.OnExit());
            }

            _stack.Push(handler);
            Log.Info("Screen → " + handler.Name);
            Safe(handler, "OnEnter", () => handler.OnEnter());
        }

        // Register a handler BELOW the current top. It becomes active once the
        // handler above it closes. No-op if already registered.
        public void ActivateBackground(IScreenHandler handler)
        {
            if (_stack.Contains(handler)) return;
            if (_stack.Count == 0) { Activate(handler); return; }
            var above = _stack.ToArray();
            _stack.Clear();
            // ToArray lists the top first, so this re-pushes everything below the top from the
            // bottom up. Example: top-down [A,B,C] becomes [A,handler,B,C].
            for (var i = above.Length - 1; i >= 1; i--) _stack.Push(above[i]);
            _stack.Push(handler);
            _stack.Push(above[0]);
            Log.Info("Screen → " + handler.Name + " (below " + above[0].Name + ")");
            // The handler gets OnEnter although it is not on top; the top gets no callback.
            Safe(handler, "OnEnter", () => handler.OnEnter());
        }

        public void Deactivate(IScreenHandler handler)
        {
            if (_stack.Count == 0)
                return;

            if (ReferenceEquals(_stack.Peek(), handler))
            {
                Log.Info("Screen ← " + handler.Name);
                Safe(handler, "OnExit", () => handler.OnExit());
                _stack.Pop();
                // The popped handler's title is dropped so PausedTitle never returns a stale one.
                _titles.Remove(handler);
                if (_stack.Count > 0)
                {
                    var next = _stack.Peek();
                    Log.Info("Screen resume: " + next.Name);
                    Safe(next, "OnResume", () => next.OnResume());
                }
                return;
            }

            if (!_stack.Contains(handler))
                return;

            // A handler removed from below gets OnExit; the top is unchanged, so no handler gets
            // OnResume.
            Log.Info("Screen ✕ " + handler.Name + " (removed from under " + _stack.Peek().Name + ")");
            Safe(handler, "OnExit", () => handler.OnExit());
            _titles.Remove(handler);
            var all = _stack.ToArray();
            _stack.Clear();
            // Rebuilds bottom-up without the handler, so the order of the rest is kept.
            for (int i = all.Length - 1; i >= 0; i--)
                if (!ReferenceEquals(all[i], handler)) _stack.Push(all[i]);
        }

        public void Tick()
        {
            if (_stack.Count == 0) return;
            var top = _stack.Peek();
            // Only the top ticks; paused handlers receive nothing until they are back on top.
            Safe(top, "Tick", () => top.Tick());
        }

        private static void Safe(IScreenHandler handler, string what, Action call)
        {
            try { call(); }
            catch (Exception e) { Log.Error("ScreenRouter: " + handler.Name + "." + what + " threw: " + e); }
        }
    }
}
