/*
 * Keeps a sprite or UI image showing the button glyph for an input action, or for a named button
 * when overrideAction is set. The glyph is looked up again whenever the player switches between
 * keyboard and controller, and again with the new layouts when the layout changes. Fill is written
 * both to the image's fillAmount and to a _Fill property on the sprite's material when that
 * material has one, so either kind of renderer can show partial progress.
 */
using UnityEngine;
using TelmeTra;

public class InputSpriteSwapper : MonoBehaviour
{
	public bool overrideAction;
	/// <summary>
	/// This is used only when overrideAction is true. Otherwise action is looked up, and the two
	/// check flags below are passed to that lookup.
	/// </summary>
	public string overrideButtonName = "Outline";

	public InputActionField action = new InputActionField();

	public bool checkPlayActions = true;
	public bool checkMenuActions = true;

	public float defaultFillValue = 1.0f;

	SpriteRenderer cachedRenderer;
	UnityEngine.UI.Image cachedImage;

	Material cachedSpriteMaterial;

	void Awake()
	{
		cachedRenderer = GetComponent<SpriteRenderer>();
		cachedImage = GetComponent<UnityEngine.UI.Image>();
		// The per-renderer material is used, so setting _Fill on it changes only this renderer.
		cachedSpriteMaterial = cachedRenderer != null ? cachedRenderer.material : null;
	}

	// Use this for initialization
	void Start ()
	{
		// The sprite is set before subscribing, so a glyph is shown without waiting for a device
		// event.
		UpdateSprite();
		SetFillAmount(defaultFillValue);
		var input = Singletons.inputController.GetRawInputQuick();
		input.onUseKeyboard += OnControlDeviceChanged;
		input.onUseController += OnControlDeviceChanged;
		input.onLayoutChanged += OnInputLayoutChanged;
	}

	void OnDestroy()
	{
		var input = Singletons.inputController.GetRawInputQuick();
		input.onUseKeyboard -= OnControlDeviceChanged;
		input.onUseController -= OnControlDeviceChanged;
		input.onLayoutChanged -= OnInputLayoutChanged;
	}

	private void OnControlDeviceChanged()
	{
		UpdateSprite();
	}

	void OnInputLayoutChanged(EKeyboardInputLayout keyboard, EJoystickInputLayout joystick)
	{
		UpdateSprite(keyboard, joystick);
	}

	public void UpdateSprite()
	{
		var btnData = overrideAction ?
			EButtonsMap.GetData(overrideButtonName) :
			EButtonsMap.GetDataByAction(this.action, checkMenuActions, checkPlayActions);
		// A missing entry leaves the current sprite unchanged.
		if(btnData == null) return;
		
		UpdateSprite_Internal(btnData.GetDisplay());
	}

	void UpdateSprite_Internal(ButtonDisplayData bdd)
	{
		if(bdd == null) return;
		if(cachedRenderer != null)
			cachedRenderer.sprite = bdd.GetSprite();
		if(cachedImage != null)
			cachedImage.sprite = bdd.GetSprite();
	}

	/// <summary>
	/// This does the same lookup as UpdateSprite, but passes the layouts from the layout-changed
	/// event to GetSprite.
	/// </summary>
	public void UpdateSprite(EKeyboardInputLayout keyboard, EJoystickInputLayout joystick)
	{
		var btnData = overrideAction ?
			EButtonsMap.GetData(overrideButtonName) :
			EButtonsMap.GetDataByAction(this.action, checkMenuActions, checkPlayActions);
		if(btnData == null) return;
		
		UpdateSprite_Internal(btnData.GetDisplay(), keyboard, joystick);
	}

	void UpdateSprite_Internal(ButtonDisplayData bdd, EKeyboardInputLayout keyboard, EJoystickInputLayout joystick)
	{
		if(bdd == null) return;
		if(cachedRenderer != null)
			cachedRenderer.sprite = bdd.GetSprite(keyboard, joystick);
		if(cachedImage != null)
			cachedImage.sprite = bdd.GetSprite(keyboard, joystick);
	}

	public void Show()
	{
		if(cachedRenderer != null)
			cachedRenderer.enabled = true;
		if(cachedImage != null)
			cachedImage.enabled = true;

		// Show resets the fill to its default, so a partly filled prompt reappears full when
		// defaultFillValue is 1.
		SetFillAmount(defaultFillValue);
	}
	
	public void Hide()
	{
		if(cachedRenderer != null)
			cachedRenderer.enabled = false;
		if(cachedImage != null)
			cachedImage.enabled = false;
	}

	public void SetFillAmount(float fill)
	{
		if(cachedImage != null)
		{
			cachedImage.fillAmount = fill;
		}

		// Sprite materials without a _Fill property are left unchanged.
		if(cachedSpriteMaterial != null && cachedSpriteMaterial.HasProperty("_Fill"))
		{
			cachedSpriteMaterial.SetFloat("_Fill", fill);
		}
	}
}
