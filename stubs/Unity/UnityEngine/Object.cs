// Stands in for Unity's engine API: Object (live-object registry, destroy, find), Resources.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public class Object
    {
        static int s_nextId;
        static readonly List<Object> s_live = new List<Object>();
        readonly int _id = ++s_nextId;
        internal bool _destroyed;
        string _name = "";

        public Object() { s_live.Add(this); }

        public string name
        {
            get => this is Component c && c.gameObject is { } go ? go.name : _name;
            set { if (this is Component c && c.gameObject is { } go) go.name = value; else _name = value ?? ""; }
        }

        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;

        static bool Alive(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object x, Object y) => x is null || y is null ? !Alive(x) && !Alive(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);

        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            // In this stub the object is destroyed at once, so it reads as destroyed on the next
            // line, whereas Unity's Destroy waits until after the current update loop.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }
        internal void MarkDestroyed() { _destroyed = true; s_live.Remove(this); }

        static bool Visible(Object o, bool includeInactive) =>
            includeInactive || o switch { GameObject g => g.activeInHierarchy, Component c => c.gameObject != null && c.gameObject.activeInHierarchy, _ => true };
        internal static IEnumerable<T> Live<T>(bool includeInactive) => s_live.ToArray().OfType<T>().Where(o => Visible(o as Object, includeInactive));

        /// <summary>
        /// sortMode is ignored, so results come in creation order, whereas Unity sorts by instance
        /// ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
        public static T FindAnyObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => Live<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
    }

    public static class Resources
    {
        /// <summary>
        /// In this stub only objects created in this process are returned, inactive ones included,
        /// whereas Unity also returns loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live<T>(true).ToArray();
    }

    // Calls a parameterless message method (Awake, OnEnable, ...) declared anywhere in the type chain, any visibility.
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_cache[(type, name)] = m;
        }
        internal static void Send(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }
}
