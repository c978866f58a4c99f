/*
 * Relays Unity's fixed, normal and late update steps to static subscribers and passes each step's
 * delta time. One-shot callbacks queued through the DoAtStart methods run at the head of the
 * matching step, before that step's persistent event. The queue field is handed to
 * SafeInvokeAndNull by reference so it can be emptied after it runs, which makes each queued
 * callback fire once. Only the first instance to start is kept.
 */
using UnityEngine;

public class EarlyUpdater : MonoBehaviour
{
    public static event System.Action<float> onFixedUpdate;
    public static event System.Action<float> onUpdate;
    public static event System.Action<float> onLateUpdate;

    private static System.Action onStartOfFixedUpdate;
    private static System.Action onStartOfUpdate;
    private static System.Action onStartOfLateUpdate;

    public static void DoAtStartOfFixedUpdate(System.Action callback)
    {
        onStartOfFixedUpdate += callback;
    }

    public static void DoAtStartOfUpdate(System.Action callback)
    {
        onStartOfUpdate += callback;
    }

    public static void DoAtStartOfLateUpdate(System.Action callback)
    {
        onStartOfLateUpdate += callback;
    }

    private static EarlyUpdater instance;

    private void Start()
    {
        // A duplicate destroys only this component, not its game object, so it stops relaying
        // while the rest of the object stays in place.
        if (instance == null) instance = this;
        else if (instance != this) Destroy(this);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void FixedUpdate()
    {
        // Queued callbacks run before onFixedUpdate, so work queued during one step has finished
        // before that step's regular subscribers next run.
        LightfallUtilities.SafeInvokeAndNull(ref onStartOfFixedUpdate);
        onFixedUpdate.SafeInvoke(Time.fixedDeltaTime);
    }

    private void Update()
    {
        LightfallUtilities.SafeInvokeAndNull(ref onStartOfUpdate);
        onUpdate.SafeInvoke(Time.deltaTime);
    }

    private void LateUpdate()
    {
        LightfallUtilities.SafeInvokeAndNull(ref onStartOfLateUpdate);
        onLateUpdate.SafeInvoke(Time.deltaTime);
    }
}
