/*
 * Makes a row of charge indicators trail an anchor with some vertical lag and turns them on and
 * off to match the character's charge count. Awake detaches the object so that it can move on its
 * own. Start reads the maximum count and subscribes to the show, hide, unlock and charge-change
 * events, and OnDestroy removes each of them. Indicators turn on from index 0 upward and off from
 * the top down. previousChargesCount keeps the last count so that the right number can be shown
 * again when the character reappears.
 */
using DG.Tweening;
using UnityEngine;

public class NoxChargesBelt : MonoBehaviour
{
	public Transform anchor;

	public Animator[] charges;

	public float maxDistance = 0.5f;

	public float moveRatio = 0.7f;

	private int maxChargesCount;

	private int previousChargesCount;

	private const float MIN_MOVE = 0.01f;

	private int IS_SHOWN_HASH = Animator.StringToHash("isShown");

	private void Awake()
	{
		// Once unparented, the belt no longer moves with its parent, so FixedUpdate's smoothing is
		// the only thing that moves it.
		base.transform.parent = null;
	}

	private void Start()
	{
		maxChargesCount = Singletons.noxBlox.blox.chargeCount;
		previousChargesCount = maxChargesCount;
		Singletons.noxAnim.onShown += OnNoxShown;
		Singletons.noxAnim.onHidden += OnNoxHidden;
		Singletons.noxBlox.blox.onChargesCountChanged += OnChargeChange;
		NoxBlox.onSomethingUnlocked += OnBloxUnlockedSomething;
	}

	private void OnDestroy()
	{
		Singletons.noxAnim.onShown -= OnNoxShown;
		Singletons.noxAnim.onHidden -= OnNoxHidden;
		Singletons.noxBlox.blox.onChargesCountChanged -= OnChargeChange;
		NoxBlox.onSomethingUnlocked -= OnBloxUnlockedSomething;
	}

	private void FixedUpdate()
	{
		Vector2 targetPosition = default(Vector2);
		Vector2 anchorPosition = (Vector2)anchor.position;
		targetPosition.x = anchorPosition.x;
		// Positive when the belt sits below the anchor.
		float verticalOffset = anchorPosition.y - base.transform.position.y;
		if (Mathf.Abs(verticalOffset) < MIN_MOVE)
		{
			targetPosition.y = anchorPosition.y;
		}
		else if (Mathf.Abs(verticalOffset) > maxDistance)
		{
			// Clamps the lag just past maxDistance on the side the belt already sits: belt 0.8
			// below gives offset 0.8 and target anchor.y − 0.5.
			targetPosition.y = anchorPosition.y + (maxDistance + Mathf.Epsilon) * (0f - Mathf.Sign(verticalOffset));
		}
		else
		{
			// Keeps 70% of the gap each step: belt 0.2 below gives target anchor.y − 0.14.
			targetPosition.y = anchorPosition.y + moveRatio * (0f - verticalOffset);
		}
		base.transform.position = (Vector3)targetPosition;
	}

	private void OnNoxHidden()
	{
		Hide(0);
	}

	private void OnNoxShown()
	{
		// The belt comes back only once some feature is unlocked, so it stays hidden before then.
		if (Singletons.noxBlox.IsAnyBloxFeatureUnlocked())
		{
			Show(previousChargesCount);
		}
	}

	private void OnBloxUnlockedSomething()
	{
		Show(maxChargesCount);
	}

	private void OnChargeChange(int chargesCount)
	{
		// Repeated reports of the same count do nothing.
		if (chargesCount != previousChargesCount)
		{
			if (chargesCount > previousChargesCount)
			{
				Show(chargesCount);
			}
			else
			{
				Hide(chargesCount);
			}
			previousChargesCount = chargesCount;
		}
	}

	private void Show(int chargesCount)
	{
		for (int i = 0; i < chargesCount; i++)
		{
			charges[i].SetBool(IS_SHOWN_HASH, true);
		}
	}

	/// <summary>
	/// Hides from the last index downward, clearing indicators from index chargesCount upward; with 5
	/// indicators and 3 charges, indices 4 and 3 go off.
	/// </summary>
	private void Hide(int chargesCount)
	{
		for (int i = charges.Length - 1; i >= chargesCount; i--)
		{
			charges[i].SetBool(IS_SHOWN_HASH, false);
		}
	}
}
