// Stand-in for UnityEngine.GameObject: components, activation (Awake/OnEnable), tags, layers; prefabs as inactive assets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        private bool _wasActive;

        internal bool IsAsset;
        internal bool KeptOnLoad;

        /// <summary>
        /// Any int is stored as the layer here, while Unity accepts only layers 0 to 31 and reports
        /// an error for anything else.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, which throws when a tag is
        /// set that is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;
        internal IReadOnlyList<Component> Components => _components;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
            EngineHost.Register(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        internal GameObject(string name, bool detached)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            _components.Add(transform);
            IsAsset = detached;
        }

        // Host call: a prefab asset, never active in the scene; Instantiate gives an active copy.
        public static GameObject CreatePrefab(string name)
        {
            return new GameObject(name, true);
        }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed || !_activeSelf || transform.root.gameObject.IsAsset)
                {
                    return false;
                }
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string tag)
        {
            return this.tag == tag;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }
            _activeSelf = value;
            EngineHost.Changed();
            transform.root.gameObject.RefreshActive();
        }

        internal void SetActiveSilently(bool value)
        {
            _activeSelf = value;
        }

        // Runs Awake/OnEnable or OnDisable for this object and its children after an activation change.
        internal void RefreshActive()
        {
            bool active = activeInHierarchy;
            if (active != _wasActive)
            {
                _wasActive = active;
                foreach (Component c in _components.ToList())
                {
                    if (active)
                    {
                        EngineHost.Activate(c);
                    }
                    else if (c is Behaviour b && b.enabled)
                    {
                        EngineHost.Call(c, "OnDisable");
                        (c as MonoBehaviour)?.StopAllCoroutines();
                    }
                }
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.RefreshActive();
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(type) != null)
            {
                return GetComponent(type);
            }
            Component c = AttachSilently(type);
            if (activeInHierarchy)
            {
                EngineHost.Activate(c);
            }
            return c;
        }

        // Adds the component and the ones it requires, without running anything.
        internal Component AttachSilently(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type needed in req.Types)
                {
                    if (needed != null && GetComponent(needed) == null)
                    {
                        Component added = AttachSilently(needed);
                        if (activeInHierarchy)
                        {
                            EngineHost.Activate(added);
                        }
                    }
                }
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            _components.Add(c);
            EngineHost.Changed();
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
            EngineHost.Changed();
        }

        public Component GetComponent(Type type)
        {
            return _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.IsDestroyed);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T t && !c.IsDestroyed)
                {
                    return t;
                }
            }
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            return _components.Where(c => !c.IsDestroyed).OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !_activeSelf)
            {
                return;
            }
            found.AddRange(GetComponents<T>());
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.CollectInChildren(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            // Only an exact match on the object's own name counts here, so a path such as
            // "Parent/Child" finds nothing; Unity's Find also accepts a path with slashes and
            // walks the hierarchy.
            return EngineHost.SceneObjects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }
}
