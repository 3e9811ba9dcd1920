// Stand-in for the Unity engine (UnityEngine): only the members that the plug-in and the example host
// use. The math is real; there is no renderer, scene or player loop: the host sets Time and Input and
// calls the updates itself. Every transform has unit scale.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using N = System.Numerics;

namespace UnityEngine;

public class Object : Il2CppObjectBase
{
    private static readonly List<Object> live = new();
    private bool destroyed;

    public virtual string name { get; set; } = "";

    // A destroyed object counts as null.
    public static implicit operator bool(Object value) => value is not null && !value.destroyed;

    public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object value && this == value;

    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Every live object of the type is returned here, whatever its activeInHierarchy or enabled
    /// state. Unity leaves out objects on inactive GameObjects.
    /// </summary>
    public static T[] FindObjectsOfType<T>() where T : Object => live.OfType<T>().ToArray();

    /// <summary>
    /// As the engine does: an enabled behaviour gets OnDisable, then OnDestroy, and only then is gone.
    /// </summary>
    public static void Destroy(Object obj)
    {
        // Everything happens at once here, and a destroyed GameObject takes none of its components
        // or children with it. Unity delays destruction to the end of the frame and destroys a
        // GameObject's components and children along with it.
        if (!obj) return;
        if (obj is not Behaviour { enabled: false }) Send(obj, "OnDisable");
        Send(obj, "OnDestroy");
        obj.destroyed = true;
        live.Remove(obj);
        if (obj is Component component) component.gameObject.components.Remove(component);
    }

    internal static void Register(Object obj) => live.Add(obj);

    private static void Send(Object obj, string message) => obj.GetType().GetMethod(message,
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(obj, null);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = AddComponent<Transform>();
    }

    public Transform transform { get; }

    /// <summary>
    /// This is settable and independent of the parents here. In Unity it is read-only and false
    /// whenever the object or any ancestor is inactive.
    /// </summary>
    public bool activeInHierarchy { get; set; } = true;

    /// <summary>
    /// An injected class, one from outside the engine and the game, is created through its
    /// (IntPtr) constructor and only once it is registered.
    /// </summary>
    public T AddComponent<T>() where T : Component
    {
        Type type = typeof(T);
        // No Awake or OnEnable is sent to the new component here, unlike Unity, which calls them
        // during AddComponent on an active GameObject.
        T component = type.Assembly == typeof(Object).Assembly ? (T)Activator.CreateInstance(type)
            : ClassInjector.IsRegistered(type) ? (T)Activator.CreateInstance(type, IntPtr.Zero)
            : throw new InvalidOperationException(type + " is not registered in IL2CPP.");
        component.gameObject = this;
        components.Add(component);
        Register(component);
        return component;
    }

    public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

    public T GetComponentInChildren<T>() where T : Component => transform.GetComponentInChildren<T>();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>().FirstOrDefault();

    /// <summary>
    /// This object's components first, then each child's, depth first.
    /// </summary>
    public T[] GetComponentsInChildren<T>() where T : Component
    {
        // Components on inactive GameObjects are collected too. Unity's GetComponentsInChildren
        // and GetComponentInChildren skip them unless asked to include them.
        List<T> found = new();
        Collect(transform, found);
        return found.ToArray();
    }

    private static void Collect<T>(Transform at, List<T> found)
    {
        found.AddRange(at.gameObject.components.OfType<T>());
        for (int i = 0; i < at.childCount; i++) Collect(at.GetChild(i), found);
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// Setting this sends neither OnEnable nor OnDisable here, whereas Unity does.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour()
    {
    }

    public MonoBehaviour(IntPtr pointer)
    {
    }
}

public sealed class Transform : Component
{
    private readonly List<Transform> children = new();

    public Transform parent { get; private set; }

    public int childCount => children.Count;

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 position
    {
        get => parent ? parent.TransformPoint(localPosition) : localPosition;
        set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
    }

    public Quaternion rotation
    {
        get => parent ? parent.rotation * localRotation : localRotation;
        set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
    }

    public Vector3 right => rotation * Vector3.right;

    public Vector3 up => rotation * Vector3.up;

    public Vector3 forward => rotation * Vector3.forward;

    public Transform GetChild(int index) => children[index];

    public void SetParent(Transform value, bool worldPositionStays)
    {
        (Vector3 worldPosition, Quaternion worldRotation) = (position, rotation);
        parent?.children.Remove(this);
        parent = value;
        value?.children.Add(this);
        if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    /// <summary>
    /// True for this transform itself and for any transform above it.
    /// </summary>
    public bool IsChildOf(Transform ancestor)
    {
        for (Transform at = this; at; at = at.parent)
            if (at == ancestor) return true;
        return false;
    }

    public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public Vector3 TransformVector(Vector3 vector) => rotation * vector;
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 right => new(1, 0, 0);

    public static Vector3 up => new(0, 1, 0);

    public static Vector3 forward => new(0, 0, 1);

    public float sqrMagnitude => x * x + y * y + z * z;

    public float magnitude => MathF.Sqrt(sqrMagnitude);

    public Vector3 normalized => magnitude > 1E-5f ? this / magnitude : default;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);

    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public static Vector3 operator *(float d, Vector3 a) => a * d;

    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

    /// <summary>
    /// The angle between two vectors in degrees, 0 to 180; 0 when either is zero.
    /// </summary>
    public static float Angle(Vector3 from, Vector3 to)
    {
        float lengths = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        return lengths < 1E-15f ? 0 : MathF.Acos(Math.Clamp(Dot(from, to) / lengths, -1f, 1f)) * 180 / MathF.PI;
    }

    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Quaternion
{
    public float x;
    public float y;
    public float z;
    public float w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0, 0, 0, 1);

    // a * b turns by b first, then by a: the Hamilton product.
    public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.Numerics * b.Numerics);

    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        N.Vector3 turned = N.Vector3.Transform(new N.Vector3(point.x, point.y, point.z), rotation.Numerics);
        return new Vector3(turned.X, turned.Y, turned.Z);
    }

    public static Quaternion Inverse(Quaternion rotation) => From(N.Quaternion.Inverse(rotation.Numerics));

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
        From(N.Quaternion.Slerp(a.Numerics, b.Numerics, Math.Clamp(t, 0f, 1f)));

    public static Quaternion AngleAxis(float degrees, Vector3 axis) => From(N.Quaternion.CreateFromAxisAngle(
        N.Vector3.Normalize(new N.Vector3(axis.x, axis.y, axis.z)), degrees * MathF.PI / 180));

    /// <summary>
    /// The angle in degrees of the turn from a to b, the shorter way round.
    /// </summary>
    public static float Angle(Quaternion a, Quaternion b)
    {
        N.Quaternion turn = N.Quaternion.Conjugate(a.Numerics) * b.Numerics;
        return 2 * MathF.Atan2(new N.Vector3(turn.X, turn.Y, turn.Z).Length(), MathF.Abs(turn.W)) * 180 / MathF.PI;
    }

    private N.Quaternion Numerics => new(x, y, z, w);

    private static Quaternion From(N.Quaternion value) => new(value.X, value.Y, value.Z, value.W);
}

public struct Bounds
{
    public Vector3 center;
    public Vector3 extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        this.center = center;
        extents = size * 0.5f;
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => a > b ? a : b;
}

public static class Time
{
    /// <summary>
    /// Both are settable here. In Unity they are read-only and advanced by the engine.
    /// </summary>
    public static float time { get; set; }

    public static int frameCount { get; set; }
}

public enum KeyCode
{
    /// <summary>
    /// G is 0 in this stub, where Unity's KeyCode.G is 103.
    /// </summary>
    G,
}

public static class Input
{
    /// <summary>
    /// The keys pressed down in this frame, which the host sets.
    /// </summary>
    public static readonly HashSet<KeyCode> KeysDown = new();

    public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
}

public sealed class Camera : Behaviour
{
    /// <summary>
    /// The vertical field of view in degrees.
    /// </summary>
    public float fieldOfView { get; set; } = 60;

    /// <summary>
    /// This is fixed at 16:9 here. Unity derives a camera's aspect from the screen or target size
    /// unless a script sets it.
    /// </summary>
    public float aspect { get; set; } = 16f / 9;

    public float nearClipPlane { get; set; } = 0.3f;

    /// <summary>
    /// Perspective: x and y run 0 to 1 across the view, z is the depth along the camera's forward.
    /// </summary>
    public Vector3 ViewportToWorldPoint(Vector3 viewport)
    {
        float halfHeight = viewport.z * MathF.Tan(fieldOfView * MathF.PI / 360);
        return transform.TransformPoint(new Vector3((viewport.x * 2 - 1) * halfHeight * aspect,
            (viewport.y * 2 - 1) * halfHeight, viewport.z));
    }
}

public sealed class Mesh : Object
{
    /// <summary>
    /// This is settable here. In Unity it is read-only.
    /// </summary>
    public bool isReadable { get; set; } = true;

    public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();

    /// <summary>
    /// The box around every vertex, in the mesh's own space.
    /// </summary>
    public Bounds bounds
    {
        get
        {
            if (vertices.Length == 0) return default;
            N.Vector3 low = new(float.PositiveInfinity), high = new(float.NegativeInfinity);
            foreach (Vector3 vertex in vertices)
            {
                low = N.Vector3.Min(low, new N.Vector3(vertex.x, vertex.y, vertex.z));
                high = N.Vector3.Max(high, new N.Vector3(vertex.x, vertex.y, vertex.z));
            }
            N.Vector3 center = (low + high) * 0.5f, size = high - low;
            return new Bounds(new Vector3(center.X, center.Y, center.Z), new Vector3(size.X, size.Y, size.Z));
        }
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public sealed class Renderer : Component
{
    public bool enabled { get; set; } = true;
}
