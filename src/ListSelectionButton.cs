/*
 * A menu button in a list popup that carries an index id and shows its text through the Text
 * component found in its hierarchy during Awake.
 */
using UnityEngine;

public class ListSelectionButton : MenuButton
{
	public int id { get; set; }

	public string text
	{
		get
		{
			if (label != null)
			{
				return label.text;
			}
			return string.Empty;
		}
		set
		{
			if (label != null)
			{
				LocalizationUtils.LocalizeFont(ref label, value, "Font_UI-Text");
			}
		}
	}

	protected override void Awake()
	{
		base.Awake();
		label = this.GetComponentInHierarchy<UnityEngine.UI.Text>();
	}

	private UnityEngine.UI.Text label;
}
