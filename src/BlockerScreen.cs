/*
 * A menu that makes its image fully transparent black when it starts.
 */
using UnityEngine;

public class BlockerScreen : AbstractMenu
{
	public UnityEngine.UI.Image blockerImage;
	protected override void Start()
	{
		base.Start();
		blockerImage.color = new Color(0f, 0f, 0f, 0f);
	}
}
