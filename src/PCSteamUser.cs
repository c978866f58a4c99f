/*
 * Steam-backed user. Engaging reads the signed-in SteamID and name, and remote users take a
 * SteamID from RemoteUserData. Refresh loads the large avatar and, for remote users, the persona
 * name as well; each arrives through a Steam callback guarded by a timeout timer.
 * HandleRefreshUserCallback gathers these results and fires the pending refresh callback once
 * every requested piece has arrived. Persona change callbacks keep the name current and fetch
 * avatars again after the first load. While the user is not valid, the accessors return empty
 * strings or -1.
 */
using System;
using TelmeTra;
using Steamworks;
using UnityEngine;

//Represents a simple Steam user.
public class PCSteamUser : CrossPlatformUser
{
	public const string USER_NAME_LOADING = "Loading...";
	private const float GAMER_PICTURE_DOWNLOAD_TIMEOUT = 5.0f;
	private const float REMOTE_USER_TIMEOUT = 5.0f;

	private CSteamID steamUser;
	private string displayName;
	private bool isValidAccount = false;

	//Refreshing remote data
	private bool hasRefreshedRemoteName = false;
	private bool hasRefreshedRemoteAvatar = false;
	private bool isRemoteRefreshSuccess = false;
	
	//Callbacks
	private Callback<PersonaStateChange_t> onChange;

	//Other
	private Texture2D		gamerPicture;
	private Action<bool>	refreshCallback;
	private Callback<AvatarImageLoaded_t> downloadPictureOp;
	private TimerWrapper	pictureTimeout;
	private TimerWrapper	remoteUserTimeout;

	internal PCSteamUser( bool isLocalUser = true ) : base( isLocalUser )
	{
		displayName = string.Empty;

		pictureTimeout		= new TimerWrapper();
		remoteUserTimeout	= new TimerWrapper();
	}

	protected override void InitializeRemoteData()
	{
		RemoteUserData data = remoteUserData;
		if ( data.steam.IsValid() )
		{
			steamUser = remoteUserData.steam;
			// Placeholder name until RefreshData fetches the real one.
			displayName = USER_NAME_LOADING;

			//Will be checked during refresh
			isValidAccount = true;
		}
		else
		{
			// Without a SteamID the account is invalid, so IsValid is false and the accessors
			// return empty values rather than this name.
			displayName = remoteUserData.local;
			isValidAccount = false;
		}
	}

	~PCSteamUser()
	{
		//Unregister callbacks
		if ( onChange != null )
		{
			onChange.Unregister();
			onChange = null;
		}
		if ( downloadPictureOp != null )
		{
			downloadPictureOp.Unregister();
			downloadPictureOp = null;
		}

		//Stop timers
		pictureTimeout.SafeCancel();
		remoteUserTimeout.SafeCancel();
	}

	protected override void Engage( Action<bool> onEngaged )
	{
		//Check connection
		if ( SteamManager.Initialized )
		{
			steamUser = SteamUser.GetSteamID();
			if ( steamUser.IsValid() )
			{
				RefreshDisplayNameAndValidity();
			}
			else
			{
				displayName = string.Empty;
				isValidAccount = false;
			}
		}
		else
		{
			displayName = string.Empty;
			isValidAccount = false;
		}

		//Keep track of changes
		if ( isValidAccount )
		{
			// The persona change subscription is created only for valid accounts, and Disengage
			// removes it.
			onChange = Callback<PersonaStateChange_t>.Create( OnUserChange );
		}

		// Engagement finishes synchronously, and it succeeds only if a non-empty name was found.
		onEngaged.SafeInvoke( isValidAccount );
	}

	protected override void CancelEngagement( bool canLog )
	{
	}

	protected override void Disengage( bool canLog )
	{
		if ( onChange != null )
		{
			onChange.Unregister();
			onChange = null;
		}
	}

	//Display name

	private void RefreshDisplayNameAndValidity()
	{
		// Tries the nickname set for this SteamID first, then the signed-in user's persona name.
		// An empty result marks the account invalid.
		displayName = SteamFriends.GetPlayerNickname( steamUser );
		if ( string.IsNullOrEmpty( displayName ) )
		{
			displayName = SteamFriends.GetPersonaName();
		}
		isValidAccount = !string.IsNullOrEmpty( displayName );

		//If valid and player is not main player (0), append player ID after name
		if ( isValidAccount )
		{
			int playerId = GetLocalPlayerId();
			// For example, a user named "Name" in slot 1 shows as "Name (1)"; slot 0 keeps the
			// plain name.
			if ( playerId > 0 )
			{
				displayName = displayName + " (" + playerId + ")";
			}
		}
	}

	//Data accessors

				//Steam user
	public CSteamID GetSteamUser()
	{
		return steamUser;
	}

				//Platform user ID
	public override int GetPlatformUserId()
	{
		return IsValid() ? (int)( IsLocalUser() ? steamUser.GetAccountID().m_AccountID : uint.MaxValue ) : -1;
	}

				//Display name
	public override string GetDisplayName()
	{
		return IsValid() ? displayName : string.Empty;
	}

				//(private)
	public override string GetOnlineId()
	{
		return IsValid() ? ( IsLocalUser() || steamUser.IsValid() ? steamUser.m_SteamID.ToString() : displayName ) : string.Empty;
	}

				//(public)
	public override string GetUID()
	{
		return IsValid() ? ( IsLocalUser() || steamUser.IsValid() ? steamUser.m_SteamID.ToString() : string.Empty ) : string.Empty;
	}

	//Data refreshing

	protected override bool IsPlatformDataValid()
	{
		return isValidAccount;
	}

	protected override void RefreshData( Action<bool> onRefreshed )
	{
		//Check for valid user data
		if ( !steamUser.IsValid() || !isValidAccount )
		{
			onRefreshed.SafeInvoke( false );
			return;
		}

		//Set callback
		refreshCallback += onRefreshed;

		//Load user avatar pic
		if ( IsLocalUser() )
		{
			// Local users only reload the avatar; OnUserChange keeps their name current.
			RefreshUserAvatar();
		}
		//Get remote user display name
		else
		{
			hasRefreshedRemoteName = false;
			// When no avatar is requested, its flag starts as true, so completion waits only for
			// the name.
			hasRefreshedRemoteAvatar = !remoteUserData.loadAvatar;
			isRemoteRefreshSuccess = true;

			//Register callback
			onChange = Callback<PersonaStateChange_t>.Create( OnRemoteUserChange );

			//Async refresh user data and start timeout
			remoteUserTimeout.StartAutoTimer( REMOTE_USER_TIMEOUT, OnRemoteUserTimeout, true, GameUpdate.ETimerType.Time );

			// RequestUserInformation returns false when Steam already holds the data and no change
			// event will follow, so the name and avatar are read directly. Otherwise
			// OnRemoteUserChange or the timeout completes the refresh.
			if (SteamFriends.RequestUserInformation( steamUser, !remoteUserData.loadAvatar ) == false)
			{
				RefreshRemoteUserDisplayName();
				if ( remoteUserData.loadAvatar )
				{
					RefreshUserAvatar();
				}
			}
		}
	}

	protected override void CancelRefresh()
	{
		//Stop callback
		if ( downloadPictureOp != null )
		{
			downloadPictureOp.Unregister();
			downloadPictureOp = null;
		}

		//Stop timers
		pictureTimeout.SafeCancel();
		remoteUserTimeout.SafeCancel();

		//Since callback was cancelled, it also has to be invoked
		HandleRefreshUserCallback( false, false );
	}

			//User avatar
	private void RefreshUserAvatar()
	{
		//Stop callback
		if ( downloadPictureOp != null )
		{
			downloadPictureOp.Unregister();
			downloadPictureOp = null;
		}

		//Register callback
		downloadPictureOp = Callback<AvatarImageLoaded_t>.Create( OnPictureLoaded );

		//Attempt to get p1 avatar
		pictureTimeout.StartAutoTimer( GAMER_PICTURE_DOWNLOAD_TIMEOUT, OnPictureTimeout, true, GameUpdate.ETimerType.Time );

		// GetLargeFriendAvatar returns -1 while Steam is still downloading, and
		// AvatarImageLoaded_t then arrives later. A result of 0 or a handle is processed at once,
		// with zero size so the size gets looked up.
		int avatar = SteamFriends.GetLargeFriendAvatar( steamUser );
		if ( avatar >= 0 )
		{
			OnPictureLoaded( new AvatarImageLoaded_t() { m_steamID = steamUser, m_iImage = avatar, m_iWide = 0, m_iTall = 0 } );
		}
	}

	private void OnPictureLoaded( AvatarImageLoaded_t result )
	{
		// This callback fires for every avatar Steam loads, so images belonging to other users are
		// ignored.
		if ( result.m_steamID != steamUser )
		{
			return;
		}

		if ( !IsLocalUser() )
		{
			hasRefreshedRemoteAvatar = true;
		}

		//Stop downloading picture
		if ( downloadPictureOp != null )
		{
			downloadPictureOp.Unregister();
			downloadPictureOp = null;
		}
		pictureTimeout.SafeCancel();

		//Error check
		if ( result.m_iImage <= 0 )
		{
			HandleRefreshUserCallback( false, false );
			return;
		}

		//Retrieve size
		if ( result.m_iWide <= 0 || result.m_iTall <= 0 )
		{
			uint width, height;
			if ( !SteamUtils.GetImageSize( result.m_iImage, out width, out height ) )
			{
				HandleRefreshUserCallback( false, false );
				return;
			}

			//Set width and height
			result.m_iWide = (int)width;
			result.m_iTall = (int)height;
		}

		//Retrieve image
		byte[] imageData = new byte[ 4 * result.m_iWide * result.m_iTall ];
		if ( !SteamUtils.GetImageRGBA( result.m_iImage, imageData, imageData.Length ) )
		{
			HandleRefreshUserCallback( false, false );
			return;
		}

		//Convert it to a UnityEngine texture
		Color32[] colors = new Color32[ imageData.Length / 4 ];
		// Rows are copied bottom row first, because Unity textures start at the bottom. For a 2x2
		// image (16 bytes), reading starts at byte 8; on reaching byte 16 it steps back 16 to byte
		// 0 and reads the top row.
		int imageDataIndex = imageData.Length - 4 * result.m_iWide;
		for ( int colorDataIndex = 0; colorDataIndex < colors.Length; ++colorDataIndex )
		{
			colors[ colorDataIndex ] = new Color32( imageData[ imageDataIndex ], imageData[ imageDataIndex + 1 ], imageData[ imageDataIndex + 2 ], imageData[ imageDataIndex + 3 ] );
			imageDataIndex += 4;
			if ( imageDataIndex % ( 4 * result.m_iWide ) == 0 )
			{
				imageDataIndex -= 8 * result.m_iWide;
			}
		}

		//Create texture
		gamerPicture = new Texture2D( result.m_iWide, result.m_iTall, TextureFormat.BGRA32, false );
		gamerPicture.SetPixels32( colors );
		gamerPicture.Apply();

		HandleRefreshUserCallback( true );
	}

	private void OnPictureTimeout()
	{
		if ( !IsLocalUser() )
		{
			hasRefreshedRemoteAvatar = true;
		}

		//Stop downloading picture
		if ( downloadPictureOp != null )
		{
			downloadPictureOp.Unregister();
			downloadPictureOp = null;
		}

		// A timeout counts as a failure but still triggers a redraw when no refresh is pending.
		HandleRefreshUserCallback( false );
	}

	/////////////////////////////

	private void OnUserChange( PersonaStateChange_t change )
	{
		//Local user?
		if ( change.m_ulSteamID == steamUser.m_SteamID )
		{
			//Check for name, first name, or nickname change
			if ( ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeName ) != 0 || ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeNameFirstSet ) != 0 || ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeNickname ) != 0 )
			{
				// If a name change leaves the account with no name, the user is disengaged;
				// otherwise views are told to redraw.
				RefreshDisplayNameAndValidity();
				if ( isValidAccount )
				{
					NotifyDisplayDataChange();
				}
				else
				{
					DisengagePlayer();
				}
			}

			//Check for avatar change
			if ( ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeAvatar ) != 0 )
			{
				// An avatar change runs a full Refresh, which is refused while another refresh or
				// an engagement is running.
				Refresh();
			}
		}
		else
		{
			//Its probably merely the friends list changed
		}
	}

	private void OnRemoteUserChange( PersonaStateChange_t change )
	{
		//Remote user?
		if ( change.m_ulSteamID == steamUser.m_SteamID )
		{
			//Check for name, first name, or nickname change
			if ( ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeName ) != 0 || ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeNameFirstSet ) != 0 || ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeNickname ) != 0 )
			{
				// Name and avatar changes are handled independently; an event carrying both
				// refreshes each.
				RefreshRemoteUserDisplayName();
			}

			//Check for avatar change
			if ( ( change.m_nChangeFlags & EPersonaChange.k_EPersonaChangeAvatar ) != 0 )
			{
				// Avatar updates are fetched only when the remote data asked for an avatar.
				if ( remoteUserData.loadAvatar )
				{
					RefreshUserAvatar();
				}
			}
		}
		else
		{
			//Its probably merely the friends list changed
		}
	}

	private void RefreshRemoteUserDisplayName()
	{
		//Set flag for name completion
		hasRefreshedRemoteName = true;

		//Stop timer
		remoteUserTimeout.SafeCancel();

		//Refresh remote user
		string name = SteamFriends.GetFriendPersonaName( steamUser );
		// Falls back to the nickname when the persona name is empty, and turns null into an empty
		// string.
		if ( string.IsNullOrEmpty( name ) )
		{
			name = SteamFriends.GetPlayerNickname( steamUser );
		}

		//Empty instead of null
		if ( name == null )
		{
			name = string.Empty;
		}

		//Display name
		displayName = name;

		//Setup avatar
		SteamFriends.GetLargeFriendAvatar( steamUser );

		//Notify
		HandleRefreshUserCallback( true );
	}

	private void OnRemoteUserTimeout()
	{
		// Both flags are forced to true so the pending callback fires now with failure, and the
		// name and picture are cleared.
		hasRefreshedRemoteName = true;
		hasRefreshedRemoteAvatar = true;

		//Cancel picture download
		if ( downloadPictureOp != null )
		{
			downloadPictureOp.Unregister();
			downloadPictureOp = null;
		}

		displayName = string.Empty;
		gamerPicture = null;

		//Notify
		HandleRefreshUserCallback( false );
	}

	private void HandleRefreshUserCallback( bool isSuccess, bool hasUserDataChanged = true )
	{
		//Local user
		if ( IsLocalUser() )
		{
			if ( isRefreshing )
			{
				LightfallUtilities.SafeInvokeAndNull( ref refreshCallback, isSuccess );
			}
			else
			{
				if ( hasUserDataChanged )
				{
					NotifyDisplayDataChange();
				}
			}
		}
		//Remote
		else
		{
			//Track success state
			if ( isRefreshing )
			{
				if ( isRemoteRefreshSuccess && !isSuccess )
				{
					isRemoteRefreshSuccess = isSuccess;
				}

				//Got all data?
				if ( hasRefreshedRemoteAvatar && hasRefreshedRemoteName )
				{
					LightfallUtilities.SafeInvokeAndNull( ref refreshCallback, isRemoteRefreshSuccess );
				}
				else
				{
					if ( hasUserDataChanged )
					{
						NotifyDisplayDataChange();
					}
				}
			}
			else
			{
				if ( hasUserDataChanged )
				{
					NotifyDisplayDataChange();
				}
			}
		}
	}

				//Gamer picture
	protected override bool HasValidPicture()
	{
		return gamerPicture != null;
	}
	protected override Texture2D GetPicture()
	{
		return gamerPicture;
	}

	//Privileges
	public override void HasPrivilege( EUserPrivilege privilege, Action<EUserPrivilege, bool> onPrivilege )
	{
		// Every privilege is granted.
		onPrivilege.SafeInvoke( privilege, true );
	}

	//Profile viewer
	protected override bool SupportsProfileViewer()
	{
		return true;
	}

	protected override void ShowProfile_Internal()
	{
		// Opens the Steam overlay on the user's community profile page, built by appending the
		// SteamID to the base address.
		BishopString url = BishopStringUtilities.GetGameThreadSharedString( "http://steamcommunity.com/profiles/", true ) + steamUser;
		SteamFriends.ActivateGameOverlayToWebPage( url.ToString() );
	}
}
