// Stands in for Unity's UnityEngine.Events API: UnityAction delegates and UnityEvent with runtime and persistent listeners.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        readonly List<(Object target, string method)> _persistent = new List<(Object, string)>();

        public int GetPersistentEventCount() => _persistent.Count;
        public string GetPersistentMethodName(int index) => _persistent[index].method;
        /// <summary>Host-facing: adds a listener as one set up in the editor (target's method by name).</summary>
        public void AddPersistentListener(Object target, string methodName) => _persistent.Add((target, methodName));

        // Calls each persistent target's method by name: with the argument when it takes one, else without.
        protected void InvokePersistent(object[] args)
        {
            foreach (var (target, method) in _persistent.ToArray())
            {
                if (!target) continue;
                MethodInfo m = null;
                for (var t = target.GetType(); t != null && m == null; t = t.BaseType)
                {
                    const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    if (args.Length == 1) m = Array.Find(t.GetMethods(F), x => x.Name == method && x.GetParameters().Length == 1 && x.GetParameters()[0].ParameterType.IsInstanceOfType(args[0]));
                    m ??= t.GetMethod(method, F, null, Type.EmptyTypes, null);
                }
                if (m == null) { Debug.LogWarning($"Persistent listener {target.GetType().Name}.{method} not found"); continue; }
                m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        /// <summary>
        /// List.Remove drops only the first matching entry, so a listener added twice still runs
        /// once more, whereas Unity's RemoveListener removes every matching call.
        /// </summary>
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void Invoke()
        {
            InvokePersistent(Array.Empty<object>());
            foreach (var c in _calls.ToArray()) c();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        /// <summary>
        /// As in the parameterless event, only the first matching listener is removed, whereas
        /// Unity removes all of them.
        /// </summary>
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (var c in _calls.ToArray()) c(arg0);
        }
    }
}
