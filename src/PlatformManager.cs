using UnityEngine;

public class PlatformManager
{
	public PlatformManager()
	{
		//default init shows steam screen when in editor
#if UNITY_STANDALONE_WIN
		this.platform = new SteamPlatform();
#else // default
		this.platform = new PCBasePlatform();
#endif


		this.platform.Init();
	}

	public IPlatform platform {get; private set;}
}
