namespace PokemonTCGLiveAccessibility.Screens
{
    // A live accessibility surface, driven by the ScreenRouter.
    internal interface IScreenHandler
    {
        /// <summary>
        /// Name used to identify the handler.
        /// </summary>
        string Name { get; }

        // Entered.
        void OnEnter();

        // Returned to the top of the handler stack (e.g. after a screen closed).
        void OnResume();

        /// <summary>
        /// Left, whether closed or covered by another handler.
        /// </summary>
        void OnExit();

        // Re-announce the current state without moving focus.
        void RespeakAll();

        // Text identifying the handler's current state.
        string StateSignature();

        // Called every frame while this handler is active.
        void Tick();
    }
}
