// Stand-in for the Unity engine (UnityEngine): plain classes with only the members the plug-in, the
// game stand-ins and the host call. Not the engine: nothing renders, and Time.time is moved by the host.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Unity's null rules: a destroyed object equals null and converts to false.</summary>
    public class Object
    {
        private bool m_destroyed;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.m_destroyed = true;
            if (obj is GameObject go) go.m_components.ForEach(c => c.m_destroyed = true);
        }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj.m_destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public string name;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        /// <summary>Adds the component and, as the engine does, calls its Awake.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => (T)m_components.Find(c => c is T && c);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public static class Time
    {
        /// <summary>Seconds since the start; the host moves it each frame.</summary>
        public static float time { get; set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// <summary>The upper bound is exclusive, as in Unity's integer Range.</summary>
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }

    public static class Resources
    {
        /// <summary>No assets are loaded in this stand-in, so there is nothing to unload.</summary>
        public static void UnloadUnusedAssets() { }
    }
}
