// Stand-in for the Unity engine, which can't be had here: only the members PlayAsMob and its host use,
// written from those callers, plus Frame.Step, which plays one engine frame for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; }
        internal virtual bool Alive => !m_destroyed;
        public static implicit operator bool(Object o) => o is not null && o.Alive;
        /// <summary>A live copy of every component, each woken with Awake once all are in place.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = new GameObject(original.name + "(Clone)") { layer = original.layer };
            go.transform.SetPositionAndRotation(position, rotation); go.transform.lossyScale = original.transform.lossyScale;
            // Each component is a shallow field copy, so lists and other reference-typed fields
            // are shared with the original, and child objects are not copied. Unity copies
            // serialized fields and the whole hierarchy.
            foreach (var c in original.m_components) { var copy = (Component)c.MemberwiseClone(); copy.gameObject = go; go.m_components.Add(copy); }
            foreach (var c in go.m_components.ToList()) Frame.Call(c, "Awake");
            return go;
        }
        public static void Destroy(Object obj)
        {
            // Destruction happens at once, and child transforms stay alive; Unity destroys at the
            // end of the frame and takes children with it.
            if (!obj) return;
            if (obj is GameObject go) { foreach (var c in go.m_components.ToList()) Destroy(c); go.m_destroyed = true; GameObject.s_live.Remove(go); return; }
            var component = (Component)obj;
            if (component.gameObject.m_live) { if (component is Behaviour { enabled: true }) Frame.Call(component, "OnDisable"); Frame.Call(component, "OnDestroy"); }
            component.m_destroyed = true; component.gameObject.m_components.Remove(component);
        }
    }
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new();
        internal readonly List<Component> m_components = new();
        internal readonly bool m_live;
        public int layer;
        public Transform transform { get; }
        /// <summary>A prefab is not live: its components get no Awake, no frame calls and no network object.</summary>
        public GameObject(string name, bool prefab = false) { this.name = name; transform = new Transform { gameObject = this }; m_live = !prefab; if (m_live) s_live.Add(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) { var c = (Component)Activator.CreateInstance(type, true); c.gameObject = this; m_components.Add(c); if (m_live) Frame.Call(c, "Awake"); return c; }
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
    }
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => !m_destroyed && gameObject;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    }
    public class Behaviour : Component
    {
        private bool m_enabled = true;
        /// <summary>
        /// Turning a behaviour back on sends no OnEnable, and none is sent after Awake either,
        /// unlike Unity.
        /// </summary>
        public bool enabled { get => m_enabled; set { if (m_enabled == value) return; m_enabled = value; if (!value && gameObject.m_live) Frame.Call(this, "OnDisable"); } }
        public bool isActiveAndEnabled => m_enabled && this && gameObject.m_live;
    }
    public class MonoBehaviour : Behaviour { }
    public sealed class Transform : Component
    {
        /// <summary>
        /// These are plain fields, so a child keeps its own position when its parent moves, unlike
        /// Unity, where parenting carries children along.
        /// </summary>
        public Vector3 position, lossyScale = Vector3.one; public Quaternion rotation; public Transform parent;
        public Vector3 forward => rotation * Vector3.forward;
        public bool IsChildOf(Transform other) { for (var t = this; t != null; t = t.parent) if (t == other) return true; return false; }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
    }
    public enum RigidbodyConstraints { None = 0, FreezeAll = 126 }
    public sealed class Rigidbody : Component
    {
        public RigidbodyConstraints constraints; public Vector3 linearVelocity, angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }
    public class Collider : Component { }
    public sealed class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }
    public sealed class AudioListener : Behaviour { }
    public struct RaycastHit { public float distance; public Vector3 point; public Collider collider; }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        { var count = 0; foreach (var hit in Cast(origin, 0f, direction, maxDistance, layerMask)) if (count < results.Length) results[count++] = hit; return count; }
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        { hitInfo = Cast(origin, radius, direction, maxDistance, layerMask).OrderBy(h => h.distance).FirstOrDefault(); return hitInfo.collider != null; }
        // Sphere colliders of live objects on the mask's layers; one that holds the origin is not hit.
        private static IEnumerable<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask)
        {
            var dir = direction.normalized;
            foreach (var go in GameObject.s_live.ToArray()) if ((layerMask >> go.layer & 1) != 0) foreach (var c in go.GetComponents<SphereCollider>())
            {
                var centre = c.transform.position + c.center; var reach = c.radius * c.transform.lossyScale.x + radius;
                var to = centre - origin; var along = Vector3.Dot(to, dir); var miss = to.sqrMagnitude - along * along;
                if (to.sqrMagnitude <= reach * reach || miss > reach * reach) continue;
                var distance = along - Mathf.Sqrt(reach * reach - miss); var at = origin + dir * distance;
                if (distance >= 0f && distance <= maxDistance) yield return new RaycastHit { distance = distance, point = at + (centre - at).normalized * radius, collider = c };
            }
        }
    }
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 v, float f) => new(v.x * f, v.y * f);
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default; public static Vector3 one => new(1f, 1f, 1f); public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f); public static Vector3 back => new(0f, 0f, -1f); public static Vector3 right => new(1f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z; public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 ClampMagnitude(Vector3 v, float max) => v.magnitude > max ? v.normalized * max : v;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
        public static Vector3 operator /(Vector3 v, float f) => new(v.x / f, v.y / f, v.z / f);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }
    /// <summary>Kept as its Euler angles (0..360); a vector turns about z, then x, then y.</summary>
    public struct Quaternion
    {
        public Vector3 eulerAngles;
        /// <summary>
        /// Stored as Euler angles, so the default value is the identity; in Unity,
        /// default(Quaternion) is all zeros.
        /// </summary>
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new() { eulerAngles = new(Mathf.Repeat(x, 360f), Mathf.Repeat(y, 360f), Mathf.Repeat(z, 360f)) };
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var e = q.eulerAngles * Mathf.Deg2Rad; float s = MathF.Sin(e.z), c = MathF.Cos(e.z);
            v = new(v.x * c - v.y * s, v.x * s + v.y * c, v.z);
            s = MathF.Sin(e.x); c = MathF.Cos(e.x); v = new(v.x, v.y * c - v.z * s, v.y * s + v.z * c);
            s = MathF.Sin(e.y); c = MathF.Cos(e.y); return new(v.x * c + v.z * s, v.y, v.z * c - v.x * s);
        }
    }
    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Sqrt(float f) => MathF.Sqrt(f); public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Min(float a, float b) => Math.Min(a, b); public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f); public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Repeat(float t, float length) => t - MathF.Floor(t / length) * length;
        public static float DeltaAngle(float current, float target) { var delta = Repeat(target - current, 360f); return delta > 180f ? delta - 360f : delta; }
    }
    public static class Time { public static float time, deltaTime = 0.02f, fixedDeltaTime = 0.02f; public static int frameCount; }
    public static class Screen { public static int width = 1920, height = 1080; }
    public enum TextAnchor { UpperLeft }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
    public sealed class GUIContent { public string text; public GUIContent(string text) => this.text = text; }
    public sealed class GUIStyle
    {
        public TextAnchor alignment; public int fontSize = 12; public bool wordWrap; public RectOffset padding = new();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; wordWrap = other.wordWrap; padding = other.padding; }
        /// <summary>
        /// Line count times font size plus padding, without Unity's text measuring or word wrap.
        /// For example, two lines at size 12 with no padding give 24.
        /// </summary>
        public float CalcHeight(GUIContent content, float width) => content.text.Split('\n').Length * fontSize + padding.top + padding.bottom;
    }
    public sealed class GUISkin { public GUIStyle box = new(); }
    public static class GUI
    {
        public static GUISkin skin = new();
        /// <summary>The last box drawn in this frame, for the host; null when none was.</summary>
        public static string boxText; public static Rect boxRect;
        public static void Box(Rect position, string text, GUIStyle style) { boxRect = position; boxText = text; }
    }
    /// <summary>Stand-in only: one engine frame for the host.</summary>
    public static class Frame
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        /// <summary>Advances Time by one 0.02 s frame, then calls FixedUpdate, Update, LateUpdate and OnGUI on every enabled behaviour of every live object.</summary>
        public static void Step(int frames = 1)
        {
            for (var i = 0; i < frames; i++)
            {
                Time.time += Time.deltaTime; Time.frameCount++; GUI.boxText = null;
                // Exactly one FixedUpdate runs per frame, and no Start is sent; Unity runs the
                // fixed step at its own rate, zero or more times per frame.
                foreach (var phase in new[] { "FixedUpdate", "Update", "LateUpdate", "OnGUI" })
                    foreach (var go in GameObject.s_live.ToArray()) foreach (var b in go.GetComponents<Behaviour>()) if (b.isActiveAndEnabled) Call(b, phase);
            }
        }
        internal static void Call(Component c, string name)
        {
            var key = (c.GetType(), name);
            if (!s_methods.TryGetValue(key, out var method))
                for (var t = key.Item1; method == null && t != null; t = t.BaseType) s_methods[key] = method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            try { method?.Invoke(c, null); } catch (TargetInvocationException e) { System.Console.WriteLine($"[Error  :  Unity] {c.name}.{name}: {e.InnerException}"); }
        }
    }
}
