/*
 * Declares a named item that can be focused, activated, entered, exited, described and reset.
 */
namespace Accessibility
{
    internal interface INamedTarget
    {
        string Name { get; }
        void Activate();
        void Focus();
        void Enter();
        void Exit();
        string GetDescription();
        void Reset();
    }
}
