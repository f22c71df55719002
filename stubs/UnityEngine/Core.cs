// Stand-in for the Unity engine: the object tree (GameObject, components, transforms) and the MonoBehaviour lifecycle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>
        /// Destroys at once, with OnDestroy run during this call, while Unity only marks the object
        /// and destroys it after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (var go in GameObject.All)
            {
                if (go is T found) return found;
                var c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Every object here gets a RectTransform, while in Unity a plain GameObject gets only
            // a Transform.
            transform = new RectTransform();
            Attach(transform);
            All.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>
        /// Only destruction makes an object inactive here, because the stub has no SetActive; in
        /// Unity this also turns false when the object or any parent is deactivated.
        /// </summary>
        public bool activeInHierarchy => !destroyed;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Only Awake runs here; Unity follows Awake with OnEnable.
            if (c is MonoBehaviour mb) MonoBehaviour.Register(mb);
            return c;
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            c.Order = Component.NextOrder++;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }

        internal void RemoveComponent(Component c)
        {
            Components.Remove(c);
            c.Dispose();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (var c in Components.ToArray()) c.Dispose();
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal static long NextOrder;
        internal long Order;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();

        internal virtual void Dispose() => destroyed = true;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal bool started;

        internal static void Register(MonoBehaviour mb)
        {
            Live.Add(mb);
            mb.Call("Awake");
        }

        internal void Call(string method)
        {
            var m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            m?.Invoke(this, null);
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            base.Dispose();
            Live.Remove(this);
            Call("OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored, since the stub keeps no positions.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }
}
