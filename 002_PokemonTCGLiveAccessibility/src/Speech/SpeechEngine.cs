/*
 * Holds the speech context and backend handles, opening them in Start and releasing them in
 * Shutdown. Say cleans text through TextProcessor and sends it to the backend only while both
 * handles are set and the game window has focus. Failures are logged rather than thrown.
 */
using System;
using PokemonTCGLiveAccessibility.Util;
using UnityEngine;
using MelonLoader;

namespace PokemonTCGLiveAccessibility.Speech
{
    /// <summary>
    /// Owns the PRISM context + backend for the plugin's lifetime. Exposes Say() —
    /// a narrow wrapper over prism_backend_output that filters null/empty strings.
    /// </summary>
    internal sealed class SpeechEngine
    {
        private IntPtr _ctx;
        private IntPtr _backend;

        /// <summary>
        /// Both handles must be non-zero; Say and Stop return without calling native code
        /// otherwise.
        /// </summary>
        public bool Ready => _ctx != IntPtr.Zero && _backend != IntPtr.Zero;

        /// <summary>
        /// Each step needs the handle from the step before it; on an early return the handles
        /// already obtained stay set, so Shutdown still releases them.
        /// </summary>
        public void Start()
        {
            try
            {
                Prism.PrismConfig cfg = Prism.ConfigInit();
                _ctx = Prism.Init(ref cfg);
                if (_ctx == IntPtr.Zero)
                {
                    Log.Error("Prism.Init returned null context");
                    return;
                }

                _backend = Prism.RegistryCreateBest(_ctx);
                if (_backend == IntPtr.Zero)
                {
                    Log.Error("Prism.RegistryCreateBest returned null — no backend available");
                    return;
                }

                Prism.PrismError err = Prism.BackendInitialize(_backend);
                // AlreadyInitialized counts as success, so a backend prepared earlier is still
                // used.
                if (err != Prism.PrismError.Ok && err != Prism.PrismError.AlreadyInitialized)
                {
                    Log.Error($"Prism backend init failed: {err} ({Prism.ErrorString(err)})");
                    return;
                }

                Log.Info($"Prism ready — backend: {Prism.BackendName(_backend)}");
                Say($"{BuildInfo.Name} loaded", interrupt: true);
            }
            catch (DllNotFoundException)
            {
                // Thrown on the first call into the library when the file cannot be loaded.
                Log.Error("prism.dll not found next to the game executable. Speech is disabled.");
            }
            catch (Exception e)
            {
                Log.Error($"Prism startup threw: {e.Message}");
            }
        }

        public void Say(string text, bool interrupt = true)
        {
            if (!Ready) return;
            // Checked on every call, so text sent while the window is unfocused is dropped, not
            // queued.
            if (Application.isFocused == false) return;   // don't speak while game is backgrounded

            // Sanitize before handing the string to P/Invoke: rich-text tags and the game's
            // localization markers slip through on some screens.
            string sanitized = TextProcessor.Process(text);
            // TextProcessor returns null for whitespace or marker-only text, e.g. "(Missing)<x>",
            // so nothing reaches the backend.
            if (string.IsNullOrEmpty(sanitized)) return;

            Prism.PrismError err = Prism.BackendOutput(_backend, sanitized, interrupt);
            if (err != Prism.PrismError.Ok)
                Log.Warn($"Speak failed: {err} ({Prism.ErrorString(err)})");
        }

        public void Stop()
        {
            if (Ready) Prism.BackendStop(_backend);
        }

        /// <summary>
        /// The backend is freed before the context it came from; zeroing each handle makes a second
        /// call do nothing and leaves Ready false.
        /// </summary>
        public void Shutdown()
        {
            if (_backend != IntPtr.Zero)
            {
                Prism.BackendFree(_backend);
                _backend = IntPtr.Zero;
            }
            if (_ctx != IntPtr.Zero)
            {
                Prism.Shutdown(_ctx);
                _ctx = IntPtr.Zero;
            }
        }
    }
}
