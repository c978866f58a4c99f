// Stand-in for UnityEngine.Component and Behaviour: a component lives on one GameObject and forwards the
// GetComponent family, tag and name to it; Behaviour adds the enabled flag that drives OnEnable/OnDisable.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public Component()
        {
            // AddComponent creates components through their constructor; the owner is known before any field initializer runs.
            m_GameObject = GameObject.s_ConstructingOwner;
        }

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return m_GameObject != null ? m_GameObject.transform : null; }
        }

        public string tag
        {
            get { return m_GameObject.tag; }
            set { m_GameObject.tag = value; }
        }

        internal override string GetNameInternal()
        {
            return m_GameObject != null ? m_GameObject.name : base.GetNameInternal();
        }

        internal override void SetNameInternal(string value)
        {
            if (m_GameObject != null)
            {
                m_GameObject.name = value;
            }
            else
            {
                base.SetNameInternal(value);
            }
        }

        public bool CompareTag(string tag)
        {
            return m_GameObject.CompareTag(tag);
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return m_GameObject.GetComponent(type);
        }

        public T[] GetComponents<T>()
        {
            return m_GameObject.GetComponents<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return m_GameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_GameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            return m_GameObject.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return m_GameObject.GetComponentInParent<T>(includeInactive);
        }

        // Called by the GameObject when the component's activity (active in hierarchy and enabled) may have changed.
        internal virtual void RefreshActivity(bool hierarchyActive)
        {
        }

        // Called once when the component is really destroyed (after RefreshActivity(false)).
        internal virtual void OnComponentDestroyed()
        {
        }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                if (m_GameObject != null && !m_Destroyed)
                {
                    RefreshActivity(m_GameObject.activeInHierarchy);
                }
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && m_GameObject != null && !m_Destroyed && m_GameObject.activeInHierarchy; }
        }

        // Used by the cloner to copy the flag without raising messages.
        internal void SetEnabledSilently(bool value)
        {
            m_Enabled = value;
        }
    }
}
