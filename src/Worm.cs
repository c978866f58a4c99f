using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Moves a chain of bone objects along Bezier paths between holes, with a cooldown at each hole.
/// Bone 0 leads.
/// </summary>
public class Worm : MonoBehaviour
{
	[Serializable]
	public class WormHolePath
	{
		public WormHole hole0;
		public WormHole hole1;

		public BezierPath2D path;
		public bool overrideMovementAnim;
		public AnimationCurve movementAnim = new AnimationCurve(new Keyframe(0.0f, 0.0f), new Keyframe(1.5f, 1.0f));

		// Initialized in RefreshCachedData
		public WormHole pathStart { get; internal set; }
		public WormHole pathEnd { get; internal set; }

		public float length { get { return path.Length; } }

		// When this is invalid, it means it should be ignored
		internal bool isValid { get; set; }

		public bool IsFor(WormHole hole)
		{
			return hole0 == hole || hole1 == hole;
		}

		/// <summary>
		/// Decides by distance, so a path whose start node is equally close to both holes resolves
		/// to hole1.
		/// </summary>
		public bool IsBezierStart(WormHole hole)
		{
			return GetNearest(path.GetNodeAt(0).point.ToVector3()) == hole;
		}

		public WormHole GetNearest(Vector3 pos)
		{
			return LightfallUtilities.SqDistanceXY(pos, hole0.transform.position) < LightfallUtilities.SqDistanceXY(pos, hole1.transform.position) ?
				hole0 : hole1;
		}

		public WormHole GetOther(WormHole hole)
		{
			return hole == hole0 ? hole1 : hole0;
		}
	}

	public bool forceDifferentConsecutivePaths;

	private WormHole currentHole;
	private WormHolePath currentPath;
	private bool isCurrentPathReversed;

	private float currentPos;
	private float currentAnimTime;
	private float lastAnimValue;
	private float lastAnimSpeed;

	// Initialized on Awake
	private TimerWrapper movementTimer;

	[SerializeField]
	private GameObject[] bones = new GameObject[0];

	[SerializeField]
	private WormHole[] holes = new WormHole[0];

	public AnimationCurve movementAnim = new AnimationCurve(
		new Keyframe(0.0f, 0.0f),
		new Keyframe(0.4f, 0.4f),
		new Keyframe(0.5f, 0.5f),
		new Keyframe(1.0f, 1.0f),
		new Keyframe(1.25f, 1.5f)
	);
	public float cooldown = 2.0f;
	public float enterHoleDistance = 1.0f;

	public float distanceBetweenBones = 0.1f;

	/// <summary>
	/// The local axis each bone's sprite faces. Rotations turn this axis toward the travel
	/// direction.
	/// </summary>
	public Vector2 originalForward = Vector2.right;

	public bool useActivationRadius = true;
	public float activationRadius = 60.0f;

	[SerializeField]
	private List<WormHolePath> paths = new List<WormHolePath>();
	private bool hasPlayedEndAnim;

	public bool isActive { get; private set; }

	public bool isMoving { get; private set; }

	private void Awake()
	{
		movementTimer = new TimerWrapper();
	}

	private void Start()
	{
		// Deactivate all bones
		DeactivateBonesFromBitMask(~0);

		// A random starting hole can have no valid path; in that case MoveToRandomHole returns
		// early and the worm never moves.
		currentHole = SelectRandomHole();
		RefreshCachedData();

		movementTimer.StartAutoTimer(cooldown, MoveToRandomHole);

		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		movementTimer.SafeCancel();

		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
	}

	private WormHole SelectRandomHole()
	{
		if (holes.Length < 1) return null;
		if (holes.Length == 1) return holes[0];
		return holes[UnityEngine.Random.Range(0, holes.Length)];
	}

	/// <summary>
	/// Moves the end nodes and their handles onto the holes, so the curve keeps its shape but
	/// starts and ends exactly at the holes. Which hole counts as the start comes from whichever is
	/// nearer to node 0.
	/// </summary>
	internal void RefreshCachedData()
	{
		// Start all the nodes
		for (int i = paths.Count - 1; i >= 0; --i)
		{
			if (paths[i].hole0 == null
			    || paths[i].hole1 == null
			    || paths[i].path == null
			    || paths[i].path.isClosed
			    || paths[i].path.nodesCount < 2)
			{
				paths[i].isValid = false;
				continue;
			}

			// First set the points to their initial location in the scene
			paths[i].path.InvalidateCache();

			BezierNode2D nodeStart = paths[i].path.GetNodeAt(0);
			paths[i].pathStart = paths[i].GetNearest(nodeStart.point.ToVector3());
			Vector2 offsetStart = paths[i].pathStart.transform.position.ToVector2() - nodeStart.point;
			// Shifting the handles with the point stops the tangent from bending.
			if (!LightfallUtilities.IsApproxEqual(offsetStart, Vector2.zero))
			{
				nodeStart.localPoint += offsetStart;
				nodeStart.localHandle1 += offsetStart;
				nodeStart.localHandle2 += offsetStart;
			}

			BezierNode2D nodeEnd = paths[i].path.GetNodeAt(paths[i].path.nodesCount - 1);
			paths[i].pathEnd = paths[i].GetOther(paths[i].pathStart);
			Vector2 offsetEnd = paths[i].pathEnd.transform.position.ToVector2() - nodeEnd.point;
			if (!LightfallUtilities.IsApproxEqual(offsetEnd, Vector2.zero))
			{
				nodeEnd.localPoint += offsetEnd;
				nodeEnd.localHandle1 += offsetEnd;
				nodeEnd.localHandle2 += offsetEnd;
			}

			paths[i].isValid = true;
		}
	}

	public WormHolePath GetRandomPath(
		WormHole start,
		out bool isReversed,
		WormHolePath ignore = null)
	{
		if (start == null)
		{
			isReversed = false;
			return null;
		}

		List<int> candidates = new List<int>(paths.Count);
		for (int i = 0; i < paths.Count; ++i)
		{
			if (paths[i] != null && paths[i].isValid && paths[i].IsFor(start))
			{
				if (ignore == null || paths[i] != ignore)
				{
					candidates.Add(i);
				}
			}
		}

		if (candidates.Count < 1)
		{
			isReversed = false;
			return null;
		}
		else if (candidates.Count == 1)
		{
			// The path is stored as running from pathStart to pathEnd, so leaving from pathEnd
			// means traversing it backwards.
			isReversed = (start == paths[candidates[0]].pathEnd);
			return paths[candidates[0]];
		}
		else
		{
			WormHolePath path = paths[candidates[UnityEngine.Random.Range(0, candidates.Count)]];
			isReversed = (start == path.pathEnd);
			return path;
		}
	}

	public void MoveToRandomHole()
	{
		// Pick a random path with the current hole
		WormHolePath nextPath = GetRandomPath(
			currentHole,
			out isCurrentPathReversed,
			forceDifferentConsecutivePaths ? currentPath : null);

		if (nextPath == null)
			return;

		// Initialize for the movement
		isMoving = true;
		currentPath = nextPath;
		currentPos = 0.0f;
		currentAnimTime = 0.0f;
		lastAnimValue = 0.0f;
		lastAnimSpeed = 0.0f;
		hasPlayedEndAnim = false;

		// Start playing the hole animation
		currentHole.PlayExitHoleAnim();
	}

	void FixedUpdate()
	{
		CheckIfActive();
		if (!isActive)
			return;

		if (isMoving)
		{
			Move(Time.fixedDeltaTime);
		}
	}

	private void CheckIfActive()
	{
		isActive = !useActivationRadius || LightfallUtilities.SqDistanceXY(Singletons.camera2d.transform.position, transform.position) <= (activationRadius * activationRadius);
	}

	void Move(float deltaTime)
	{
		// Once the curve reaches 1, the worm keeps going at the last measured speed past the path
		// length. This lets the tail slide into the hole; bone positions are clamped to the path.
		if (LightfallUtilities.IsApproxOrMore(lastAnimValue, 1.0f))
		{
			currentPos += lastAnimSpeed * deltaTime;
		}
		else
		{
			// Update movement
			currentAnimTime += deltaTime;

			if (currentPath.overrideMovementAnim)
			{
				lastAnimValue = currentPath.movementAnim.Evaluate(currentAnimTime);
			}
			else
			{
				lastAnimValue = movementAnim.Evaluate(currentAnimTime);
			}

			// Got to end of animation?
			if (LightfallUtilities.IsApproxOrMore(lastAnimValue, 1.0f))
			{
				lastAnimValue = 1.0f;
				currentPos += lastAnimSpeed * deltaTime;
			}
			else
			{
				float lastPos = currentPos;
				currentPos = lastAnimValue * currentPath.length;
				// Speed from the last frame's step. For example, moving 0.2 units in a 0.02 s step
				// gives 10 units/s, and that speed carries on after the curve ends.
				lastAnimSpeed = (currentPos - lastPos) / deltaTime;
			}
		}

		// Calculate first place for head (if path is reversed, subtract starting sweep from length)
		float basePos = isCurrentPathReversed ? (currentPath.length - currentPos) : currentPos;

		// Set all bones accounting the distance and FINALLY rotate accordingly
		// If path is reversed, sweep in opposite direction
		float offsetWithReversal = isCurrentPathReversed ? -distanceBetweenBones : distanceBetweenBones;
		int boneIdx = 0;
		GameObject lastBone = null;
		for (int i = 0; i < bones.Length; ++i)
		{
			if (bones[i] != null)
			{
				float bonesZ = bones[i].transform.position.z;
				bones[i].transform.position = currentPath.path.GetPositionAtLength(
					Mathf.Clamp(basePos - (boneIdx * offsetWithReversal), 0.0f, currentPath.length)).ToVector3(bonesZ);

				// Rotate the worm bones.
				if (lastBone != null)
				{
					// We have a bone in front of this one, so rotate toward it
					Vector3 lookAt = lastBone.transform.position - bones[i].transform.position;
					lookAt.z = 0.0f;
					bones[i].transform.rotation = Quaternion.FromToRotation(originalForward.ToVector3(), lookAt);
				}
				else
				{
					// We are the head, look towards the next position
					float nextPos = basePos + offsetWithReversal;
					// Near the end, the head's facing is left unchanged when the point to look at
					// would lie past the path length.
					if (nextPos <= currentPath.length)
					{
						Vector3 nextBonePos = currentPath.path.GetPositionAtLength(nextPos).ToVector3();
						Vector3 lookAt = nextBonePos - bones[i].transform.position;
						lookAt.z = 0.0f;
						bones[i].transform.rotation = Quaternion.FromToRotation(originalForward.ToVector3(), lookAt);
					}
				}

				lastBone = bones[i];

				++boneIdx;
			}
		}

		// Are we starting to appear?
		if (currentPos <= (distanceBetweenBones * bones.Length))
		{
			// Check activations of bones due to spacing
			boneIdx = 0;
			for (int i = 0; i < bones.Length; ++i)
			{
				if (bones[i] != null)
				{
					// If the length is less than the expected then we can activate that bone
					if (currentPos >= distanceBetweenBones * boneIdx)
					{
						ActivateBoneUnchecked(i);
					}
					else
					{
						break;
					}
					++boneIdx;
				}
			}
		}
		// Or are we nearly there?
		else if (currentPos >= (currentPath.length - enterHoleDistance))
		{
			if (!hasPlayedEndAnim)
			{
				currentPath.GetOther(currentHole).PlayEnterHoleAnim();
				hasPlayedEndAnim = true;
			}

			// Check activations of bones due to reversed spacing
			boneIdx = 0;
			int lastActiveBone = -1;
			for (int i = 0; i < bones.Length; ++i)
			{
				if (bones[i] != null)
				{
					// If the length is greater than the expected then we can de-activate that bone
					if (currentPos >= currentPath.length + (distanceBetweenBones * boneIdx))
					{
						DeactivateBoneUnchecked(i);
					}

					// Remember the last valid bone
					if (i > lastActiveBone)
						lastActiveBone = i;
					++boneIdx;
				}
			}

			// Has the last bone been deactivated?
			if (lastActiveBone >= 0 && !IsBoneActiveUnchecked(lastActiveBone))
			{
				// End movement
				isMoving = false;

				// Next time we move we should start from where we arrived
				currentHole = currentPath.GetOther(currentHole);

				// Restart the cooldown timer
				movementTimer.StartAutoTimer(cooldown, MoveToRandomHole);
			}
		}
	}

	#region Bones

	private bool IsBoneActiveUnchecked(int index)
	{
		return bones[index].activeSelf;
	}

	private void ActivateBoneUnchecked(int index)
	{
		bones[index].SetActive(true);
	}

	/// <summary>
	/// Bit i of the mask selects bone i. Only the first 32 bones can be addressed, and ~0 selects
	/// all of them.
	/// </summary>
	private void DeactivateBonesFromBitMask(int indices)
	{
		for (int i = 0; i < 32; ++i)
		{
			if ((indices & 1) == 1 && i < bones.Length && bones[i] != null)
			{
				DeactivateBoneUnchecked(i);
			}
			indices >>= 1;
		}
	}

	private void DeactivateBoneUnchecked(int index)
	{
		bones[index].SetActive(false);
	}

	#endregion
}
