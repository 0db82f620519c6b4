// Stand-in for the Unity engine: Object (identity, destroyed-as-null, Destroy, FindObjectsOfType, Instantiate cloning a tree).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

#pragma warning disable SYSLIB0050 // Unity's serializer rules are read from the [Serializable]/[NonSerialized] flags.

namespace UnityEngine
{
    /// <summary>
    /// Every Object gets an increasing instance id and sits in the shared Live table until it is
    /// destroyed. From then on it compares equal to null and converts to false. Instantiate first
    /// clones a whole GameObject tree, recording each original against its clone, and then copies
    /// component fields with references into the tree remapped. It places the root and awakes it
    /// last. Any other Object is copied field by field and given a new id.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>Marks a non-public field that Instantiate copies like a public one.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        private static int nextId;
        /// <summary>Every live object by instance id, so creation order is kept.</summary>
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        private int id;
        private string objectName = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public Object()
        {
            id = ++nextId;
            Live[id] = this;
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public int GetInstanceID() => id;

        private static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys at once: a component is removed from its object, a GameObject goes with its children.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // Unity refuses to destroy a Transform and logs an error, but this stub destroys its
            // whole GameObject. Unity also defers every destruction to the end of the frame,
            // whereas here the object reads as null at once.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform t) t.gameObject.DestroyTree();
            else if (obj is Component c) c.DestroyComponent();
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(id);
        }

        /// <summary>Components on active objects, and every other live object of the type.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.Values.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        public static Object Instantiate(Object original) => Clone(original, null, null);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);

        /// <summary>The clone keeps its local position, rotation and scale under the new parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, (position, rotation));

        private static Object Clone(Object original, Transform parent, (Vector3, Quaternion)? place)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject root = original as GameObject ?? (original as Component)?.gameObject;
            if (root == null)
            {
                Object copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                CopyFields(original, copy, new Dictionary<Object, Object>(), true);
                copy.hideFlags = original.hideFlags;
                copy.RegisterCopy(original.name + "(Clone)");
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = CloneObjects(root, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source && !(source is Transform)) CopyFields(source, pair.Value, map, false);
            }
            clone.name = root.name + "(Clone)";
            if (parent != null) clone.transform.SetParent(parent, false);
            if (place.HasValue)
            {
                clone.transform.position = place.Value.Item1;
                clone.transform.rotation = place.Value.Item2;
            }
            clone.AwakeTree();
            return map[original];
        }

        /// <summary>Builds the clone objects and components (without awaking them) and records original to clone.</summary>
        private static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, false) { layer = source.layer, hideFlags = source.hideFlags };
            go.activeSelfField = source.activeSelf;
            map[source] = go;
            Transform from = source.transform, to = go.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[from] = to;
            foreach (Component c in source.ComponentList.ToArray())
            {
                if (c is Transform) continue;
                map[c] = go.AttachComponent(c.GetType());
            }
            for (int i = 0; i < from.childCount; i++)
            {
                GameObject child = CloneObjects(from.GetChild(i).gameObject, map);
                child.transform.SetParent(to, false);
            }
            return go;
        }

        private static readonly HashSet<Type> Bookkeeping = new HashSet<Type> { typeof(Object), typeof(Component), typeof(MonoBehaviour), typeof(Transform) };

        /// <summary>
        /// Engine types copy every field; other types copy public and [SerializeField] fields, like Unity's
        /// serializer. References into the cloned tree are remapped to the clones.
        /// </summary>
        private static void CopyFields(object source, object target, Dictionary<Object, Object> map, bool all)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (Bookkeeping.Contains(t)) continue;
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!all && !engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!all && !engine && ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly)) continue;
                    f.SetValue(target, CloneValue(f.GetValue(source), map, 0));
                }
            }
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || depth > 8) return value;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (value is Array array)
            {
                if (type.GetElementType().IsValueType) return array.Clone();
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CloneValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(CloneValue(item, map, depth + 1));
                return copy;
            }
            if (type.IsClass && type != typeof(string) && (type.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(type))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                bool engine = type.Assembly == typeof(Object).Assembly;
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        bool copied = engine || f.IsPublic || f.GetCustomAttribute<SerializeField>() != null;
                        f.SetValue(copy, copied ? CloneValue(f.GetValue(value), map, depth + 1) : null);
                    }
                }
                return copy;
            }
            return value;
        }

        /// <summary>A memberwise copy of a plain object (texture, material...) gets its own identity.</summary>
        private void RegisterCopy(string copyName)
        {
            id = ++nextId;
            destroyed = false;
            objectName = copyName;
            Live[id] = this;
            OnCloned();
        }

        internal virtual void OnCloned()
        {
        }
    }
}
