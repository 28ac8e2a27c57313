// Stand-in for the Unity engine (UnityEngine.CoreModule): objects, game objects, components,
// transforms and the behaviour life cycle. A host drives frames through EngineLoop.Frame(); the
// engine itself (scenes, rendering, serialisation) is not rebuilt.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Models Unity's object graph in memory. Every GameObject joins the static All list when
    /// constructed and leaves it when destroyed, components live in their object's list with the
    /// Transform first, and MonoBehaviour messages such as Awake and Update are found by name
    /// through reflection. EngineLoop.Frame advances Time, then calls Start on behaviours not yet
    /// started, Update, pending coroutines and repeating invokes, then LateUpdate. EngineLoop.Reset
    /// destroys all root objects and clears the loop's lists.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && this == null;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        /// <summary>
        /// Destroys at once, while Unity defers destruction to the end of the current frame, and
        /// the delayed overload ignores its delay.
        /// </summary>
        public static void Destroy(Object o) { if (o is object && !o.destroyed) o.DestroyNow(); }
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>A copy: a game object (or a component's game object) is copied with its children.</summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneObject(parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)original.CloneObject(null);
            var go = copy as GameObject ?? (copy as Component)?.gameObject;
            go?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)original.CloneObject(parent);
            var go = copy as GameObject ?? (copy as Component)?.gameObject;
            go?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        internal virtual Object CloneObject(Transform parent)
        {
            var c = (Object)MemberwiseClone();
            c._id = System.Threading.Interlocked.Increment(ref _nextId);
            c.name = name + "(Clone)";
            return c;
        }

        /// <summary>
        /// The sort mode is ignored, so results follow the order the objects were created in,
        /// whereas Unity sorts them by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform { owner = this };
            components.Add(transform);
            All.Add(this);
            foreach (var t in types) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Deactivating calls no OnDisable and reactivating calls no OnEnable here, unlike Unity.
        /// Activation only runs Awake, and the first OnEnable, for behaviours that have not yet
        /// woken.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.RunAwakeIfReady();
        }
        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.owner = this;
            c.name = name;
            components.Add(c);
            (c as MonoBehaviour)?.RunAwakeIfReady();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(t.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => transform.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<Component>()).FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>();

        /// <summary>
        /// Matches the whole name only, while Unity treats a name containing '/' as a path through
        /// the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) c.DestroyNow();
            transform.SetParent(null);
            All.Remove(this);
            base.DestroyNow();
        }

        internal override Object CloneObject(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, _active = _active, hideFlags = hideFlags };
            CopyInto(copy, parent);
            return copy;
        }
        private void CopyInto(GameObject copy, Transform parent)
        {
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var c in components.Where(c => !(c is Transform)))
            {
                var cc = c.CopyComponent();
                cc.owner = copy;
                copy.components.Add(cc);
            }
            foreach (Transform child in transform.Children)
            {
                var g = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, tag = child.gameObject.tag, _active = child.gameObject._active };
                child.gameObject.CopyInto(g, copy.transform);
            }
            if (parent == null || copy.activeInHierarchy)
                foreach (var b in copy.components.OfType<MonoBehaviour>()) b.RunAwakeIfReady();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string t) => owner.CompareTag(t);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type t) => owner.GetComponent(t);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public bool TryGetComponent<T>(out T c) => owner.TryGetComponent(out c);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>();

        /// <summary>A member-wise copy of this component, for Instantiate.</summary>
        internal virtual Component CopyComponent()
        {
            // The copy shares every reference field with the original, so references to objects
            // inside the copied hierarchy still point at the originals, whereas Unity redirects
            // them to the matching copies.
            var c = (Component)MemberwiseClone();
            c.destroyed = false;
            return c;
        }
        internal override Object CloneObject(Transform parent)
        {
            var go = (GameObject)owner.CloneObject(parent);
            int index = owner.components.IndexOf(this);
            return go.components[index];
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            owner?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        /// <summary>
        /// Toggling enabled calls no OnEnable or OnDisable here, as Unity would. Enabling only
        /// wakes a behaviour that has not yet run Awake.
        /// </summary>
        public bool enabled { get => _enabled; set { _enabled = value; if (value) (this as MonoBehaviour)?.RunAwakeIfReady(); } }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Calls Awake (when added to an active object), Start before its first Update, Update and
    /// LateUpdate each frame while active and enabled, and OnDestroy when destroyed; by
    /// reflection, like the engine, so private methods of those names are found.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal void RunAwakeIfReady()
        {
            if (awoken || gameObject == null || !gameObject.activeInHierarchy) return;
            awoken = true;
            EngineLoop.Register(this);
            Call("Awake");
            if (enabled) Call("OnEnable");
        }
        internal void Call(string method)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
        internal override Component CopyComponent()
        {
            var c = (MonoBehaviour)base.CopyComponent();
            c.awoken = false; c.started = false;
            return c;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (awoken) Call("OnDestroy");
            EngineLoop.Unregister(this);
            base.DestroyNow();
        }
        public Coroutine StartCoroutine(IEnumerator routine) { EngineLoop.StartCoroutine(this, routine); return new Coroutine(); }
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
        /// <summary>
        /// Calls the method at once, ignoring the delay Unity waits before calling it.
        /// </summary>
        public void Invoke(string method, float delay) => Call(method);
        /// <summary>Calls the method after <paramref name="time"/> seconds, then every <paramref name="repeatRate"/> seconds.</summary>
        public void InvokeRepeating(string method, float time, float repeatRate) => EngineLoop.Repeat(this, method, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelRepeats(this);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Coroutine { }
    public class YieldInstruction { }
    /// <summary>
    /// The wait time is ignored, so a coroutine that yields this resumes on the next frame, not
    /// after the given seconds as in Unity.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction { public WaitForSeconds(float s) { } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
            }
        }
        public bool IsChildOf(Transform t) { for (var p = this; p != null; p = p._parent) if (p == t) return true; return false; }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 target) { var d = target - position; if (d.sqrMagnitude > 0) rotation = Quaternion.LookRotation(d); }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(rotation) * (p - position); var s = lossyScale;
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in Children.ToList())
                foreach (var d in c.SelfAndDescendants(includeInactive)) yield return d;
        }
        public new T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public new T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        /// <summary>
        /// Includes components on inactive parents, while Unity's overloads without includeInactive
        /// skip them.
        /// </summary>
        public new T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (var p = this; p != null; p = p._parent) list.AddRange(p.gameObject.GetComponents<T>());
            return list.ToArray();
        }
    }

    /// <summary>
    /// The frame loop a host drives: Update on every live behaviour, then LateUpdate, with the
    /// frame count and clock of <see cref="Time"/> moving on.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> Routines = new List<(MonoBehaviour, IEnumerator)>();
        internal static void Register(MonoBehaviour b) { if (!Behaviours.Contains(b)) Behaviours.Add(b); }
        internal static void Unregister(MonoBehaviour b) { Behaviours.Remove(b); Routines.RemoveAll(r => r.owner == (object)b); }
        internal static void StartCoroutine(MonoBehaviour b, IEnumerator r) { if (r.MoveNext()) Routines.Add((b, r)); }
        internal static void StopCoroutines(MonoBehaviour b) => Routines.RemoveAll(r => ReferenceEquals(r.owner, b));
        private sealed class Repeating { internal MonoBehaviour Owner; internal string Method; internal float Due, Rate; }
        private static readonly List<Repeating> Repeats = new List<Repeating>();
        internal static void Repeat(MonoBehaviour b, string method, float time, float rate) => Repeats.Add(new Repeating { Owner = b, Method = method, Due = Time.time + time, Rate = rate });
        internal static void CancelRepeats(MonoBehaviour b) => Repeats.RemoveAll(r => ReferenceEquals(r.Owner, b));

        /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (var b in Live()) { if (!b.started) { b.started = true; b.Call("Start"); } }
            foreach (var b in Live()) b.Call("Update");
            foreach (var (owner, routine) in Routines.ToList())
                if (!owner.destroyed && !routine.MoveNext()) Routines.Remove((owner, routine));
            foreach (var r in Repeats.ToList())
            {
                if (r.Owner.destroyed) { Repeats.Remove(r); continue; }
                if (Time.time < r.Due || !r.Owner.isActiveAndEnabled) continue;
                r.Due += Mathf.Max(r.Rate, Time.deltaTime);
                r.Owner.Call(r.Method);
            }
            foreach (var b in Live()) b.Call("LateUpdate");
            Input.EndFrame();
        }
        private static List<MonoBehaviour> Live() => Behaviours.Where(b => !b.destroyed && b.isActiveAndEnabled).ToList();

        /// <summary>Destroys every game object (a new scene for the next test or run).</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.All.ToList()) if (g.transform.parent == null) Object.Destroy(g);
            Behaviours.Clear(); Routines.Clear(); Repeats.Clear();
            Input.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// Setting timeScale changes neither deltaTime nor time here, unlike Unity, where the
        /// scaled values follow it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { deltaTime = dt; time += dt; frameCount++; }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed to true, and persistentDataPath on the next line is the system temp folder, not
        /// Unity's per-application data folder.
        /// </summary>
        public static bool isBatchMode => true;
        public static string persistentDataPath => System.IO.Path.GetTempPath();
    }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine(m);
        public static void LogWarning(object m) => Console.WriteLine(m);
        public static void LogError(object m) => Console.Error.WriteLine(m);
    }
}
