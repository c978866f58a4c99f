/*
 * Shows the tutorial prompt that matches the input device in use, with one child object for the
 * keyboard and one for each of three controller families. Start subscribes to device-switch events
 * and picks the first prompt. Each switch re-runs UpdateAssets, which hides every prompt, chooses
 * one from the input mode, and shows it again only while the tutorial is active. Activate and
 * Deactivate switch both this object and the chosen prompt on or off, and subclasses override
 * UpdateAssets to read components from whichever prompt was chosen.
 */
using UnityEngine;

public class BaseInputTutorial : MonoBehaviour
{
	public GameObject tutoKeyboard;

	public GameObject tutoControllerSony;

	public GameObject tutoControllerMicrosoft;

	public GameObject tutoControllerNintendo;

	/// <summary>
	/// Start points this at the Microsoft prompt, so generic and unrecognised controllers show that
	/// prompt.
	/// </summary>
	GameObject tutoControllerGeneric;

	protected GameObject tutorialGameObject;

	protected bool isActive;

	public bool activateOnStart = true;

	protected virtual void Start()
	{
		tutoControllerGeneric = tutoControllerMicrosoft;
		Singletons.inputController.GetRawInputQuick().onUseController += this.OnInputUpdate;
		Singletons.inputController.GetRawInputQuick().onUseKeyboard += this.OnInputUpdate;
		// UpdateAssets has to run before Activate so that tutorialGameObject is already set when
		// Activate turns it on.
		UpdateAssets();
		if(activateOnStart)
			Activate();
	}
	
	protected virtual void OnDestroy()
	{
		Deactivate();
		Singletons.inputController.GetRawInputQuick().onUseController -= this.OnInputUpdate;
		Singletons.inputController.GetRawInputQuick().onUseKeyboard -= this.OnInputUpdate;
	}

	private void OnInputUpdate()
	{
		// Device changes while inactive pick the prompt too; UpdateAssets shows it only while
		// active, so Activate shows the current device's prompt.
		UpdateAssets();
	}

	protected virtual void UpdateAssets()
	{
		// Every prompt is hidden first, so after a device switch only the newly chosen one can be
		// visible. If the chosen slot is null, tutorialGameObject becomes null and no prompt is
		// shown.
		if(tutoKeyboard != null) tutoKeyboard.SetActive(false);
		if(tutoControllerSony != null) tutoControllerSony.SetActive(false);
		if(tutoControllerMicrosoft != null) tutoControllerMicrosoft.SetActive(false);
		if(tutoControllerNintendo != null) tutoControllerNintendo.SetActive(false);
		
		EInputMode inputMode = Singletons.inputController.GetInputModeQuick();
		if(inputMode != EInputMode.KeyboardMouse)
		{
			if(inputMode == EInputMode.MicrosoftController)
			{
				tutorialGameObject = tutoControllerMicrosoft;
			}
			else if(inputMode == EInputMode.SonyController)
			{
				tutorialGameObject = tutoControllerSony;
			}
			else if(inputMode == EInputMode.NintendoController)
			{
				tutorialGameObject = tutoControllerNintendo;
			}
			else if(inputMode == EInputMode.GenericController)
			{
				tutorialGameObject = tutoControllerGeneric;
			}
			else
			{
				tutorialGameObject = tutoControllerGeneric;
			}
		}
		else
		{
			tutorialGameObject = tutoKeyboard;
		}

		if(isActive)
			Activate();
	}

	public virtual void Activate()
	{
		isActive = true;

		gameObject.SetActive(true);
		if(tutorialGameObject != null)
			tutorialGameObject.SetActive(true);
	}

	public virtual void Deactivate()
	{
		isActive = false;

		gameObject.SetActive(false);
		if(tutorialGameObject != null)
			tutorialGameObject.SetActive(false);
	}
}
