// Stand-in for the host game's engine (namespace UnityEngine): only the types and members that the
// mod in src/ uses, doing the plain work its jobs rest on, plus the frame loop (EngineLoop) that the
// host drives. It is not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

// src/ imports these namespaces but uses nothing from them; one type each lets the imports resolve.
namespace UnityEngine.Scripting { public class PreserveAttribute : System.Attribute { } }
namespace XMLData.Parsers { public static class ParserMarker { } }
namespace Audio { public static class AudioMarker { } }

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value; } }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }

        /// <summary>Takes effect at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj)) EngineLoop.pendingDestroy.Add(obj);
        }

        internal virtual void DestroyNow() { destroyed = true; }

        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && IsNull(this); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner == null ? null : owner.transform; } }
        public override string name { get { return owner == null ? base.name : owner.name; } set { if (owner != null) owner.name = value; else base.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(false).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children.ToList()) Collect(child, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        /// <summary>Disabling an enabled behaviour sends it OnDisable, as the engine does.</summary>
        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                bool wasEnabled = isEnabled;
                isEnabled = value;
                // Enabling sends no OnEnable here, unlike Unity, which calls it when a disabled
                // behaviour on an active object is enabled.
                if (wasEnabled && !value && owner != null && owner.activeInHierarchy) EngineLoop.SendMessage(this, "OnDisable");
            }
        }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal float resumeAt;
        internal MonoBehaviour runner;
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine, runner = this };
            if (EngineLoop.Advance(coroutine)) EngineLoop.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf = true;

        public string tag = "Untagged";
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            EngineLoop.gameObjects.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public bool active { get { return activeSelf; } set { activeSelf = value; } }
        public void SetActive(bool value) { activeSelf = value; }
        public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public T GetComponent<T>() { return components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault(); }

        public T AddComponent<T>() where T : Component
        {
            // No Awake, OnEnable or Start is ever sent to the new component here, unlike Unity,
            // which calls them.
            T component = (T)Activator.CreateInstance(typeof(T));
            component.owner = this;
            components.Add(component);
            return component;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            // No OnDisable or OnDestroy is sent to the destroyed components here, unlike Unity.
            foreach (Component c in components) c.DestroyNow();
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            if (transform.parent != null) transform.parent.children.Remove(transform);
            EngineLoop.gameObjects.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition;

        public Vector3 position
        {
            // Only offsets add up here, with parent rotation and scale ignored, unlike Unity.
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform newParent)
        {
            // The local position is kept, so the world position moves with the new parent, unlike
            // Unity, whose SetParent keeps the world position by default.
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
        }

        /// <summary>Finds a descendant by a slash-separated path of names, inactive ones included; null when missing.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        /// <summary>Transforms carry no rotation here, so directions are unchanged.</summary>
        public Vector3 TransformDirection(Vector3 direction) { return direction; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }

        /// <summary>Near-equal vectors compare equal, as in the engine.</summary>
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return d.x * d.x + d.y * d.y + d.z * d.z < 9.99999944E-11f;
        }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2; }
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Transform transform { get { return collider == null ? null : collider.transform; } }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>The collider that the player aims at; the host sets it.</summary>
        public static Collider aimedCollider;

        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            return Raycast(ray.origin, ray.direction, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = new RaycastHit();
            Collider target = aimedCollider;
            // The ray's direction is ignored: only the host's aimed collider can be hit, if it is
            // active, in range and on a layer in the mask, unlike Unity, which tests the ray
            // against the scene.
            if (target == null || !target.gameObject.activeInHierarchy || ((1 << target.gameObject.layer) & layerMask) == 0)
                return false;
            if (Vector3.Distance(origin, target.transform.position) > maxDistance) return false;
            hitInfo.collider = target;
            return true;
        }
    }

    public class Collider : Component { }

    public class Rigidbody : Component { }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The viewport point is ignored: the ray always starts at the camera and points along +z,
        /// unlike Unity.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 position) { return new Ray(transform.position, Vector3.forward); }
    }

    public class Animator : Behaviour
    {
        public readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public readonly List<string> triggers = new List<string>();

        /// <summary>
        /// Triggers are only recorded and never reset here, unlike Unity, where a transition
        /// consumes a set trigger.
        /// </summary>
        public void SetTrigger(string name) { triggers.Add(name); }
        public void SetBool(string name, bool value) { bools[name] = value; }
        public bool GetBool(string name) { return bools.TryGetValue(name, out bool value) && value; }
    }

    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop here, unlike Unity, where it turns false when the clip
        /// ends.
        /// </summary>
        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("Log: " + message); }
    }

    public enum KeyCode
    {
        None, R, Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadMinus, KeypadPlus, KeypadEnter, Mouse0, Mouse1
    }

    /// <summary>Key and mouse-button states that the host sets for a frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) { return held.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return up.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return down.Contains(KeyCode.Mouse0 + button); }

        public static void Press(KeyCode key) { held.Add(key); down.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) up.Add(key); }

        internal static void EndFrame() { down.Clear(); up.Clear(); }
        internal static void Reset() { held.Clear(); EndFrame(); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>
    /// The frame loop: each step reads the wall clock into Time.time, sends the trigger messages for the
    /// collider the player stands in, calls FixedUpdate and Update by name on enabled behaviours of active
    /// objects, runs the host's per-frame work and the coroutines, then ends the frame.
    /// </summary>
    public static class EngineLoop
    {
        public const int FrameMilliseconds = 20;

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static DateTime start = DateTime.Now;
        static Collider triggerStayed;

        /// <summary>The trigger collider the player stands in, or null.</summary>
        public static Collider playerTrigger;
        public static Collider playerCollider;
        public static event Action OnFrame;

        public static void Reset()
        {
            gameObjects.Clear();
            pendingDestroy.Clear();
            coroutines.Clear();
            OnFrame = null;
            playerTrigger = triggerStayed = playerCollider = null;
            Physics.aimedCollider = null;
            Input.Reset();
            start = DateTime.Now;
            Time.time = 0;
        }

        public static void Step()
        {
            Time.time = (float)(DateTime.Now - start).TotalSeconds;
            SendTriggers();
            // FixedUpdate runs once per frame here, unlike Unity's fixed-rate calls, which can
            // come zero or more times a frame; Start and LateUpdate are never sent.
            Broadcast("FixedUpdate");
            Broadcast("Update");
            OnFrame?.Invoke();
            foreach (Coroutine c in coroutines.ToList())
                if (Time.time >= c.resumeAt && (!c.runner || !Advance(c))) coroutines.Remove(c);
            Input.EndFrame();
            FlushDestroyed();
        }

        /// <summary>Runs frames, keeping pace with the wall clock, until the given seconds have passed.</summary>
        public static void Wait(double seconds)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            do
            {
                Step();
                System.Threading.Thread.Sleep(FrameMilliseconds);
            } while (DateTime.Now < until);
        }

        public static void FlushDestroyed()
        {
            foreach (Object o in pendingDestroy.ToList()) o.DestroyNow();
            pendingDestroy.Clear();
        }

        internal static bool Advance(Coroutine c)
        {
            if (!c.routine.MoveNext()) return false;
            // Any other yielded value, a nested coroutine included, resumes on the next frame,
            // unlike Unity, which waits for a nested coroutine to finish.
            c.resumeAt = c.routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
            return true;
        }

        static void SendTriggers()
        {
            Collider current = playerTrigger ? playerTrigger : null;
            if (triggerStayed != current)
            {
                // Messages go only to the trigger's object, with the player's collider as
                // argument, unlike Unity, which also sends them to the other collider's object.
                if (triggerStayed) SendToObject(triggerStayed.gameObject, "OnTriggerExit", playerCollider);
                if (current) SendToObject(current.gameObject, "OnTriggerEnter", playerCollider);
                triggerStayed = current;
            }
            else if (current) SendToObject(current.gameObject, "OnTriggerStay", playerCollider);
        }

        static void Broadcast(string method)
        {
            foreach (GameObject go in gameObjects.ToList())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (Behaviour b in go.components.OfType<Behaviour>().ToList())
                        if (b.enabled && !b.destroyed) SendMessage(b, method);
        }

        static void SendToObject(GameObject go, string method, Collider other)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
                if (b.enabled && !b.destroyed) SendMessage(b, method, other);
        }

        internal static void SendMessage(Component target, string method, params object[] args)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, args.Select(a => a == null ? typeof(Collider) : a.GetType()).ToArray(), null);
            if (m == null) return;
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { LogException(e.InnerException); }
        }

        /// <summary>An exception in a mod's callback is logged and the game goes on, as the engine does.</summary>
        public static void LogException(Exception e)
        {
            Console.WriteLine("Exception: " + e.GetType().Name + ": " + e.Message + " " + (e.StackTrace ?? "").Split('\n')[0].Trim());
        }
    }
}
