// Stand-in for the Unity engine (UnityEngine, UnityEngine.Audio, UnityEngine.AI), which cannot be
// had here. It holds values and does the plain work the plugin relies on: a scene of game objects
// driven one frame at a time by Engine.Step, a transform hierarchy, box colliders for line and box
// tests, and audio objects that keep their settings. Nothing is rendered or heard.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The stand-in's own frame driver, in place of the engine's player loop.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        static readonly List<(Object target, float at)> destroys = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// One frame: Start for behaviours new since the last one, Update on every enabled
        /// behaviour, then the destroys that have come due.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Live<MonoBehaviour>())
            {
                if (behaviour == null || !behaviour.enabled)
                {
                    continue;
                }
                // Start and Update run back to back for each behaviour in turn. As a result, one
                // behaviour's first Update can come before another's Start in the same frame,
                // whereas Unity runs every pending Start before any Update.
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Send(behaviour, "Start");
                }
                if (behaviour != null)
                {
                    Send(behaviour, "Update");
                }
            }
            foreach (var due in destroys.FindAll(d => d.at <= Time.time))
            {
                destroys.Remove(due);
                Object.DestroyImmediate(due.target);
            }
        }

        /// <summary>
        /// Destroys every object in the scene, as loading another scene does.
        /// </summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Scene.ToArray())
            {
                Object.DestroyImmediate(go);
            }
            destroys.Clear();
        }

        internal static void Later(Object target, float delay) => destroys.Add((target, Time.time + delay));

        internal static List<T> Live<T>() where T : class
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Scene.ToArray())
            {
                foreach (Component component in go.components)
                {
                    if (component is T match)
                    {
                        found.Add(match);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Calls a message method such as Awake or Update by name, public or not, as the engine does.
        /// </summary>
        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        public static void Destroy(Object target) => Destroy(target, 0f);

        public static void Destroy(Object target, float delay) => Engine.Later(target, delay);

        public static void DestroyImmediate(Object target)
        {
            if (target == null)
            {
                return;
            }
            // The object is marked destroyed, and a component is removed from its game object,
            // before OnDestroy runs. Inside OnDestroy it therefore already compares equal to null
            // and cannot find itself with GetComponent, whereas Unity still treats it as alive
            // during that call.
            target.destroyed = true;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyImmediate(child.gameObject);
                }
                go.transform.SetParent(null, true);
                foreach (Component component in go.components.ToArray())
                {
                    DestroyImmediate(component);
                }
                Engine.Scene.Remove(go);
            }
            else if (target is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour)
                {
                    Engine.Send(component, "OnDestroy");
                }
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>().ToArray();

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.destroyed;
            bool bGone = b is null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();
    }

    public enum PrimitiveType
    {
        Cube,
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Engine.Scene.Add(this);
            AddComponent<Transform>();
        }

        public int layer { get; set; }

        public Transform transform => (Transform)components[0];

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<BoxCollider>();
            return go;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour)
            {
                Engine.Send(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class => components.Find(c => c is T) as T;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            List<T> found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, List<T> found) where T : class
        {
            foreach (Component component in t.gameObject.components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in t.children)
            {
                Collect(child, found);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            // Only world position and rotation are kept. localScale is left as it was, so
            // lossyScale changes under a scaled parent, whereas Unity also keeps the world scale
            // as closely as it can.
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set => localPosition = parent == null ? value : Vector3.Scale(Vector3.Inverse(parent.lossyScale), Quaternion.Inverse(parent.rotation) * (value - parent.position));
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// The world box around a box of this size centred on a local point.
        /// </summary>
        internal Bounds WorldBounds(Vector3 localCenter, Vector3 localSize)
        {
            return Around(position + rotation * Vector3.Scale(lossyScale, localCenter), rotation, Vector3.Scale(lossyScale, localSize));
        }

        /// <summary>
        /// The box along the scene's axes that holds a turned box.
        /// </summary>
        internal static Bounds Around(Vector3 center, Quaternion rotation, Vector3 size)
        {
            Vector3 span = Vector3.zero;
            foreach (Vector3 edge in new[] { Vector3.right * size.x, Vector3.up * size.y, Vector3.forward * size.z })
            {
                Vector3 turned = rotation * edge;
                span += new Vector3(Math.Abs(turned.x), Math.Abs(turned.y), Math.Abs(turned.z));
            }
            return new Bounds(center, span);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        static System.Random random = new System.Random();

        public static void InitState(int seed) => random = new System.Random(seed);

        public static float value => (float)random.NextDouble();

        /// <summary>
        /// Both ends included.
        /// </summary>
        public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

        /// <summary>
        /// The maximum is excluded; an empty range gives the minimum.
        /// </summary>
        public static int Range(int min, int max) => max <= min ? min : random.Next(min, max);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));
        public static float Repeat(float t, float length) => Math.Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float this[int index] => index == 0 ? x : index == 1 ? y : z;

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Inverse(Vector3 a) => new Vector3(1f / a.x, 1f / a.y, 1f / a.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public override string ToString() => FormattableString.Invariant($"({x:F1}, {y:F1}, {z:F1})");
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

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>
        /// The rotation whose forward is the given direction and whose up leans towards the given up.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            // A zero forward makes f, r and u all zero. The trace is then 0, the next two tests
            // fail, and the last branch gives t = 2 and the quaternion (0, 0, 0.5, 0). Unity
            // returns identity for a zero forward.
            Vector3 f = forward.normalized;
            Vector3 r = Vector3.Cross(up, f).normalized;
            Vector3 u = Vector3.Cross(f, r);
            // From the rotation matrix whose columns are right, up and forward.
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, 0.25f * s);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(0.25f * s, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, 0.25f * s, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, 0.25f * t, (r.y - u.x) / t);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 axis = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(axis, v) * 2f;
            return v + t * q.w + Vector3.Cross(axis, t);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }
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

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public bool Contains(Vector3 point)
        {
            return point.x >= min.x && point.x <= max.x && point.y >= min.y && point.y <= max.y
                && point.z >= min.z && point.z <= max.z;
        }

        public float SqrDistance(Vector3 point) => (Vector3.Max(min, Vector3.Min(max, point)) - point).sqrMagnitude;

        public bool Intersects(Bounds other)
        {
            return min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y
                && min.z <= other.max.z && max.z >= other.min.z;
        }

        public void Encapsulate(Bounds other)
        {
            Vector3 low = Vector3.Min(min, other.min);
            Vector3 high = Vector3.Max(max, other.max);
            center = (low + high) * 0.5f;
            extents = (high - low) * 0.5f;
        }
    }

    public struct LayerMask
    {
        // The layers the host game defines, by index.
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            { "Default", 0 }, { "Player", 3 }, { "Room", 8 }, { "Colliders", 11 }, { "Enemies", 19 },
        };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int layer) ? layer : -1;

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
            {
                int layer = NameToLayer(layerName);
                mask |= layer >= 0 ? 1 << layer : 0;
            }
            return mask;
        }
    }

    public enum QueryTriggerInteraction
    {
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query)
        {
            return Linecast(start, end, out _, layerMask, query);
        }

        /// <summary>
        /// The nearest box collider that the segment meets, tested in the box's own space.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction query)
        {
            hit = new RaycastHit { distance = float.MaxValue };
            foreach (BoxCollider box in Colliders(layerMask, query))
            {
                Quaternion back = Quaternion.Inverse(box.transform.rotation);
                Vector3 scale = Vector3.Inverse(box.transform.lossyScale);
                Vector3 a = Vector3.Scale(scale, back * (start - box.transform.position)) - box.center;
                Vector3 b = Vector3.Scale(scale, back * (end - box.transform.position)) - box.center;
                Vector3 half = box.size * 0.5f;
                float enter = 0f;
                float exit = 1f;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float from = a[axis];
                    float delta = b[axis] - from;
                    float extent = half[axis];
                    if (Math.Abs(delta) < 1e-7f)
                    {
                        exit = Math.Abs(from) <= extent ? exit : -1f;
                        continue;
                    }
                    float t1 = (-extent - from) / delta;
                    float t2 = (extent - from) / delta;
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                float distance = enter * Vector3.Distance(start, end);
                // A segment that starts inside a box gets enter 0 and counts as a hit at distance
                // 0. Unity's Linecast does not report colliders that the segment starts inside.
                if (enter <= exit && distance < hit.distance)
                {
                    hit = new RaycastHit { collider = box, distance = distance };
                }
            }
            return hit.collider != null;
        }

        /// <summary>
        /// Whether any box collider overlaps the box, both taken by their world-aligned bounds.
        /// </summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction query)
        {
            // Each box is widened to the world-aligned box around it. Two turned boxes can
            // therefore report an overlap that Unity's exact oriented test would not find.
            Bounds area = Transform.Around(center, orientation, halfExtents * 2f);
            return Colliders(layerMask, query).Exists(box => box.transform.WorldBounds(box.center, box.size).Intersects(area));
        }

        static List<BoxCollider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            return Engine.Live<BoxCollider>().FindAll(box => box.enabled && (layerMask & (1 << box.gameObject.layer)) != 0
                && (!box.isTrigger || query == QueryTriggerInteraction.Collide));
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }

        /// <summary>
        /// A unit mesh, as a primitive's, scaled and turned by the transform.
        /// </summary>
        public Bounds bounds => transform.WorldBounds(Vector3.zero, Vector3.one);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every shader the plugin asks for is taken to be in the build.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
        }

        public Shader shader { get; }

        public void SetColor(string propertyName, Color value) => colors[propertyName] = value;

        /// <summary>
        /// A color that was never set throws KeyNotFoundException here. Unity instead gives the
        /// shader's value for a property the shader has.
        /// </summary>
        public Color GetColor(string propertyName) => colors[propertyName];
    }

    public class Camera : Behaviour
    {
    }

    public class AudioListener : Behaviour
    {
    }

    public class AudioClip : Object
    {
        float[] data;

        public int samples => data.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] samples, int offsetSamples)
        {
            Array.Copy(samples, 0, data, offsetSamples * channels, Math.Min(samples.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] samples, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, samples, 0, Math.Min(samples.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioRolloffMode
    {
        Logarithmic,
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        /// <summary>
        /// The setting is only stored: nothing starts playing when the source wakes, whereas Unity
        /// plays the clip then when this is true.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// The clips started with PlayOneShot, in order.
        /// </summary>
        public List<AudioClip> OneShots { get; } = new List<AudioClip>();

        /// <summary>
        /// isPlaying stays true until Stop, even with no clip, and time never advances. Unity
        /// clears isPlaying when a non-looping clip reaches its end.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip) => OneShots.Add(clip);
    }

    public enum AudioReverbPreset
    {
        StoneCorridor,
    }

    public class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; }
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshObstacleShape
    {
        Box,
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool carving { get; set; }
    }
}
