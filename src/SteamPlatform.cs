/*
 * Steam desktop platform: Init creates a GameObject named SteamManager with a SteamManager
 * component, while network and focus queries return the base desktop answers.
 */
using UnityEngine;
using Steamworks;

public class SteamPlatform : PCBasePlatform
{
	public override void Init() {
		GameObject gameObject = new GameObject();
		gameObject.name = "SteamManager";
		SteamManager sM = gameObject.AddComponent<SteamManager>();
	}

	public override bool HasNetworkConnection() {
		return base.HasNetworkConnection ();
	}

	public override EApplicationFocusState GetFocusState() {
		return base.GetFocusState ();
	}
}
