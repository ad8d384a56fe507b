namespace PokemonTCGLiveAccessibility.Navigation
{
    /// <summary>
    /// Sub-menu controller contract the menu drivers consume.
    /// </summary>
    internal interface INavSection
    {
        int Index { get; }
        int Count { get; }

        /// <summary>
        /// Row flags and CurrentColumn let a driver move between sections at an edge while keeping
        /// the column.
        /// </summary>
        bool IsAtTopRow { get; }
        bool IsAtBottomRow { get; }
        int CurrentColumn { get; }

        void FocusFirst(bool announce = true, bool interruptPrior = true);
        /// <summary>
        /// A preferredColumn of -1 means no preference.
        /// </summary>
        void FocusFirstRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true);
        void FocusLastRow(int preferredColumn = -1, bool announce = true, bool interruptPrior = true);

        /// <summary>Re-announce and re-select the currently focused item.</summary>
        void RefocusCurrent(bool announce = true, bool interrupt = true);

        /// <summary>
        /// Called by the driver on each update to poll input and focus.
        /// </summary>
        void Tick();
    }
}
