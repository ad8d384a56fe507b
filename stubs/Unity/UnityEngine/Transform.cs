// Stands in for Unity's engine API: Transform and RectTransform (parent/children, positions, settable world corners).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 position
        {
            // Only parent positions are added here, whereas Unity also applies each parent's
            // rotation and scale.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public Transform parent { get => _parent; set => SetParent(value); }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent is not null && parent.IsChildOf(this)) return;
            bool was = gameObject.activeInHierarchy;
            var pos = position;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays) position = pos;
            if (was != gameObject.activeInHierarchy) PropagateActive(!was);
        }

        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t._parent) if (t == parent) return true; return false; }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t._children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        // Sends OnEnable/OnDisable down the subtree whose active-in-hierarchy state just changed.
        internal void PropagateActive(bool active)
        {
            foreach (var c in gameObject._components.ToArray())
            {
                if (!active) (c as MonoBehaviour)?.StopAllCoroutines();
                if (c is Behaviour b && b.enabled) Messages.Send(c, active ? "OnEnable" : "OnDisable");
            }
            foreach (var child in _children.ToArray())
                if (child.gameObject.activeSelf) child.PropagateActive(active);
        }
    }

    public class RectTransform : Transform
    {
        Vector3 _bottomLeft, _topRight;

        /// <summary>Host-facing: where this rect sits on screen (nothing is laid out here).</summary>
        public void SetWorldCorners(Vector3 bottomLeft, Vector3 topRight) { _bottomLeft = bottomLeft; _topRight = topRight; }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            fourCornersArray[0] = _bottomLeft;
            fourCornersArray[1] = new Vector3(_bottomLeft.x, _topRight.y, _bottomLeft.z);
            fourCornersArray[2] = _topRight;
            fourCornersArray[3] = new Vector3(_topRight.x, _bottomLeft.y, _bottomLeft.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and x and y are returned as they are, whereas Unity projects the
        /// point through the camera when one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
