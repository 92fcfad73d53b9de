// Stand-in for the game engine's core (UnityEngine): objects, components, math, time and assets.
// Only the members the mod calls; no rendering, physics or audio happen here.
//
// Host-side driver (used only by example/ and tests, never by the mod):
//   EngineLoop.Step(float deltaTime = 0.02f) advances one frame: Time moves on, pending Start calls run,
//   due Invoke/InvokeRepeating calls, delayed Destroy calls and coroutines run, then Update and LateUpdate
//   are called (via reflection, private or public) on every live, enabled behaviour in an active object.
//   EngineLoop.Run(seconds, deltaTime) steps repeatedly. Coroutines run at once up to their first yield and resume
//   in later Steps (null: next frame; WaitForSeconds: on engine time; a nested IEnumerator: when it finishes).
//   Input is simulated: Input.SimulateKey(key) makes GetKeyDown/GetKey true until the end of the next Step
//   (hold: true keeps GetKey true until Input.ReleaseKey); Input.SimulatedMousePosition / SimulatedScrollDelta
//   set the pointer and the wheel (the wheel resets after the next Step).
//   Screen is 1920x1080; a root RectTransform that holds a Canvas spans the screen, so world positions of UI
//   are screen pixels (RectTransformUtility works on them directly, without a camera).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool __destroyed;
        string __name = "";
        static int s_nextId;
        readonly int __instanceId = ++s_nextId;

        public string name
        {
            get => this is Component c ? (c.__gameObject != null ? c.__gameObject.__objName : "") : __name;
            set { if (this is Component c) { if (c.__gameObject != null) c.__gameObject.__objName = value; } else __name = value; }
        }
        internal string __objName { get => __name; set => __name = value ?? ""; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.__destroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && __destroyed;
        public override int GetHashCode() => __instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // ---- Instantiate: GameObjects are cloned with their components (fields copied, references into the
        // cloned hierarchy remapped) and children; other objects are copied member-wise.
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, false, (position, rotation));

        static Object CloneObject(Object original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? placement)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.__destroyed = false;
                copy.__objName = original.__objName + "(Clone)";
                copy.GetType().GetField(nameof(__instanceId), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, ++s_nextId);
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(source, map);
            clone.__objName = source.__objName + "(Clone)";
            foreach (var pair in map) if (pair.Value is Component c && !(c is Transform)) RemapFields(c, map);
            if (parent != null) clone.transform.SetParent(parent, worldPositionStays);
            if (placement.HasValue) { clone.transform.position = placement.Value.pos; clone.transform.rotation = placement.Value.rot; }
            EngineLoop.ActivateTree(clone, false);
            return original is GameObject ? clone : map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.__objName, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_activeSelf = source.m_activeSelf; go.tag = source.tag; go.layer = source.layer;
            map[source] = go;
            source.transform.CopyTo(go.transform);
            map[source.transform] = go.transform;
            foreach (var comp in source.m_components)
            {
                if (comp is Transform || comp.__destroyed) continue;
                var copy = (Component)comp.MemberwiseClone();
                copy.ResetEngineState();
                copy.__gameObject = go;
                go.m_components.Add(copy);
                map[comp] = copy;
            }
            foreach (Transform child in source.transform.m_children.ToArray())
            {
                GameObject childClone = CloneTree(child.gameObject, map);
                childClone.transform.m_parent = go.transform;
                go.transform.m_children.Add(childClone.transform);
            }
            return go;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o) { if (map.TryGetValue(o, out var m)) f.SetValue(c, m); }
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                    else if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (object e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var m) ? m : e);
                        f.SetValue(c, copy);
                    }
                }
        }

        // ---- Destroy: at once (or after t seconds of engine time).
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// Unlike Unity, which defers destruction of a zero-delay Destroy until after the current
        /// Update loop, this stub destroys at once: the object compares equal to null immediately,
        /// and OnDisable and OnDestroy run inside the call.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0f) { EngineLoop.Schedule(Time.time + t, () => DestroyNow(obj)); return; }
            DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(true); break;
                // Unity refuses to destroy a Transform component and logs an error; this stub
                // destroys the whole GameObject it belongs to instead.
                case Transform tr: tr.gameObject.DestroyTree(true); break;
                case Component c: c.__gameObject?.RemoveComponent(c); break;
                default: obj.__destroyed = true; break;
            }
        }

        /// <summary>
        /// Empty in this stub because there are no scenes to load; Unity moves the object to a
        /// scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            EngineLoop.AllObjects().Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => typeof(T) == typeof(GameObject) ? new Object[] { g } : g.m_components.ToArray())
                .OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            __objName = name;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.__gameObject = this;
            m_components.Add(m_transform);
            EngineLoop.Register(this);
            if (components != null)
                foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => m_transform;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !__destroyed && m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || __destroyed) return;
            if (value)
            {
                m_activeSelf = true;
                if (activeInHierarchy) EngineLoop.ActivateTree(this, false);
            }
            else
            {
                bool was = activeInHierarchy;
                if (was) EngineLoop.DeactivateTree(this);
                m_activeSelf = false;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) ReplaceTransform(new RectTransform());
                return m_transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.__gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) EngineLoop.Awaken(mb);
            return c;
        }

        void ReplaceTransform(Transform t)
        {
            Transform old = m_transform;
            old.CopyTo(t);
            t.__gameObject = this;
            t.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            t.m_children.AddRange(old.m_children);
            foreach (var ch in t.m_children) ch.m_parent = t;
            m_components[m_components.IndexOf(old)] = t;
            m_transform = t;
            old.__destroyed = true;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b) EngineLoop.DisableAndDestroy(b, activeInHierarchy);
            m_components.Remove(c);
            c.__destroyed = true;
        }

        internal void DestroyTree(bool detach)
        {
            if (__destroyed) return;
            bool active = activeInHierarchy;
            foreach (var child in m_transform.m_children.ToArray()) child.gameObject.DestroyTree(false);
            foreach (var c in m_components.ToArray())
            {
                if (c is Behaviour b) EngineLoop.DisableAndDestroy(b, active);
                c.__destroyed = true;
            }
            if (detach && m_transform.m_parent != null) m_transform.m_parent.m_children.Remove(m_transform);
            __destroyed = true;
            EngineLoop.Unregister(this);
        }

        // ---- component queries (work with base classes and interfaces)
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components) if (!c.__destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_components.Where(c => !c.__destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (go.__destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            list.AddRange(go.GetComponents<T>());
            foreach (var ch in go.m_transform.m_children.ToArray()) Collect(ch.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T c = t.gameObject.GetComponent<T>();
                    if (c != null) return c;
                }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject __gameObject;
        public GameObject gameObject => __gameObject;
        public Transform transform => __gameObject?.transform;
        internal virtual void ResetEngineState() { __destroyed = false; }

        public T GetComponent<T>() => __gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => __gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive) => __gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => __gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => __gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => __gameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool __enabled = true;
        public bool enabled
        {
            get => __enabled;
            set
            {
                if (__enabled == value) return;
                __enabled = value;
                if (this is MonoBehaviour mb && __gameObject != null && __gameObject.activeInHierarchy && !__destroyed)
                {
                    if (value) { if (!mb.__awoken) EngineLoop.Awaken(mb); else EngineLoop.CallMessage(mb, "OnEnable"); }
                    else EngineLoop.CallMessage(mb, "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => __enabled && !__destroyed && __gameObject != null && __gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool __awoken, __started;
        internal override void ResetEngineState() { base.ResetEngineState(); __awoken = false; __started = false; }

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.CallMessage(so, "Awake");
            EngineLoop.CallMessage(so, "OnEnable");
            return so;
        }
    }

    // ---- coroutines and yield instructions
    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal object m_wait;
        internal bool m_stopped, m_done;
    }
    public sealed class WaitForSeconds
    {
        internal float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    // ---- frame driver (host side)
    public static class EngineLoop
    {
        static readonly List<GameObject> s_objects = new List<GameObject>();
        sealed class InvokeEntry { public MonoBehaviour target; public string method; public float due, rate; public bool cancelled; }
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        static readonly List<(float due, Action action)> s_scheduled = new List<(float, Action)>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Advances one frame (see the file header).</summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            foreach (var mb in LiveBehaviours()) if (!mb.__started && mb.isActiveAndEnabled) RunStart(mb);

            foreach (var e in s_invokes.ToArray())
            {
                int guard = 0;
                while (!e.cancelled && e.due <= Time.time && guard++ < 1000)
                {
                    if (!e.target) { e.cancelled = true; break; }
                    if (e.rate < 0f) e.cancelled = true; else e.due += e.rate > 0f ? e.rate : Math.Max(Time.deltaTime, 1e-4f);
                    CallMessage(e.target, e.method);
                }
            }
            s_invokes.RemoveAll(e => e.cancelled);

            foreach (var s in s_scheduled.Where(s => s.due <= Time.time).ToArray()) { s_scheduled.Remove(s); s.action(); }

            foreach (var co in s_coroutines.ToArray()) if (!co.m_done) Resume(co);

            foreach (var mb in LiveBehaviours()) if (mb.isActiveAndEnabled) { if (!mb.__started) RunStart(mb); CallMessage(mb, "Update", true); }
            foreach (var mb in LiveBehaviours()) if (mb.isActiveAndEnabled && mb.__started) CallMessage(mb, "LateUpdate", true);
            s_coroutines.RemoveAll(c => c.m_done);
            Input.EndFrame();
        }

        /// <summary>Steps frames until <paramref name="seconds"/> of engine time have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-6f; t += deltaTime) Step(deltaTime);
        }

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Unregister(GameObject go) => s_objects.Remove(go);
        internal static GameObject[] AllObjects() => s_objects.Where(g => !g.__destroyed).ToArray();

        static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in s_objects.ToArray())
                if (!go.__destroyed && go.activeInHierarchy)
                    foreach (var c in go.m_components.ToArray()) if (c is MonoBehaviour mb && !mb.__destroyed) list.Add(mb);
            return list;
        }

        static void RunStart(MonoBehaviour mb)
        {
            mb.__started = true;
            var m = Find(mb.GetType(), "Start");
            if (m == null) return;
            object r = Call(mb, m);
            if (r is IEnumerator routine) StartCoroutine(mb, routine);
        }

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(Any | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethod);
            return s_methods[(type, name)] = m;
        }

        static object Call(object target, MethodInfo m)
        {
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); return null; }
        }

        // Calls a message method (Awake, OnEnable, Update, an Invoke target ...) if the type declares it.
        // Exceptions are logged, like the engine does, so one failing behaviour does not stop the frame.
        internal static void CallMessage(object target, string name, bool startCoroutine = false)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            object r = Call(target, m);
            if (r is IEnumerator routine && target is MonoBehaviour mb) StartCoroutine(mb, routine);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (!mb.__awoken) { mb.__awoken = true; CallMessage(mb, "Awake"); }
            if (mb.__enabled && !mb.__destroyed && mb.__gameObject != null && mb.__gameObject.activeInHierarchy) CallMessage(mb, "OnEnable");
        }

        // Runs Awake/OnEnable for behaviours of a tree that just became active in the hierarchy.
        internal static void ActivateTree(GameObject go, bool _)
        {
            if (go.__destroyed || !go.activeInHierarchy) return;
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.__destroyed && go.activeInHierarchy)
                {
                    if (!mb.__awoken) Awaken(mb);
                    else if (mb.__enabled) CallMessage(mb, "OnEnable");
                }
            foreach (var ch in go.transform.m_children.ToArray()) if (ch.gameObject.m_activeSelf) ActivateTree(ch.gameObject, false);
        }

        internal static void DeactivateTree(GameObject go)
        {
            if (!go.m_activeSelf) return;
            foreach (var ch in go.transform.m_children.ToArray()) DeactivateTree(ch.gameObject);
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.__destroyed)
                {
                    StopCoroutines(mb, null);
                    if (mb.__awoken && mb.__enabled) CallMessage(mb, "OnDisable");
                }
        }

        internal static void DisableAndDestroy(Behaviour b, bool active)
        {
            if (b.__destroyed || !(b is MonoBehaviour mb)) return;
            if (active && mb.__awoken && mb.__enabled) CallMessage(mb, "OnDisable");
            StopCoroutines(mb, null);
            CancelInvokes(mb, null);
            if (mb.__awoken) CallMessage(mb, "OnDestroy");
        }

        internal static void Schedule(float due, Action action) => s_scheduled.Add((due, action));

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float rate) =>
            s_invokes.Add(new InvokeEntry { target = target, method = method, due = Time.time + Math.Max(0f, time), rate = rate });
        internal static void CancelInvokes(MonoBehaviour target, string method)
        {
            foreach (var e in s_invokes) if (e.target == (object)target && (method == null || e.method == method)) e.cancelled = true;
            s_invokes.RemoveAll(e => e.cancelled);
        }

        // Coroutines run at once up to their first yield, then resume each frame once their wait is over.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            if (routine == null) { co.m_done = true; return co; }
            s_coroutines.Add(co);
            Resume(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in s_coroutines) if (co.m_owner == (object)owner && (routine == null || co.m_routine == routine)) co.m_stopped = true;
        }

        sealed class TimedWait { public float due; }

        static void Resume(Coroutine co)
        {
            // Unity logs an error and does not run a coroutine started on an inactive GameObject;
            // this stub silently marks it done here, before any of its code runs.
            if (co.m_stopped || !co.m_owner || !co.m_owner.gameObject.activeInHierarchy) { co.m_done = true; return; }
            switch (co.m_wait)
            {
                case TimedWait w: if (Time.time < w.due) return; break;
                case Coroutine inner: if (!inner.m_done) return; break;
            }
            co.m_wait = null;
            bool more;
            try { more = co.m_routine.MoveNext(); }
            catch (Exception ex) { Debug.LogException(ex); more = false; }
            if (!more) { co.m_done = true; return; }
            object y = co.m_routine.Current;
            if (y is WaitForSeconds ws) co.m_wait = new TimedWait { due = Time.time + ws.m_seconds };
            else if (y is IEnumerator e) co.m_wait = StartCoroutine(co.m_owner, e);
            else co.m_wait = y;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// Advanced by the simulated frame delta in Advance rather than by the wall clock, unlike
        /// Unity, so it tracks unscaledTime exactly.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt; realtimeSinceStartup += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    public enum KeyCode { None = 0, Escape = 27, E = 101, Home = 278, LeftShift = 304 }

    // Input state is simulated by the host (see the file header); nothing reads a real device.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_once = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static Vector3 mousePosition => SimulatedMousePosition;
        public static Vector2 mouseScrollDelta => SimulatedScrollDelta;

        // ---- host side
        public static Vector3 SimulatedMousePosition { get; set; }
        public static Vector2 SimulatedScrollDelta { get; set; }
        /// <summary>Presses the key now: GetKeyDown and GetKey are true until the end of the next Step;
        /// with hold, GetKey stays true until ReleaseKey.</summary>
        public static void SimulateKey(KeyCode key, bool hold = false)
        {
            if (!s_held.Contains(key)) s_down.Add(key);
            s_held.Add(key);
            if (hold) s_once.Remove(key); else s_once.Add(key);
        }
        public static void ReleaseKey(KeyCode key) { s_held.Remove(key); s_once.Remove(key); }
        internal static void EndFrame()
        {
            s_down.Clear();
            foreach (var k in s_once) s_held.Remove(k);
            s_once.Clear();
            SimulatedScrollDelta = Vector2.zero;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values in this stub; Unity reports the real size of the window or screen.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked }

    public static class Application
    {
        // The stand-in plays a client with a window, so the mod's visual paths run.
        public static bool isBatchMode => false;
    }

    public static class Debug
    {
        /// <summary>
        /// Writes only to standard error; Unity sends the exception to its console and log file.
        /// </summary>
        public static void LogException(Exception exception) => global::System.Console.Error.WriteLine("Exception: " + exception);
    }

    public static class SystemInfo
    {
        // No graphics device exists here.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
