/*
 * Opens the circle fade menu on Start, hands it the two anchor objects, and hides that same menu
 * when destroyed.
 */
using UnityEngine;

public class CircleFadeMenuSpawner : MonoBehaviour
{
	public GameObject topPoint;

	public GameObject bottomPoint;

	private CircleFadeMenu_Level41 menu;

	private void Start()
	{
		menu = (Singletons.menu.ShowMenu(EMenu.CircleFadeMenu_Level41) as CircleFadeMenu_Level41);
		menu.topPoint = topPoint;
		menu.bottomPoint = bottomPoint;
	}

	private void OnDestroy()
	{
		Singletons.menu.HideMenu(menu);
	}
}
