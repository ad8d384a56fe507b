/*
 * Declares a grid cursor: a current index within a count, top and bottom row checks, the current
 * column, and moves by step or to a row or column, each with an optional announce flag.
 */
namespace Accessibility
{
    internal interface IGridNavigator
    {
        int Index { get; }
        int Count { get; }
        bool IsAtTopRow { get; }
        bool IsAtBottomRow { get; }
        int CurrentColumn { get; }
        void MoveHorizontal(bool forward = true, bool announce = true);
        void MoveToRow(int row = -1, bool forward = true, bool announce = true);
        void MoveToColumn(int column = -1, bool forward = true, bool announce = true);
        void MoveVertical(bool forward = true, bool announce = true);
        void ResetPosition();
    }
}
