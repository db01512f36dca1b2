// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, Resources, Time, the player loop), written for this project's callers. Objects
// are registered while alive; Instantiate clones a whole tree with references into it pointed at
// the clones; Destroy takes effect at the end of the frame. Engine.Frame() is the host's frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        /// <summary>Every live object, in creation order: assets and scene objects alike.</summary>
        internal static readonly List<Object> Alive = new();
        private static readonly List<Object> PendingDestroy = new();
        private string _name = "";

        public Object() => Alive.Add(this);
        public Object(IntPtr pointer) : base(pointer) => Alive.Add(this);

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        private static bool IsNull(Object? o) => ReferenceEquals(o, null) || o.WasCollected;
        public static bool operator ==(Object? a, Object? b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return a!.Pointer == b!.Pointer;
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => !IsNull(o);
        public override bool Equals(object? other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform? parent) where T : Object => Instantiate(original, parent, false);
        /// <summary>
        /// Only game objects and components are cloned here, and the clone keeps the source's name.
        /// Unity clones any object and adds "(Clone)" to the name.
        /// </summary>
        public static T Instantiate<T>(T original, Transform? parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original switch
            {
                GameObject g => g,
                Component c => c.gameObject,
                _ => throw new ArgumentException("only game objects and components are cloned here"),
            };
            var map = Cloning.CloneTree(source);
            var root = (GameObject)map[source];
            root.transform.Detach();
            root.transform.SetParent(parent, worldPositionStays);
            return (T)map[original];
        }

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object? obj)
        {
            if (!IsNull(obj) && !PendingDestroy.Contains(obj!)) PendingDestroy.Add(obj!);
        }

        public static void DestroyImmediate(Object? obj)
        {
            if (IsNull(obj)) return;
            obj!.OnDestroyed();
        }

        internal virtual void OnDestroyed() => Forget();

        internal void Forget()
        {
            MarkCollected();
            Alive.Remove(this);
        }

        internal static void RunPendingDestroys()
        {
            var pending = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (var o in pending) DestroyImmediate(o);
        }

        /// <summary>
        /// A non-root object marks its whole root here. Unity warns and keeps only root objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.Scene = -1;
        }

        /// <summary>Components of the given type on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => Alive.OfType<T>().Where(o => o is Component c && c.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// FindObjectsOfType keeps only components, so asking for a GameObject gives null here,
        /// while Unity returns an active one.
        /// </summary>
        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        internal Object CloneShallow()
        {
            // MemberwiseClone copies every field, private and non-serialized ones too. Unity's
            // Instantiate copies only serialized fields.
            var copy = (Object)MemberwiseClone();
            copy.Reallocate();
            Alive.Add(copy);
            return copy;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Alive.OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        /// <summary>The scene a root object belongs to; -1 for objects kept across loads.</summary>
        internal int Scene = SceneManagement.SceneManager.ActiveHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// This only flips the flag: no OnEnable or OnDisable runs, unlike in Unity.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        private T Attach<T>(T c) where T : Component
        {
            c.Owner = this;
            Components.Add(c);
            return c;
        }

        /// <summary>
        /// No Awake or OnEnable runs on the new component, and of the RequireComponent types only
        /// RectTransform is added. Unity calls both messages and adds every required type.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            if (typeof(T) == typeof(RectTransform) || typeof(T).IsSubclassOf(typeof(RectTransform)))
            {
                if (transform is T existing) return existing;
                // A RectTransform takes the place of the plain Transform.
                var rect = (Transform)(object)Create<T>();
                rect.Owner = this;
                transform.HandOver(rect);
                Components[0] = rect;
                return (T)(object)rect;
            }
            // A component that requires a RectTransform gets one, as the engine adds it.
            foreach (RequireComponent r in typeof(T).GetCustomAttributes(typeof(RequireComponent), true))
                if (r.Type == typeof(RectTransform)) AddComponent<RectTransform>();
            return Attach(Create<T>());
        }

        private static T Create<T>() where T : Component
        {
            if (typeof(T).GetConstructor(Type.EmptyTypes) is { } plain) return (T)plain.Invoke(null);
            // An injected type is made through its pointer constructor, once it is registered.
            var withPointer = typeof(T).GetConstructor(new[] { typeof(IntPtr) })
                ?? throw new MissingMethodException(typeof(T).Name + " has no constructor");
            var registered = typeof(ClassInjector).GetMethod(nameof(ClassInjector.IsTypeRegisteredInIl2Cpp))!
                .MakeGenericMethod(typeof(T)).Invoke(null, null);
            if (!(bool)registered!) throw new InvalidOperationException(typeof(T).Name + " is not registered in IL2CPP");
            return (T)withPointer.Invoke(new object[] { IntPtr.Zero });
        }

        internal void RemoveComponent(Component c) => Components.Remove(c);

        public T? GetComponent<T>() where T : Component
        {
            foreach (var c in Components) if (c is T t && !c.WasCollected) return t;
            return null;
        }
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : Component
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : Component
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.Components) if (c is T x && !c.WasCollected) found.Add(x);
            for (var i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, found);
        }
        /// <summary>
        /// includeInactive is ignored, and inactive objects are searched too. Unity's skips
        /// inactive objects unless the flag is set.
        /// </summary>
        public T? GetComponentInParent<T>(bool includeInactive = false) where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } c) return c;
            return null;
        }

        internal override void OnDestroyed()
        {
            var t = transform;
            for (var i = t.childCount - 1; i >= 0; i--) DestroyImmediate(t.GetChild(i).gameObject);
            t.Detach();
            foreach (var c in Components.ToArray()) c.Forget();
            base.OnDestroyed();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type Type { get; }
        public RequireComponent(Type type) => Type = type;
    }

    public class Component : Object
    {
        internal GameObject Owner = null!;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;
        public override string name { get => Owner.name; set => Owner.name = value; }

        public T? GetComponent<T>() where T : Component => Owner.GetComponent<T>();
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : Component => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => Owner.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>(bool includeInactive = false) where T : Component => Owner.GetComponentInParent<T>(includeInactive);

        internal override void OnDestroyed()
        {
            if (this is Transform)
                throw new InvalidOperationException("a Transform can't be destroyed on its own");
            Owner.RemoveComponent(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>The game's version; the host's part sets it.</summary>
        public static string version { get; set; } = "1.0.0";
    }

    public static class Screen
    {
        public static int width { get; set; } = 3840;
        public static int height { get; set; } = 2160;
    }

    public static class Debug
    {
        public static event Action<string>? Logged;
        public static void Log(object message) => Print("Log", message);
        public static void LogWarning(object message) => Print("Warning", message);
        public static void LogError(object message) => Print("Error", message);
        private static void Print(string level, object message)
        {
            var line = $"[{level}:Unity] {message}";
            Console.WriteLine(line);
            Logged?.Invoke(line);
        }
    }

    /// <summary>
    /// The host's player loop: time, input, every active behaviour's Update (found by reflection,
    /// private ones too), layout, then the deferred destroys.
    /// </summary>
    public static class Engine
    {
        private static readonly Dictionary<Type, MethodInfo?> Updates = new();

        /// <summary>
        /// Only Update is called; Awake, Start, LateUpdate and the other engine messages never run
        /// here, unlike in Unity's player loop.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            InputSystem.InputSystem.BeginFrame();
            foreach (var b in Object.Alive.OfType<Behaviour>().ToArray())
            {
                if (b.WasCollected || !b.isActiveAndEnabled) continue;
                UpdateOf(b.GetType())?.Invoke(b, null);
            }
            UI.LayoutRebuilder.RebuildAll();
            Object.RunPendingDestroys();
            InputSystem.InputSystem.EndFrame();
        }

        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (var i = 0; i < count; i++) Frame(deltaTime);
        }

        /// <summary>Frames until the given span of unscaled time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            var end = Time.unscaledTime + seconds;
            while (Time.unscaledTime < end) Frame(deltaTime);
        }

        private static MethodInfo? UpdateOf(Type type)
        {
            if (Updates.TryGetValue(type, out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Updates[type] = m;
        }
    }

    /// <summary>Instantiate's copy: every object of the tree cloned, its references into the tree
    /// pointed at the clones, lists and serializable values copied, delegates and runtime event
    /// listeners dropped.</summary>
    internal static class Cloning
    {
        public static Dictionary<Object, Object> CloneTree(GameObject source)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            void Walk(GameObject go)
            {
                map[go] = go.CloneShallow();
                foreach (var c in go.Components) map[c] = c.CloneShallow();
                for (var i = 0; i < go.transform.childCount; i++) Walk(go.transform.GetChild(i).gameObject);
            }
            Walk(source);
            foreach (var clone in map.Values.ToArray()) RemapFields(clone, map);
            return map;
        }

        private static void RemapFields(object target, Dictionary<Object, Object> map)
        {
            for (var t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    var value = f.GetValue(target);
                    var copy = Remap(value, map);
                    if (!ReferenceEquals(copy, value) || f.FieldType.IsValueType) f.SetValue(target, copy);
                }
        }

        private static object? Remap(object? value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case string: return value;
                case Object o: return map.TryGetValue(o, out var clone) ? clone : o;
                case Delegate or Il2CppSystem.Delegate: return null;
                // A fresh event drops persistent listeners as well. Unity copies the serialized
                // ones and drops only listeners added at runtime.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                {
                    var copy = (Array)a.Clone();
                    for (var i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                    return copy;
                }
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(List<>)
                || type.GetGenericTypeDefinition() == typeof(Il2CppSystem.Collections.Generic.List<>)))
            {
                var list = Activator.CreateInstance(type)!;
                var add = type.GetMethod("Add")!;
                foreach (var item in (IEnumerable)value) add.Invoke(list, new[] { Remap(item, map) });
                return list;
            }
            if (type.IsValueType)
            {
                if (type.Namespace == null || !type.Namespace.StartsWith("UnityEngine")) return value;
                RemapFields(value, map); // boxed copy
                return value;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly == typeof(Object).Assembly)
            {
                var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(value, null)!;
                RemapFields(copy, map);
                return copy;
            }
            return value;
        }
    }
}
