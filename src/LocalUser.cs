/*
 * A user with no platform service behind it. Its name is "Player" plus the slot number after
 * engaging, or the local name from the remote data. Engagement, refresh and privilege checks all
 * succeed at once.
 */
using System;
using UnityEngine;

/**
As LocalUser is instantiatable, it will also be the single source
of data for all other user types, if a matching subclass is
unavailable.
 */
public class LocalUser : CrossPlatformUser
{
	private string playerName;

	internal LocalUser( bool isLocalUser = true) : base( isLocalUser )
	{
		playerName = "Player";
	}

	protected override void InitializeRemoteData()
	{
		playerName = remoteUserData.local;
	}

	public override string GetDisplayName()
	{
		return playerName;
	}

	public override string GetOnlineId()
	{
		return playerName;
	}

	public override int GetPlatformUserId()
	{
		// Returns the slot number, or -1 when not engaged.
		return GetLocalPlayerId();
	}

	public override string GetUID()
	{
		return playerName;
	}

	protected override void Engage( Action<bool> onEngaged )
	{
		//Player name
		playerName += " " + GetLocalPlayerId();

		onEngaged.SafeInvoke( true );
	}

	protected override void CancelEngagement( bool canLog )
	{
	}

	protected override void Disengage( bool canLog )
	{
		playerName = "Player";
	}
	
	protected override bool IsPlatformDataValid()
	{
		// Only an empty or null name makes this user invalid, for example a remote user whose data
		// has no local name.
		return !string.IsNullOrEmpty( playerName );
	}

	protected override void RefreshData( Action<bool> onRefreshed )
	{
		onRefreshed.SafeInvoke( true );
	}

	protected override void CancelRefresh()
	{
	}

	//Gamer picture
	protected override bool HasValidPicture()
	{
		return false;
	}
	protected override Texture2D GetPicture()
	{
		return null;
	}

	//Privileges
	public override void HasPrivilege( EUserPrivilege privilege, Action<EUserPrivilege, bool> onPrivilege )
	{
		onPrivilege.SafeInvoke( privilege, true );
	}

	//Profile viewer
	protected override bool SupportsProfileViewer()
	{
		return false;
	}

	protected override void ShowProfile_Internal()
	{
	}
}
