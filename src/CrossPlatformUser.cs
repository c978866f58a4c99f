/*
 * Base class for a player's platform identity. Local users engage into a static table of player
 * slots, bind a Rewired Player, and let subclasses run platform-specific engage, refresh, picture
 * and profile steps through Action<bool> callbacks. Engagement and refresh each set an instance
 * flag whose setter keeps a static count of busy users, and the Wait helpers queue actions until
 * those counts fall to zero. A successful engagement or refresh raises onDisplayDataChanged so
 * views can redraw. The factories create the Steam subclass when SteamManager is initialized, and
 * LocalUser otherwise.
 */
using TelmeTra;
using Rewired;
using System;
using UnityEngine;

/**
    Represents an input user and their data / profile.
 */
public abstract class CrossPlatformUser
{
	///////////////////////////////
	// ENGAGEMENT
	///////////////////////////////

	//Callbacks
	public static event Action<CrossPlatformUser> onUserEngaged;								// sent when the user finishes their engagement
	public static event Action<CrossPlatformUser> onUserDisengaged;							// sent when the user is disengaged from their player
	
	//Constants
	private const int MAX_NUM_USERS = 1;					// max number of users

	//Internal vars
	private static CrossPlatformUser[]	s_LocalUsersByPlayerId	= new CrossPlatformUser[ MAX_NUM_USERS ];

	//Accessors
	public static CrossPlatformUser GetUser( int playerId )
	{
		// Returns a user only if the ID is in range and the slot holds a fully engaged user, so a
		// user still mid-engagement reads as null.
		return (playerId >= 0 && playerId < s_LocalUsersByPlayerId.Length) ? (s_LocalUsersByPlayerId[ playerId] != null && s_LocalUsersByPlayerId[ playerId ].IsEngaged() ? s_LocalUsersByPlayerId[ playerId ] : null) : null;
	}

	public static CrossPlatformUser MainUser
	{
		get { return GetUser( 0 ); }
	}

	public static void RefreshAllUsers()
	{
		for ( int index = 0; index < s_LocalUsersByPlayerId.Length; ++index )
		{
			if ( s_LocalUsersByPlayerId[ index ] != null )
			{
				s_LocalUsersByPlayerId[ index ].Refresh();
			}
		}
	}

	public static CrossPlatformUser FindLocalUser( Func<CrossPlatformUser,bool> predicate )
	{
		if ( predicate != null )
		{
			for ( int index = 0; index < s_LocalUsersByPlayerId.Length; ++index )
			{
				// The predicate is called on every slot, including empty ones, so it can receive
				// null and must handle it. The first match is returned.
				if ( predicate( s_LocalUsersByPlayerId[ index ] ) )
				{
					return s_LocalUsersByPlayerId[ index ];
				}
			}
		}
		return null;
	}

	//Interface
	protected abstract void InitializeRemoteData();

		//Engagement
	protected abstract void Engage( Action<bool> onEngaged );
	protected abstract void Disengage( bool canLog );
	protected abstract void CancelEngagement( bool canLog );

		//Data accessors
	public abstract int GetPlatformUserId();
	public abstract string GetDisplayName();
	public abstract string GetOnlineId();
	public abstract string GetUID();

		//Data refreshing
	protected abstract bool IsPlatformDataValid();
	protected abstract void RefreshData( Action<bool> onRefreshed );
	protected abstract void CancelRefresh();

		//Gamer pictures
	protected abstract bool HasValidPicture();
	protected abstract Texture2D GetPicture();

		//Privileges
	public abstract void HasPrivilege( EUserPrivilege privilege, Action<EUserPrivilege,bool> onPrivilege );

		//Profile viewer
	protected abstract bool SupportsProfileViewer();
	protected abstract void ShowProfile_Internal();

	///////////////////////////////
	// USER IDENTIFICATION
	///////////////////////////////
	private bool isLocalUser;
	private int localPlayerId;

	public Player input { get; private set; }
	protected RemoteUserData remoteUserData { get; private set; }

	protected CrossPlatformUser( bool isLocalPlayer )
	{
		isLocalUser = isLocalPlayer;
		// -1 means the user is not bound to a player slot.
		localPlayerId = -1;
	}

	~CrossPlatformUser()
	{
		// Releases the slot and the platform hooks, without logging, if the user is collected
		// while still engaged.
		DisengagePlayer( false );
	}
	
	public static CrossPlatformUser CreateLocalUser()
	{
		return SteamManager.Initialized ? new PCSteamUser() : (CrossPlatformUser)new LocalUser();
	}

	//PC: Steam
		//OR
	//Empty
	public static CrossPlatformUser CreateRemoteUser( RemoteUserData data )
	{
		// Remote users never take a slot. They read RemoteUserData in InitializeRemoteData, so the
		// data must be assigned before that call.
		CrossPlatformUser user = SteamManager.Initialized ? (CrossPlatformUser)new PCSteamUser( false ) : new LocalUser( false );
		user.remoteUserData = data;
		user.InitializeRemoteData();
		return user;
	}

	public bool IsLocalUser()
	{
		return isLocalUser;
	}

	public bool IsMainUser()
	{
		return localPlayerId == 0;
	}

	public bool IsEngaged()
	{
		// A user counts as engaged only once the slot and Rewired player are bound and the Engage
		// step has finished.
		return !isEngaging && localPlayerId >= 0 && input != null;
	}

	public bool IsValid()
	{
		// Remote users only need valid platform data; local users must also be engaged.
		return (!IsLocalUser() || IsEngaged()) && IsPlatformDataValid();
	}

	///////////////////////////////
	// ENGAGEMENT
	///////////////////////////////

	public void EngagePlayer( int playerId = -1, Action<bool> onEngaged = null )
	{
		// Only local users can engage. A call made while already engaging fails, and a user who is
		// already engaged reports success at once.
		if ( !isLocalUser )
		{
			LightfallExtensions.SafeInvoke( onEngaged, false );
			return;
		}
		if ( isEngaging )
		{
			LightfallExtensions.SafeInvoke( onEngaged, false );
			return;
		}
		if ( IsEngaged() )
		{
			LightfallExtensions.SafeInvoke( onEngaged, true );
			return;
		}

		//Stop refresh
		if ( isRefreshing )
		{
			// A running refresh is cancelled first, so refresh and engagement never run together
			// on one user.
			CancelRefresh();
			isRefreshing = false;
		}

		//Find first free player ID
		if ( playerId < 0 )
		{
			// With the default -1 the lowest empty slot is taken. If every slot is full, playerId
			// stays negative and the call fails below.
			for ( int index = 0; index < s_LocalUsersByPlayerId.Length; ++index )
			{
				if ( s_LocalUsersByPlayerId[ index ] == null )
				{
					playerId = index;
					break;
				}
			}
		}

		//Handle player ID
		if ( playerId >= 0 && playerId < s_LocalUsersByPlayerId.Length )
		{
			//Store player ID
			localPlayerId = playerId;
			input = ReInput.players.GetPlayer( localPlayerId );

			//Continue if got player
			if ( input != null )
			{
				//Disengage existing user on this ID
				CrossPlatformUser otherUser = s_LocalUsersByPlayerId[ localPlayerId ];
				if ( otherUser != null )
				{
					// Any other user already holding this slot is fully disengaged before this one
					// takes it.
					otherUser.DisengagePlayer();
				}

				//Register with player
				s_LocalUsersByPlayerId[ localPlayerId ] = this;
				// The flag is set before Engage because a subclass may call FinishEngagement
				// synchronously, and FinishEngagement treats a false flag as a cancelled attempt.
				isEngaging = true;
				initialEngagementCallback = onEngaged;

				//Engage
				Engage( FinishEngagement );
			}
			else
			{
				//Reset user data
				localPlayerId = -1;

				//Callback failure
				LightfallExtensions.SafeInvoke( onEngaged, false );
			}
		}
		else
		{
			//No empty player ID slots or no reference data
			LightfallExtensions.SafeInvoke( onEngaged, false );
		}
	}

	/////////////////////////////

	private void FinishEngagement( bool isSuccess )
	{
		// The flag is false here when DisengagePlayer cancelled the attempt first, so the caller
		// is told it failed.
		if ( !isEngaging )
		{
			LightfallUtilities.SafeInvokeAndNull( ref initialEngagementCallback, false );
			return;
		}

		//No longer engaging
		isEngaging = false;

		//Check if engagement succeeded
		if ( !isSuccess )
		{
			//Error, reset player ID
			if ( localPlayerId >= 0 )
			{
				// On failure the slot, the Rewired player and the ID are released so the slot can
				// be reused.
				s_LocalUsersByPlayerId[ localPlayerId ] = null;
				input = null;
				localPlayerId = -1;
			}
			LightfallUtilities.SafeInvokeAndNull( ref initialEngagementCallback, false );
			return;
		}

		//Finish setting up user data
		if ( localPlayerId < 0 )
		{
			LightfallUtilities.SafeInvokeAndNull( ref initialEngagementCallback, false );
			return;
		}

		//Callback success
		LightfallUtilities.SafeInvokeAndNull( ref initialEngagementCallback, true );
		// The caller's callback runs before the static onUserEngaged event.
		LightfallExtensions.SafeInvoke( onUserEngaged, this );
		NotifyDisplayDataChange();
	}

	public void DisengagePlayer( bool canLog = true )
	{
		//Cancel engagement
		if ( isEngaging )
		{
			CancelEngagement( canLog );
			isEngaging = false;
		}

		//Cancel refresh
		if ( isRefreshing )
		{
			CancelRefresh();
			isRefreshing = false;
		}

		//Check whether engaged
		if ( IsEngaged() )
		{
			// Disengage and onUserDisengaged run only for a fully engaged user, and before the
			// slot is cleared, so handlers still see its player ID.
			Disengage( canLog );
			LightfallExtensions.SafeInvoke( onUserDisengaged, this );
		}
		else if ( canLog )
		{
		}

		//Reset player data
		if ( localPlayerId >= 0 )
		{
			s_LocalUsersByPlayerId[ localPlayerId ] = null;
		}
		input = null;
		localPlayerId = -1;
	}

	public int GetLocalPlayerId()
	{
		return localPlayerId;
	}

	private static int s_NumEngagingUsers = 0;
	public static bool isEngagingAnyUser { get { return s_NumEngagingUsers > 0; } }

	private bool isCurrentlyEngaging = false;
	public bool isEngaging
	{
		get { return isCurrentlyEngaging; }
		private set
		{
			// Each change from false to true adds one to the static count and each change back
			// subtracts one. When the count reaches zero, the field is set first and then the
			// queued actions run once and are cleared.
			if ( value != isCurrentlyEngaging )
			{
				if ( value )
				{
					++s_NumEngagingUsers;
				}
				else if ( --s_NumEngagingUsers <= 0 )
				{
					s_NumEngagingUsers = 0;
					isCurrentlyEngaging = value;
					onNoUsersEngaging.SafeInvoke();
					onNoUsersEngaging = null;
				}
			}
			isCurrentlyEngaging = value;
		}
	}

	private static Action onNoUsersEngaging = null;
	public static void WaitForNoUsersEngaging( Action operation )
	{
		if ( operation == null )
		{
			return;
		}

		if ( isEngagingAnyUser )
		{
			// Queued actions run once, when the last engaging user finishes.
			onNoUsersEngaging += operation;
		}
		else
		{
			operation();
		}
	}

	///////////////////////////////
	// DATA REFRESHING
	///////////////////////////////

	private static int s_NumRefreshingUsers = 0;
	public static bool isRefreshingAnyUser { get { return s_NumRefreshingUsers > 0; } }

	private bool isCurrentlyRefreshing = false;
	public bool isRefreshing
	{
		get { return isCurrentlyRefreshing; }
		private set
		{
			if ( value != isCurrentlyRefreshing )
			{
				if ( value )
				{
					++s_NumRefreshingUsers;
				}
				else if ( --s_NumRefreshingUsers <= 0 )
				{
					s_NumRefreshingUsers = 0;
					isCurrentlyRefreshing = value;
					onNoUsersRefreshing.SafeInvoke();
					onNoUsersRefreshing = null;
				}
			}
			isCurrentlyRefreshing = value;
		}
	}

	private static Action onNoUsersRefreshing = null;
	public static void WaitForNoUsersRefreshing( Action operation )
	{
		if ( operation == null )
		{
			return;
		}

		if ( isRefreshingAnyUser )
		{
			onNoUsersRefreshing += operation;
		}
		else
		{
			operation();
		}
	}

	public static void WaitForNoUsersRefreshingOrEngaging( Action operation )
	{
		if ( operation == null )
		{
			return;
		}

		// Runs operation once neither count is busy. Each delegate waits on one count and, when it
		// fires, checks the other count and waits on that in turn. For example, if a refresh and
		// an engagement are both running, onRefreshDone fires first, sees the engagement and
		// queues onEngagementDone, which later finds no refresh and runs operation.
		Action onRefreshDone = null;
		Action onEngagementDone = null;
		onRefreshDone = delegate ()
		{
			if ( isEngagingAnyUser )
			{
				onNoUsersEngaging += onEngagementDone;
			}
			else
			{
				operation();
			}
		};
		onEngagementDone = delegate ()
		{
			if ( isRefreshingAnyUser )
			{
				onNoUsersRefreshing += onRefreshDone;
			}
			else
			{
				operation();
			}
		};

		if ( isRefreshingAnyUser )
		{
			WaitForNoUsersRefreshing( onRefreshDone );
		}
		else if( isEngagingAnyUser )
		{
			WaitForNoUsersEngaging( onEngagementDone );
		}
		else
		{
			operation();
		}
	}

	public static Texture2D GetRandomGamerPicture()
	{
		PlatformData data = SupportedPlatforms.GetData( SupportedPlatforms.GetCurrentPlatform() );
		if ( data != null && data.defaultGamerPictures.Length > 0 )
		{
			// The integer form of Random.Range excludes its upper bound, so the index stays inside
			// the array.
			return data.defaultGamerPictures[ UnityEngine.Random.Range( 0, data.defaultGamerPictures.Length ) ];
		}
		return null;
	}

	public void Refresh( Action<bool> onRefreshed = null )
	{
		// Refresh is refused while refreshing or engaging, and for local users who are not
		// engaged. Remote users may refresh without engaging.
		if ( isRefreshing )
		{
			onRefreshed.SafeInvoke( false );
			return;
		}
		if ( isEngaging )
		{
			onRefreshed.SafeInvoke( false );
			return;
		}
		if ( IsLocalUser() && !IsEngaged() )
		{
			onRefreshed.SafeInvoke( false );
			return;
		}

		isRefreshing = true;
		initialRefreshCallback = onRefreshed;
		RefreshData( FinishRefresh );
	}

	private Action<bool> initialEngagementCallback;
	private Action<bool> initialRefreshCallback;

	private void FinishRefresh( bool success )
	{
		// Cleared before the callback, so the callback itself may start a new refresh.
		isRefreshing = false;
		initialRefreshCallback.SafeInvoke( success );

		if ( success )
		{
			NotifyDisplayDataChange();
		}
	}

	///////////////////////////////
	// DATA ACCESSORS
	///////////////////////////////

			//Gamer picture
	public Texture2D GetGamerPicture()
	{
		// Falls back to a random default picture when the subclass has no picture of its own.
		return HasValidPicture() ? GetPicture() : GetRandomGamerPicture();
	}

	///////////////////////////////
	// NOTIFICATIONS
	///////////////////////////////

	public event Action<CrossPlatformUser> onDisplayDataChanged;
	protected void NotifyDisplayDataChange()
	{
		onDisplayDataChanged.SafeInvoke( this );
	}

	///////////////////////////////
	// USER ACTIONS
	///////////////////////////////

			//Profile viewer
	public bool ShowProfile()
	{
		if ( !SupportsProfileViewer() )
		{
			return false;
		}
		if ( !IsValid() )
		{
			return false;
		}

		ShowProfile_Internal();
		return true;
	}

	public virtual bool IsNetworkConnectionHandledPerUser()
	{
		return false;
	}
	public bool IsUserConnectedToNetwork()
	{
		// Unless a subclass handles connectivity per user, every user counts as connected, and
		// EnsureUserIsNetworkConnected reports success at once.
		return IsNetworkConnectionHandledPerUser() ? IsUserConnectedToNetwork_Internal() : true;
	}
	public void EnsureUserIsNetworkConnected( Action<bool> onConnection )
	{
		if ( IsNetworkConnectionHandledPerUser() )
		{
			EnsureNetworkConnection_Internal( onConnection );
		}
		else
		{
			onConnection.SafeInvoke( true );
		}
	}

	protected virtual void EnsureNetworkConnection_Internal( Action<bool> onConnection )
	{
		onConnection.SafeInvoke( true );
	}
	protected virtual bool IsUserConnectedToNetwork_Internal()
	{
		return true;
	}
}
