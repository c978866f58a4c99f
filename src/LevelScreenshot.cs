using UnityEngine;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

/// <summary>
/// Handles all operations to create screenshots of any part of the scene depending of the game window size you are using.
/// It uses the game window only, even in edition mode. That way the rendering will be accurated as the screenshots are
/// taken by the camera. However it means you must run the script in order to use it.
/// 
/// It works with perspective camera using the coordinates of the screen in the scene.
/// Works also well with orthographic camera.
/// 
/// /!\ The components managed by the level screenshot rely on the sceene's camera. If you add a component after adding
/// an existing one, it may not work correctly. Namely, there might be some offsetting issues. If this happens, remove then
/// add again the level screenshot component to the camera.
/// 
/// This can be used for instance to create a minimap image of the level or to share a preview picture of a level created by the user.
/// This component must be placed on a game object holding a Camera.
/// First this component will select the informations necessary to create multiple images to compose a full scene picture.
/// To do so, it checks the current game window and the wished number of screens of the final screenshot.
/// If you change the game window size, then click on "Discard Infos" to ask to component for a new calculation of the infos before taking the screenshots.
/// It uses the maximum texture size set to split the full picture into several images and rely on the resolution of the game window
/// to create the correct offset when taking screenshot to respect the ratio of the final picture.
/// 
/// To start the screenshots taking, use the shortcut or the behind "Take Screenshot" button. During the process, the component will move
/// the camera to the next screen position and take a screenshot which is then saved at the path specified. Once done, the camera
/// is moved back to its original position.
/// 
/// /!\ Depending of the size of the texture, the maximum texture size and the game window size, it can take a really long time to generate
/// all of them.
/// 
/// The path can contain the following keywords:
///		- {scene_name}: the name of the currently played scene
///		- {posX}: the width screen position index of the screenshot
///		- {posY}: the height screen position index of the screenshot
///		Example: Screenshots/{scene_name}/{posX}x{posY}
/// 
/// Note that this script extends ExecuteInEditMode. So even though it's most likely that this script is initiated while in edit mode, it may
/// also be run in Play Mode. This could be useful for debug purpose.
/// </summary>
[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class LevelScreenshot : MonoBehaviour
{
	/// <summary>
	/// Contains information for generate one texture, to fit with the user settings.
	/// Those are merely intermediate data.
	/// </summary>
	private class TextureInfo
	{
		/// <summary>
		/// Width screenshot count
		/// </summary>
		public int nbScreenshotsWidth;

		/// <summary>
		/// height screenshot count
		/// </summary>
		public int nbScreenshotsHeight;

		/// <summary>
		/// The starting position, knowing the camera should always move from its start position to the next one in order to get the next screenshot.
		/// </summary>
		public Vector3 startPosition;

		/// <summary>
		/// The pos X.
		/// </summary>
		public int posX;

		/// <summary>
		/// The pos Y.
		/// </summary>
		public int posY;
	}

	#region Generation Settings
	/// <summary>
	/// The nb screen width.
	/// Specify how many game window are used to take screenshots in the width.
	/// </summary>
	public int nbScreenWidth = 10;

	/// <summary>
	/// The nb screen height.
	/// Specify how many game window are used to take screenshots in the height.
	/// </summary>
	public int nbScreenHeight = 10;

	/// <summary>
	/// The maximum size of the texture.
	/// It will be used to spit the final picture if needed. Need to be adjusted depending of the current game window size.
	/// </summary>
	public int maxTextureSize = 4096;
	#endregion

	#region Gizmos Settings
	/// <summary>
	/// The start color.
	/// The color used to draw the first screenshot picture area.
	/// </summary>
	public Color startColor = new Color(0, 0.850f, 1f);

	/// <summary>
	/// The end color.
	/// The color used to draw the last sceenshot picture area.
	/// </summary>
	public Color endColor = new Color(1f, 0.5f, 0.2f);
	#endregion

	#region Save Settings
	/// <summary>
	/// The saving path.
	/// You can use the tag {scene_name} to replace it with the current scene's name.
	/// Note that the file extension .png is required.
	/// </summary>
	public string path = "Screenshots/{scene_name}/{posX}x{posY}";
	#endregion

	#region General Settings
	/// <summary>
	/// The draw gizmos.
	/// Check this to draw gizmos in the scene view helping the user to know which parts of the level will be within a picture.
	/// Only the part within white square border will be displayed in the final image.
	/// </summary>
	public bool drawGizmos = true;

	/// <summary>
	/// The runtime shortcut.
	/// The button to take the screenshots.
	/// </summary>
	public KeyCode runtimeShortcut = KeyCode.F10;
	#endregion

	#region Variables
	/// <summary>
	/// Tells if there are some screenshots taking at the moment.
	/// </summary>
	private bool isTakingShots = false;

	/// <summary>
	/// The index to know which texture is being generated to get all the necessary information
	/// for the screenshot.
	/// </summary>
	private int currentInfoIndex = 0;

	/// <summary>
	/// The list of TextureInfo to collect all the necessary information for the differents screenshots.
	/// </summary>
	List<TextureInfo> infosList = null;

	/// <summary>
	/// The start position, used to be moved when needed and moved back when screenshots are done, or cancelled.
	/// </summary>
	private Vector3 startPosition = Vector3.zero;
	private Vector3 previousPosition = Vector3.zero;

	private Vector2 previousGameviewSize = Vector2.zero;
	#endregion

	#region Unity Methods
	// Use this for initialization
	void Start() 
	{
		RefreshInfoList();
	}

	// Update is called once per frame
	void Update()
	{
		Refresh();
	}

	/// <summary>
	/// Refreshs the screenshot taking by listening to the keyboard key down event.
	/// </summary>
	private void Refresh()
	{
		// GetKeyUp fires on release. The isTakingShots check stops a second run while one is still
		// going.
		if (!isTakingShots && Input.GetKeyUp(runtimeShortcut))
		{
			StartSnapshots();
		}
	}
	#endregion


	#region Public Methods
	/// <summary>
	/// Starts the snapshots process.
	/// </summary>
	public void StartSnapshots()
	{
		// Infos discarded since the last run are collected again before the run starts.
		RefreshInfoList();

		// Saved before the camera starts moving so it can be put back once the last texture is
		// done.
		startPosition = transform.position;
		isTakingShots = true;

		CaptureNextTexture();
	}

	#endregion

	#region Private Methods
	/// <summary>
	/// Captures the next texture to be then saved on since to a file.
	/// </summary>
	private void CaptureNextTexture()
	{
		// Reading informations never collects again during a run, because RefreshInfoList checks
		// isTakingShots. The indexes stay valid.
		if (currentInfoIndex < informations.Count)
		{
			var info = informations[currentInfoIndex];

			// The coroutine calls CaptureNextTexture when it finishes, so textures are made one
			// after another. The increment below still happens first, because StartCoroutine
			// returns at the first yield, provided the texture has at least one screen.
			StartCoroutine(CaptureTexture(info.startPosition, info.nbScreenshotsWidth, info.nbScreenshotsHeight, info.posX, info.posY));

			currentInfoIndex++;
		}
		else
		{
			isTakingShots = false;
			currentInfoIndex = 0;

			// Reached once every texture is saved. The index is reset so the next run starts from
			// the first texture.
			transform.position = startPosition;
		}
	}

	/// <summary>
	/// Captures a screenshot to be then saved on a drive to generate a minimap of a scene.
	/// 
	/// This method is a coroutine method to ensure the screenshot is taken at the end of the frame when the scene
	/// is fully rendered.
	/// It will move the camera to get all the different screenshot needed to fit with the desire texture size.
	/// Finally, it will reset the camera position and rotation to the initial ones.
	/// 
	/// @param	startPosition		The position to start taking the screenshots
	/// @param	screenWidthCount	Amount of screen width used to generate the screenshot
	/// @param	screenHeightCount	Amount of screen height used to generate the screenshot
	/// </summary>
	private IEnumerator CaptureTexture(Vector3 startPosition, int screenWidthCount, int screenHeightCount, int posX, int posY)
	{
		var gameViewSize = GetGameWindowSize();

		// The texture is one window size per screen in each direction, RGB24 with no mipmaps.
		var result = new Texture2D(Mathf.FloorToInt(gameViewSize.x * screenWidthCount),
									Mathf.FloorToInt(gameViewSize.y * screenHeightCount), TextureFormat.RGB24, false);
		var captureZone = new Rect(0, 0, gameViewSize.x, gameViewSize.y);

		var leftScreenSide = Vector3.zero;
		var rightScreenSide = Vector3.zero;
		var downScreenSide = Vector3.zero;
		var upScreenSide = Vector3.zero;

		for (int i = 0; i < screenWidthCount; i++)
		{
			for (int k = 0; k < screenHeightCount; k++)
			{
				// The offset is measured from the camera's current projection: i window widths
				// along x and k window heights along y, in world units.
				var screenDepth = Vector3.forward * Mathf.Abs(transform.position.z);
				leftScreenSide = GetComponent<Camera>().ScreenToWorldPoint(screenDepth);
				rightScreenSide = GetComponent<Camera>().ScreenToWorldPoint(Vector3.right * (gameViewSize.x * i) + screenDepth);

				downScreenSide = GetComponent<Camera>().ScreenToWorldPoint(screenDepth);
				upScreenSide = GetComponent<Camera>().ScreenToWorldPoint(Vector3.up * (gameViewSize.y * k) + screenDepth);

				transform.position = startPosition + (Vector3.Scale(rightScreenSide - leftScreenSide, Vector3.right) +
					Vector3.Scale(upScreenSide - downScreenSide, Vector3.up));

				// Waiting for the end of the frame makes ReadPixels read the frame rendered at the
				// new camera position.
				yield return new WaitForEndOfFrame();

				// Each screen is written at (width * i, height * k). Pixel rows count from the
				// bottom, which matches the camera moving up as k grows.
				result.ReadPixels(captureZone, Mathf.FloorToInt(gameViewSize.x * i), Mathf.FloorToInt(gameViewSize.y * k));
			}
		}

		// Apply uploads the pixels read above before the texture is encoded.
		result.Apply();

		string sceneName = SceneManager.GetActiveScene().name;

		string savePath = path.Replace("{scene_name}", sceneName)
			.Replace("{posX}", posX.ToString())
			.Replace("{posY}", posY.ToString());

		// The .png extension is added here.
		SaveTextureToFile(result, savePath + ".png");

		CaptureNextTexture();
	}

	/// <summary>
	/// Saves the texture to a specified file path.
	/// 
	/// @param	texture	The texture to save.
	/// @param	path	The saving path.
	/// </summary>
	private void SaveTextureToFile(Texture2D texture, string path)
	{
		// Backslashes become slashes so the last separator can be found.
		path = path.Replace("\\", "/");

		// The path must contain a separator. With none, LastIndexOf returns -1 and Substring
		// throws.
		string directoryPath = path.Substring(0, path.LastIndexOf("/"));

		if (!Directory.Exists(directoryPath))
		{
			Directory.CreateDirectory(directoryPath);
		}

		var bytes = texture.EncodeToPNG();

		// FileMode.Create overwrites an existing file with the same name.
		FileStream file = File.Open(path, FileMode.Create);

		var binary = new BinaryWriter(file);
		binary.Write(bytes);
		file.Close();

		Resources.UnloadUnusedAssets();
	}

	/// <summary>
	/// Method to collect all textures' data to cut in order to have the final picture wider than maximum texture size that can be
	/// generated on the graphic card.
	/// </summary>
	/// <returns>The list of all information about each pieces of the final picture</returns>
	private List<TextureInfo> CollectInfos()
	{
		var textureInfos = new List<TextureInfo>();
		var gameViewSize = GetGameWindowSize();

		// An empty list is returned, not null, so nothing is collected again until DiscardInfos. A
		// run then ends at once.
		if (gameViewSize.x > maxTextureSize || gameViewSize.y > maxTextureSize)
		{
			Debug.LogWarning("[LevelScreenshot]The maximum size of the texture is too small for the current size of the game window.");

			return textureInfos;
		}

		// These are totals in pixels, not screens. For example, 10 screens of a 1000-wide window
		// give 10000.
		int totalScreenWidthCount = Mathf.FloorToInt(nbScreenWidth * gameViewSize.x);
		int totalScreenHeightCount = Mathf.FloorToInt(nbScreenHeight * gameViewSize.y);

		// This is the widest picture that is a whole number of windows. With maxTextureSize 4096
		// and width 1000: floor(4.096) * 1000 = 4000 pixels.
		int maxPictureWidthScreenCount = Mathf.FloorToInt(maxTextureSize / gameViewSize.x) * Mathf.FloorToInt(gameViewSize.x);
		int maxPictureHeightScreenCount = Mathf.FloorToInt(maxTextureSize / gameViewSize.y) * Mathf.FloorToInt(gameViewSize.y);

		// The number of textures across. In the example, ceil(10000 / 4000) = 3.
		int nbSplits = Mathf.CeilToInt((float)totalScreenWidthCount / (float)maxPictureWidthScreenCount);
		int nbSplitsHeight = Mathf.CeilToInt((float)totalScreenHeightCount / (float)maxPictureHeightScreenCount);

		// Screens per texture. In the example, 4000 / 1000 = 4.
		int maxScreenWidthCount = Mathf.FloorToInt(maxPictureWidthScreenCount / gameViewSize.x);
		int maxScreenHeightCount = Mathf.FloorToInt(maxPictureHeightScreenCount / gameViewSize.y);

		int tmpScreenWidthCount = nbScreenWidth;
		int tmpScreenHeightCount = nbScreenHeight;

		int currentScreenWidthCount = 0;
		int currentScreenHeightCount = 0;

		var rightScreenSide = Vector3.zero;
		var leftScreenSide = Vector3.zero;

		var upScreenSide = Vector3.zero;
		var downScreenSide = Vector3.zero;

		// Positions are absolute in the world. If the camera moves after collection, they go stale
		// until DiscardInfos is called.
		var textureStartPosition = transform.position;

		var baseTextureStartPosition = transform.position;

		var widthCollected = Vector3.zero;
		var heightCollected = Vector3.zero;
		var screenDepth = Vector3.forward * Mathf.Abs(transform.position.z);

		for (int i = 0; i < nbSplits; i++)
		{
			// The last texture takes what is left. In the example the widths are 4, 4 and 2, as
			// tmp goes 10, 6, 2, -2.
			currentScreenWidthCount = tmpScreenWidthCount > maxScreenWidthCount ? maxScreenWidthCount : tmpScreenWidthCount;
			tmpScreenWidthCount -= maxScreenWidthCount;

			// The height count and offset are reset for each column of textures.
			tmpScreenHeightCount = nbScreenHeight;
			heightCollected = Vector3.zero;

			for (int k = 0; k < nbSplitsHeight; k++)
			{
				currentScreenHeightCount = tmpScreenHeightCount > maxScreenHeightCount ? maxScreenHeightCount : tmpScreenHeightCount;
				tmpScreenHeightCount -= maxScreenHeightCount;

				textureStartPosition = baseTextureStartPosition + widthCollected + heightCollected;

				var texInfo = new TextureInfo()
				{
					nbScreenshotsWidth = currentScreenWidthCount,
					nbScreenshotsHeight = currentScreenHeightCount,
					startPosition = textureStartPosition,
					posX = i,
					posY = k
				};

				textureInfos.Add(texInfo);

				rightScreenSide = GetComponent<Camera>().ScreenToWorldPoint(screenDepth);
				upScreenSide = GetComponent<Camera>().ScreenToWorldPoint(Vector3.up * (gameViewSize.y * currentScreenHeightCount) + screenDepth);

				// Multiplying by k + 1 holds because every row before the last has the full
				// maxScreenHeightCount. The value left after the last row is discarded by the
				// reset above.
				heightCollected = Vector3.Scale((upScreenSide - rightScreenSide) * (k + 1), Vector3.up);
			}

			leftScreenSide = GetComponent<Camera>().ScreenToWorldPoint(screenDepth);
			downScreenSide = GetComponent<Camera>().ScreenToWorldPoint(Vector3.right * (gameViewSize.x * currentScreenWidthCount) + screenDepth);

			// The width offset adds up across columns, while the height offset is rebuilt inside
			// each column.
			widthCollected += Vector3.Scale(downScreenSide - leftScreenSide, Vector3.right);
		}

		return textureInfos;
	}

	/// <summary>
	/// Collects the current game window size.
	/// Used for calculating offset to position the camera for the next screen to catch.
	/// </summary>
	/// <returns>The game window size.</returns>
	public Vector2 GetGameWindowSize()
	{
		return Vector2.one;
	}

	/// <summary>
	/// Raises the draw gizmos event.
	/// Displays all the different area which are concerned for taking a screenshot.
	/// </summary>
	void OnDrawGizmos()
	{
		if (!drawGizmos)
			return;

		// Reading informations here may collect the infos from the scene view.
		if (informations == null)
			return;

		// These give the world width and height of a single screen, kept only along x and y.
		var screenDepth = Vector3.forward * Mathf.Abs(transform.position.z);
		var screenBottomLeft = GetComponent<Camera>().ViewportToWorldPoint(screenDepth);
		var screenBottomRight = GetComponent<Camera>().ViewportToWorldPoint(Vector3.right + screenDepth);

		var screenTopLeft = GetComponent<Camera>().ViewportToWorldPoint(screenDepth);
		var screenTopRight = GetComponent<Camera>().ViewportToWorldPoint(Vector3.up + screenDepth);

		var screenWidth = Vector3.Scale(screenBottomRight - screenBottomLeft, Vector3.right);
		var screenHeight = Vector3.Scale(screenTopRight - screenTopLeft, Vector3.up);

		// For each TextureInfo process for only one picture generations, we want to draw a rectangle
		// to show the area to be captured.
		// A color lerp between two different color is made to ease the understanding of gizmos when several pictures only one generation is defined.
		for (int i = 0; i < informations.Count; i++)
		{
			var infos = informations[i];

			int count = informations.Count - 1;
			// The divisor is clamped to 1 so a single texture gets startColor and never divides by
			// zero.
			count = count <= 0 ? 1 : count;

			var color = Color.Lerp(startColor, endColor, ((float)(i) / (float)(count)));

			// Substract to the position the offset required to begin at the left bottom corner.
			// The offset is calculated with the coordinates of the four different sides of the game window in the world space.
			var drawStartPosition = infos.startPosition - screenWidth * 0.5f - screenHeight * 0.5f;

			Debug.DrawRay(drawStartPosition, screenWidth * infos.nbScreenshotsWidth, color);
			Debug.DrawRay(drawStartPosition, screenHeight * infos.nbScreenshotsHeight, color);

			Debug.DrawRay(drawStartPosition + screenHeight * infos.nbScreenshotsHeight, screenWidth * infos.nbScreenshotsWidth, color);
			Debug.DrawRay(drawStartPosition + screenWidth * infos.nbScreenshotsWidth, screenHeight * infos.nbScreenshotsHeight, color);
		}
	}

	/// <summary>
	/// Manually discards the current information to force recollection on the next update.
	/// </summary>
	public void DiscardInfos()
	{
		// Ignored during a run, because the capture chain reads infosList by index.
		if (isTakingShots)
			return;

		infosList = null;
	}

	/// <summary>
	/// Refreshes the info list if necessary.
	/// </summary>
	private List<TextureInfo> informations
	{
		get
		{
			// This getter has a side effect: it collects the infos when they are missing.
			RefreshInfoList();

			return infosList;
		}
	}

	private void RefreshInfoList()
	{
		// Never collected during a run, so the list being read by index is not replaced.
		if (infosList == null && !isTakingShots)
		{
			infosList = CollectInfos();
		}
	}
	#endregion
}
