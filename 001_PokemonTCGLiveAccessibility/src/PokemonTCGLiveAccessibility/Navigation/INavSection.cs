using System;

namespace PokemonTCGLiveAccessibility.Navigation
{
    // What each arrow-grid navigator publishes about itself, so sections can be moved between
    // in one vocabulary regardless of the grid's shape.
    internal interface INavSection
    {
        // Position of what is currently focused across the whole grid.
        int Index { get; }

        // Total navigable cells.
        int Count { get; }

        /// <summary>
        /// Used to decide when vertical movement leaves this section.
        /// </summary>
        bool IsAtTopRow { get; }

        bool IsAtBottomRow { get; }

        // Column within the row.
        int CurrentColumn { get; }

        /// <summary>
        /// Focus the first cell; interruptPrior controls whether speech already playing is cut off.
        /// </summary>
        void FocusFirst(bool announce = true, bool interruptPrior = true);

        // Jump to the first row, optionally restoring a remembered column; -1 keeps the
        // current column.
        void FocusFirstRow(int preferredColumn = -1,
                           bool announce = true, bool interruptPrior = true);

        // Jump to the last row, with column memory.
        void FocusLastRow(int preferredColumn = -1,
                          bool announce = true, bool interruptPrior = true);

        // Re-present the cell we're already on.
        void RefocusCurrent(bool announce = true, bool interrupt = true);

        /// <summary>
        /// Per-frame input handling.
        /// </summary>
        void Tick();
    }
}
