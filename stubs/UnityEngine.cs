// Stand-in for the parts of the Unity engine that the plug-in and example/ use: no rendering, no
// scene, only objects, components and their Awake and OnDestroy messages, vectors and time.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Real seconds since the process started.
        /// </summary>
        public static float realtimeSinceStartup =>
            (float)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
    }

    public class Object
    {
        public string name = "";

        /// <summary>
        /// Destroys a component, or a game object with all its components, calling each
        /// component's OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (MonoBehaviour component in gameObject.Components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is MonoBehaviour component && component.gameObject.Components.Remove(component))
            {
                component.SendMessage("OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<MonoBehaviour> Components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Creates the component and calls its Awake, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// Calls the component's method of that name, public or not, when it has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                Type.EmptyTypes)?.Invoke(this, null);
        }
    }
}
