/*
 * Opens the first main menu, but only if none is showing yet: startWith when LandingScreen loaded
 * a valid user, and MainMenu otherwise.
 */
using UnityEngine;

public class GameLauncher : MonoBehaviour
{
	public EMenu startWith = EMenu.MainMenu;

	void Start()
	{
		if (Singletons.menu.currentMainMenu == null)
		{
			Singletons.menu.ShowMainMenu(LandingScreen.wasLoaded && LandingScreen.loadedUser.IsValidSafe() ? startWith : EMenu.MainMenu);
		}
	}
}
