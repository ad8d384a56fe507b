/*
 * Wraps a native speech library through P/Invoke and exposes it to callers as one SpeechEngine
 * that speaks text. Initialize builds a chain of native objects in order: a config, a context from
 * that config, the best available backend for the context, and then initializes that backend.
 * Ready is true once both the context and backend handles are non-zero. Speak passes each message
 * through TextNormalizer before handing it to the backend, and Shutdown releases the backend
 * before the context. The two handles are the only state these methods share.
 */
using MelonLoader;
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using Localization2;

namespace Accessibility
{
    /// <summary>
    /// Declarations for the native library's C entry points; every import uses the Cdecl convention
    /// and takes the context or backend as an opaque IntPtr handle.
    /// </summary>
    internal static class PrismNative
    {
        /// <summary>
        /// Values are implicit, running from Ok = 0 to BackendEnteredUndefinedState = 20, so the
        /// declaration order must match the numeric result codes the native functions return.
        /// </summary>
        public enum PrismResult
        {
            Ok,
            NotInitialized,
            InvalidParam,
            NotImplemented,
            NoVoices,
            VoiceNotFound,
            SpeakFailure,
            MemoryFailure,
            RangeOutOfBounds,
            Internal,
            NotSpeaking,
            NotPaused,
            AlreadyPaused,
            InvalidUtf8,
            InvalidOperation,
            AlreadyInitialized,
            BackendNotAvailable,
            Unknown,
            InvalidAudioFormat,
            InternalBackendLimitExceeded,
            BackendEnteredUndefinedState
        }

        /// <summary>
        /// Returned by value from PrismConfigInit and passed by reference to PrismInit, so its
        /// layout must match the native config struct.
        /// </summary>
        public struct PrismConfig
        {
            public byte Version;
        }

        /// <summary>
        /// Bit flags over the ulong mask returned by PrismBackendGetFeatures; a capability is
        /// present when mask &amp; flag is non-zero.
        /// </summary>
        [Flags]
        public enum PrismBackendFeatures : ulong
        {
            SupportedAtRuntime = 1UL,
            Speak = 4UL,
            SpeakToMemory = 8UL,
            Braille = 0x10UL,
            Output = 0x20UL,
            IsSpeaking = 0x40UL,
            Stop = 0x80UL,
            Pause = 0x100UL,
            Resume = 0x200UL,
            SetVolume = 0x400UL,
            GetVolume = 0x800UL,
            SetRate = 0x1000UL,
            GetRate = 0x2000UL,
            SetPitch = 0x4000UL,
            GetPitch = 0x8000UL
        }

        /// <summary>
        /// The runtime resolves this base name through its native library search on the first call;
        /// if the file cannot be loaded, that call throws DllNotFoundException, which
        /// SpeechEngine.Initialize catches.
        /// </summary>
        private const string LibraryName = "prism";

        private const CallingConvention Convention = CallingConvention.Cdecl;

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_config_init")]
        public static extern PrismConfig PrismConfigInit();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_init")]
        public static extern IntPtr PrismInit(ref PrismConfig config);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_shutdown")]
        public static extern void PrismShutdown(IntPtr ctx);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_registry_create_best")]
        public static extern IntPtr PrismRegistryCreateBest(IntPtr ctx);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_backend_free")]
        public static extern void PrismBackendFree(IntPtr backend);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_backend_name")]
        public static extern IntPtr PrismBackendName(IntPtr backend);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_backend_get_features")]
        public static extern ulong PrismBackendGetFeatures(IntPtr backend);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_backend_initialize")]
        public static extern PrismResult PrismBackendInitialize(IntPtr backend);

        /// <summary>
        /// The text parameter is marshalled as a null-terminated UTF-8 string whatever CharSet
        /// says, and interrupt as a one-byte bool to match a C bool argument; the output import
        /// below uses the same marshalling.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = false, EntryPoint = "prism_backend_speak")]
        public static extern PrismResult PrismBackendSpeak(IntPtr backend, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.I1)] bool interrupt);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = false, EntryPoint = "prism_backend_output")]
        public static extern PrismResult PrismBackendOutput(IntPtr backend, [MarshalAs(UnmanagedType.LPUTF8Str)] string text, [MarshalAs(UnmanagedType.I1)] bool interrupt);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_backend_stop")]
        public static extern PrismResult PrismBackendStop(IntPtr backend);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_backend_set_rate")]
        public static extern PrismResult PrismBackendSetRate(IntPtr backend, float rate);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_backend_set_volume")]
        public static extern PrismResult PrismBackendSetVolume(IntPtr backend, float volume);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "prism_error_string")]
        public static extern IntPtr PrismErrorString(PrismResult result);

        /// <summary>
        /// Reads the backend name from a native string pointer, returning null for a null pointer;
        /// the pointer is not freed here.
        /// </summary>
        public static string GetBackendName(IntPtr backend)
        {
            IntPtr intPtr = PrismBackendName(backend);
            if (intPtr == IntPtr.Zero)
                return null;
            return Marshal.PtrToStringAnsi(intPtr);
        }

        /// <summary>
        /// Same pattern as GetBackendName: maps a result code to the library's message text, or
        /// null when no text comes back.
        /// </summary>
        public static string GetErrorMessage(PrismResult result)
        {
            IntPtr intPtr = PrismErrorString(result);
            if (intPtr == IntPtr.Zero)
                return null;
            return Marshal.PtrToStringAnsi(intPtr);
        }
    }

    /// <summary>
    /// Owns one native context handle and one backend handle, both created by Initialize and
    /// released by Shutdown.
    /// </summary>
    internal sealed class SpeechEngine
    {
        private IntPtr _context = IntPtr.Zero;
        private IntPtr _backend = IntPtr.Zero;
        /// <summary>
        /// Speak and Stop do nothing while this is false, and Shutdown makes it false again by
        /// zeroing the handles.
        /// </summary>
        public bool Ready
        {
            get
            {
                if (_context != IntPtr.Zero)
                    return _backend != IntPtr.Zero;
                return false;
            }
        }

        /// <summary>
        /// Each failing step logs and returns early; handles created before that step stay set, so
        /// Shutdown is still needed after a failed initialization.
        /// </summary>
        public void Initialize()
        {
            try
            {
                PrismNative.PrismConfig config = PrismNative.PrismConfigInit();
                _context = PrismNative.PrismInit(ref config);
                if (_context == IntPtr.Zero)
                {
                    FileLogger.LogError(StringTable.be());
                    return;
                }
                // The library picks and creates the backend for this context; a zero handle means
                // none could be created.
                _backend = PrismNative.PrismRegistryCreateBest(_context);
                if (_backend == IntPtr.Zero)
                {
                    FileLogger.LogError(StringTable.bF());
                    return;
                }
                PrismNative.PrismResult result = PrismNative.PrismBackendInitialize(_backend);
                // The result is accepted when it is Ok or AlreadyInitialized; any other value logs the
                // error text and leaves Ready true, since both handles are already set.
                if (result != PrismNative.PrismResult.Ok && result != PrismNative.PrismResult.AlreadyInitialized)
                {
                    FileLogger.LogError(string.Format(StringTable.bf(), result, PrismNative.GetErrorMessage(result)));
                    return;
                }
                // The startup message is sent with interrupt set, cutting off any speech in
                // progress; because it goes through Speak, it is dropped if the game window is not
                // focused.
                FileLogger.Log(StringTable.bG() + PrismNative.GetBackendName(_backend));
                Speak(StringTable.bg(), true);
            }
            catch (DllNotFoundException)
            {
                // Reached when the native library file cannot be loaded at the first P/Invoke
                // call.
                FileLogger.LogError(StringTable.bH());
            }
            catch (Exception ex)
            {
                FileLogger.LogError(StringTable.bh() + ex.Message);
            }
        }

        /// <summary>
        /// Messages are dropped, not queued, when the engine is not ready or the game window is
        /// unfocused; text that normalizes to null or empty is skipped as well.
        /// </summary>
        public void Speak(string message, bool interrupt)
        {
            if (Ready && Application.isFocused)
            {
                string text = TextNormalizer.NormalizeSpeechText(message);
                if (!string.IsNullOrEmpty(text))
                {
                    // Output is used rather than PrismBackendSpeak; a result other than Ok is only
                    // logged, and the message is dropped without retrying.
                    PrismNative.PrismResult result = PrismNative.PrismBackendOutput(_backend, text, interrupt);
                    if (result != PrismNative.PrismResult.Ok)
                    {
                        FileLogger.LogWarning(string.Format(StringTable.bI(), result, PrismNative.GetErrorMessage(result)));
                    }
                }
            }
        }

        /// <summary>
        /// Halts current speech; the returned result code is discarded.
        /// </summary>
        public void Stop()
        {
            if (Ready)
                PrismNative.PrismBackendStop(_backend);
        }

        /// <summary>
        /// Frees the backend before the context it was created from and zeroes each handle, so a
        /// repeated call, or a call after a partial Initialize, releases only what still exists.
        /// </summary>
        public void Shutdown()
        {
            if (_backend != IntPtr.Zero)
            {
                PrismNative.PrismBackendFree(_backend);
                _backend = IntPtr.Zero;
            }
            if (_context != IntPtr.Zero)
            {
                PrismNative.PrismShutdown(_context);
                _context = IntPtr.Zero;
            }
        }
    }
}
