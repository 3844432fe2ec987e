// Stand-in for UnityEngine's object model and frame loop: Object (with Unity's null), GameObject,
// Component, Behaviour, MonoBehaviour with coroutines, Transform, RectTransform, Time, and Engine,
// the host's entry that keeps the scene and runs frames. A plain engine that lets the plug-in run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        // Unity's null: a destroyed object equals null and is false.
        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// Compares references only, so a destroyed object is not Equals to null here, whereas
        /// Unity's Equals compares the way its == does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => id;

        internal Object CloneRaw()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++nextId;
            copy.destroyed = false;
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, position, rotation);

        static T Clone<T>(T original, Vector3? position, Quaternion rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            // References into the original's hierarchy point at their copies.
            foreach (Component c in map.Values.OfType<Component>()) c.Remap(map);
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation;
            }
            foreach (GameObject go in map.Values.OfType<GameObject>()) Engine.scene.Add(go);
            foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>().ToList())
                if (b.gameObject.activeInHierarchy) Engine.Call(b, "Awake");
            return (T)map[original];
        }

        /// <summary>
        /// Destruction takes effect at once here, and neither OnDisable nor OnDestroy is sent;
        /// Unity defers the destruction to the end of the frame and sends both.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component c in go.components) c.destroyed = true;
                go.transform.SetParent(null);
                Engine.scene.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
            }
            obj.destroyed = true;
        }

        // Components on active objects in the scene; prefabs are not found.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.scene.Where(go => go.activeInHierarchy).SelectMany(go => go.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy =>
            activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            if (inScene) Engine.scene.Add(this);
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            var wasActive = GetComponentsInChildren<MonoBehaviour>();
            activeSelf = value;
            // Only deactivation sends a message here; Unity also sends OnEnable on activation, and
            // Awake to behaviours that have never been awakened.
            if (!value)
                foreach (MonoBehaviour b in wasActive)
                    if (b.enabled) Engine.Call(b, "OnDisable");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            if (c is Transform t)
            {
                // A RectTransform takes the place of the plain Transform, as in Unity.
                components.Remove(transform);
                t.CopyLocals(transform);
                foreach (Transform child in transform.children.ToList()) child.SetParent(t, false);
                transform = t;
            }
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Call(b, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.gameObject, found, includeInactive);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, false) { activeSelf = activeSelf, layer = layer };
            map[this] = copy;
            if (transform is RectTransform) copy.AddComponent<RectTransform>();
            copy.transform.CopyLocals(transform);
            map[transform] = copy.transform;
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private unserialized ones too, and leaves
                // arrays and lists shared with the original; Unity's Instantiate copies only
                // serialized fields and gives the copy its own arrays and lists.
                var cc = (Component)c.CloneRaw();
                cc.OnCloned();
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void OnCloned() { }

        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields typed as a single Object are remapped; references held in arrays
                    // or lists still point into the original, where Unity would point them at the
                    // copies.
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out Object copy))
                        f.SetValue(this, copy);
                }
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void OnCloned() => started = false;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Runs at once up to its first yield, as in Unity.
            var c = new Coroutine { owner = this, routine = routine };
            if (c.Step()) Engine.coroutines.Add(c);
            return c;
        }

        // The stand-in schedules no Invoke calls, so there are none to cancel.
        public void CancelInvoke(string methodName) { }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;

        // Advances to the next yield; false once the routine has ended.
        internal bool Step()
        {
            if (!routine.MoveNext()) return false;
            // Any yield other than WaitForSeconds, a nested Coroutine included, resumes on the
            // next frame; Unity waits for a yielded Coroutine to finish.
            resumeAt = routine.Current is WaitForSeconds w ? Time.time + w.seconds : Time.time;
            return true;
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            // Only position and rotation are kept; with worldPositionStays Unity also adjusts
            // localScale so the world scale stays, which this stub does not.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null) { localPosition = value; return; }
                Vector3 s = parent.lossyScale;
                Vector3 p = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                localPosition = new Vector3(p.x / s.x, p.y / s.y, p.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void Rotate(float xAngle, float yAngle, float zAngle) =>
            localRotation = localRotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(dir);
        }

        internal virtual void CopyLocals(Transform from)
        {
            localPosition = from.localPosition;
            localRotation = from.localRotation;
            localScale = from.localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Rect rect;

        internal override void CopyLocals(Transform from)
        {
            base.CopyLocals(from);
            if (from is RectTransform r) rect = r.rect;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Not part of Unity: the host's hold on the engine. It keeps the scene, runs frames the way the
    /// player loop does, and takes prefabs out of the scene.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Takes an object and its children out of the scene, as a prefab asset: nothing runs on it
        /// or finds it, and Instantiate clones it into the scene.
        /// </summary>
        public static GameObject MakePrefab(GameObject go)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) scene.Remove(t.gameObject);
            return go;
        }

        /// <summary>Destroys every object in the scene, so the next test starts from an empty one.</summary>
        public static void Clear()
        {
            foreach (GameObject go in scene.ToList()) Object.Destroy(go);
            coroutines.Clear();
        }

        /// <summary>Runs one frame of dt seconds: Start, FixedUpdate and physics, Update, coroutines, LateUpdate.</summary>
        public static void RunFrame(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            List<MonoBehaviour> live = scene.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (MonoBehaviour b in live)
            {
                if (b.started || !b) continue;
                b.started = true;
                Call(b, "Start");
            }
            // FixedUpdate runs exactly once per frame with the same dt; Unity runs it zero or more
            // times per frame at a fixed step of its own.
            Each(live, "FixedUpdate");
            Physics.Step(dt);
            Each(live, "Update");
            foreach (Coroutine c in coroutines.ToList())
            {
                // Deactivating or destroying its object stops a coroutine, as in Unity.
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy) { coroutines.Remove(c); continue; }
                if (Time.time >= c.resumeAt && !c.Step()) coroutines.Remove(c);
            }
            Each(live, "LateUpdate");
        }

        static void Each(List<MonoBehaviour> live, string message)
        {
            foreach (MonoBehaviour b in live)
                if (b && b.isActiveAndEnabled) Call(b, message);
        }

        // By reflection, as Unity sends its messages, so that Harmony's patches run.
        internal static void Call(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}
