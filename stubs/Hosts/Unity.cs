/*
 * Stand-in for the Unity engine: only the members that the plug-in, the game's stand-in and the
 * example call. Objects register themselves so Resources can find them, components get their
 * Awake and OnDestroy messages, coroutines run on a frame loop that the host steps, and the clock
 * moves a fixed step per frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        public string name;

        public Object() { live.Add(this); }

        public static implicit operator bool(Object o) { return o != null && live.Contains(o); }

        /// <summary>
        /// Removes the object from the live ones; a component gets its OnDestroy message and loses
        /// its coroutines.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!live.Remove(o)) return;
            var b = o as MonoBehaviour;
            if (b == null) return;
            MonoBehaviour.running.RemoveAll(r => r.Key == b);
            b.Message("OnDestroy");
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.live.OfType<T>().ToArray(); }
    }

    public static class Time
    {
        /// <summary>
        /// Real time as the stand-in counts it: each frame adds FrameStep.
        /// </summary>
        public static float realtimeSinceStartup;
        public const float FrameStep = 0.1f;
    }

    public class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        /// <summary>
        /// Creates the component and sends it Awake, as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T c = new T { name = name };
            c.Message("Awake");
            return c;
        }
    }

    public class MonoBehaviour : Object
    {
        internal static readonly List<KeyValuePair<MonoBehaviour, Stack<IEnumerator>>> running =
            new List<KeyValuePair<MonoBehaviour, Stack<IEnumerator>>>();

        internal void Message(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (m != null) m.Invoke(this, null);
        }

        /// <summary>
        /// Runs the coroutine at once up to its first wait, as Unity does.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Advance(stack)) running.Add(new KeyValuePair<MonoBehaviour, Stack<IEnumerator>>(this, stack));
        }

        /// <summary>
        /// A yielded IEnumerator is run until it ends; anything else waits one frame. False once the
        /// coroutine is over.
        /// </summary>
        private static bool Advance(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) stack.Pop();
                else if (stack.Peek().Current is IEnumerator inner) stack.Push(inner);
                else return true;
            }
            return false;
        }

        /// <summary>
        /// For the host: one frame. Returns whether any coroutine is still running.
        /// </summary>
        public static bool Step()
        {
            Time.realtimeSinceStartup += Time.FrameStep;
            foreach (var r in running.ToArray())
                if (running.Contains(r) && !Advance(r.Value)) running.Remove(r);
            return running.Count > 0;
        }
    }

    public class WaitForSecondsRealtime : IEnumerator
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public object Current { get { return null; } }
        public bool MoveNext() { return Time.realtimeSinceStartup < until; }
        public void Reset() { }
    }

    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public class AudioClip : Object
    {
        public AudioDataLoadState loadState = AudioDataLoadState.Loaded;
    }

    public class AudioSource : Object
    {
        public AudioClip clip;
        public bool isPlaying { get; private set; }
        public float time;
        public bool mute;
        public float volume = 1.0f;
        public void Play() { isPlaying = clip; time = 0.0f; }
        public void Stop() { isPlaying = false; }
    }

    public static class AudioListener
    {
        public static float volume = 1.0f;
        public static bool pause;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public bool SetFloat(string name, float value) { floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) { return floats.TryGetValue(name, out value); }

        public AudioMixerSnapshot FindSnapshot(string name)
        {
            return Resources.FindObjectsOfTypeAll<AudioMixerSnapshot>().FirstOrDefault(s => s.audioMixer == this && s.name == name);
        }
    }

    public class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer;
        public AudioMixerSnapshot(AudioMixer mixer, string name) { audioMixer = mixer; this.name = name; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() { return active; }

        /// <summary>
        /// For the host: makes a new scene with a new handle active.
        /// </summary>
        public static void LoadScene(string name)
        {
            Scene old = active;
            active = new Scene { name = name, handle = old.handle + 1 };
            if (activeSceneChanged != null) activeSceneChanged(old, active);
        }
    }
}
