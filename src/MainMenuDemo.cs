/*
 * On start, opens the landing screen when no user is loaded or the loaded one is invalid, then
 * shows the main menu once the landing screen completes, whatever its result.
 */
using UnityEngine;

public class MainMenuDemo : MonoBehaviour
{
	#region Private Methods

	private void Start()
	{
		if (!LandingScreen.wasLoaded || !LandingScreen.loadedUser.IsValidSafe())
		{
			LandingScreen.Info info = new LandingScreen.Info()
			{
				autoSkipIfAlreadyLoaded = false,
				closeMenuOnFailure = true,
				goToSplash = false,
				ignoreDelay = true,
				callback = null
			};

			Singletons.menu.ShowMainMenu(EMenu.LandingScreen, info);
		}
		
		LandingScreen.WaitForCompletion((LandingScreen.EResult result) =>
		{
			Singletons.menu.ShowMainMenu(EMenu.MainMenu, null);
		});
	}

	#endregion
}
