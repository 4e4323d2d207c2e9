// Stand-in for the Unity engine, which can't be had here: objects, components, the two clocks the
// plug-in reads, and the engine's frame, which moves the clocks on and calls every component's
// Update. Only what the plug-in calls, plus the frame that drives it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object
    {
        public HideFlags hideFlags;

        /// <summary>There are no scenes here, so every object already outlives a scene load.</summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class MonoBehaviour : Object
    {
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) { }

        /// <summary>As the engine does: creates the component and calls its Awake; from then on
        /// each frame calls its Update.</summary>
        public T AddComponent<T>() where T : MonoBehaviour
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Engine.Components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    /// <summary>The engine's main loop, one frame a call.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();

        /// <summary>Both clocks move on by seconds, then every component made so far gets its
        /// Update.</summary>
        public static void Frame(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            Time.unscaledTime += seconds;
            foreach (var component in Components.ToArray())
                Call(component, "Update");
        }

        internal static void Call(MonoBehaviour component, string message)
            => component.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
    }
}
