// Stand-in for the game engine (UnityEngine): only the members the plug-in, the start and the
// tests use. Objects live in plain memory; there is no scene, renderer or physics.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model in memory: a GameObject holds a list of components and a
    /// Transform tree, and lookups walk that list and the children.
    /// </summary>
    public class Object
    {
        private string objectName = string.Empty;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        /// <summary>Copies a GameObject with its components and children under the parent.</summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            // Only a GameObject can be copied here; Unity's Instantiate also accepts a component.
            GameObject copy = ((GameObject)original).Copy();
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.transform.SetParent(parent);
            return copy;
        }

        protected Object CloneMembers() { return (Object)MemberwiseClone(); }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new() { return (T)Attach(new T()); }

        public Component AddComponent(Type type) { return Attach((Component)Activator.CreateInstance(type)); }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T found) { return found; }
            }
            return null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            T[] found = GetComponentsInChildren<T>(false);
            return found.Length == 0 ? null : found[0];
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!activeSelf && !includeInactive) { return; }
            foreach (Component component in components)
            {
                if (component is T match) { found.Add(match); }
            }
            foreach (Transform child in transform.children) { child.gameObject.Collect(found, includeInactive); }
        }

        internal GameObject Copy()
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;
            foreach (Component component in components)
            {
                if (component is Transform) { continue; }
                // Components are copied member by member, so reference fields stay shared with the
                // original, unlike Unity, which copies serialized data.
                copy.Attach(component.Clone());
            }
            foreach (Transform child in transform.children) { child.gameObject.Copy().transform.SetParent(copy.transform); }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() where T : class { return gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class { return gameObject.GetComponentsInChildren<T>(includeInactive); }

        /// <summary>Walks up from this object through its parents.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            // Inactive objects are searched too, unlike Unity, which skips them by default.
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) { return found; }
            }
            return null;
        }

        internal Component Clone() { return (Component)CloneMembers(); }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Rigidbody : Component { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            if (parent != null) { parent.children.Remove(this); }
            parent = newParent;
            if (parent != null) { parent.children.Add(this); }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

        public override string ToString() { return "(" + Text(x) + ", " + Text(y) + ", " + Text(z) + ")"; }

        private static string Text(float value) { return value.ToString("0.0##", System.Globalization.CultureInfo.InvariantCulture); }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float value) { return Math.Abs(value); }
    }

    /// <summary>The engine's clock; the host (the start or a test) sets it each frame.</summary>
    public static class Time
    {
        /// <summary>
        /// Settable here; in Unity the engine sets it and scripts can only read it.
        /// </summary>
        public static float unscaledTime { get; set; }
    }
}
