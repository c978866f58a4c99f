/*
 * Drives one parameter row of the cheat menu. Initialize picks one of four editor widgets by the
 * parameter's type (bool, int, float or string), shows only that widget and seeds it with a
 * default value. The owning menu then links the shown widget into menu navigation through
 * SetupInputDirections. It reads the entered value back through GetValue when the cheat runs.
 * Which widget counts as active is decided by its gameObject.activeSelf, so the show and hide
 * steps in Initialize determine what GetActiveUI and GetValue return.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Reflection;

public class CheatParameterUI : MonoBehaviour
{
	#region 

	#region UI References
	////////////////////////////////////////////////////////////////////////////////////
	// This section contains references to UI elements in the prefab
	////////////////////////////////////////////////////////////////////////////////////
	public Text paramName;
	public MenuToggle boolToggle;
	public MenuSlider intSlider;
	public MenuFloatSlider floatSlider;
	public MenuTextField textField;
	#endregion

	#region Public Functions
	public void Initialize(TelmeTra.CheatMenu parent, ParameterInfo paramInfo, TelmeTra.CheatAttribute cheat)
	{
		// Missing input hides the whole slot instead of leaving a previous cheat's row visible.
		if((parent == null) || (paramInfo == null) || (cheat == null))
		{
			this.Deactivate();
			return;
		}
		this.parent = parent;
		this.gameObject.SetActive(true);
		// Optional parameters use their declared default; the others ask the cheat attribute for a
		// default for that type. A null result leaves the widget's current value untouched.
		object defaultValue = (paramInfo.IsOptional) ? paramInfo.RawDefaultValue : cheat.GetDefaultParamValue(paramInfo.ParameterType);
		if(this.paramName != null)
		{
			this.paramName.text = paramInfo.Name;
			this.paramName.gameObject.SetActive(true);
		}
		// A branch is taken only if the widget for that type is assigned; if no branch matches,
		// the widgets' visibility is left as it was.
		if((paramInfo.ParameterType == typeof(bool)) && (this.boolToggle != null))
		{
			this.boolToggle.gameObject.SetActive(true);
			if(this.intSlider != null)
			{
				this.intSlider.gameObject.SetActive(false);
			}
			if(this.floatSlider != null)
			{
				this.floatSlider.gameObject.SetActive(false);
			}
			if(this.textField != null)
			{
				this.textField.gameObject.SetActive(false);
			}

			if(defaultValue != null)
			{
				bool isTrue = (bool)(defaultValue);
				if(isTrue)
				{
					this.boolToggle.Select();
				}
				else
				{
					this.boolToggle.Deselect();
				}
			}
		}
		else if((paramInfo.ParameterType == typeof(int)) && (this.intSlider != null))
		{
			if(this.boolToggle != null)
			{
				this.boolToggle.gameObject.SetActive(false);
			}
			this.intSlider.gameObject.SetActive(true);
			if(this.floatSlider != null)
			{
				this.floatSlider.gameObject.SetActive(false);
			}
			if(this.textField != null)
			{
				this.textField.gameObject.SetActive(false);
			}
			// The int slider's range comes from the cheat attribute, so every int parameter of one
			// cheat shares the same bounds.
			this.intSlider.values.min = cheat.minIntValue;
			this.intSlider.values.max = cheat.maxIntValue;
			if(defaultValue != null)
			{
				int defaultVal = (int)(defaultValue);
				this.intSlider.SetValue(defaultVal);
			}
		}
		else if((paramInfo.ParameterType == typeof(float)) && (this.floatSlider != null))
		{
			if(this.boolToggle != null)
			{
				this.boolToggle.gameObject.SetActive(false);
			}
			if(this.intSlider != null)
			{
				this.intSlider.gameObject.SetActive(false);
			}
			this.floatSlider.gameObject.SetActive(true);
			if(this.textField != null)
			{
				this.textField.gameObject.SetActive(false);
			}
			this.floatSlider.values.min = cheat.minFloatValue;
			this.floatSlider.values.max = cheat.maxFloatValue;
			// An increment within 0.001 of zero falls back to a twentieth of the range, e.g. min 0
			// and max 1 give steps of 0.05, and min 60 and max 1000 give 47.
			if(LightfallUtilities.IsApproxEqual(cheat.floatIncrementSize, 0.0f, 0.001f))
			{
				this.floatSlider.incrementSize = (cheat.maxFloatValue - cheat.minFloatValue) / 20.0f;
			}
			else
			{
				this.floatSlider.incrementSize = cheat.floatIncrementSize;
			}
			if(defaultValue != null)
			{
				float defaultVal = (float)(defaultValue);
				this.floatSlider.SetValue(defaultVal);
			}
		}
		else if((paramInfo.ParameterType == typeof(string)) && (this.textField != null))
		{
			if(this.boolToggle != null)
			{
				this.boolToggle.gameObject.SetActive(false);
			}
			if(this.intSlider != null)
			{
				this.intSlider.gameObject.SetActive(false);
			}
			if(this.floatSlider != null)
			{
				this.floatSlider.gameObject.SetActive(false);
			}
			this.textField.gameObject.SetActive(true);
			if(defaultValue != null)
			{
				string defaultVal = (string)(defaultValue);
				this.textField.SetValue(defaultVal);
			}
		}
	}

	public void SetupInputDirections(MenuButton up, MenuButton down)
	{
		// Each neighbour becomes an InputDirection only when it exists, so a row at either end
		// gets one direction or none.
		InputDirection uInput = (up != null) ? new InputDirection(EInputDirection.Up, up) : null;
		InputDirection dInput = (down != null) ? new InputDirection(EInputDirection.Down, down) : null;

		// Directions are attached only to the widget currently shown; the hidden widgets keep
		// whatever directions they had.
		MenuButton active = this.GetActiveUI();
		if(uInput != null)
		{
			// When both neighbours exist the array holds up then down.
			active.directions = (down != null) ? new InputDirection[] {
				uInput,
				dInput
			} : new InputDirection[] {
				uInput
			};
		}
		else if(dInput != null)
		{
			active.directions = new InputDirection[] {
				dInput
			};
		}
		else
		{
			// An empty array means no vertical navigation leaves this widget.
			active.directions = new InputDirection[0];
		}
	}

	public void Deactivate()
	{
		// Clearing parent marks the slot as unused until the next Initialize.
		this.parent = null;
		if(this.paramName != null)
		{
			this.paramName.gameObject.SetActive(false);
		}
		this.gameObject.SetActive(false);
	}

	/// <summary>
	/// The menu that last initialized this row; null after Deactivate.
	/// </summary>
	public TelmeTra.CheatMenu parent { get; private set; }

	/// <summary>
	/// Checks widgets in a fixed order (toggle, int slider, float slider, text field) and returns
	/// the first whose object is active, or null when none is.
	/// </summary>
	public MenuButton GetActiveUI()
	{
		if((this.boolToggle != null) && this.boolToggle.gameObject.activeSelf)
		{
			return this.boolToggle;
		}
		if((this.intSlider != null) && this.intSlider.gameObject.activeSelf)
		{
			return this.intSlider;
		}
		if((this.floatSlider != null) && this.floatSlider.gameObject.activeSelf)
		{
			return this.floatSlider;
		}
		if((this.textField != null) && this.textField.gameObject.activeSelf)
		{
			return this.textField;
		}
		return null;
	}

	/// <summary>
	/// Returns the boxed value of the visible widget, so its type matches the parameter type that
	/// Initialize matched; the order of checks matches GetActiveUI.
	/// </summary>
	public object GetValue()
	{
		if((this.boolToggle != null) && this.boolToggle.gameObject.activeSelf)
		{
			return this.boolToggle.isSelected;
		}
		if((this.intSlider != null) && this.intSlider.gameObject.activeSelf)
		{
			return this.intSlider.GetValue();
		}
		if((this.floatSlider != null) && this.floatSlider.gameObject.activeSelf)
		{
			return this.floatSlider.GetValue();
		}
		if((this.textField != null) && this.textField.gameObject.activeSelf)
		{
			return this.textField.GetValue();
		}
		return null;
	}

	/// <summary>
	/// Picks the widget by the requested type regardless of whether it is shown, so it can read a
	/// hidden widget's stale value.
	/// </summary>
	public object GetValue(Type t)
	{
		if((t == typeof(bool)) && (this.boolToggle != null))
		{
			return this.boolToggle.isSelected;
		}
		if((t == typeof(int)) && (this.intSlider != null))
		{
			return this.intSlider.GetValue();
		}
		if((t == typeof(float)) && (this.floatSlider != null))
		{
			return this.floatSlider.GetValue();
		}
		if((t == typeof(string)) && (this.textField != null))
		{
			return this.textField.GetValue();
		}
		return null;
	}

	#endregion

	#endregion
}
