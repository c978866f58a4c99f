/*
 * Shows a user's name and gamer picture in a Text and a RawImage, and redraws whenever the bound
 * user raises onDisplayDataChanged.
 */
using UnityEngine;
using UnityEngine.UI;

public class UserNameUI : MonoBehaviour
{
	public RawImage avatar;
	public Text label;
	public bool useRandomAvatarIfInvalid;

	public CrossPlatformUser user { get; private set; }

	private void Awake()
	{
		//Get components if null
		if ( avatar == null )
		{
			// Falls back to components on the same GameObject when none are assigned in the
			// inspector.
			avatar = GetComponent<RawImage>();
		}
		if ( label == null )
		{
			label = GetComponent<Text>();
		}
	}

	private void OnDestroy()
	{
		if ( user != null )
		{
			user.onDisplayDataChanged -= OnDisplayDataChanged;
		}
	}

	public void Refresh( CrossPlatformUser u )
	{
		//Change user
		if ( user != null )
		{
			// Unsubscribing from the previous user first stops its changes from redrawing this
			// view; OnDestroy removes the last subscription.
			user.onDisplayDataChanged -= OnDisplayDataChanged;
		}
		user = u;
		if ( user != null )
		{
			user.onDisplayDataChanged += OnDisplayDataChanged;
		}

		//Callback
		Refresh();
	}

	public void Refresh()
	{
		//Window user name
		if ( label != null )
		{
			LocalizationUtils.LocalizeFontRaw( ref label, user.IsValidSafe() ? LocalizationUtils.StripUserName( user.GetDisplayName() ) : string.Empty, ApplicationData.GetInstance().userNameFont.font );
		}

		//Gamer pic
		if ( avatar != null )
		{
			// A valid user shows its own picture or a random default one. An invalid user shows a
			// random picture only when useRandomAvatarIfInvalid is set, and otherwise no texture.
			avatar.texture = user.IsValidSafe() ? user.GetGamerPicture() : ( ( useRandomAvatarIfInvalid ) ? CrossPlatformUser.GetRandomGamerPicture() : null );
		}
	}

	/////////////////////////////

	private void OnDisplayDataChanged( CrossPlatformUser u )
	{
		Refresh();
	}
}
