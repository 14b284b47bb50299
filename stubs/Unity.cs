// Stand-in for Unity (UnityEngine, UnityEngine.Events, UnityEngine.UI, TMPro): the scene objects, components,
// clock and UI pieces that the plug-in touches. Awake, Update and OnDestroy are called as the engine would:
// AddComponent runs Awake, SendMessage runs a named method, Destroy runs OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        /// <summary>
        /// Clones <paramref name="original"/> with its components and children under <paramref name="parent"/>.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = original.Clone();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent);
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;

            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                foreach (Component component in gameObject.GetComponentsInChildren<Component>(true))
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                // Runs OnDestroy and detaches at once; Unity destroys the object at the end of the
                // current frame.
                component.gameObject.RemoveComponent(component);
                component.Call("OnDestroy");
            }
            obj._destroyed = true;
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a._destroyed
            ? ReferenceEquals(b, null) || b._destroyed
            : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        internal Object CloneObject() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        private List<Component> _components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            if (!components.Any(typeof(Transform).IsAssignableFrom)) AddComponent(typeof(Transform));
            foreach (Type type in components) AddComponent(type);
        }

        public bool activeSelf { get; private set; } = true;

        public Transform transform => GetComponent<Transform>();

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return new T[0];
            return _components.OfType<T>()
                .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            // Awake runs here even when the object is inactive; Unity runs it only once the object
            // is active.
            component.Call("Awake");
            return component;
        }

        /// <summary>
        /// Calls the method <paramref name="methodName"/> on every component of this object that has one.
        /// </summary>
        public void SendMessage(string methodName)
        {
            // A missing method is skipped silently; Unity's SendMessage logs an error when no
            // component receives it.
            foreach (Component component in _components.ToArray()) component.Call(methodName);
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        internal GameObject Clone()
        {
            GameObject copy = (GameObject)CloneObject();
            copy._components = _components.Select(component => component.CloneFor(copy)).ToList();
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Clone().transform.SetParent(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        internal void Call(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(this, null);
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            Component copy = (Component)CloneObject();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        private List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }

        internal IEnumerable<Transform> Children => _children.ToArray();

        public void SetParent(Transform newParent)
        {
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }

        internal override Component CloneFor(GameObject owner)
        {
            Transform copy = (Transform)base.CloneFor(owner);
            copy._children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public class Sprite : Object
    {
    }

    /// <summary>
    /// time can be set here, while Unity's Time.time is read-only and advances by itself each
    /// frame.
    /// </summary>
    public static class Time
    {
        /// <summary>Seconds since the game started; the host advances it frame by frame.</summary>
        public static float time { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>
        /// NextDouble stays below 1, so maxInclusive is never returned; Unity's float Range can
        /// return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic
        }

        public Mode mode { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable { get; set; } = true;
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
