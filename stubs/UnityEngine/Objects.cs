// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and behaviours,
// with the messages the engine sends them. Written from the calls in src/, not the engine's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (obj) EngineLoop.pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            var behaviours = transform.GetComponentsInChildren<Behaviour>(true);
            var was = System.Array.ConvertAll(behaviours, b => b.isActiveAndEnabled);
            activeSelf = value;
            for (int i = 0; i < behaviours.Length; i++) behaviours[i].Refresh(was[i]);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)System.Activator.CreateInstance(typeof(T), true);
            Attach(component);
            // The editor validates a component's fields as it is added.
            if (!Application.isPlaying) EngineLoop.Send(component, "OnValidate", true);
            if (component is Behaviour behaviour) behaviour.Refresh(false);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            component.Added();
        }

        public T GetComponent<T>()
        {
            // This lookup still works on a destroyed GameObject, where Unity throws a
            // MissingReferenceException.
            foreach (var c in components) if (c is T found) return found;
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null, false);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal virtual void Added() { }
        internal virtual void Removed() { }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>This object first, then each parent up the hierarchy.</summary>
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, unlike Unity, whose GetComponentInParent without
            // includeInactive passes over components on inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (c is T match) found.Add(match);
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }

        /// <summary>Calls the named method on every behaviour of this object, as the editor does
        /// for OnValidate when a field changes.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var c in gameObject.components.ToArray()) EngineLoop.Send(c, methodName, true);
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b)
            {
                if (b.isActiveAndEnabled) EngineLoop.Send(b, "OnDisable");
                if (b.awoken) EngineLoop.Send(b, "OnDestroy");
            }
            destroyed = true;
            gameObject.components.Remove(this);
            Removed();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                bool was = isActiveAndEnabled;
                isEnabled = value;
                Refresh(was);
            }
        }

        public bool isActiveAndEnabled => isEnabled && !destroyed && gameObject.activeInHierarchy;

        /// <summary>Awake on first activation, then OnEnable or OnDisable when that state changed.</summary>
        internal void Refresh(bool wasActiveAndEnabled)
        {
            if (!awoken && gameObject.activeInHierarchy && EngineLoop.Runs(this))
            {
                awoken = true;
                EngineLoop.Send(this, "Awake");
            }
            bool now = isActiveAndEnabled;
            if (now != wasActiveAndEnabled) EngineLoop.Send(this, now ? "OnEnable" : "OnDisable");
        }

        internal override void Added() => EngineLoop.behaviours.Add(this);
        internal override void Removed() => EngineLoop.behaviours.Remove(this);
    }

    public class MonoBehaviour : Behaviour { }
}
