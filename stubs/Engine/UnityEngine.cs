// Stand-in for the Unity engine (UnityEngine): objects, components with Awake/Update/OnDestroy,
// coroutines and a real-time clock, driven frame by frame by the stand-in game. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        public string name { get; set; } = "";
        internal bool destroyed;

        public Object() { Live.Add(this); }

        /// <summary>
        /// Destruction takes effect at once and runs OnDestroy now, unlike Unity, which completes
        /// destruction after the current frame's updates. A destroyed object here also does not
        /// compare equal to null, as it does in Unity.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go)
                foreach (var c in go.components.ToList()) Destroy(c);
            if (obj is Component comp)
            {
                comp.gameObject.components.Remove(comp);
                (comp as MonoBehaviour)?.coroutines.Clear();
                comp.Call("OnDestroy");
            }
        }

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            c.Call("Awake");
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine);
            // Runs at once up to the first yield, as Unity does.
            if (co.Step()) coroutines.Add(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine) => coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _wait;
        private float _until;

        internal Coroutine(IEnumerator routine) { _stack.Push(routine); }

        /// <summary>Advances until the next wait; false once the routine has ended.</summary>
        internal bool Step()
        {
            if (_wait is WaitForSecondsRealtime && Time.unscaledTime < _until) return true;
            if (_wait is AsyncOperation op && !op.isDone) return true;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); _wait = null; continue; }
                _wait = top.Current;
                if (_wait is IEnumerator inner) { _stack.Push(inner); continue; }
                if (_wait is WaitForSecondsRealtime w) _until = Time.unscaledTime + w.seconds;
                return true;
            }
            return false;
        }
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public class AsyncOperation
    {
        public bool isDone => done;
        internal volatile bool done;
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        /// <summary>One frame of the engine: the clock, every Update, then every coroutine.</summary>
        public static void RunFrame(float now)
        {
            unscaledTime = now;
            // Each behaviour's coroutines step right after its own Update, unlike Unity, which
            // runs every Update before resuming any coroutine.
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (b.destroyed) continue;
                b.Call("Update");
                foreach (var co in b.coroutines.ToList())
                    if (!b.destroyed && b.coroutines.Contains(co) && !co.Step()) b.coroutines.Remove(co);
            }
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Application
    {
        public static string dataPath => AppDomain.CurrentDomain.BaseDirectory;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public enum TextAnchor { MiddleLeft }

    public enum FontStyle { Normal }
}
