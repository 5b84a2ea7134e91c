// Stand-in for UnityEngine.Object: identity, destroyed-as-null, Instantiate (a deep copy as Unity makes it), Destroy and Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        private string _name = "";

        internal bool IsDestroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID()
        {
            return _id;
        }

        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o.IsDestroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsDestroyed;
        }

        public override int GetHashCode()
        {
            return _id;
        }

        public static void Destroy(Object obj)
        {
            Destroy(obj, 0f);
        }

        public static void Destroy(Object obj, float t)
        {
            if (obj)
            {
                EngineHost.ScheduleDestroy(obj, Time.time + t);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                // For a child object this stub marks its whole root as kept, while Unity applies
                // DontDestroyOnLoad only to root objects and warns for others.
                go.transform.root.gameObject.KeptOnLoad = true;
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return FindFirstObjectByType<T>();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // The sort mode is ignored and results come in scene registration order, whereas Unity
            // sorts by instance ID for FindObjectsSortMode.InstanceID, so FindFirstObjectByType
            // may differ from Unity's pick.
            var found = new List<T>();
            foreach (GameObject go in EngineHost.SceneObjects)
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }
                if (go is T g)
                {
                    found.Add(g);
                }
                foreach (Component c in go.Components)
                {
                    if (c is T t && !(c is Behaviour b && !b.enabled))
                    {
                        found.Add(t);
                    }
                }
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return CloneOf(original, null, null, null);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return CloneOf(original, null, null, parent);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return CloneOf(original, position, rotation, null);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return CloneOf(original, position, rotation, parent);
        }

        private static T CloneOf<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            if (!original)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            if (original is ScriptableObject)
            {
                var copy = (T)Activator.CreateInstance(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, pair.Value, map);
                }
            }
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null)
            {
                t.SetParent(parent, position.HasValue);
            }
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent != null)
            {
                t.localPosition = source.transform.localPosition;
                t.localRotation = source.transform.localRotation;
            }
            clone.IsAsset = false;
            EngineHost.Register(clone);
            clone.RefreshActive();
            return original is GameObject ? (T)(object)clone : (T)map[original];
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true);
            go.layer = source.layer;
            go.tag = source.tag;
            go.SetActiveSilently(source.activeSelf);
            map[source] = go;
            map[source.transform] = go.transform;
            Transform st = source.transform;
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            foreach (Component c in source.Components)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component copy = go.AttachSilently(c.GetType());
                map[c] = copy;
            }
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneHierarchy(st.GetChild(i).gameObject, map);
                child.transform.SetParentSilently(go.transform);
            }
            return go;
        }

        // Copies the serialized fields (public or [SerializeField]), re-pointing references into the copy.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f))
                    {
                        continue;
                    }
                    f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                }
            }
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)))
            {
                return false;
            }
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField)))
            {
                return false;
            }
            return IsSerializableType(f.FieldType);
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                return IsSerializableType(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                return IsSerializableType(t.GetGenericArguments()[0]);
            }
            if (t.Namespace == "Unity.Netcode" || typeof(Delegate).IsAssignableFrom(t))
            {
                return false;
            }
            return t.IsValueType || (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the copy, while Unity's serializer gives a null field of
            // a serializable class a new default instance. Past depth 8 the original reference is
            // handed back, so deeply nested objects end up shared between original and copy.
            if (value == null || depth > 8)
            {
                return value;
            }
            if (value is Object o)
            {
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string)
            {
                return value;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (value is IList list && t.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item, map, depth + 1));
                }
                return copy;
            }
            if (t.IsValueType)
            {
                return value;
            }
            object clone = Activator.CreateInstance(t, true);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (IsSerialized(f))
                {
                    f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
                }
            }
            return clone;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type[] Types;

        public RequireComponent(Type requiredComponent)
        {
            Types = new[] { requiredComponent };
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            Types = new[] { requiredComponent, requiredComponent2 };
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DisallowMultipleComponent : Attribute
    {
    }
}
