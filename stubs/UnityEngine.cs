// Stand-in for the Unity engine (UnityEngine), which can't be had here: a plain object model with only the
// members that the mod and the stand-in game call. Nothing is drawn, and there is no frame loop: the host calls
// the game's steps itself. Destroy takes effect at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Object
    {
        private static readonly List<Object> Live = new List<Object>();
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;
        private bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.OnDestroyed();
            }
        }

        /// <summary>Clones a GameObject, or the GameObject of a component and returns the clone's component.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            // Unlike Unity's Instantiate, Clone does not remap references in the copied fields to
            // the clone's own objects. It also copies private fields that carry no serialization
            // attribute, and it never runs the clone's Awake.
            GameObject copy = source.Clone(parent);
            return original is GameObject
                ? (T)(Object)copy
                : (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }

        /// <summary>
        /// Unlike Unity's default searches, both of these also return objects whose GameObject is
        /// inactive.
        /// </summary>
        public static Object FindObjectOfType(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);

        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().ToArray();

        internal virtual void OnDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object left, Object right)
        {
            bool leftGone = left is null || left.destroyed;
            bool rightGone = right is null || right.destroyed;
            return leftGone || rightGone ? leftGone && rightGone : ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => instanceId;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Any(typeof(RectTransform).IsAssignableFrom) ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes. Unlike Unity, no OnEnable or OnDisable runs, and the children's
        /// state is not affected.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive GameObject, whereas Unity waits until the object
            // is activated.
            Component component = Attach((Component)Activator.CreateInstance(type));
            (component as MonoBehaviour)?.Wake();
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            // Inactive children are searched too. Unity's GetComponentInChildren skips them unless
            // includeInactive is true.
            for (int index = 0; found == null && index < transform.childCount; index++)
            {
                found = transform.GetChild(index).gameObject.GetComponentInChildren<T>();
            }

            return found;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>Copies the components' serialized fields (those not marked NonSerialized) and the children.</summary>
        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(name + "(Clone)", transform.GetType()) { hideFlags = hideFlags, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            CopyFields(transform, copy.transform);
            foreach (Component component in components.Where(component => !(component is Transform)))
            {
                CopyFields(component, copy.Attach((Component)Activator.CreateInstance(component.GetType())));
            }

            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Clone(copy.transform);
            }

            return copy;
        }

        private static void CopyFields(Component source, Component target)
        {
            for (Type type = source.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsNotSerialized)
                    {
                        field.SetValue(target, field.GetValue(source));
                    }
                }
            }
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.OnDestroyed();
            }

            transform.SetParent(null, false);
            foreach (Component component in components.ToArray())
            {
                component.OnDestroyed();
            }

            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal override void OnDestroyed()
        {
            gameObject.components.Remove(this);
            base.OnDestroyed();
        }
    }

    /// <summary>Awake runs when the component is added; OnDestroy when it or its GameObject is destroyed.</summary>
    public class MonoBehaviour : Component
    {
        internal void Wake() => Awake();

        protected virtual void Awake()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        internal override void OnDestroyed()
        {
            OnDestroy();
            base.OnDestroyed();
        }
    }

    /// <summary>Positions are world positions; a parent does not move its children.</summary>
    public class Transform : Component
    {
        [NonSerialized]
        internal readonly List<Transform> children = new List<Transform>();

        [field: NonSerialized]
        public Transform parent { get; private set; }

        public Vector3 position { get; set; }

        public Vector3 localScale { get; set; } = Vector3.one;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public int GetSiblingIndex() => parent is null ? 0 : parent.children.IndexOf(this);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; }
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }
    }

    public class AudioSource : Component
    {
        public float pitch { get; set; } = 1f;
    }

    public sealed class Texture2D : Object
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        /// <summary>Takes the size from a PNG's header; pixels are not decoded. False for bytes that are no PNG.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity also loads JPG data; here anything other than a PNG gives false.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)
                || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
            {
                return false;
            }

            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Rect rect;
        private float pixelsPerUnit;

        public Bounds bounds => new Bounds { size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f) };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // The texture and the pivot are not kept; only rect and pixelsPerUnit feed into
            // bounds.
            return new Sprite { rect = rect, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x, y, width, height;
    }

    public struct Color
    {
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public float r, g, b, a;
    }

    public struct Vector2
    {
        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float x, y;
    }

    public struct Vector3
    {
        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float x, y, z;

        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float x, y, z, w;

        /// <summary>Degrees; as in Unity, the rotation turns about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float axisX, float axisY, float axisZ, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float sin = (float)Math.Sin(half);
            return new Quaternion(axisX * sin, axisY * sin, axisZ * sin, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>Rotates v: with t = 2 (q.xyz × v), the result is v + w t + q.xyz × t.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + q.y * tz - q.z * ty,
                v.y + q.w * ty + q.z * tx - q.x * tz,
                v.z + q.w * tz + q.x * ty - q.y * tx);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Abs(float value) => Math.Abs(value);

        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>
        /// NextDouble is always below 1, so the maximum itself is never returned, whereas Unity's
        /// float Range can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
    }
}
