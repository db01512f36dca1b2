// Stand-in for the Unity engine's Transform, RectTransform, Canvas and their 2D math, written
// for this project's callers: hierarchy, sibling order, Find("a/b"), and rects, world corners and
// InverseTransformPoint as plain 2D math (no rotation) from the root canvas's size, which is the
// screen's divided by the scale its canvas scaler gives it (its localScale).
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform? _parent;
        private List<Transform> _children = new();
        private Vector3 _localPosition;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }

        public Transform? parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform? parent) => SetParent(parent, true);
        /// <summary>
        /// worldPositionStays is ignored here, and the local position is kept either way. Unity
        /// instead, when it is true, changes the local position so that the world position stays
        /// the same.
        /// </summary>
        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            Detach();
            _parent = parent;
            parent?._children.Add(this);
        }

        internal void Detach()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        /// <summary>Moves parent, children and place over to the RectTransform that replaces this one.</summary>
        internal void HandOver(Transform next)
        {
            next._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = next;
            next._children = _children;
            foreach (var c in _children) c._parent = next;
            _children = new List<Transform>();
            _parent = null;
            Forget();
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent._children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(System.Math.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform? Find(string path)
        {
            var at = this;
            foreach (var part in path.Split('/'))
            {
                Transform? next = null;
                foreach (var c in at._children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                at = next;
            }
            return at;
        }

        public bool IsChildOf(Transform? parent)
        {
            if (parent == null) return false;
            for (var t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                for (var t = _parent; t != null; t = t._parent) s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, s.z * t.localScale.z);
                return s;
            }
        }

        /// <summary>
        /// No rotation is ever applied here, since localEulerAngles is stored but never read. In
        /// Unity, TransformPoint and InverseTransformPoint also rotate the point.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local)
        {
            var p = localPosition + new Vector3(local.x * localScale.x, local.y * localScale.y, local.z * localScale.z);
            return _parent == null ? p : _parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var p = _parent == null ? world : _parent.InverseTransformPoint(world);
            p -= localPosition;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, localScale.z == 0 ? 0 : p.z / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        /// <summary>The parent's size, the screen's for a root canvas, nothing for another root.</summary>
        private Vector2 ParentSize(out Vector2 parentPivot)
        {
            if (parent is RectTransform p) { parentPivot = p.pivot; return p.rect.size; }
            parentPivot = Vector2.zero;
            return Vector2.zero;
        }

        private bool IsScreenRoot => parent == null && GetComponent<Canvas>() != null;

        public Rect rect
        {
            get
            {
                var size = IsScreenRoot ? new Vector2(Screen.width / localScale.x, Screen.height / localScale.y)
                    : Vector2.Scale(ParentSize(out _), anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Where the pivot sits relative to the parent's pivot.</summary>
        public override Vector3 localPosition
        {
            get
            {
                if (IsScreenRoot) return new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0);
                var parentSize = ParentSize(out var parentPivot);
                var anchorRef = Vector2.Scale(parentSize, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
                var at = anchorRef + anchoredPosition - Vector2.Scale(parentSize, parentPivot);
                return new Vector3(at.x, at.y, 0);
            }
            set
            {
                var parentSize = ParentSize(out var parentPivot);
                var anchorRef = Vector2.Scale(parentSize, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
                anchoredPosition = (Vector2)value + Vector2.Scale(parentSize, parentPivot) - anchorRef;
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen space is world space here: a screen-space-overlay canvas.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera? cam = null)
        {
            var corners = new Il2CppStructArray<Vector3>(4);
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x
                && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour { }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera? worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                var top = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) top = c;
                return top;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }
}
