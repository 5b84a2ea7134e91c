// Stand-in for Unity's player loop: the host calls Tick() to run one frame; messages are called by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineHost
    {
        public const float FixedStep = 0.02f;

        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly HashSet<GameObject> _known = new HashSet<GameObject>();
        private static readonly HashSet<Component> _awoken = new HashSet<Component>();
        private static readonly HashSet<Component> _started = new HashSet<Component>();
        private static readonly List<(Object target, float time)> _pendingDestroys = new List<(Object, float)>();
        private static readonly List<Action> _endOfFrame = new List<Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, (int version, object list)> _live = new Dictionary<Type, (int, object)>();
        private static List<GameObject> _scene;
        private static int _version;
        private static int _sceneVersion = -1;

        // Bumped whenever objects, components, parents or activation change; the lookups below are cached on it.
        internal static void Changed()
        {
            _version++;
        }

        // Every live GameObject of the scene (prefab assets and destroyed objects left out).
        internal static IEnumerable<GameObject> SceneObjects
        {
            get
            {
                if (_sceneVersion != _version)
                {
                    _objects.RemoveAll(g => g.IsDestroyed);
                    _scene = _objects.Where(g => !g.transform.root.gameObject.IsAsset).ToList();
                    _sceneVersion = _version;
                }
                return _scene;
            }
        }

        internal static List<T> Live<T>() where T : Component
        {
            if (_live.TryGetValue(typeof(T), out var cached) && cached.version == _version)
            {
                return (List<T>)cached.list;
            }
            var found = new List<T>();
            foreach (GameObject go in SceneObjects)
            {
                if (go.activeInHierarchy)
                {
                    foreach (Component c in go.Components)
                    {
                        if (c is T t && !c.IsDestroyed)
                        {
                            found.Add(t);
                        }
                    }
                }
            }
            _live[typeof(T)] = (_version, found);
            return found;
        }

        internal static void Register(GameObject go)
        {
            Changed();
            if (_known.Add(go))
            {
                _objects.Add(go);
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Register(go.transform.GetChild(i).gameObject);
            }
        }

        // Runs one frame of the player loop.
        public static void Tick()
        {
            // Each Tick moves the clock by exactly FixedStep and runs FixedUpdate exactly once.
            // Unity's frame time varies, and it may run FixedUpdate zero, one or several times in
            // a frame.
            Time.Advance(FixedStep);
            List<MonoBehaviour> behaviours = Live<MonoBehaviour>();
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.isActiveAndEnabled && !b.IsDestroyed && _started.Add(b))
                {
                    object result = Call(b, "Start");
                    if (result is IEnumerator routine)
                    {
                        b.StartCoroutine(routine);
                    }
                }
            }
            RunAll(behaviours, "FixedUpdate");
            Physics.Simulate(Time.fixedDeltaTime);
            RunAll(behaviours, "Update");
            foreach (MonoBehaviour b in behaviours)
            {
                foreach (Coroutine co in b.Coroutines.ToList())
                {
                    // Only active, enabled behaviours have their coroutines stepped, so disabling
                    // a component pauses them until it is enabled again. In Unity, disabling the
                    // component leaves its coroutines running, and deactivating the GameObject
                    // stops them for good.
                    if (b.isActiveAndEnabled && !b.IsDestroyed)
                    {
                        Advance(b, co);
                    }
                }
            }
            RunAll(behaviours, "LateUpdate");
            // OnGUI runs once per Tick here. Unity calls it several times per frame, at least once
            // for layout and once for repaint, plus once per input event.
            GUIHost.RunFrame(() => RunAll(Live<MonoBehaviour>(), "OnGUI"));
            RunDestroys();
            foreach (Action a in _endOfFrame.ToList())
            {
                _endOfFrame.Remove(a);
                a();
            }
            Input.EndFrame();
        }

        public static void RunSeconds(float seconds)
        {
            int frames = Mathf.CeilToInt(seconds / FixedStep - 0.001f);
            for (int i = 0; i < frames && !Application.QuitRequested; i++)
            {
                Tick();
            }
        }

        // Destroys everything and starts the clock again (tests).
        public static void Reset()
        {
            // Prefab assets (and the children GameScene.Child registered under them) outlive the scene.
            foreach (GameObject go in _objects.Where(g => !g.transform.root.gameObject.IsAsset).ToList())
            {
                DestroyNow(go);
            }
            _objects.Clear();
            Changed();
            _known.Clear();
            _awoken.Clear();
            _started.Clear();
            _pendingDestroys.Clear();
            _endOfFrame.Clear();
            GUIHost.Reset();
            HolderState.Reset();
        }

        internal static void AtEndOfFrame(Action a)
        {
            _endOfFrame.Add(a);
        }

        internal static void UnloadScene()
        {
            foreach (GameObject go in SceneObjects)
            {
                if (go.transform.parent == null && !go.KeptOnLoad)
                {
                    DestroyNow(go);
                }
            }
        }

        private static void RunAll(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.isActiveAndEnabled && !b.IsDestroyed && _started.Contains(b))
                {
                    Call(b, message);
                }
            }
        }

        // Awake once, then OnEnable, for a component whose object is active in the scene.
        internal static void Activate(Component c)
        {
            if (_awoken.Add(c))
            {
                Call(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.IsDestroyed && c.gameObject.activeInHierarchy)
            {
                Call(c, "OnEnable");
            }
        }

        internal static object Call(Component target, string message, object arg = null)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m == null)
            {
                return null;
            }
            ParameterInfo[] ps = m.GetParameters();
            if (ps.Length == 1 && (arg == null || !ps[0].ParameterType.IsInstanceOfType(arg)))
            {
                return null;
            }
            try
            {
                return m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                // As Unity does, an exception in a script is logged and the frame goes on.
                Debug.LogError(e.InnerException);
                return null;
            }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethod);
                if (found != null)
                {
                    break;
                }
            }
            _methods[(type, name)] = found;
            return found;
        }

        internal static void Send(GameObject target, string message, object arg)
        {
            foreach (Component c in target.Components.ToList())
            {
                if (c is MonoBehaviour b && b.enabled && !c.IsDestroyed)
                {
                    Call(c, message, arg);
                }
            }
        }

        // Steps a coroutine until it yields something to wait for.
        internal static void Advance(MonoBehaviour owner, Coroutine co)
        {
            while (!co.Done && co.Stack.Count > 0)
            {
                IEnumerator top = co.Stack.Peek();
                if (!Waiting(top.Current, co))
                {
                    co.WaitUntilTime = -1f;
                    bool more;
                    try
                    {
                        more = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                        more = false;
                    }
                    if (!more)
                    {
                        co.Stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                    {
                        co.Stack.Push(nested);
                        continue;
                    }
                    if (top.Current is WaitForSeconds ws)
                    {
                        co.WaitUntilTime = Time.time + ws.Seconds;
                    }
                }
                return;
            }
            co.Done = true;
            owner.Coroutines.Remove(co);
        }

        private static bool Waiting(object current, Coroutine co)
        {
            switch (current)
            {
                case WaitForSeconds _:
                    return Time.time < co.WaitUntilTime - 0.0001f;
                case WaitUntil u:
                    return !u.Predicate();
                case Coroutine other:
                    return !other.Done;
                default:
                    return false;
            }
        }

        internal static void ScheduleDestroy(Object obj, float time)
        {
            _pendingDestroys.Add((obj, time));
        }

        private static void RunDestroys()
        {
            foreach ((Object target, float time) in _pendingDestroys.ToList())
            {
                if (time <= Time.time + 0.0001f)
                {
                    _pendingDestroys.Remove((target, time));
                    DestroyNow(target);
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj)
            {
                return;
            }
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform)
                {
                    DestroyNow(child.gameObject);
                }
                bool active = go.activeInHierarchy;
                foreach (Component c in go.Components.ToList())
                {
                    DestroyComponent(c, active);
                }
                go.IsDestroyed = true;
                go.transform.DetachFromParent();
            }
            else if (obj is Component c)
            {
                DestroyComponent(c, c.gameObject.activeInHierarchy);
                c.gameObject.RemoveComponent(c);
            }
            else
            {
                obj.IsDestroyed = true;
            }
            Changed();
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (c.IsDestroyed)
            {
                return;
            }
            if (active && c is Behaviour b && b.enabled)
            {
                Call(c, "OnDisable");
            }
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
            }
            if (_awoken.Remove(c))
            {
                Call(c, "OnDestroy");
            }
            _started.Remove(c);
            c.IsDestroyed = true;
        }
    }
}
