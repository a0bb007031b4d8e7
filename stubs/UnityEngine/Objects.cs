// Stand-in for the game engine's object model (UnityEngine): Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform and RectTransform, with the engine's messages sent as the
// engine sends them. Not the engine itself; EngineHost runs the frames.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = string.Empty;
        internal bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject) ((GameObject)obj).DestroyObject();
            else if (obj is Component) ((Component)obj).gameObject.RemoveComponent((Component)obj);
            else obj.m_destroyed = true;
        }

        /// <summary>Clones a GameObject, its components and children, as "name(Clone)" at the pose.</summary>
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            GameObject source = (GameObject)original;
            GameObject clone = source.CloneInactive(null);
            clone.name = source.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.SetActive(source.activeSelf);
            return clone;
        }

        /// <summary>T's components on active scene objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.s_scene.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private Transform m_transform;
        private bool m_activeSelf = true;
        private readonly bool m_inScene;

        public int layer;

        public GameObject(string name) : this(name, true, true) { }

        internal GameObject(string name, bool inScene, bool active)
        {
            this.name = name;
            m_inScene = inScene;
            m_activeSelf = active;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (inScene) s_scene.Add(this);
        }

        public Transform transform { get { return m_transform; } }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && !m_destroyed && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        internal bool IsLive { get { return m_inScene && activeInHierarchy; } }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
            // Canvas and Text lay themselves out through a RectTransform.
            if ((component is Canvas || component is UI.Text) && !(m_transform is RectTransform))
            {
                RectTransform rect = new RectTransform();
                rect.TakeOver(m_transform);
                m_components[0] = m_transform = rect;
            }
            if (IsLive) component.Activate();
        }

        public T GetComponent<T>() where T : class
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (m_inScene && wasActive != activeInHierarchy) HierarchyActiveChanged(!wasActive);
        }

        private void HierarchyActiveChanged(bool active)
        {
            foreach (Component c in m_components.ToArray())
            {
                if (active) c.Activate();
                else c.Deactivate();
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf) child.gameObject.HierarchyActiveChanged(active);
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (IsLive) component.Deactivate();
            if (component.m_awoken) EngineHost.Send(component, "OnDestroy");
            component.m_destroyed = true;
            m_components.Remove(component);
        }

        internal void DestroyObject()
        {
            if (IsLive) HierarchyActiveChanged(false);
            m_destroyed = true;
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyObject();
            foreach (Component c in m_components.ToArray())
            {
                if (c.m_awoken) EngineHost.Send(c, "OnDestroy");
                c.m_destroyed = true;
            }
            m_transform.SetParent(null, false);
            s_scene.Remove(this);
        }

        internal GameObject CloneInactive(Transform parent)
        {
            GameObject clone = new GameObject(name, true, parent != null && m_activeSelf);
            clone.layer = layer;
            clone.m_transform.m_localPosition = m_transform.localPosition;
            clone.m_transform.m_localRotation = m_transform.localRotation;
            clone.m_transform.m_localScale = m_transform.localScale;
            clone.m_transform.SetParent(parent, false);
            foreach (Component c in m_components.Skip(1)) clone.Attach(c.CloneUnattached());
            foreach (Transform child in m_transform.m_children) child.gameObject.CloneInactive(clone.m_transform);
            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() where T : class { return m_gameObject.GetComponent<T>(); }

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            CollectInChildren(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.m_components.OfType<T>());
            foreach (Transform child in t.m_children) CollectInChildren(child, includeInactive, found);
        }

        internal Component CloneUnattached()
        {
            Component clone = (Component)MemberwiseClone();
            clone.m_awoken = clone.m_started = false;
            return clone;
        }

        /// <summary>The object became active in the scene: Awake once, then OnEnable when enabled.</summary>
        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                EngineHost.Send(this, "Awake");
            }
            if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            if (this is Behaviour && ((Behaviour)this).enabled) EngineHost.Send(this, "OnEnable");
        }

        internal void Deactivate()
        {
            if (m_awoken && this is Behaviour && ((Behaviour)this).enabled) EngineHost.Send(this, "OnDisable");
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.IsLive || !m_awoken) return;
                EngineHost.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            EngineHost.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke(string methodName)
        {
            EngineHost.CancelInvoke(this, methodName);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }
        public Vector3 localEulerAngles { get { return m_localRotation.eulerAngles; } set { m_localRotation = Quaternion.Euler(value); } }

        public Transform parent { get { return m_parent; } set { SetParent(value, true); } }

        public Vector3 position
        {
            get { return m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        /// <summary>Scale composed through the parents, ignoring their rotation.</summary>
        internal Vector3 lossyScale { get { return m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); } }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (m_parent != null) m_parent.m_children.Remove(this);
            m_parent = newParent;
            if (newParent != null) newParent.m_children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, point);
            return m_parent == null ? inParent : m_parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            Vector3 p = Quaternion.Inverse(m_localRotation) * (inParent - m_localPosition);
            return new Vector3(p.x / m_localScale.x, p.y / m_localScale.y, p.z / m_localScale.z);
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == ancestor) return true;
            }
            return false;
        }

        /// <summary>Stands in for old on its object: same pose, parent and children.</summary>
        internal void TakeOver(Transform old)
        {
            m_gameObject = old.m_gameObject;
            m_localPosition = old.m_localPosition;
            m_localRotation = old.m_localRotation;
            m_localScale = old.m_localScale;
            m_parent = old.m_parent;
            m_children = old.m_children;
            foreach (Transform child in m_children) child.m_parent = this;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }
}
