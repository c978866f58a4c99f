/*
 * Boot scene script that hides the cursor and the warning object and shows the loading screen.
 * After a few frames it replaces the scene with SplashScreen.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class FirstSceneLoading : MonoBehaviour
{
	public float skipableTime = 5f;
	public float maxShownTime = 10f;
	public GameObject kickstarterWarning;
	public GameObject loadingScreen;

	private bool isLoadStarted = false;
	float startTime;
	private bool wantToLoad = false;

	private int loadFrameCount = 0;

	private void Awake()
	{
		Cursor.visible = false;
		kickstarterWarning.SetActive(false);
		loadingScreen.SetActive(true);
		wantToLoad = true;
	}

	void Update()
	{
		if (wantToLoad)
		{
			loadFrameCount++;
		}

		// The count has to pass 2, so the load starts on the third Update, which leaves frames for
		// the loading screen to appear first.
		if (loadFrameCount > 2)
		{
			Load();
		}
	}

	void Load()
	{
		// isLoadStarted makes Load run once, even though Update keeps calling it.
		if (isLoadStarted)
		{
			return;
		}
		isLoadStarted = true;
		kickstarterWarning.SetActive(false);
		loadingScreen.SetActive(true);
		SceneManager.LoadScene("SplashScreen", LoadSceneMode.Single);
	}
}
