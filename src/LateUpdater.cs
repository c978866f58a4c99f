using UnityEngine;

/// <summary>
/// Static per-frame callback hub. The DoAtEnd callbacks are one-shot: each phase invokes them after
/// its persistent event and then clears them.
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
		LightfallExtensions.SafeInvoke(onEndOfFixedUpdate);
		// Cleared after invoking, so a callback registered during its own invocation is dropped,
		// not run next frame.
		onEndOfFixedUpdate = null;
	}
	
	void Update()
	{
		LightfallExtensions.SafeInvoke(onUpdate, Time.deltaTime);
		LightfallExtensions.SafeInvoke(onEndOfUpdate);
		onEndOfUpdate = null;
	}
	
	void LateUpdate()
	{
		LightfallExtensions.SafeInvoke(onLateUpdate, Time.deltaTime);
		LightfallExtensions.SafeInvoke(onEndOfLateUpdate);
		onEndOfLateUpdate = null;
	}
}
