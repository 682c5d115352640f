// Stand-in for the Unity engine (assembly UnityEngine): the object model that the plugin and the
// game stand-in use, written from their calls. It keeps Unity's lifecycle rules: AddComponent runs
// Awake, Destroy runs OnDestroy, a destroyed object equals null and is false, Instantiate copies a
// prefab with its components and fields and runs their Awake. EngineLoop is the stand-in's own
// frame driver, which the host steps (Start and its coroutines, Update, delayed Destroy, time).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object value) => value is not null && !value.m_destroyed;

        public static bool operator ==(Object left, Object right)
        {
            bool leftAlive = left, rightAlive = right;
            if (!leftAlive || !rightAlive) return !leftAlive && !rightAlive;
            return ReferenceEquals(left, right);
        }

        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object value ? this == value : other is null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => _name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>A delay of zero destroys at once; a later one at the first frame past it.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            // Unity delays even a zero-delay Destroy to the end of the current frame. Here the
            // object tests false as soon as this returns, as it would after DestroyImmediate.
            if (t > 0f) { EngineLoop.DestroyLater(obj, Time.time + t); return; }
            // Unity refuses to destroy a Transform component. This stub removes a Transform from
            // its GameObject like any other component.
            if (obj is GameObject gameObject) gameObject.DestroyHierarchy();
            else if (obj is Component component) component.DestroyComponent(true);
            else obj.m_destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Instantiate(original, (Vector3?)position, rotation, parent);

        private static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject
                ?? throw new NotSupportedException("Only GameObjects and components can be instantiated.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneHierarchy(map, parent);
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (var pair in map)
                if (pair.Value is Component component) RemapFields(component, map);
            copy.AwakeHierarchy();
            return (T)map[original];
        }

        /// <summary>Fields that point into the copied hierarchy are pointed at the copies.</summary>
        private static void RemapFields(Component component, Dictionary<Object, Object> map)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(component) is Object value && map.TryGetValue(value, out var mapped))
                        field.SetValue(component, mapped);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => EngineLoop.Objects.SelectMany(o => o.GetComponents<Component>()).OfType<T>().Where(o => o).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool _activeSelf = true;
        private bool _awake;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.m_gameObject = this;
            m_components.Add(transform);
            EngineLoop.Objects.Add(this);
            _awake = true;
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        private GameObject(string name, bool activeSelf)
        {
            this.name = name;
            _activeSelf = activeSelf;
        }

        public Transform transform => Alive().m_components.Count > 0 ? (Transform)m_components[0] : null;
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => this && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // No OnEnable or OnDisable is sent here or in AddComponent, unlike Unity. Activation
            // only runs Awake for components that have not had it yet.
            _activeSelf = value;
            if (value && activeInHierarchy) AwakeHierarchy();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Alive();
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_gameObject = this;
            m_components.Add(component);
            if (_awake && activeInHierarchy) component.RunAwake();
            return component;
        }

        /// <summary>
        /// Unity throws MissingReferenceException when a destroyed GameObject is asked for a
        /// component. This stub answers from its old list, whose components then also test false.
        /// </summary>
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T component = current.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }

        private GameObject Alive() => this ? this : throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");

        internal GameObject CloneHierarchy(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name, _activeSelf);
            map[this] = copy;
            foreach (Component component in m_components)
            {
                Component clone = component.CloneComponent();
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            // The local placement is kept under the new parent.
            copy.transform.m_parent = parent;
            parent?.m_children.Add(copy.transform);
            foreach (Transform child in transform.m_children)
                child.gameObject.CloneHierarchy(map, copy.transform);
            EngineLoop.Objects.Add(copy);
            return copy;
        }

        /// <summary>Awake runs once for each component, after the whole hierarchy exists.</summary>
        internal void AwakeHierarchy()
        {
            if (!activeInHierarchy) { _awake = true; return; }
            _awake = true;
            foreach (Component component in m_components.ToArray()) component.RunAwake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.AwakeHierarchy();
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component component in m_components.ToArray().Reverse()) component.DestroyComponent(false);
            transform.parent?.m_children.Remove(transform);
            m_destroyed = true;
            EngineLoop.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awakened;

        public GameObject gameObject => this ? m_gameObject
            : throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual Component CloneComponent()
        {
            // MemberwiseClone copies every field and shares lists and other reference values with
            // the original. Unity's Instantiate copies only serialized fields, duplicates
            // serialized arrays and lists, and leaves other fields as a fresh instance has them.
            var clone = (Component)MemberwiseClone();
            clone.m_awakened = false;
            return clone;
        }

        internal void RunAwake()
        {
            if (m_awakened || m_destroyed) return;
            m_awakened = true;
            if (this is MonoBehaviour behaviour)
            {
                EngineLoop.Behaviours.Add(behaviour);
                EngineLoop.Call(behaviour, "Awake");
            }
        }

        internal void DestroyComponent(bool detach)
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour behaviour && m_awakened)
            {
                EngineLoop.Call(behaviour, "OnDestroy");
                EngineLoop.Behaviours.Remove(behaviour);
            }
            m_destroyed = true;
            if (detach) m_gameObject.m_components.Remove(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => m_parent; set => SetParent(value); }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public Vector3 position
        {
            // Parent scale is ignored here. Unity scales localPosition by the parent's scale
            // before rotating it, so the two give different results under any parent scale other
            // than one.
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>The world position and rotation are kept, as SetParent does by default.</summary>
        public void SetParent(Transform value)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = value;
            value?.m_children.Add(this);
            position = worldPosition;
            rotation = worldRotation;
        }

        internal override Component CloneComponent()
        {
            var clone = (Transform)base.CloneComponent();
            clone.m_children = new List<Transform>();
            clone.m_parent = null;
            return clone;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => this && enabled && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) { Seconds = seconds; }
        internal float Seconds { get; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }
        internal MonoBehaviour Owner { get; }
        internal Stack<IEnumerator> Stack { get; } = new Stack<IEnumerator>();
        internal float ResumeAt;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        /// <summary>Runs the routine up to its first yield now, and the rest in later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Unity declines with an error to start a coroutine while the GameObject is inactive.
            // This stub starts it anyway.
            var coroutine = new Coroutine(this, routine);
            EngineLoop.Advance(coroutine);
            if (!coroutine.Done) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>
    /// The stand-in's frame driver (not a Unity type): the host calls Step once a frame. Start runs
    /// before a behaviour's first Update, then Update, then coroutines, then delayed destroys.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object Target, float At)> Pending = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour.isActiveAndEnabled || behaviour.m_started) continue;
                behaviour.m_started = true;
                if (Call(behaviour, "Start") is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (behaviour.m_started && behaviour.isActiveAndEnabled) Call(behaviour, "Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
                if (!coroutine.Done && coroutine.Owner.isActiveAndEnabled && Time.time >= coroutine.ResumeAt) Advance(coroutine);
            Coroutines.RemoveAll(c => c.Done || !c.Owner);
            foreach (var pending in Pending.ToArray())
            {
                if (pending.At > Time.time) continue;
                Pending.Remove(pending);
                Object.Destroy(pending.Target);
            }
        }

        /// <summary>Destroys every object that is left, as quitting does.</summary>
        public static void DestroyAll()
        {
            foreach (GameObject gameObject in Objects.ToArray())
                if (gameObject && gameObject.transform.parent == null) Object.Destroy(gameObject);
            Objects.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            Pending.Clear();
        }

        internal static void DestroyLater(Object target, float at) => Pending.Add((target, at));

        internal static void Advance(Coroutine coroutine)
        {
            while (coroutine.Stack.Count > 0)
            {
                IEnumerator top = coroutine.Stack.Peek();
                if (!top.MoveNext()) { coroutine.Stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { coroutine.Stack.Push(nested); continue; }
                coroutine.ResumeAt = top.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time;
                return;
            }
            coroutine.Done = true;
        }

        /// <summary>Calls the most derived method of that name, public or not, as Unity's messages do.</summary>
        internal static object Call(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            // An exception thrown by a message reaches the host and ends this frame's loop. Unity
            // logs it and goes on with the other behaviours.
            try
            {
                return method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException error) when (error.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
        }
    }
}
