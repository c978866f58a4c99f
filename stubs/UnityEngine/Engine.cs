// Stand-in for the Unity player loop: Engine.Tick runs one frame (Time, Start, FixedUpdate, Update, coroutines,
// Invoke timers, LateUpdate, end-of-frame coroutines, deferred destroys, scene loads) over every live object.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string MethodName;
            public float Due;
            public int Frame;
            public bool Cancelled;
        }

        private sealed class DestroyEntry
        {
            public Object Target;
            public float Due;
        }

        private static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();
        private static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        private static readonly List<DestroyEntry> s_Destroys = new List<DestroyEntry>();
        private static readonly List<Object> s_Retired = new List<Object>();
        private static int s_FixedStepCount;
        private static bool s_InTick;

        // Raised at the start of each frame, before any Update (input stand-ins latch their state here).
        public static event Action FrameStarting;

        // Set by the start: creates the objects of the named scene when SceneManager loads it.
        public static Action<string> SceneBuilder;

        internal static int FixedStepCount
        {
            get { return s_FixedStepCount; }
        }

        internal static bool IsInFrame
        {
            get { return s_InTick; }
        }

        #region Frame loop

        public static void Tick(float seconds)
        {
            if (s_InTick)
            {
                Debug.LogError("Engine.Tick called from inside a frame.");
                return;
            }
            s_InTick = true;
            try
            {
                if (seconds < 0f || float.IsNaN(seconds))
                {
                    seconds = 0f;
                }
                Time.s_UnscaledDeltaTime = seconds;
                Time.s_UnscaledTime += seconds;
                // Real time here is only the sum of the seconds passed to Tick. It ignores
                // timeScale and maximumDeltaTime, and unlike Unity's wall clock it does not move
                // between ticks.
                Time.s_RealtimeSinceStartup += seconds;
                Time.s_DeltaTime = Math.Min(seconds, Time.s_MaximumDeltaTime) * Time.s_TimeScale;
                Time.s_Time += Time.s_DeltaTime;
                Time.s_FrameCount++;

                RaiseFrameStarting();
                RunPendingStarts();
                RunFixedSteps();
                RunPendingStarts();
                CallOnBehaviours(table => table.Update);
                RunCoroutines(Coroutine.WaitKind.NextFrame);
                RunInvokes();
                RunPendingStarts();
                CallOnBehaviours(table => table.LateUpdate);
                RunCoroutines(Coroutine.WaitKind.EndOfFrame);
                RunDestroys();
                SceneManager.ProcessPendingLoads();
            }
            finally
            {
                s_InTick = false;
            }
        }

        private static void RaiseFrameStarting()
        {
            Action handlers = FrameStarting;
            if (handlers == null)
            {
                return;
            }
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void RunFixedSteps()
        {
            double step = Time.s_FixedDeltaTime;
            while (Time.s_FixedTime + step <= Time.s_Time + step * 1e-3)
            {
                Time.s_FixedTime += step;
                s_FixedStepCount++;
                Time.s_InFixedStep = true;
                try
                {
                    CallOnBehaviours(table => table.FixedUpdate);
                    RunCoroutines(Coroutine.WaitKind.FixedUpdate);
                }
                finally
                {
                    Time.s_InFixedStep = false;
                }
            }
        }

        private static void CallOnBehaviours(Func<MessageTable, MethodInfo> message)
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                MethodInfo method = message(behaviour.m_Messages);
                if (method != null && behaviour.m_Started && behaviour.m_EnabledState && !behaviour.m_Destroyed)
                {
                    MessageTable.Call(method, behaviour);
                }
            }
        }

        internal static void QueueStart(MonoBehaviour behaviour)
        {
            if (!behaviour.m_Started && !behaviour.m_StartQueued)
            {
                behaviour.m_StartQueued = true;
                s_StartQueue.Add(behaviour);
            }
        }

        private static void RunPendingStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                foreach (MonoBehaviour behaviour in batch)
                {
                    behaviour.m_StartQueued = false;
                    if (behaviour.m_Started || behaviour.m_Destroyed || !behaviour.m_EnabledState)
                    {
                        continue;
                    }
                    behaviour.m_Started = true;
                    System.Collections.IEnumerator routine = MessageTable.Call(behaviour.m_Messages.Start, behaviour) as System.Collections.IEnumerator;
                    if (routine != null && behaviour.IsAlive && behaviour.gameObject.activeInHierarchy)
                    {
                        StartCoroutine(behaviour, routine);
                    }
                }
            }
        }

        #endregion

        #region Coroutines and Invoke

        internal static Coroutine StartCoroutine(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            s_Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        private static void RunCoroutines(Coroutine.WaitKind phase)
        {
            foreach (Coroutine coroutine in s_Coroutines.ToArray())
            {
                if (coroutine.m_Done)
                {
                    continue;
                }
                MonoBehaviour owner = coroutine.m_Owner;
                if (owner.m_Destroyed || !owner.gameObject.activeInHierarchy)
                {
                    coroutine.Stop();
                    continue;
                }
                if (coroutine.IsReady(phase))
                {
                    coroutine.Step();
                }
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void StopCoroutines(MonoBehaviour owner, System.Collections.IEnumerator routine)
        {
            foreach (Coroutine coroutine in s_Coroutines.ToArray())
            {
                if (coroutine.m_Owner == (object)owner && (routine == null || coroutine.m_Routine == routine))
                {
                    coroutine.Stop();
                }
            }
            if (!s_InTick)
            {
                s_Coroutines.RemoveAll(c => c.m_Done);
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time)
        {
            s_Invokes.Add(new InvokeEntry
            {
                Owner = owner,
                MethodName = methodName,
                Due = Time.time + Math.Max(0f, time),
                Frame = Time.frameCount
            });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string methodName)
        {
            foreach (InvokeEntry entry in s_Invokes)
            {
                if (entry.Owner == (object)owner && (methodName == null || entry.MethodName == methodName))
                {
                    entry.Cancelled = true;
                }
            }
        }

        internal static bool IsInvoking(MonoBehaviour owner, string methodName)
        {
            foreach (InvokeEntry entry in s_Invokes)
            {
                if (!entry.Cancelled && entry.Owner == (object)owner && (methodName == null || entry.MethodName == methodName))
                {
                    return true;
                }
            }
            return false;
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry entry in s_Invokes.ToArray())
            {
                if (entry.Cancelled)
                {
                    continue;
                }
                if (entry.Owner.m_Destroyed)
                {
                    entry.Cancelled = true;
                    continue;
                }
                if (entry.Frame >= Time.frameCount || Time.time < entry.Due)
                {
                    continue;
                }
                entry.Cancelled = true;
                MethodInfo method = MessageTable.Find(entry.Owner.GetType(), entry.MethodName);
                if (method == null)
                {
                    Debug.LogError("Trying to Invoke method: " + entry.Owner.GetType().Name + "." + entry.MethodName + " couldn't be called.");
                    entry.Cancelled = true;
                    continue;
                }
                MessageTable.Call(method, entry.Owner);
            }
            s_Invokes.RemoveAll(e => e.Cancelled);
        }

        #endregion

        #region Registry

        internal static void RegisterGameObject(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        internal static void RegisterComponent(Component component)
        {
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                s_Behaviours.Add(behaviour);
            }
        }

        internal static void RegisterScriptableObject(ScriptableObject asset)
        {
            s_ScriptableObjects.Add(asset);
        }

        internal static IEnumerable<GameObject> LiveGameObjects()
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && !go.m_IsAsset)
                {
                    yield return go;
                }
            }
        }

        // Live objects of a type: active scene objects (and components on them) and loaded ScriptableObjects;
        // with includeAll, inactive objects and prefab assets too.
        internal static IEnumerable<Object> EnumerateLiveObjects(Type type, bool includeAll)
        {
            if (type.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (GameObject go in s_GameObjects.ToArray())
                {
                    if (go.m_Destroyed || (!includeAll && !go.activeInHierarchy))
                    {
                        continue;
                    }
                    if (type.IsInstanceOfType(go))
                    {
                        yield return go;
                    }
                    foreach (Component component in go.m_Components.ToArray())
                    {
                        if (!component.m_Destroyed && type.IsInstanceOfType(component))
                        {
                            yield return component;
                        }
                    }
                }
            }
            if (type.IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (ScriptableObject asset in s_ScriptableObjects.ToArray())
                {
                    if (!asset.m_Destroyed && type.IsInstanceOfType(asset))
                    {
                        yield return asset;
                    }
                }
            }
        }

        // Builds a prefab: a GameObject outside every scene that gets no messages and that Instantiate copies.
        // Children made with a parent given here (or parented under it before their components are added) are part of it.
        public static GameObject CreatePrefab(string name, Transform parent = null)
        {
            GameObject go = GameObject.CreateAsset(name);
            if (parent != null)
            {
                go.transform.SetParent(parent, false);
            }
            return go;
        }

        // Turns a hierarchy into a prefab asset, quietly: its scripts stop receiving messages.
        internal static void MakeAsset(GameObject root)
        {
            foreach (GameObject go in Subtree(root))
            {
                go.m_IsAsset = true;
                go.m_SceneHandle = 0;
                foreach (Component component in go.m_Components)
                {
                    MonoBehaviour behaviour = component as MonoBehaviour;
                    if (behaviour != null)
                    {
                        behaviour.m_EnabledState = false;
                        StopCoroutines(behaviour, null);
                    }
                }
            }
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            List<GameObject> result = new List<GameObject>();
            CollectSubtree(root.transform, result);
            return result;
        }

        private static void CollectSubtree(Transform t, List<GameObject> result)
        {
            result.Add(t.gameObject);
            foreach (Transform child in t.m_Children.ToArray())
            {
                CollectSubtree(child, result);
            }
        }

        // Raises Awake/OnEnable or OnDisable on a hierarchy whose active-in-hierarchy state has changed.
        internal static void PropagateActivity(GameObject go, bool active)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            foreach (Component component in go.m_Components.ToArray())
            {
                if (!component.m_Destroyed && component.m_GameObject == go)
                {
                    component.RefreshActivity(go.activeInHierarchy);
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                // A child that is itself inactive stays inactive, and so does its subtree.
                if (child.gameObject.m_ActiveSelf)
                {
                    PropagateActivity(child.gameObject, active);
                }
            }
        }

        #endregion

        #region Destroy

        internal static void ScheduleDestroy(Object target, float delay)
        {
            s_Destroys.Add(new DestroyEntry { Target = target, Due = Time.time + Math.Max(0f, delay) });
        }

        private static void RunDestroys()
        {
            for (int pass = 0; pass < 16 && s_Destroys.Count > 0; pass++)
            {
                List<DestroyEntry> due = s_Destroys.FindAll(e => e.Due <= Time.time);
                if (due.Count == 0)
                {
                    break;
                }
                s_Destroys.RemoveAll(e => e.Due <= Time.time);
                foreach (DestroyEntry entry in due)
                {
                    DestroyNow(entry.Target);
                }
            }
        }

        internal static void DestroyNow(Object target)
        {
            if ((object)target == null || target.m_Destroyed || target.m_Destroying)
            {
                return;
            }
            GameObject go = target as GameObject;
            if (go != null)
            {
                DestroyGameObject(go);
                return;
            }
            Component component = target as Component;
            if (component != null)
            {
                DestroyComponent(component);
                return;
            }
            target.m_Destroying = true;
            ScriptableObject asset = target as ScriptableObject;
            if (asset != null)
            {
                asset.OnScriptableObjectDestroyed();
                s_ScriptableObjects.Remove(asset);
            }
            target.m_Destroyed = true;
        }

        private static void DestroyGameObject(GameObject root)
        {
            List<GameObject> subtree = Subtree(root);
            foreach (GameObject go in subtree)
            {
                go.m_Destroying = true;
            }
            foreach (GameObject go in subtree)
            {
                foreach (Component component in go.m_Components.ToArray())
                {
                    MonoBehaviour behaviour = component as MonoBehaviour;
                    if (behaviour != null && behaviour.m_EnabledState && !behaviour.m_Destroyed)
                    {
                        behaviour.m_EnabledState = false;
                        MessageTable.Call(behaviour.m_Messages.OnDisable, behaviour);
                    }
                }
            }
            foreach (GameObject go in subtree)
            {
                foreach (Component component in go.m_Components.ToArray())
                {
                    if (!component.m_Destroyed && !component.m_Destroying)
                    {
                        component.m_Destroying = true;
                        component.OnComponentDestroyed();
                    }
                }
            }
            Transform parent = root.transform.m_Parent;
            if (parent != null)
            {
                parent.m_Children.Remove(root.transform);
                root.transform.m_Parent = null;
            }
            foreach (GameObject go in subtree)
            {
                foreach (Component component in go.m_Components)
                {
                    component.m_Destroyed = true;
                    MonoBehaviour behaviour = component as MonoBehaviour;
                    if (behaviour != null)
                    {
                        s_Behaviours.Remove(behaviour);
                    }
                }
                go.m_Destroyed = true;
                s_GameObjects.Remove(go);
            }
        }

        private static void DestroyComponent(Component component)
        {
            GameObject go = component.m_GameObject;
            component.m_Destroying = true;
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null && behaviour.m_EnabledState)
            {
                behaviour.m_EnabledState = false;
                MessageTable.Call(behaviour.m_Messages.OnDisable, behaviour);
            }
            component.OnComponentDestroyed();
            component.m_Destroyed = true;
            if (go != null)
            {
                go.m_Components.Remove(component);
            }
            if (behaviour != null)
            {
                s_Behaviours.Remove(behaviour);
            }
        }

        // Destroys every scene object that is not kept across loads (a single-mode scene load).
        internal static void DestroySceneObjects(Predicate<GameObject> keep)
        {
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && !go.m_IsAsset && go.transform.m_Parent == null && !keep(go))
                {
                    DestroyNow(go);
                }
            }
        }

        #endregion

        #region Quit and reset

        internal static void CallApplicationQuit()
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (!behaviour.m_Destroyed && behaviour.m_Awoken)
                {
                    MessageTable.Call(behaviour.m_Messages.OnApplicationQuit, behaviour);
                }
            }
        }

        // Destroys every object (scene objects, prefabs, ScriptableObjects), forgets every pending coroutine, Invoke,
        // destroy, scene load and registered resource, and resets Time. Tests call it between cases.
        public static void Reset()
        {
            // What a reset drops stays referenced for the life of the process: the game's finalizers reach into its
            // singletons, and on this runtime an exception on the finalizer thread ends the process (Unity logs it).
            s_Retired.AddRange(s_GameObjects);
            s_Retired.AddRange(s_Behaviours);
            s_Retired.AddRange(s_ScriptableObjects);
            foreach (GameObject go in s_GameObjects.ToArray())
            {
                if (!go.m_Destroyed && go.transform.m_Parent == null)
                {
                    DestroyNow(go);
                }
            }
            foreach (ScriptableObject asset in s_ScriptableObjects.ToArray())
            {
                DestroyNow(asset);
            }
            s_GameObjects.Clear();
            s_Behaviours.Clear();
            s_ScriptableObjects.Clear();
            s_StartQueue.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Destroys.Clear();
            s_FixedStepCount = 0;
            s_InTick = false;
            Time.ResetClock();
            SceneManager.ResetScenes();
            Resources.ResetRegistry();
        }

        #endregion
    }
}
