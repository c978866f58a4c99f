/*
 * Alternates between two footstep light effects, each with its own colour set and animator
 * trigger.
 */
using UnityEngine;

public class NoxFootstepLightFX : MonoBehaviour
{
	private const string PLAY_FX_0_ANIM_TRIGGER = "Fx0";

	private const string PLAY_FX_1_ANIM_TRIGGERR = "Fx1";

	private int num;

	public Animator cachedAnimator { get; private set; }

	public Color defaultColor0 = Color.yellow;

	public Color defaultColor1 = Color.magenta;

	public SpriteRenderer[] colorableSprites0 = new SpriteRenderer[0];

	public SpriteRenderer[] colorableSprites1 = new SpriteRenderer[0];

	private void Awake()
	{
		num = 1;
		cachedAnimator = this.GetComponentInHierarchy<Animator>();
	}

	public void Play()
	{
		// (num + 1) % 2 is the value Play_Internal is about to give num, so the colour, the
		// sprites and the trigger all fall on the same effect: num starts at 1, so the first call
		// uses set 0 and "Fx0".
		Play((num + 1) % 2 == 0 ? defaultColor0 : defaultColor1);
	}

	public void Play(Color color)
	{
		SpriteRenderer[] sprites = ((num + 1) % 2 == 0) ? colorableSprites0 : colorableSprites1;
		for (int i = 0; i < sprites.Length; i++)
		{
			// Keeps each sprite's own alpha and replaces only its RGB.
			color.a = sprites[i].color.a;
			sprites[i].color = color;
		}
		Play_Internal();
	}

	public void PlayWithoutChangingColor()
	{
		Play_Internal();
	}

	private void Play_Internal()
	{
		num = (num + 1) % 2;
		cachedAnimator.SetTrigger((num == 0) ? "Fx0" : "Fx1");
	}
}
