// Stands in for Unity's engine API: MonoBehaviour, coroutines and yield instructions, stepped by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        static readonly List<Coroutine> s_running = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_gameObject == null || !_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            s_running.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine._owner == this) routine._done = true; }
        public void StopAllCoroutines() { foreach (var c in s_running) if (c._owner == this) c._done = true; }

        /// <summary>Host-facing: call once per frame; moves each running coroutine on by one step.</summary>
        public static void RunCoroutines()
        {
            foreach (var c in s_running.ToArray())
            {
                if (c._done) continue;
                if (c._owner == null || !c._owner.gameObject.activeInHierarchy) c._done = true;
                else c.Step();
            }
            s_running.RemoveAll(c => c._done);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour _owner;
        internal bool _done;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        Coroutine _waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        // Runs until the routine yields for a frame, waits on another coroutine, or ends.
        internal void Step()
        {
            try
            {
                while (!_done)
                {
                    if (_waitFor != null) { if (!_waitFor._done) return; _waitFor = null; }
                    var top = _stack.Peek();
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                        if (_stack.Count == 0) _done = true;
                        continue;
                    }
                    switch (top.Current)
                    {
                        case IEnumerator nested: _stack.Push(nested); continue;
                        case Coroutine other: _waitFor = other; continue;
                        default: return; // null or any other value: one frame
                    }
                }
            }
            catch (Exception e) { _done = true; Debug.LogException(e); }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>Host-facing: advances the clock by one frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 60f) => time += dt;
    }
}
