// Stand-in for the Unity engine: what the plug-in calls, with the engine's messages and a frame step.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using N = System.Numerics;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; }
    public static implicit operator bool(Object o) => o is object && !o.destroyed;
    public static T[] FindObjectsOfType<T>() where T : Object => Component.all.OfType<T>().ToArray();

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject copy = Instantiate(original);
        (copy.transform.position, copy.transform.rotation) = (position, rotation);
        return copy;
    }

    // Copies the tree: references into it point at the copy's parts; the game's data is copied too.
    public static GameObject Instantiate(GameObject original)
    {
        var map = new Dictionary<object, object>();
        // The copy keeps the original's name in this stub, whereas Unity names the copy after the
        // original with "(Clone)" appended.
        GameObject copy = Copy(original.transform, map);
        foreach (var pair in map.ToArray())
            if (pair.Key is Component part && !(part is Transform)) CopyFields(part, pair.Value, map);
        Component.Wake(copy.transform.GetComponentsInChildren<Component>());
        return copy;
    }

    private static GameObject Copy(Transform original, Dictionary<object, object> map)
    {
        var copy = new GameObject(original.name);
        (map[original], map[original.gameObject]) = (copy.transform, copy);
        (copy.transform.localPosition, copy.transform.localRotation) = (original.localPosition, original.localRotation);
        foreach (Component part in original.gameObject.components.Skip(1))
            copy.components.Add((Component)(map[part] = Activator.CreateInstance(part.GetType(), true)));
        foreach (Transform child in original.children) Copy(child, map).transform.Attach(copy.transform);
        return copy;
    }

    private static void CopyFields(object from, object to, Dictionary<object, object> map)
    {
        for (Type type = from.GetType(); type != null; type = type.BaseType)
            foreach (FieldInfo field in type.GetFields(Component.Members | BindingFlags.DeclaredOnly))
                if (field.IsPublic || field.IsDefined(typeof(SerializeField))) field.SetValue(to, Map(field.GetValue(from), map));
    }

    private static object Map(object value, Dictionary<object, object> map)
    {
        if (value == null) return null;
        if (map.TryGetValue(value, out object mapped)) return mapped;
        Type type = value.GetType();
        if (value is Object || type.IsValueType || type.Assembly != typeof(Object).Assembly) return value;
        object copy = map[value] = Activator.CreateInstance(type);
        CopyFields(value, copy, map);
        return copy;
    }

    // Runs OnDisable, then OnDestroy; a destroyed object tests false.
    public static void Destroy(GameObject obj)
    {
        // Destruction happens at once in this stub, while Unity delays it until after the current
        // Update loop, so there the object still tests true until then.
        Component[] parts = obj.transform.GetComponentsInChildren<Component>();
        Component.Send(parts, "OnDisable");
        Component.Send(parts, "OnDestroy");
        foreach (Component part in parts)
        {
            part.destroyed = part.gameObject.destroyed = true;
            Component.all.Remove(part);
        }
        obj.transform.Attach(null);
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new List<Component>();
    public GameObject(string name)
    {
        this.name = name;
        components.Add(new Transform { gameObject = this });
    }
    public Transform transform => (Transform)components[0];
    public T GetComponent<T>() => transform.GetComponent<T>();

    // Runs Awake, then OnEnable.
    public T AddComponent<T>() where T : Component, new()
    {
        var part = new T { gameObject = this };
        components.Add(part);
        Component.Wake(new Component[] { part });
        return part;
    }
}

public class Component : Object
{
    internal static readonly List<Component> all = new List<Component>();
    internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    public GameObject gameObject;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        transform.Tree().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    public T GetComponentInParent<T>() => GetComponent<T>() is T found ? found : transform.parent ? transform.parent.GetComponentInParent<T>() : default;

    internal static void Wake(Component[] parts)
    {
        all.AddRange(parts);
        Send(parts, "Awake");
        Send(parts, "OnEnable");
    }

    internal static void Send(IEnumerable<Component> parts, string message)
    {
        foreach (Component part in parts.ToArray())
            if (part is MonoBehaviour && !part.destroyed)
                part.GetType().GetMethod(message, Members)
                    ?.Invoke(part, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}

public class MonoBehaviour : Component { public bool isActiveAndEnabled => this; }

public sealed class Transform : Component
{
    internal readonly List<Transform> children = new List<Transform>();
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Transform parent { get; private set; }
    public Vector3 position
    {
        get => parent ? parent.rotation * localPosition + parent.position : localPosition;
        set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value;
    }
    public Quaternion rotation
    {
        get => parent ? parent.rotation * localRotation : localRotation;
        set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
    }
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);
    public bool IsChildOf(Transform other) => this == other || parent && parent.IsChildOf(other);
    /// <summary>
    /// Only direct children with an exact name match are found here; Unity's Find also takes a path
    /// such as "a/b" to reach deeper children.
    /// </summary>
    public Transform Find(string name) => children.Find(child => child.name == name);

    // Runs OnTransformParentChanged on the moved tree.
    public void SetParent(Transform to, bool worldPositionStays = true)
    {
        (Vector3 at, Quaternion turn) = (position, rotation);
        Attach(to);
        if (worldPositionStays) (position, rotation) = (at, turn);
        Send(GetComponentsInChildren<Component>(), "OnTransformParentChanged");
    }

    internal void Attach(Transform to)
    {
        parent?.children.Remove(this);
        parent = to;
        to?.children.Add(this);
    }

    internal IEnumerable<Transform> Tree() => children.SelectMany(child => child.Tree()).Prepend(this);
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    public static Vector2 operator *(Vector2 v, float d) => new Vector2(v.x * d, v.y * d);
}

#pragma warning disable CS0660, CS0661
public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
    public static Vector3 zero => default;
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);
    public float magnitude => ((N.Vector3)this).Length();
    public Vector3 normalized => magnitude > 1e-5f ? N.Vector3.Normalize(this) : zero;
    public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a, b);
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) =>
        vector - planeNormal * (Dot(vector, planeNormal) / Dot(planeNormal, planeNormal));
    public static Vector3 operator +(Vector3 a, Vector3 b) => N.Vector3.Add(a, b);
    public static Vector3 operator -(Vector3 a, Vector3 b) => N.Vector3.Subtract(a, b);
    public static Vector3 operator *(Vector3 a, float d) => N.Vector3.Multiply(a, d);
    /// <summary>
    /// Comparison is exact here, while Unity's == treats vectors within a tiny distance of each
    /// other as equal.
    /// </summary>
    public static bool operator ==(Vector3 a, Vector3 b) => ((N.Vector3)a).Equals(b);
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
    public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
}

public struct Quaternion
{
    private N.Quaternion value;
    public static Quaternion identity => new Quaternion { value = N.Quaternion.Identity };
    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { value = a.value * b.value };
    public static Vector3 operator *(Quaternion rotation, Vector3 point) => N.Vector3.Transform(point, rotation.value);
    public static Quaternion Inverse(Quaternion rotation) => new Quaternion { value = N.Quaternion.Inverse(rotation.value) };
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    // Turns +Z to forward and +Y toward upwards.
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards) =>
        new Quaternion { value = N.Quaternion.CreateFromRotationMatrix(N.Matrix4x4.CreateWorld(default, -(N.Vector3)forward, upwards)) };
}

public static class Mathf
{
    public const float Deg2Rad = (float)(Math.PI / 180.0);
    public static float Max(float a, float b) => Math.Max(a, b);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Tan(float f) => (float)Math.Tan(f);
}

public static class Random
{
    private static readonly System.Random source = new System.Random();
    public static Vector2 insideUnitCircle
    {
        get
        {
            Vector2 point;
            do point = new Vector2((float)source.NextDouble() * 2f - 1f, (float)source.NextDouble() * 2f - 1f);
            while (point.x * point.x + point.y * point.y > 1f);
            return point;
        }
    }
}

public static class Time
{
    private static double now;
    public static float time => (float)now;
    public static double fixedTimeAsDouble => now;

    // One engine frame: the clock moves, then Update and LateUpdate run on live behaviours.
    public static void Step(float deltaTime)
    {
        now += deltaTime;
        Component.Send(Component.all, "Update");
        Component.Send(Component.all, "LateUpdate");
    }
}

public sealed class SphereCollider : Component { public float radius = 0.5f; }

public struct RaycastHit { public float distance; public Vector3 point; public SphereCollider collider; }

public enum QueryTriggerInteraction { Ignore }

public static class LayerMask
{
    // The stand-in's colliders are on every layer.
    public static int GetMask(params string[] layerNames) => ~0;
}

public static class Physics
{
    // Every sphere the ray enters within maxDistance, unordered.
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
    {
        // The layer mask and trigger setting are ignored in this stub, while Unity only reports
        // colliders on the masked layers and honours the trigger setting.
        direction = direction.normalized;
        return Component.all.OfType<SphereCollider>().Select(sphere =>
        {
            Vector3 toCenter = sphere.transform.position - origin, off = toCenter - direction * Vector3.Dot(toCenter, direction);
            float depth = sphere.radius * sphere.radius - Vector3.Dot(off, off), distance = Vector3.Dot(toCenter, direction) - (float)Math.Sqrt(depth);
            return new RaycastHit { distance = depth >= 0f && distance >= 0f ? distance : float.MaxValue, point = origin + direction * distance, collider = sphere };
        }).Where(hit => hit.distance <= maxDistance).ToArray();
    }
}

public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

public sealed class Animator : Component { public AnimatorCullingMode cullingMode; }

// Reads the placeholder for the engine-built bundle, a line per marker: "<model>/<marker> x y z".
public sealed class AssetBundle : Object
{
    private readonly Dictionary<string, GameObject> models = new Dictionary<string, GameObject>();

    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        var bundle = new AssetBundle();
        foreach (string line in Encoding.UTF8.GetString(binary).Split('\n').Where(l => l.Trim().Length > 0 && l[0] != '#'))
        {
            string[] f = line.Trim().Split(' ', '/');
            float[] at = f.Skip(2).Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float a) ? a : float.NaN).ToArray();
            if (f.Length != 5 || at.Any(float.IsNaN)) return null;
            if (!bundle.models.TryGetValue(f[0], out GameObject model)) model = bundle.models[f[0]] = new GameObject(f[0]);
            Transform part = new GameObject(f[1]).transform;
            part.SetParent(model.transform, false);
            part.localPosition = new Vector3(at[0], at[1], at[2]);
        }
        return bundle;
    }

    public T LoadAsset<T>(string name) where T : Object => models.TryGetValue(name, out GameObject model) ? model as T : null;

    /// <summary>
    /// Does nothing here; Unity frees the bundle and, when given true, also destroys the objects
    /// loaded from it.
    /// </summary>
    public void Unload(bool unloadAllLoadedObjects) { }
}

public sealed class Texture2D : Object
{
    public int width, height;
    public TextureWrapMode wrapMode;
    /// <summary>
    /// Width and height are writable fields here, where Unity's are read-only properties.
    /// </summary>
    public Texture2D(int width, int height) => (this.width, this.height) = (width, height);
}

public enum TextureWrapMode { Repeat, Clamp }

public struct Rect { public Rect(float x, float y, float width, float height) { } }

/// <summary>
/// Ignores the texture, rect and pivot in this stub and returns an empty sprite, while Unity builds
/// the sprite from that part of the texture.
/// </summary>
public sealed class Sprite : Object { public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(); }

public enum RuntimePlatform { OSXPlayer, WindowsPlayer, LinuxPlayer, WindowsServer, LinuxServer }

public static class Application
{
    /// <summary>
    /// Follows the host operating system here and never reports a server platform, unlike Unity,
    /// which reports the platform of the running build.
    /// </summary>
    public static RuntimePlatform platform => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? RuntimePlatform.LinuxPlayer : RuntimePlatform.OSXPlayer;
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }
