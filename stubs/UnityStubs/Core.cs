// Stand-in for the Unity engine's object model: Object, GameObject, Component, MonoBehaviour and
// Transform, with the messages, coroutines and invokes that the scripts use. EngineHost is the
// host's side: it runs the frame loop and loads scenes through the loader the host registers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum Space { World, Self }

    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && !this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<object, object>();
            GameObject copy;
            EngineHost.building++;
            try { copy = GameObject.CloneTree(source, parent, map); }
            finally { EngineHost.building--; }
            copy.name = source.name + "(Clone)";
            EngineHost.Activate(copy);
            return (T)map[original];
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            EngineHost.destroyQueue.Add((Time.time + t, obj));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineHost.SceneObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component comp in go.components) if (comp is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        internal bool keepOnLoad;
        internal bool isPrefab;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform();
            transform.Attach(this);
            components.Add(transform);
            EngineHost.objects.Add(this);
        }

        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            if (!value && was) EngineHost.Deactivate(this);
            activeSelf = value;
            if (value && activeInHierarchy) EngineHost.Activate(this);
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var comp = (Component)Activator.CreateInstance(type);
            comp.Attach(this);
            // As the engine's serializer does, a serialized field of a plain [Serializable] class is
            // never left null.
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type t = f.FieldType;
                if (IsSerialized(f) && f.GetValue(comp) == null && t.IsClass && (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Object).IsAssignableFrom(t)
                    && t != typeof(string) && !typeof(IEnumerable).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                    f.SetValue(comp, Activator.CreateInstance(t));
            }
            components.Add(comp);
            if (activeInHierarchy && EngineHost.building == 0) EngineHost.Wake(comp);
            return comp;
        }

        // Copies a hierarchy with the serialized fields of its components; references into the
        // copied hierarchy are pointed at the copy's own objects.
        internal static GameObject CloneTree(GameObject source, Transform parent, Dictionary<object, object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CopyObjects(source, parent, map, pairs);
            foreach (var (from, to) in pairs)
            {
                for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!IsSerialized(f)) continue;
                        f.SetValue(to, CloneValue(f.GetValue(from), map));
                    }
                }
            }
            return copy;
        }

        static GameObject CopyObjects(GameObject source, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name);
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            copy.transform.CopyFrom(source.transform);
            map[source.transform] = copy.transform;
            if (parent != null) copy.transform.SetParent(parent);
            foreach (Component comp in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(comp.GetType());
                clone.Attach(copy);
                copy.components.Add(clone);
                map[comp] = clone;
                pairs.Add((comp, clone));
            }
            foreach (Transform child in source.transform.children.ToList())
                CopyObjects(child.gameObject, copy.transform, map, pairs);
            return copy;
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || (f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly) return false;
            // UnityEvent fields are not copied, so a copy keeps whatever its new component was
            // constructed with, unlike Unity, which carries listeners set in the Inspector over to
            // the copy.
            if (typeof(Delegate).IsAssignableFrom(f.FieldType) || typeof(Events.UnityEvent).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField));
        }

        static object CloneValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object || value is string || value.GetType().IsValueType) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CloneValue(item, map));
                return copy;
            }
            if ((value.GetType().Attributes & TypeAttributes.Serializable) != 0)
            {
                object copy = Activator.CreateInstance(value.GetType());
                foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (IsSerialized(f)) f.SetValue(copy, CloneValue(f.GetValue(value), map));
                return copy;
            }
            return value;
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal bool awoken, started;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        internal void Attach(GameObject go) { owner = go; }
        public override string name { get => owner.name; set => owner.name = value; }

        public T GetComponent<T>() where T : class => owner.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + gameObject.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineHost.coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            EngineHost.invokes.Add(new EngineHost.Invoke { owner = this, method = methodName, next = Time.time + time, rate = repeatRate });

        public void CancelInvoke(string methodName) => EngineHost.invokes.RemoveAll(i => i.owner == this && i.method == methodName);

        public void CancelInvoke() => EngineHost.invokes.RemoveAll(i => i.owner == this);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localScale = Vector3.one;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value);
        }

        /// <summary>
        /// Local position, rotation and scale stay as they were, and no OnEnable or OnDisable is
        /// sent. Unity's SetParent keeps the world position by default and sends those messages
        /// when the new parent changes whether the object is active in the hierarchy.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>
        /// A root object keeps its place here, unlike Unity, which also reorders root objects
        /// within their scene.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        // The stand-in keeps no parent rotation, so world and local rotation are the same.
        public Quaternion rotation
        {
            get => localRotation;
            set => localRotation = value;
        }

        /// <summary>
        /// Read-only in this stub, whereas Unity's eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => localRotation.eulerAngles;

        /// <summary>
        /// relativeTo is ignored and the angles are simply added to the Euler angles. Unity instead
        /// turns about the local or world axes, as relativeTo says.
        /// </summary>
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo) =>
            localRotation = Quaternion.Euler(localRotation.euler + new Vector3(xAngle, yAngle, zAngle));

        internal void CopyFrom(Transform other)
        {
            localScale = other.localScale;
            localPosition = other.localPosition;
            localRotation = other.localRotation;
        }
    }

    public class RectTransform : Transform { }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        Func<bool> ready;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready => ready == null || ready();

        // Runs the routine up to its next yield and notes what it waits for.
        internal void Advance()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                int frame = Time.frameCount;
                switch (current)
                {
                    case WaitForSeconds w:
                        float until = Time.time + w.seconds;
                        ready = () => Time.time >= until;
                        break;
                    case AsyncOperation op: ready = () => op.isDone; break;
                    case Coroutine other: ready = () => other.done; break;
                    default: ready = () => Time.frameCount > frame; break;
                }
                return;
            }
        }
    }

    /// <summary>
    /// The host's side of the stand-in engine: the frame loop, scene loading, prefabs and reset.
    /// </summary>
    public static class EngineHost
    {
        internal class Invoke
        {
            public MonoBehaviour owner;
            public string method;
            public float next, rate;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invoke> invokes = new List<Invoke>();
        internal static readonly List<(float time, Object obj)> destroyQueue = new List<(float, Object)>();
        internal static int building;
        internal static string pendingScene;
        internal static bool quitting, focusSent;
        static DateTime lastFrame;

        /// <summary>Builds the named scene's objects; the engine wakes them once it returns.</summary>
        public static Action<string> SceneLoader;
        /// <summary>The scene loaded last.</summary>
        public static string Scene { get; private set; }

        public static IEnumerable<GameObject> Roots => SceneObjects().Where(go => go.transform.parent == null);

        internal static IEnumerable<GameObject> SceneObjects() => objects.Where(go => !go.destroyed && !go.isPrefab).ToList();

        /// <summary>Takes a built object out of the scene so that it serves as a prefab.</summary>
        public static T MakePrefab<T>(T original) where T : Object
        {
            GameObject go = original is Component c ? c.gameObject : original as GameObject;
            foreach (GameObject o in Tree(go)) o.isPrefab = true;
            return original;
        }

        /// <summary>Ends every object, scene and timer, so that a new game can start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToList()) DestroyNow(go);
            objects.Clear(); coroutines.Clear(); invokes.Clear(); destroyQueue.Clear();
            DG.Tweening.DOTween.KillAll();
            pendingScene = null; quitting = false; focusSent = false; building = 0;
            Time.Reset();
            Input.Release();
            Screen.fullScreen = false;
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            lastFrame = DateTime.UtcNow;
        }

        /// <summary>Loads a scene straight away, as the engine does with the first scene.</summary>
        public static void LoadFirstScene(string name)
        {
            pendingScene = name;
            LoadPending();
            lastFrame = DateTime.UtcNow;
        }

        /// <summary>Runs one frame in real time; false once the application has quit.</summary>
        public static bool Step()
        {
            if (quitting) return false;
            DateTime now = DateTime.UtcNow;
            Time.Advance((float)Math.Min((now - lastFrame).TotalSeconds, 0.3333));
            lastFrame = now;

            if (!focusSent) { focusSent = true; SendAll("OnApplicationFocus", true); }
            foreach (Component c in ActiveBehaviours())
                if (!c.started && c.awoken) { c.started = true; Send(c, "Start"); }
            foreach (Component c in ActiveBehaviours())
                if (c.started && !c.destroyed && c.gameObject.activeInHierarchy) Send(c, "Update");

            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) { co.done = true; continue; }
                if (co.Ready) co.Advance();
            }
            coroutines.RemoveAll(co => co.done);

            foreach (Invoke inv in invokes.ToList())
            {
                if (!inv.owner) { invokes.Remove(inv); continue; }
                if (Time.time < inv.next || !invokes.Contains(inv)) continue;
                inv.next += Math.Max(inv.rate, 0.0001f);
                Send(inv.owner, inv.method);
            }

            DG.Tweening.DOTween.Step(Time.deltaTime);

            foreach (var due in destroyQueue.Where(d => d.time <= Time.time).ToList())
            {
                destroyQueue.Remove(due);
                DestroyNow(due.obj);
            }
            Input.Release();
            if (pendingScene != null) LoadPending();
            if (quitting) SendAll("OnApplicationQuit", null);
            return !quitting;
        }

        static void LoadPending()
        {
            string scene = Scene = pendingScene;
            pendingScene = null;
            foreach (GameObject root in Roots.ToList())
                if (!root.keepOnLoad) DestroyNow(root);
            var before = new HashSet<GameObject>(objects);
            building++;
            try { SceneLoader(scene); }
            finally { building--; }
            foreach (GameObject go in objects.Where(o => !before.Contains(o) && !o.isPrefab && o.transform.parent == null).ToList())
                Activate(go);
        }

        static IEnumerable<Component> ActiveBehaviours() =>
            SceneObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.components.ToList()).Where(c => !c.destroyed && c is MonoBehaviour);

        public static IEnumerable<GameObject> Tree(GameObject go) =>
            new[] { go }.Concat(go.transform.children.ToList().SelectMany(t => Tree(t.gameObject)));

        internal static void Activate(GameObject go)
        {
            if (building > 0 || go.isPrefab) return;
            foreach (GameObject o in Tree(go))
            {
                if (!o.activeInHierarchy) continue;
                foreach (Component c in o.components.ToList()) Wake(c);
            }
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour) || c.destroyed) return;
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (c.gameObject.activeInHierarchy && !c.destroyed) Send(c, "OnEnable");
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (GameObject o in Tree(go))
            {
                if (!o.activeInHierarchy) continue;
                foreach (Component c in o.components.ToList())
                {
                    if (c.awoken) Send(c, "OnDisable");
                    foreach (Coroutine co in coroutines) if (co.owner == c) co.done = true;
                }
            }
        }

        static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is Component comp && !(comp is Transform))
            {
                if (comp.gameObject.activeInHierarchy && comp.awoken) Send(comp, "OnDisable");
                if (comp.awoken) Send(comp, "OnDestroy");
                comp.gameObject.components.Remove(comp);
                comp.destroyed = true;
                return;
            }
            GameObject go = obj is Component t ? t.gameObject : obj as GameObject;
            if (go == null) { obj.destroyed = true; return; }
            if (go.activeInHierarchy) Deactivate(go);
            foreach (GameObject o in Tree(go))
            {
                foreach (Component c in o.components.ToList())
                    if (c.awoken) Send(c, "OnDestroy");
                foreach (Component c in o.components) c.destroyed = true;
                o.destroyed = true;
                objects.Remove(o);
            }
            go.transform.SetParent(null);
        }

        static void SendAll(string message, object arg)
        {
            foreach (Component c in ActiveBehaviours()) Send(c, message, arg);
        }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(Component target, string message, object arg = null)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length <= 1);
                methods[(type, message)] = method;
            }
            if (method == null) return;
            // As under the engine's own context, nothing waits for an async message to finish.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { method.Invoke(target, method.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            finally { SynchronizationContext.SetSynchronizationContext(context); }
        }
    }
}
