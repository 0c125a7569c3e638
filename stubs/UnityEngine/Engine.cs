// Stand-in for the Unity engine's objects and player loop: GameObject, MonoBehaviour, coroutines and Time,
// with only the members that src/ calls, plus PlayerLoop.RunFrame, which runs one frame as Unity's player loop does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>There are no scenes here, so every object already lives until it is destroyed.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>As in Unity, the object goes at the end of the current frame.</summary>
        public static void Destroy(Object obj)
        {
            PlayerLoop.destroyed.Add(obj);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            PlayerLoop.live.Add(component);
            return component;
        }
    }

    public class Coroutine
    {
        internal readonly IEnumerator routine;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }

        /// <summary>Runs the routine on to its next yield, unless it waits for a WWW that is not done; false once it has ended.</summary>
        internal bool Step()
        {
            WWW www = routine.Current as WWW;
            return (www != null && !www.isDone) || routine.MoveNext();
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }

        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine at once up to its first yield, then goes on in the frames that follow.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (routine.MoveNext())
            {
                coroutines.Add(coroutine);
            }
            return coroutine;
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Seconds since start, read when the frame began.</summary>
        public static float time { get; private set; }

        public static int frameCount { get; private set; }

        internal static void Advance()
        {
            frameCount++;
            time = (float)clock.Elapsed.TotalSeconds;
        }
    }

    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static readonly List<Object> destroyed = new List<Object>();

        /// <summary>
        /// One frame: time advances, Update of each live MonoBehaviour, their coroutines stepped, LateUpdate,
        /// then the objects destroyed during the frame go, with OnDestroy. An exception is logged and the frame goes on.
        /// </summary>
        public static void RunFrame()
        {
            Time.Advance();
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                Call(behaviour, "Update");
            }
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                foreach (Coroutine coroutine in behaviour.coroutines.ToArray())
                {
                    try
                    {
                        if (!coroutine.Step())
                        {
                            behaviour.coroutines.Remove(coroutine);
                        }
                    }
                    catch (Exception e)
                    {
                        behaviour.coroutines.Remove(coroutine);
                        Debug.LogError(e);
                    }
                }
            }
            foreach (MonoBehaviour behaviour in live.ToArray())
            {
                Call(behaviour, "LateUpdate");
            }
            Object[] gone = destroyed.ToArray();
            destroyed.Clear();
            foreach (Object obj in gone)
            {
                GameObject gameObject = obj as GameObject;
                foreach (MonoBehaviour behaviour in gameObject != null ? gameObject.components.ToArray() : new[] { obj as MonoBehaviour })
                {
                    if (behaviour != null && live.Remove(behaviour))
                    {
                        behaviour.gameObject.components.Remove(behaviour);
                        Call(behaviour, "OnDestroy");
                    }
                }
            }
        }

        static void Call(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }
}
