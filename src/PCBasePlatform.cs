/*
 * Default desktop platform: no setup, network always available, application always focused.
 */
using UnityEngine;

public class PCBasePlatform : IPlatform
{
	public virtual void Init ()
	{
	}

	public virtual bool HasNetworkConnection ()
	{
		return true;
	}

	public virtual EApplicationFocusState GetFocusState ()
	{
		return EApplicationFocusState.Focused;
	}
}
