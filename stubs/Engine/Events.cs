// Stand-in for the Unity engine's events (UnityAction, UnityEvent), the UI event system's
// selection, and scene loading, written for this project's callers. Delegates are IL2CPP-style
// wrappers that convert from managed delegates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public sealed class UnityAction : Il2CppSystem.Delegate
    {
        public void Invoke() => Call();
        public static implicit operator UnityAction(System.Action a) => new() { Inner = a };
    }

    public sealed class UnityAction<T0> : Il2CppSystem.Delegate
    {
        public void Invoke(T0 arg) => Call(arg);
        public static implicit operator UnityAction<T0>(System.Action<T0> a) => new() { Inner = a };
        public static UnityAction<T0>? operator +(UnityAction<T0>? a, UnityAction<T0>? b) => Combine(a, b);
        public static UnityAction<T0>? operator -(UnityAction<T0>? a, UnityAction<T0>? b) => Remove(a, b);
    }

    public sealed class UnityAction<T0, T1> : Il2CppSystem.Delegate
    {
        public void Invoke(T0 a, T1 b) => Call(a, b);
        public static UnityAction<T0, T1>? operator +(UnityAction<T0, T1>? a, UnityAction<T0, T1>? b) => Combine(a, b);
        public static UnityAction<T0, T1>? operator -(UnityAction<T0, T1>? a, UnityAction<T0, T1>? b) => Remove(a, b);
    }

    public abstract class UnityEventBase
    {
        protected readonly List<Il2CppSystem.Delegate> Listeners = new();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Listeners.Add(call);
        public void RemoveListener(UnityAction call) => Listeners.Remove(call);
        public void Invoke()
        {
            foreach (var l in Listeners.ToArray()) ((UnityAction)l).Invoke();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Listeners.Remove(call);
        public void Invoke(T0 arg)
        {
            foreach (var l in Listeners.ToArray()) ((UnityAction<T0>)l).Invoke(arg);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem? _current;
        public static EventSystem? current
        {
            // When none is set, this stub finds the first active EventSystem and keeps it. Unity's
            // current instead returns one from the systems that have been enabled, with no search.
            get => _current != null ? _current : (_current = FindObjectOfType<EventSystem>());
            set => _current = value;
        }

        public GameObject? currentSelectedGameObject { get; private set; }

        /// <summary>
        /// This only records the selection. Unity also sends deselect and select events to the old
        /// and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject? selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public int handle;
        public string name;
        public int buildIndex;
    }

    /// <summary>Loading a scene in Single mode unloads the one before it and destroys its root
    /// objects, except those kept with DontDestroyOnLoad.</summary>
    public static class SceneManager
    {
        private static readonly List<Scene> Loaded = new() { new Scene { handle = 1, name = "Boot", buildIndex = 0 } };
        private static int _nextHandle = 2;
        internal static int ActiveHandle => Loaded[^1].handle;

        public static UnityAction<Scene, LoadSceneMode>? sceneLoaded { get; set; }
        public static UnityAction<Scene>? sceneUnloaded { get; set; }

        public static Scene GetActiveScene() => Loaded[^1];

        /// <summary>
        /// This loads within the call, whereas Unity's LoadScene finishes in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
                foreach (var old in Loaded.ToArray()) Unload(old);
            // buildIndex follows load order here, not the build settings as in Unity.
            var scene = new Scene { handle = _nextHandle, name = sceneName, buildIndex = _nextHandle - 1 };
            _nextHandle++;
            Loaded.Add(scene);
            sceneLoaded?.Invoke(scene, mode);
        }

        /// <summary>
        /// This unloads at once and returns nothing, whereas Unity's returns an AsyncOperation and
        /// unloads over later frames.
        /// </summary>
        public static void UnloadSceneAsync(string sceneName)
        {
            foreach (var s in Loaded.Where(s => s.name == sceneName).ToArray()) Unload(s);
        }

        private static void Unload(Scene scene)
        {
            foreach (var go in Object.Alive.OfType<GameObject>().ToArray())
                if (go.Scene == scene.handle && go.transform.parent == null) Object.DestroyImmediate(go);
            Loaded.Remove(scene);
            if (Loaded.Count == 0) Loaded.Add(new Scene { handle = _nextHandle++, name = "Empty", buildIndex = -1 });
            sceneUnloaded?.Invoke(scene);
        }
    }
}
