/*
 * Plain data record pairing a Steam user ID with an avatar-loading flag and a string.
 */
using UnityEngine;
using Steamworks;

public struct RemoteUserData
{
	public CSteamID steam;
	public bool loadAvatar;
	public string local;
}
