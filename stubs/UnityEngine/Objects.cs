// Stand-in for the engine's object model (UnityEngine): objects that equal null once destroyed,
// GameObjects with their Transform hierarchy, components and their messages, Instantiate as a deep
// copy, Time, Debug, and a frame step (EngineLoop, stand-in only) that the start and the tests drive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceId;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Marks the object for destruction at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction here waits for DestroyPending at the end of EngineLoop.Step, after the
            // camera render events. Unity destroys after the current Update loop but before
            // rendering, so in this stub a camera or renderer destroyed in Update still raises or
            // takes part in one more render.
            if (obj) EngineLoop.pendingDestroy.Add(obj);
        }

        public static GameObject Instantiate(GameObject original) => Cloner.Clone(original);

        /// <summary>
        /// Components on inactive GameObjects are returned here as well, whereas Unity's
        /// FindObjectsOfType leaves out objects attached to inactive GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.scene.Where(g => g && !g.isAsset).SelectMany(g => g.components).OfType<T>()
                .Where(c => c).ToArray();

        internal virtual void DestroyNow() { destroyed = true; }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isAsset;
        bool active = true;
        public int layer;

        public GameObject(string name = "New Game Object") : this(name, false) { }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            EngineLoop.scene.Add(this);
            AddComponentInternal(new Transform());
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool wasActive = activeInHierarchy;
            active = value;
            bool nowActive = activeInHierarchy;
            if (wasActive == nowActive) return;
            foreach (Component c in transform.GetComponentsInChildren<Component>(true))
                if (c.gameObject.activeInHierarchy == nowActive) c.ActiveChanged(nowActive);
        }

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            AddComponentInternal(c);
            c.Attach();
            return c;
        }

        internal void AddComponentInternal(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            for (int i = components.Count - 1; i > 0; i--) components[i].DestroyNow();
            if (transform.parent) transform.parent.children.Remove(transform);
            transform.destroyed = true;
            EngineLoop.scene.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal bool awoken;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>Awake and OnEnable for a component of a scene object once it is active.</summary>
        internal void Attach()
        {
            if (gameObject.isAsset || !gameObject.activeInHierarchy) return;
            ActiveChanged(true);
        }

        internal virtual void ActiveChanged(bool active)
        {
            if (active && !awoken && !gameObject.isAsset)
            {
                awoken = true;
                Messages.Send(this, "Awake");
            }
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy && awoken) Messages.Send(this, "OnDisable");
            if (awoken) Messages.Send(this, "OnDestroy");
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => this && isEnabled && gameObject.activeInHierarchy;

        internal override void ActiveChanged(bool active)
        {
            bool first = !awoken;
            base.ActiveChanged(active);
            if (!awoken || !isEnabled || destroyed) return;
            if (active || !first) Messages.Send(this, active ? "OnEnable" : "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform ? parentTransform.root : this;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent) newParent.children.Add(this);
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
            Vector3 ps = newParent ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
        }

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }

        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScale) : localScale;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform ? parentTransform.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        /// <summary>A direct child by name, or a slash-separated path of them.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.name == part);
                if (!t) return null;
            }
            return t;
        }

        /// <summary>The object itself first, then its descendants depth first.</summary>
        internal IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in children.ToList())
                foreach (Transform t in child.Walk(includeInactive)) yield return t;
        }

        public new T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Walk(includeInactive).SelectMany(t => t.gameObject.components.Where(c => c).OfType<T>()).ToArray();

        /// <summary>
        /// This stub checks the object and every parent whether it is active or not, whereas
        /// Unity's GetComponentInParent without includeInactive returns only components on active
        /// GameObjects.
        /// </summary>
        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t; t = t.parentTransform)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// A warning prints exactly as Log does, with nothing marking it as a warning, unlike
        /// Unity's console, which logs it at its own level.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
        /// <summary>
        /// Only the exception's type name and message are printed, while Unity logs the exception
        /// with its stack trace.
        /// </summary>
        public static void LogException(Exception exception) =>
            Console.WriteLine(exception.GetType().Name + ": " + exception.Message);
    }

    public sealed class Camera : Behaviour { }

    public sealed class CharacterController : Component
    {
        public Vector3 center;
        public float height = 2f;
        public float radius = 0.5f;
    }

    /// <summary>
    /// Stand-in only: the engine's player loop. Step runs one frame: Start, Update and LateUpdate
    /// in execution order, the camera render events, then the destructions asked for in the frame.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly HashSet<Object> pendingDestroy = new HashSet<Object>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.time += deltaTime;
            Time.frameCount++;
            MonoBehaviour[] live = Behaviours();
            foreach (MonoBehaviour b in live)
                if (Runs(b) && !b.started) { b.started = true; Messages.Send(b, "Start"); }
            foreach (MonoBehaviour b in live) if (Runs(b)) Messages.Send(b, "Update");
            foreach (MonoBehaviour b in live) if (Runs(b)) Messages.Send(b, "LateUpdate");
            foreach (Camera camera in Object.FindObjectsOfType<Camera>())
            {
                if (!camera.isActiveAndEnabled) continue;
                RenderPipelineManager.Render(camera);
            }
            DestroyPending();
        }

        /// <summary>Destroys every scene object, so the next test starts from an empty scene.</summary>
        public static void Reset()
        {
            foreach (GameObject g in scene.ToArray()) if (!g.transform.parent) Object.Destroy(g);
            DestroyPending();
        }

        static bool Runs(MonoBehaviour b) => b && b.awoken && b.isActiveAndEnabled;

        static MonoBehaviour[] Behaviours() => scene.Where(g => !g.isAsset && g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<MonoBehaviour>())
            .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0)
            .ToArray();

        static void DestroyPending()
        {
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }
    }

    /// <summary>Calls a message method by name, as the engine does, logging what it throws.</summary>
    static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message)
        {
            Type type = target.GetType();
            if (!cache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                cache[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException x) { Debug.LogException(x.InnerException); }
        }
    }

    /// <summary>Deep copy of a hierarchy whose references into it point to the copies.</summary>
    static class Cloner
    {
        internal static GameObject Clone(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyObjects(original, null, map);
            copy.name = original.name + "(Clone)";
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component c && pair.Key is not Transform) CopyFields(c, (Component)pair.Value, map);
            foreach (Component c in copy.GetComponentsInChildren<Component>(true)) c.Attach();
            return copy;
        }

        static GameObject CopyObjects(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name) { layer = original.layer };
            copy.SetActive(original.activeSelf);
            map[original] = copy;
            map[original.transform] = copy.transform;
            Transform t = copy.transform;
            t.SetParent(parent, false);
            t.localPosition = original.transform.localPosition;
            t.localRotation = original.transform.localRotation;
            t.localScale = original.transform.localScale;
            foreach (Component c in original.components.Skip(1))
            {
                Component clone = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AddComponentInternal(clone);
                map[c] = clone;
            }
            foreach (Transform child in original.transform.children)
                CopyObjects(child.gameObject, t, map);
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool own = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Outside this assembly only the public, serialized fields are copied, as the engine does.
                    if (!own && !f.IsPublic) continue;
                    // Unlike Unity, which copies only serialized fields, this copies every public
                    // field of an outside type, including fields marked NonSerialized and types
                    // Unity does not serialize. It skips private fields marked SerializeField,
                    // which Unity does copy.
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return o is not null && map.TryGetValue(o, out Object m) ? m : value;
            if (value is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
            {
                Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType
                && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }
}
