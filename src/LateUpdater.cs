using UnityEngine;

/// <summary>
/// Static per-frame callback hub. The DoAtEnd callbacks are one-shot: after its persistent event,
/// each phase clears them and then invokes the ones registered before, so a callback registered
/// during that invocation runs in the next frame.
/// </summary>
public class LateUpdater : MonoBehaviour
{
	private static System.Action onEndOfFixedUpdate;
	private static System.Action onEndOfUpdate;
	private static System.Action onEndOfLateUpdate;
	public static event System.Action<float> onFixedUpdate;
	public static event System.Action<float> onUpdate;
	public static event System.Action<float> onLateUpdate;
	
	public static void DoAtEndOfFixedUpdate(System.Action callback)
	{
		onEndOfFixedUpdate += callback;
	}
	
	public static void DoAtEndOfUpdate(System.Action callback)
	{
		onEndOfUpdate += callback;
	}
	
	public static void DoAtEndOfLateUpdate(System.Action callback)
	{
		onEndOfLateUpdate += callback;
	}
	
	private static LateUpdater instance;
	
	void Start()
	{
		if(instance == null)
		{
			instance = this;
		}
		else if(instance != this)
		{
			// Removes only this component, not its GameObject, so one instance drives the phases.
			GameObject.Destroy(this);
		}
	}
	
	void OnDestroy()
	{
		if(instance == this)
		{
			instance = null;
		}
	}
	
	void FixedUpdate()
	{
		LightfallExtensions.SafeInvoke(onFixedUpdate, Time.fixedDeltaTime);
		LightfallUtilities.SafeInvokeAndNull(ref onEndOfFixedUpdate);
	}
	
	void Update()
	{
		LightfallExtensions.SafeInvoke(onUpdate, Time.deltaTime);
		LightfallUtilities.SafeInvokeAndNull(ref onEndOfUpdate);
	}
	
	void LateUpdate()
	{
		LightfallExtensions.SafeInvoke(onLateUpdate, Time.deltaTime);
		LightfallUtilities.SafeInvokeAndNull(ref onEndOfLateUpdate);
	}
}
