// Stand-in for the Unity engine's objects and components (not the engine, its physics or its
// renderer): only the members the plug-in and the runner use, each doing plain real work.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>False when null or destroyed.</summary>
        public static implicit operator bool(Object o) { return o != null && !o.destroyed; }

        /// <summary>A component leaves its GameObject; a GameObject goes with its components.</summary>
        public static void Destroy(Object o)
        {
            // Destruction happens at once here, whereas Unity delays it until after the current
            // update loop. Destroying a GameObject marks only its own components and leaves the
            // GameObjects under its transform live, whereas Unity destroys those children too.
            if (o is Component c)
            {
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else if (o is GameObject g)
            {
                g.destroyed = true;
                foreach (Component k in g.components) k.destroyed = true;
                GameObject.live.Remove(g);
            }
        }

        public static Object FindObjectOfType(Type type)
        {
            return GameObject.live.SelectMany(g => g.components).FirstOrDefault(type.IsInstanceOfType);
        }
    }

    public class GameObject : Object
    {
        /// <summary>Every GameObject not yet destroyed; the runner clears it for a new flight.</summary>
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            live.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public T AddComponent<T>() where T : Component, new() { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class { return components.OfType<T>().FirstOrDefault(); }

        /// <summary>Itself and every GameObject under its transform.</summary>
        public T[] GetComponentsInChildren<T>() where T : class
        {
            return transform.Walk().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public Renderer renderer { get { return gameObject.GetComponent<Renderer>(); } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public static void print(object message) { Console.WriteLine(message); }
    }

    /// <summary>Position and rotation in a tree; no scale.</summary>
    public class Transform : Component
    {
        private Transform mParent;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        internal IEnumerable<Transform> Walk() { return new[] { this }.Concat(children.SelectMany(c => c.Walk())); }

        /// <summary>Re-parents and keeps the world position and rotation; never to itself.</summary>
        public Transform parent
        {
            get { return mParent; }
            set
            {
                if (value == this) return;
                Vector3 p = position;
                Quaternion r = rotation;
                mParent?.children.Remove(this);
                mParent = value;
                mParent?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Quaternion rotation
        {
            get { return mParent == null ? localRotation : mParent.rotation * localRotation; }
            set { localRotation = mParent == null ? value : mParent.rotation.inverse * value; }
        }

        public Vector3 position
        {
            get { return mParent == null ? localPosition : mParent.position + mParent.rotation * localPosition; }
            set { localPosition = mParent == null ? value : mParent.rotation.inverse * (value - mParent.position); }
        }

        public Vector3 forward { get { return rotation * new Vector3(0, 0, 1); } }
        public Vector3 up { get { return rotation * new Vector3(0, 1, 0); } }
        public Vector3 right { get { return rotation * new Vector3(1, 0, 0); } }

        public Vector3 TransformDirection(Vector3 v) { return rotation * v; }
        public Vector3 InverseTransformDirection(Vector3 v) { return rotation.inverse * v; }
        public Vector3 InverseTransformPoint(Vector3 p) { return rotation.inverse * (p - position); }
    }

    public static class Time
    {
        /// <summary>Both move on by TimeWarp.fixedDeltaTime each frame the runner plays.</summary>
        public static float time;
        /// <summary>
        /// Both are writable fields here so the runner can reset and advance them; in Unity,
        /// Time.time and Time.fixedTime are read-only properties kept by the engine.
        /// </summary>
        public static float fixedTime;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    public class Texture : Object { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // A name never asked for before yields a new shader of that name, whereas Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!found.TryGetValue(name, out Shader s)) found[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader;
        public Color color = new Color(1, 1, 1);

        public Material(Shader shader) { this.shader = shader; }

        public Texture GetTexture(string name) { return textures.TryGetValue(name, out Texture t) ? t : null; }
        public void SetTexture(string name, Texture t) { textures[name] = t; }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// A plain field shared by reference, whereas Unity's Renderer.material getter gives the
        /// renderer its own instance of the material.
        /// </summary>
        public Material material;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
    }

    public class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public enum LightType { Spot, Point }
    public enum LightRenderMode { ForcePixel }
    public enum LightShadows { None }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public int cullingMask = -1;
        public Color color = new Color(1, 1, 1);
        public float range = 10f;
        public float intensity = 1f;
        public float spotAngle = 30f;
    }

    /// <summary>The physics engine is not rebuilt: a collider is a sphere of 1 m round its transform.</summary>
    public class Collider : Component
    {
        public bool enabled = true;
    }

    public static class Physics
    {
        /// <summary>True when an enabled, live collider meets the segment a-b.</summary>
        public static bool Linecast(Vector3 a, Vector3 b)
        {
            foreach (Collider c in GameObject.live.SelectMany(g => g.components).OfType<Collider>())
            {
                if (!c.enabled) continue;
                Vector3 ab = b - a;
                float t = Vector3.Dot(ab, ab) > 0 ? Mathf.Clamp01(Vector3.Dot(c.transform.position - a, ab) / Vector3.Dot(ab, ab)) : 0;
                if (Vector3.Distance(a + ab * t, c.transform.position) <= 1f) return true;
            }
            return false;
        }
    }

    public struct JointSpring
    {
        public float spring, damper, targetPosition;
    }

    public struct WheelFrictionCurve
    {
        public float stiffness;
    }

    public struct WheelHit
    {
        public Vector3 point;
    }

    /// <summary>A wheel on flat ground at world y = 0. Whoever plays the physics sets rpm.</summary>
    public class WheelCollider : Collider
    {
        /// <summary>
        /// Here rpm is a writable field that the stub never updates, and motorTorque and
        /// brakeTorque move nothing; in Unity, rpm is read-only and is computed by the physics
        /// engine.
        /// </summary>
        public float radius, mass, motorTorque, brakeTorque, steerAngle, suspensionDistance, rpm;
        public JointSpring suspensionSpring;
        public WheelFrictionCurve forwardFriction, sidewaysFriction;

        public bool GetGroundHit(out WheelHit hit)
        {
            Vector3 p = transform.position;
            hit = new WheelHit { point = new Vector3(p.x, 0, p.z) };
            return p.y >= 0 && p.y <= radius + suspensionDistance;
        }
    }

    /// <summary>Draws nothing; it keeps what it was given.</summary>
    public class LineRenderer : Component
    {
        public Material material;
        public bool enabled = true;
        public Color startColor, endColor;
        public float startWidth, endWidth;
        public Vector3[] positions = new Vector3[0];

        public void SetColors(Color start, Color end) { startColor = start; endColor = end; }
        public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
        public void SetVertexCount(int count) { Array.Resize(ref positions, count); }
        public void SetPosition(int index, Vector3 position) { positions[index] = position; }
    }

    public class Font { }
}
