using UnityEngine;

using System;
using System.Collections;

public class TwitchAPI
{
	/// <summary>
	/// Setup the client ID for your twitch app - you should also create new ones for your app if you don't want to use ours (in the future we could update this line and all apps would get the new ID)
	/// </summary>
	private const string CLIENT_ID = "YOUR_TWITCH_CLIENT_ID";
	private const string CLIENT_SECRET = "YOUR_TWITCH_CLIENT_SECRET";
	private const string BASE_URL = "https://api.twitch.tv/kraken";
	/// <summary>
	/// Address of the Twitch API that requests go to; BASE_URL unless set otherwise.
	/// </summary>
	public static string baseUrl = BASE_URL;
	private const string AUTH_URL = "/oauth2/token";
	private const string API_VERSION = "v3";
	// this seems low but it's being used for authentication - so if the user is not logged in the whole perimiter should be dropping on that user - not on any others so 5 seconds is about right
	// in theory this will actually swallow all requests from the game if the lack of authentication causes this time to expire
	// so it's probably better to use more stable urls like youtube or steam on the general operations
	private const float REQUEST_TIMEOUT = 5.0f;
	// Valid scopes are found here: https://github.com/justintv/Twitch-API/blob/master/v3_resources/authentication.md#scopes
	private static readonly string[] AUTHENTICATION_SCOPES = new string[]
	{
		"channel_feed_read",						// for accessing the chat feed (I think this is being passed by default - but for if Twitch ever changes that setting)
		"channel_read"								// better to be safe than sorry - we need this for the subscriber Get functions
	};
	private const string SCOPE_SEPARATOR = " ";

	#region Helper/Utility functions
	/// <summary>
	/// The same headers go on the form and in GetBaseHeaders; keep the two in step.
	/// </summary>
	private static void SetupVersionHeaders(WWWForm form)
	{
		form.headers["Client-ID"] = CLIENT_ID;
		form.headers["Accept"] = "application/vnd.twitchtv." + API_VERSION + "+json";
	}

	private static Hashtable GetBaseHeaders()
	{
		Hashtable headers = new Hashtable();
		headers.Add("Client-ID", CLIENT_ID);
		headers.Add("Accept", "application/vnd.twitchtv." + API_VERSION + "+json");
		return headers;
	}

	/// <summary>
	/// Joins the scopes with single spaces, e.g. "channel_feed_read channel_read".
	/// </summary>
	private static string GetAuthenticationScopes()
	{
		string scopeStr = string.Empty;
		for(int i = 0; i < AUTHENTICATION_SCOPES.Length; ++i)
		{
			if(i > 0)
			{ 
				scopeStr += SCOPE_SEPARATOR;
			}
			scopeStr += AUTHENTICATION_SCOPES[i];
		}
		return scopeStr;
	}
	#endregion

	#region Login/Authentication
	static readonly UnhandledOperation.Wrapper<HTTPRequestHandle> s_LoginOp = new UnhandledOperation.Wrapper<HTTPRequestHandle>();
	static System.Action<bool> s_LoginCallback = null;

	[System.Serializable]
	private struct TwitchAuthenticationResponse
	{
		public string[] scope;
		public string access_token;
	}

	/// <summary>
	/// A serializable DTO whose field names must match the JSON keys of the token reply.
	/// </summary>
	private struct LoginToken
	{
		string token;
		string user;
	}

	public static event System.Action<string> onUserLoggedIn;

	public static bool IsLoggingIn()
	{
		return TwitchAPI.s_LoginOp.operation != null && TwitchAPI.s_LoginOp.operation.isRunning;
	}

	/// <summary>
	/// This always returns false; nothing shown here stores the login state.
	/// </summary>
	public static bool IsLoggedIn()
	{
		return false;
	}

	public static void Login(string userName, string password, System.Action<bool> onLogin)
	{
		// Only one login can run at a time; a second request fails at once and leaves the running
		// one untouched.
		if(IsLoggingIn())
		{
			onLogin.SafeInvoke(false);
			return;
		}

		WWWForm loginForm = new WWWForm();
		loginForm.AddField("client_id", CLIENT_ID);
		loginForm.AddField("client_secret", CLIENT_SECRET);
		loginForm.AddField("grant_type", "password");
		loginForm.AddField("username", userName);
		loginForm.AddField("password", password);
		loginForm.AddField("scope", GetAuthenticationScopes());

		SetupVersionHeaders(loginForm);
		WWW www = new WWW(baseUrl + AUTH_URL, loginForm);
		// Any earlier callback still pending is told it failed before it is replaced.
		s_LoginCallback.SafeInvoke(false);
		s_LoginCallback = onLogin;
		TwitchAPI.s_LoginOp.SafeHTTPRequest(www, TwitchAPI.REQUEST_TIMEOUT, OnLoginDone);
	}

	#region Callbacks

	private static void OnLoginDone(HTTPRequestHandle handle)
	{
		// A request counts as a success only if it succeeded and was not cancelled.
		bool succeeded = true;
		if(!handle.hasSucceeded)
		{
			succeeded = false;
		}
		else if(handle.wasCanceled)
		{
			succeeded = false;
		}
		TwitchAPI.s_LoginCallback.SafeInvoke(succeeded);
		// Cleared after the call so a later OnLoginDone cannot signal the same caller twice.
		TwitchAPI.s_LoginCallback = null;
		if(succeeded)
		{
			// let's do this after calling response others like teh chat system and subscriber system to prevent login functionality from being dependent on this event
			TwitchAPI.onUserLoggedIn.SafeInvoke(string.Empty);
		}
	}
	#endregion

	#endregion
}

/// <summary>
/// Class for interfacing with Youtube's API - documentation can be found here: https://developers.google.com/youtube/v3/getting-started
/// </summary>
public class YoutubeAPI
{
}
