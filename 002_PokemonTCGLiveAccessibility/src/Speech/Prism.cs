/*
 * Declares the native entry points of the prism speech library and converts its C strings into
 * managed ones. SpeechEngine calls them in order: ConfigInit yields a config that Init takes by
 * reference to return a context, RegistryCreateBest picks a backend from that context, and
 * BackendInitialize prepares it. Output, stop and free calls then take that backend handle, and
 * Shutdown releases the context. Every function uses the cdecl convention, and errors come back as
 * PrismError codes that ErrorString turns into text.
 */
using System;
using System.Runtime.InteropServices;

namespace PokemonTCGLiveAccessibility.Speech
{
    /// <summary>
    /// P/Invoke surface for prism.dll (screen-reader speech library). We speak at the
    /// backend level — prism_backend_output — so PRISM's selection of the best backend
    /// is what picks the user's active engine.
    ///
    /// prism.dll must sit next to the game executable.
    /// </summary>
    internal static class Prism
    {
        /// <summary>
        /// The name has no extension, so the runtime's native library probing resolves it, for
        /// example to prism.dll on Windows.
        /// </summary>
        private const string Dll = "prism";
        private const CallingConvention Cdecl = CallingConvention.Cdecl;

        /// <summary>
        /// Returns the config struct by value; Start keeps it in a local and passes it by reference
        /// to Init.
        /// </summary>
        [DllImport(Dll, EntryPoint = "prism_config_init", CallingConvention = Cdecl)]
        public static extern PrismConfig ConfigInit();

        [DllImport(Dll, EntryPoint = "prism_init", CallingConvention = Cdecl)]
        public static extern IntPtr Init(ref PrismConfig cfg);

        [DllImport(Dll, EntryPoint = "prism_shutdown", CallingConvention = Cdecl)]
        public static extern void Shutdown(IntPtr ctx);

        [DllImport(Dll, EntryPoint = "prism_registry_create_best", CallingConvention = Cdecl)]
        public static extern IntPtr RegistryCreateBest(IntPtr ctx);

        [DllImport(Dll, EntryPoint = "prism_backend_free", CallingConvention = Cdecl)]
        public static extern void BackendFree(IntPtr backend);

        /// <summary>
        /// Returns a native char pointer; BackendName below turns it into a managed string.
        /// </summary>
        [DllImport(Dll, EntryPoint = "prism_backend_name", CallingConvention = Cdecl)]
        public static extern IntPtr BackendNameRaw(IntPtr backend);

        [DllImport(Dll, EntryPoint = "prism_backend_get_features", CallingConvention = Cdecl)]
        public static extern UInt64 BackendGetFeatures(IntPtr backend);

        [DllImport(Dll, EntryPoint = "prism_backend_initialize", CallingConvention = Cdecl)]
        public static extern PrismError BackendInitialize(IntPtr backend);

        /// <summary>
        /// Text is marshalled as UTF-8 whatever the Ansi CharSet says, and interrupt as a single
        /// byte (I1) rather than the default four-byte Win32 BOOL.
        /// </summary>
        [DllImport(Dll, EntryPoint = "prism_backend_speak", CallingConvention = Cdecl, CharSet = CharSet.Ansi,
                   BestFitMapping = false, ThrowOnUnmappableChar = false)]
        public static extern PrismError BackendSpeak(
            IntPtr backend,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
            [MarshalAs(UnmanagedType.I1)] bool interrupt);

        /// <summary>
        /// Same signature as BackendSpeak; SpeechEngine.Say sends all of its speech through this
        /// entry point.
        /// </summary>
        [DllImport(Dll, EntryPoint = "prism_backend_output", CallingConvention = Cdecl, CharSet = CharSet.Ansi,
                   BestFitMapping = false, ThrowOnUnmappableChar = false)]
        public static extern PrismError BackendOutput(
            IntPtr backend,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string text,
            [MarshalAs(UnmanagedType.I1)] bool interrupt);

        [DllImport(Dll, EntryPoint = "prism_backend_stop", CallingConvention = Cdecl)]
        public static extern PrismError BackendStop(IntPtr backend);

        [DllImport(Dll, EntryPoint = "prism_backend_set_rate", CallingConvention = Cdecl)]
        public static extern PrismError BackendSetRate(IntPtr backend, float rate);

        [DllImport(Dll, EntryPoint = "prism_backend_set_volume", CallingConvention = Cdecl)]
        public static extern PrismError BackendSetVolume(IntPtr backend, float volume);

        [DllImport(Dll, EntryPoint = "prism_error_string", CallingConvention = Cdecl)]
        public static extern IntPtr ErrorStringRaw(PrismError error);

        /// <summary>
        /// Yields null when the native side returns a null pointer, otherwise decodes the bytes
        /// with PtrToStringAnsi.
        /// </summary>
        public static string BackendName(IntPtr backend)
        {
            IntPtr raw = BackendNameRaw(backend);
            return raw == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(raw);
        }

        public static string ErrorString(PrismError error)
        {
            IntPtr raw = ErrorStringRaw(error);
            return raw == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(raw);
        }

        // Bit flags for prism_backend_get_features.
        [Flags]
        public enum Feature : ulong
        {
            /// <summary>
            /// Each member is a single bit, so a BackendGetFeatures result is tested with a bitwise
            /// AND, e.g. (features &amp; (ulong)Feature.Stop) != 0.
            /// </summary>
            SupportedAtRuntime = 0x1UL,
            Speak = 0x4UL,
            SpeakToMemory = 0x8UL,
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
            GetPitch = 0x8000UL,
        }

        // Layout mirrors `struct prism_config { version; }` — one byte.
        public struct PrismConfig
        {
            /// <summary>
            /// This is the only field, so the struct is one byte wide and must match the native
            /// layout when passed to Init.
            /// </summary>
            public byte version;
        }

        public enum PrismError : int
        {
            /// <summary>
            /// Numeric values must equal the native error codes, since the enum crosses the
            /// boundary as a plain int in both directions.
            /// </summary>
            Ok = 0,
            NotInitialized = 1,
            InvalidParam = 2,
            NotImplemented = 3,
            NoVoices = 4,
            VoiceNotFound = 5,
            SpeakFailure = 6,
            MemoryFailure = 7,
            RangeOutOfBounds = 8,
            Internal = 9,
            NotSpeaking = 10,
            NotPaused = 11,
            AlreadyPaused = 12,
            InvalidUtf8 = 13,
            InvalidOperation = 14,
            AlreadyInitialized = 15,
            BackendNotAvailable = 16,
            Unknown = 17,
            InvalidAudioFormat = 18,
            InternalBackendLimitExceeded = 19,
            BackendEnteredUndefinedState = 20,
        }
    }
}
