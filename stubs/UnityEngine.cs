// Stand-in for the Unity engine: only the members that WardZone, the example and the tests call.
// The engine's own part, plainly: a component's Awake runs once its object is set up and active,
// OnDestroy when its object is destroyed; a frame (PlayerLoop.RunFrame) moves Time.time on, runs
// Update of live behaviours and steps the started coroutines.
using System.Collections;
using System.Collections.Generic;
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

        public static Vector3 positiveInfinity => new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;

        public static int CeilToInt(float f) => (int)System.Math.Ceiling(f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "piece", "ghost" };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(s_layers, layerName);
    }

    public class Object
    {
        internal bool m_destroyed;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object x, Object y) => Alive(x) ? ReferenceEquals(x, y) : !Alive(y);

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        private static bool Alive(Object obj) => !ReferenceEquals(obj, null) && !obj.m_destroyed;

        public static void Destroy(Object obj)
        {
            // Acts at once and only on a GameObject. Unity destroys at the end of the frame and
            // also removes a component passed on its own.
            if (obj is GameObject gameObject && !gameObject.m_destroyed)
            {
                gameObject.Destroy();
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.s_live)
            {
                if (gameObject.activeSelf)
                {
                    found.AddRange(gameObject.GetComponents<T>());
                }
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] found = FindObjectsOfType<T>();
            return found.Length > 0 ? found[0] : null;
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class Component : Object
    {
        private bool m_awake;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Objects here have no parents: the search ends at the component's own object.
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();

        internal void Wake()
        {
            if (!m_awake)
            {
                m_awake = true;
                SendMessage("Awake");
            }
        }

        // Runs the component's own method of that name, private or not, if it has one.
        internal void SendMessage(string methodName)
        {
            for (System.Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<IEnumerator> s_coroutines = new List<IEnumerator>();

        // As in the engine, the routine runs up to its first yield at once.
        public void StartCoroutine(IEnumerator routine)
        {
            // Routines are kept in one shared list and go on stepping after their behaviour's
            // object is destroyed. Unity stops them then, and its StartCoroutine returns a
            // Coroutine.
            if (routine.MoveNext())
            {
                s_coroutines.Add(routine);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();

        private readonly List<Component> m_components = new List<Component>();

        public int layer;

        public GameObject(string name)
        {
            // The name is ignored. Unity gives the object that name.
            s_live.Add(this);
        }

        public Transform transform { get; } = new Transform();

        public bool activeSelf { get; private set; } = true;

        // Components added to an inactive object wake when it is activated, after they are set up.
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                foreach (Component component in m_components.ToArray())
                {
                    component.Wake();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type componentType)
        {
            Component component = (Component)System.Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            m_components.Add(component);
            if (activeSelf)
            {
                component.Wake();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            T[] found = GetComponents<T>();
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component component in m_components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        internal void Destroy()
        {
            m_destroyed = true;
            s_live.Remove(this);
            foreach (Component component in m_components)
            {
                component.m_destroyed = true;
                component.SendMessage("OnDestroy");
            }
        }
    }

    // The engine's main loop, which the host runs: one call is one frame.
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (GameObject gameObject in GameObject.s_live.ToArray())
            {
                if (gameObject.activeSelf && !gameObject.m_destroyed)
                {
                    foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
                    {
                        // No enabled flag exists here, so every behaviour of an active object gets
                        // Update. Unity skips disabled behaviours.
                        behaviour.SendMessage("Update");
                    }
                }
            }
            foreach (IEnumerator routine in MonoBehaviour.s_coroutines.ToArray())
            {
                if (!routine.MoveNext())
                {
                    MonoBehaviour.s_coroutines.Remove(routine);
                }
            }
        }
    }
}
