// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour (messages, coroutines) and Transform.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        internal bool activeSelfField = true;
        private readonly Transform transformField;
        public int layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool unused)
        {
            this.name = name;
            transformField = (Transform)AttachComponent(typeof(Transform));
        }

        public Transform transform => transformField;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transformField.parent == null || transformField.parent.gameObject.activeInHierarchy);

        /// <summary>Activating awakes components not yet awoken; deactivating stops the coroutines below.</summary>
        public void SetActive(bool value)
        {
            // Only Awake and the stopping of coroutines happen here; Unity also sends OnEnable on
            // activation and OnDisable on deactivation to enabled behaviours.
            if (activeSelfField == value) return;
            activeSelfField = value;
            if (value) AwakeTree();
            else foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true)) b.StopAllCoroutines();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake runs at once when the object is active in the hierarchy, otherwise on activation.</summary>
        public Component AddComponent(Type componentType)
        {
            Component c = AttachComponent(componentType);
            // Unity follows Awake with OnEnable for an enabled behaviour on an active object; this
            // stub sends Awake only.
            if (activeInHierarchy) c.DoAwake();
            return c;
        }

        internal Component AttachComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectField = this;
            ComponentList.Add(c);
            return c;
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in ComponentList.ToArray()) c.DoAwake();
            foreach (Transform child in transformField.children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transformField.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in ComponentList.ToArray())
            {
                if (!(c is Transform)) c.DestroyComponent();
            }
            if (transformField.parent != null) transformField.parent.children.Remove(transformField);
            transformField.parentField = null;
            transformField.MarkDestroyed();
            MarkDestroyed();
        }

        public Component GetComponent(Type type) => ComponentList.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;

        /// <summary>Matches the component type's short or full name.</summary>
        public Component GetComponent(string type) => ComponentList.FirstOrDefault(c => !c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type));

        public T[] GetComponents<T>() => ComponentList.Where(c => !c.destroyed).OfType<T>().ToArray();

        /// <summary>This object, then its parents; only active ones unless includeInactive.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transformField; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                if (t.gameObject.GetComponent(typeof(T)) is T found) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>Depth first, this object first; only active objects unless includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transformField.children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>Calls the named method on every component of an active object that has it (with the value when it takes one).</summary>
        public void SendMessage(string methodName, object value = null)
        {
            // A method name that no component has is silently skipped here, while Unity's
            // SendMessage, whose default requires a receiver, logs an error.
            if (!activeInHierarchy) return;
            foreach (Component c in ComponentList.ToArray())
            {
                if (!c.destroyed) Messages.Call(c, methodName, value);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectField;
        internal bool awoken;

        public GameObject gameObject => gameObjectField;
        public Transform transform => gameObjectField.transform;

        public override string name
        {
            get => gameObjectField != null ? gameObjectField.name : base.name;
            set
            {
                if (gameObjectField != null) gameObjectField.name = value;
                else base.name = value;
            }
        }

        public Component GetComponent(Type type) => gameObjectField.GetComponent(type);
        public T GetComponent<T>() => gameObjectField.GetComponent<T>();
        public Component GetComponent(string type) => gameObjectField.GetComponent(type);
        public T[] GetComponents<T>() => gameObjectField.GetComponents<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObjectField.GetComponentInParent<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObjectField.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObjectField.GetComponentsInChildren<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => gameObjectField.SendMessage(methodName, value);

        internal void DoAwake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            if (this is MonoBehaviour) Messages.Call(this, "Awake", null);
        }

        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is MonoBehaviour b)
            {
                b.StopAllCoroutines();
                // Unity sends OnDisable before OnDestroy to an enabled behaviour on an active
                // object; this stub sends only OnDestroy.
                if (awoken) Messages.Call(this, "OnDestroy", null);
            }
            gameObjectField?.ComponentList.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag: changing it sends no OnEnable or OnDisable, which Unity does for a
        /// behaviour on an active object.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine to its first yield now; the host's frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts even on an inactive object; Unity refuses there and logs an error
            // instead of running it.
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            c.Step();
            if (c.done) coroutines.Remove(c);
            return c;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>
    /// Yields understood: null (next frame), WaitForSeconds (game time), a nested IEnumerator (run in place) and
    /// a Coroutine (until it ends). Steps at most once per frame.
    /// </summary>
    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour owner;
        internal bool done;
        private float resumeAt = float.NegativeInfinity;
        private Coroutine waitingFor;
        private int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Step()
        {
            if (done || lastFrame == Time.frameCount || Time.time < resumeAt || (waitingFor != null && !waitingFor.done)) return;
            lastFrame = Time.frameCount;
            waitingFor = null;
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError("Coroutine of " + owner.GetType().Name + " failed: " + e);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                else if (current is Coroutine other) waitingFor = other;
                return;
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentField;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentField != null ? parentField.children.IndexOf(this) : 0;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>With worldPositionStays the world position, rotation and (axis-wise) scale are kept.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            for (Transform t = newParent; t != null; t = t.parentField)
            {
                if (t == this) return;
            }
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
            Vector3 p = newParent != null ? newParent.lossyScale : Vector3.one;
            localScale = new Vector3(Divide(scale.x, p.x), Divide(scale.y, p.y), Divide(scale.z, p.z));
        }

        private static float Divide(float a, float b) => b != 0f ? a / b : a;

        public Vector3 position
        {
            get => parentField != null ? parentField.localToWorldMatrix.MultiplyPoint3x4(localPosition) : localPosition;
            set => localPosition = parentField != null ? parentField.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }

        public Quaternion rotation
        {
            get => parentField != null ? parentField.rotation * localRotation : localRotation;
            set => localRotation = parentField != null ? parentField.rotation.Inverse() * value : value;
        }

        /// <summary>The product of the local scales up the chain (rotation ignored).</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (Transform t = parentField; t != null; t = t.parentField)
                {
                    s = new Vector3(s.x * t.localScale.x, s.y * t.localScale.y, s.z * t.localScale.z);
                }
                return s;
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentField != null ? parentField.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    }

    /// <summary>Finds Unity messages by name on a component's type and its bases (any visibility).</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
                    .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            }
            Cache[(type, name)] = found;
            return found;
        }

        internal static bool Has(Component c, string name) => Find(c.GetType(), name) != null;

        /// <summary>Exceptions are logged and swallowed, as the engine does; a returned IEnumerator starts a coroutine.</summary>
        internal static void Call(Component c, string name, object value)
        {
            MethodInfo m = Find(c.GetType(), name);
            if (m == null) return;
            try
            {
                object result = m.Invoke(c, m.GetParameters().Length == 1 ? new[] { value } : null);
                if (result is IEnumerator routine && c is MonoBehaviour b) b.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError("Exception in " + c.GetType().Name + "." + name + ": " + e.InnerException);
            }
        }
    }
}
