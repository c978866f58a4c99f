// Stand-in for UnityEngine.MonoBehaviour and ScriptableObject: scripts whose Unity messages (Awake, OnEnable, Start,
// Update, ...) are found by reflection and called by Engine; coroutines and Invoke timers run on Engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The Unity messages a script type declares, found once per type (any visibility, base classes included).
    internal sealed class MessageTable
    {
        private static readonly Dictionary<Type, MessageTable> s_Tables = new Dictionary<Type, MessageTable>();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;

        public static MessageTable For(Type type)
        {
            MessageTable table;
            if (!s_Tables.TryGetValue(type, out table))
            {
                table = new MessageTable();
                table.Awake = Find(type, "Awake");
                table.OnEnable = Find(type, "OnEnable");
                table.Start = Find(type, "Start");
                table.Update = Find(type, "Update");
                table.LateUpdate = Find(type, "LateUpdate");
                table.FixedUpdate = Find(type, "FixedUpdate");
                table.OnDisable = Find(type, "OnDisable");
                table.OnDestroy = Find(type, "OnDestroy");
                table.OnApplicationQuit = Find(type, "OnApplicationQuit");
                s_Tables[type] = table;
            }
            return table;
        }

        internal static MethodInfo Find(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (MethodInfo method in t.GetMethods(flags))
                {
                    if (method.Name == name && method.GetParameters().Length == 0 && !method.IsGenericMethodDefinition)
                    {
                        return method;
                    }
                }
            }
            return null;
        }

        // Calls a message; an exception is logged as Unity does and does not stop the caller.
        public static object Call(MethodInfo method, object target)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
            }
            return null;
        }
    }

    /// <summary>
    /// Unlike Unity's MonoBehaviour, this stub has no StopAllCoroutines, InvokeRepeating, or
    /// StartCoroutine and StopCoroutine taking a method name, so only coroutines started from an
    /// IEnumerator can be run here.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal MessageTable m_Messages;
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_StartQueued;
        internal bool m_EnabledState;

        public MonoBehaviour()
        {
            m_Messages = MessageTable.For(GetType());
        }

        internal override void RefreshActivity(bool hierarchyActive)
        {
            if (m_Destroyed || m_GameObject == null)
            {
                return;
            }
            if (hierarchyActive)
            {
                if (!m_Awoken)
                {
                    m_Awoken = true;
                    MessageTable.Call(m_Messages.Awake, this);
                    if (m_Destroyed || !m_GameObject.activeInHierarchy)
                    {
                        return;
                    }
                }
                if (enabled && !m_EnabledState)
                {
                    m_EnabledState = true;
                    Engine.QueueStart(this);
                    MessageTable.Call(m_Messages.OnEnable, this);
                }
                else if (!enabled && m_EnabledState)
                {
                    m_EnabledState = false;
                    MessageTable.Call(m_Messages.OnDisable, this);
                }
            }
            else
            {
                if (m_EnabledState)
                {
                    m_EnabledState = false;
                    MessageTable.Call(m_Messages.OnDisable, this);
                }
                if (!m_GameObject.activeInHierarchy)
                {
                    Engine.StopCoroutines(this, null);
                }
            }
        }

        internal override void OnComponentDestroyed()
        {
            if (m_Awoken)
            {
                MessageTable.Call(m_Messages.OnDestroy, this);
            }
            Engine.StopCoroutines(this, null);
            Engine.CancelInvokes(this, null);
        }

        #region Coroutines

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

        public void StopCoroutine(IEnumerator routine)
        {
            if (routine != null)
            {
                Engine.StopCoroutines(this, routine);
            }
        }

        #endregion

        #region Invoke

        public void Invoke(string methodName, float time)
        {
            Engine.AddInvoke(this, methodName, time);
        }

        public void CancelInvoke()
        {
            Engine.CancelInvokes(this, null);
        }

        public void CancelInvoke(string methodName)
        {
            Engine.CancelInvokes(this, methodName);
        }

        public bool IsInvoking()
        {
            return Engine.IsInvoking(this, null);
        }

        public bool IsInvoking(string methodName)
        {
            return Engine.IsInvoking(this, methodName);
        }

        #endregion

    }

    public class ScriptableObject : Object
    {
        internal MessageTable m_Messages;
        internal bool m_Initialised;

        public ScriptableObject()
        {
            m_Messages = MessageTable.For(GetType());
            Engine.RegisterScriptableObject(this);
        }

        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject instance = CreateUninitialised(type);
            if (instance != null)
            {
                instance.Initialise();
            }
            return instance;
        }

        // Builds the object without its Awake/OnEnable, so that data can be filled in first (Resources, Instantiate).
        internal static ScriptableObject CreateUninitialised(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
                return null;
            }
            ScriptableObject instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = string.Empty;
            return instance;
        }

        // Awake then OnEnable, as Unity calls them when a ScriptableObject is created or loaded.
        internal void Initialise()
        {
            if (m_Initialised)
            {
                return;
            }
            m_Initialised = true;
            MessageTable.Call(m_Messages.Awake, this);
            MessageTable.Call(m_Messages.OnEnable, this);
        }

        internal void OnScriptableObjectDestroyed()
        {
            if (m_Initialised)
            {
                MessageTable.Call(m_Messages.OnDisable, this);
                MessageTable.Call(m_Messages.OnDestroy, this);
            }
        }
    }
}
