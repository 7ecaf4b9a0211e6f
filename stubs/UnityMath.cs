// Stand-in for Unity's value types, transforms, cameras and canvases: plain arithmetic, not the real Unity.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ")";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public float this[int index]
        {
            get => index == 0 ? x : index == 1 ? y : index == 2 ? z : throw new IndexOutOfRangeException();
            set { if (index == 0) x = value; else if (index == 1) y = value; else if (index == 2) z = value; else throw new IndexOutOfRangeException(); }
        }
        public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => "RGBA(" + r.ToString("F3") + ", " + g.ToString("F3") + ", " + b.ToString("F3") + ", " + a.ToString("F3") + ")";
    }

    public struct Rect
    {
        public float width, height;
        public Rect(float width, float height) { this.width = width; this.height = height; }
        public Vector2 size => new Vector2(width, height);
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent => m_parent is null || m_parent.m_destroyed ? null : m_parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        /// <summary>
        /// Only positions are added up the parent chain; parents' rotation and scale are ignored,
        /// unlike Unity, so SetParent with worldPositionStays keeps just the position.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetAsFirstSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Insert(0, this); } }
        public void SetAsLastSibling() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent.m_children.Add(this); } }

        internal void TakeOver(Transform old)
        {
            m_parent = old.m_parent;
            m_children = old.m_children;
            foreach (Transform c in m_children) c.m_parent = this;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            localPosition = old.localPosition; localScale = old.localScale; localRotation = old.localRotation;
        }

        internal override object Clone()
        {
            var copy = (Transform)MemberwiseClone();
            copy.m_children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// These are independent values and rect never reads them, whereas in Unity they are
        /// derived from and write through to anchoredPosition and sizeDelta.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>Size from sizeDelta plus the stretch between the anchors over the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                Vector2 p = parent is RectTransform pr ? pr.rect.size : Vector2.zero;
                return new Rect(sizeDelta.x + (anchorMax.x - anchorMin.x) * p.x, sizeDelta.y + (anchorMax.y - anchorMin.y) * p.y);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen point to the rect's local space; with no camera (overlay canvas) the root rect spans the screen from (0,0).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam and the rect's placement are ignored and the result is always true; for a
            // 200×100 root rect with a centred pivot, screen point (150, 80) gives (50, 30).
            Vector2 size = rect.rect.size;
            localPoint = new Vector2(screenPoint.x - rect.pivot.x * size.x, screenPoint.y - rect.pivot.y * size.y);
            return true;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public int pixelWidth = 1920, pixelHeight = 1080;

        /// <summary>A plain perspective projection for a camera looking down +z from its position; z is the depth (≤ 0 behind).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            // Camera rotation is ignored, unlike Unity. With fieldOfView 60 and pixelHeight 1080,
            // f = 540 / tan 30° ≈ 935.3, so a point 1 right and 10 ahead maps to x ≈ 960 + 93.5.
            float f = pixelHeight * 0.5f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            if (d.z == 0f) return new Vector3(pixelWidth * 0.5f, pixelHeight * 0.5f, 0f);
            return new Vector3(pixelWidth * 0.5f + d.x / d.z * f, pixelHeight * 0.5f + d.y / d.z * f, d.z);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }
}
