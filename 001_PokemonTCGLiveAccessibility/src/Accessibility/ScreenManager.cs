/*
 * Keeps a stack of accessibility targets: the top is the one being read, and the entry beneath it
 * counts as paused. Push, Resume and Remove reorder the stack and call the targets' Activate,
 * Enter and Focus callbacks in fixed orders, while UpdateTop calls Reset on the top. Every
 * callback goes through Run, so an exception in one target is logged and the stack change still
 * completes.
 */
using System;
using System.Collections.Generic;
using Localization2;

namespace Accessibility
{
    internal sealed class ScreenManager
    {
        private readonly SpeechEngine speech;

        public SpeechEngine Speech
        {
            get { return speech; }
        }

        /// <summary>
        /// The top of the stack is the active target. Stack enumeration and ToArray both yield
        /// entries top first, and Paused, Resume and Remove rely on that order.
        /// </summary>
        private readonly Stack<INamedTarget> stack = new Stack<INamedTarget>();

        /// <summary>
        /// Entries are dropped only in Remove, so a title stays attached to its target while the
        /// target moves around the stack.
        /// </summary>
        private readonly Dictionary<INamedTarget, string> pausedTitles = new Dictionary<INamedTarget, string>();

        public ScreenManager(SpeechEngine speech)
        {
            this.speech = speech;
        }

        public INamedTarget Active
        {
            get
            {
                if (stack.Count <= 0)
                {
                    return null;
                }
                return stack.Peek();
            }
        }

        public bool HasActive
        {
            get { return stack.Count > 0; }
        }

        /// <summary>
        /// Returns the second entry from the top. For example, a stack with A on top, then B, then
        /// C gives B. Returns null with fewer than two entries.
        /// </summary>
        public INamedTarget Paused
        {
            get
            {
                if (stack.Count < 2)
                {
                    return null;
                }
                int index = 0;
                foreach (INamedTarget target in stack)
                {
                    if (index++ == 1)
                    {
                        return target;
                    }
                }
                return null;
            }
        }

        public string PausedTitle
        {
            get
            {
                INamedTarget paused = Paused;
                string title;
                if (paused == null || !pausedTitles.TryGetValue(paused, out title))
                {
                    return null;
                }
                return title;
            }
        }

        public void SetPausedTitle(INamedTarget target, string title)
        {
            pausedTitles[target] = title;
        }

        public void Push(INamedTarget target)
        {
            // Pushing the current top again does nothing, and no callback runs.
            if (stack.Count > 0 && ReferenceEquals(stack.Peek(), target))
            {
                return;
            }
            // A target already deeper in the stack is not moved. It only gets Focus, and the
            // current top stays on top.
            if (stack.Contains(target))
            {
                FileLogger.Log(StringTable.CV() + target.Name);
                Run(target, StringTable.Cv(), target.Focus);
                return;
            }
            // The outgoing top gets Enter before the new target is pushed and gets Activate.
            if (stack.Count > 0)
            {
                INamedTarget paused = stack.Peek();
                FileLogger.Log(StringTable.CW() + paused.Name);
                Run(paused, StringTable.Cw(), paused.Enter);
            }
            stack.Push(target);
            FileLogger.Log(StringTable.CX() + target.Name);
            Run(target, StringTable.Cx(), target.Activate);
        }

        /// <summary>
        /// Inserts the target directly under the current top, so the top keeps its place. For
        /// example, A (top), B, C becomes A, target, B, C. Only the target's Activate runs, and the
        /// top gets no callback.
        /// </summary>
        public void Resume(INamedTarget target)
        {
            if (stack.Contains(target))
            {
                return;
            }
            if (stack.Count == 0)
            {
                Push(target);
                return;
            }
            INamedTarget[] entries = stack.ToArray();
            stack.Clear();
            // entries is ordered top first, so pushing from the last index down to 1 rebuilds
            // every entry except the old top in its original order.
            for (int i = entries.Length - 1; i >= 1; i--)
            {
                stack.Push(entries[i]);
            }
            stack.Push(target);
            stack.Push(entries[0]);
            FileLogger.Log(StringTable.CX() + target.Name + StringTable.CY() + entries[0].Name + StringTable.Cy());
            Run(target, StringTable.Cx(), target.Activate);
        }

        public void Remove(INamedTarget target)
        {
            if (stack.Count == 0)
            {
                return;
            }
            // When the target is the top, Enter runs before the pop, and then the newly exposed
            // top gets Focus.
            if (ReferenceEquals(stack.Peek(), target))
            {
                FileLogger.Log(StringTable.CZ() + target.Name);
                Run(target, StringTable.Cw(), target.Enter);
                stack.Pop();
                pausedTitles.Remove(target);
                if (stack.Count > 0)
                {
                    INamedTarget top = stack.Peek();
                    FileLogger.Log(StringTable.Cz() + top.Name);
                    Run(top, StringTable.Cv(), top.Focus);
                }
                return;
            }
            if (!stack.Contains(target))
            {
                return;
            }
            FileLogger.Log(StringTable.cA() + target.Name + StringTable.ca() + stack.Peek().Name + StringTable.Cy());
            Run(target, StringTable.Cw(), target.Enter);
            pausedTitles.Remove(target);
            // A deeper entry is removed by rebuilding the stack without it, pushing from bottom to
            // top so the others keep their order. The top gets no callback.
            INamedTarget[] entries = stack.ToArray();
            stack.Clear();
            for (int i = entries.Length - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(entries[i], target))
                {
                    stack.Push(entries[i]);
                }
            }
        }

        public void UpdateTop()
        {
            if (stack.Count == 0)
            {
                return;
            }
            INamedTarget top = stack.Peek();
            Run(top, StringTable.cB(), top.Reset);
        }

        /// <summary>
        /// Any exception from the callback is logged with the target's name and the stage label,
        /// then swallowed.
        /// </summary>
        private static void Run(INamedTarget target, string stage, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                FileLogger.LogError(string.Format(StringTable.cb(), target.Name, stage, ex));
            }
        }
    }
}
