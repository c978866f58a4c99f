using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps a set of non-trigger BoxCollider2Ds on this object that cover the pieces still active,
/// merging overlapping piece bounds into one box each so the player stands on solid blocks rather
/// than on the pieces themselves.
/// </summary>
public class UnstableElevator : MonoBehaviour
{
	public enum EPieceSelectionMethod
	{
		TouchedPieceByPairs,
		RandomPairs,
		OrderedPairs
	}

	[Serializable]
	public class PiecesPair
	{
		public UnstableElevatorPiece[] pieces = new UnstableElevatorPiece[0];
	}

	/// <summary>
	/// Caches a piece's renderers and solid colliders plus the union of their bounds. Bounds are
	/// computed once at construction, so moving a piece afterwards leaves them stale until
	/// RefreshData runs.
	/// </summary>
	private class PieceData
	{
		public UnstableElevatorPiece piece { get; private set; }
		public List<Renderer> renderers { get; private set; }
		public List<Collider2D> colliders { get; private set; }

		// Precalculated bounds for renderers and colliders
		public LightFallRect bounds { get; private set; }

		public PieceData(UnstableElevatorPiece from)
		{
			piece = from;
			if (piece != null)
			{
				renderers = piece.GetComponentsInHierarchy<Renderer>();
				// Triggers are skipped so sensor volumes do not widen the solid area.
				colliders = piece.GetComponentsInHierarchy<Collider2D>((Collider2D col) => { return !col.isTrigger; });
			}

			RefreshData();
		}

		public void RefreshData()
		{
			// The first renderer or collider found seeds the rect and later ones grow it. With
			// none at all, bounds keeps its default value, which GetCombinedBounds filters out as
			// zero-size.
			bool initialized = false;
			for (int i = 0; i < renderers.Count; ++i)
			{
				if (initialized)
				{
					bounds.Encapsulate((LightFallRect)renderers[i].bounds, false);
				}
				else
				{
					bounds = new LightFallRect(renderers[i].bounds);
					initialized = true;
				}
			}
			for (int i = 0; i < colliders.Count; ++i)
			{
				if (initialized)
				{
					bounds.Encapsulate((LightFallRect)colliders[i].bounds, false);
				}
				else
				{
					bounds = new LightFallRect(colliders[i].bounds);
					initialized = true;
				}
			}
		}
	}

	/// <summary>
	/// One candidate box for the combined colliders. mergedBounds lists every index in its overlap
	/// group, including itself; it stays null for indices absorbed into another group.
	/// </summary>
	private class MergeData
	{
		public LightFallRect bounds;
		public HashSet<int> mergedBounds;

		public MergeData(LightFallRect rect)
		{
			bounds = rect;
			mergedBounds = null;
		}

		public void Encapsulate(LightFallRect other)
		{
			bounds.Encapsulate(other, false);
		}
	}

	/// <summary>
	/// Seconds to wait before rebuilding colliders, giving pieces time to initialize or start
	/// falling.
	/// </summary>
	private const float COLLIDERS_UPDATE_DELAY = 0.05f;

	public EPieceSelectionMethod fallingPieceSelection = EPieceSelectionMethod.OrderedPairs;

	/// <summary>
	/// Extra distance passed to Overlaps, so pieces this close still count as touching and end up
	/// in the same box.
	/// </summary>
	public float encapsulationTolerance = 0.5f;

	[SerializeField]
	private PiecesPair[] pairs = new PiecesPair[0];

	public CameraShakeParams shakeOnFallingPieces
		= new CameraShakeParams();

	private List<BoxCollider2D> current;
	private List<PieceData> data;

	private float initialBoundsY;
	private float initialTransformY;

	private TimerWrapper collidersTimer;
	private TimerWrapper resetTimer;

	private void Awake()
	{
		collidersTimer = new TimerWrapper();
		resetTimer = new TimerWrapper();
	}

	private void Start()
	{
		initialBoundsY = 0.0f;

		// Fetch all the relevant components
		data = new List<PieceData>();
		for (int i = 0, sizei = pairs.Length; i < sizei; ++i)
		{
			if (pairs[i] != null)
			{
				for (int j = 0, sizej = pairs[i].pieces.Length; j < sizej; ++j)
				{
					if (pairs[i].pieces[j] != null)
					{
						data.Add(new PieceData(pairs[i].pieces[j]));
						// This sums per-piece centers, and line 140 averages them. With no pieces
						// the division is 0/0 and gives NaN.
						initialBoundsY += data[data.Count - 1].bounds.yCenter;
					}
				}
			}
		}
		initialBoundsY /= data.Count;
		current = new List<BoxCollider2D>(data.Count);

		// We need to wait a little bit for all the pieces to initialize
		collidersTimer.StartAutoTimer(COLLIDERS_UPDATE_DELAY, UpdateColliders);

		// Store transform Y to then calculate the correct 2D collider position
		initialTransformY = transform.position.y;

		// Wait for falling events
		UnstableElevatorPiece.onShouldFall += SelectFallingPieces;

		// Listen to resets
		Singletons.noxState.onDeathTeleport += ResetOnDeath;
	}

	private void OnDestroy()
	{
		collidersTimer.SafeCancel();
		resetTimer.SafeCancel();
		shakeOnFallingPieces.Stop();

		UnstableElevatorPiece.onShouldFall -= SelectFallingPieces;

		Singletons.noxState.onDeathTeleport -= ResetOnDeath;
	}

	private void ResetOnDeath()
	{
		// Cancel falling
		collidersTimer.SafeCancel();
		shakeOnFallingPieces.Stop();

		// Wait for pieces to be active again before enabling colliders
		resetTimer.StartAutoTimer(0.1f, UpdateColliders);
	}

	private void UpdateColliders()
	{
		List<MergeData> mergedBounds = GetCombinedBounds();

		for (int i = 0, sizei = mergedBounds.Count; i < sizei; ++i)
		{
			if (i >= current.Count)
			{
				current.Add(gameObject.AddComponent<BoxCollider2D>());
				current[i].isTrigger = false;
			}

			current[i].enabled = true;
			// Offsets use the transform Y stored at Start, not the current one, so the boxes stay
			// where the pieces were measured even if this object moves vertically.
			current[i].offset = mergedBounds[i].bounds.center - new Vector2(transform.position.x, initialTransformY);
			current[i].size = mergedBounds[i].bounds.size;
		}
		// Surplus colliders are disabled rather than destroyed so later rebuilds can reuse them.
		for (int i = mergedBounds.Count, sizei = current.Count; i < sizei; ++i)
		{
			current[i].enabled = false;
		}
	}

	// This should be called after all the pieces are active
	private List<MergeData> GetCombinedBounds()
	{
		// Add all the active bounds to the list
		List<MergeData> allBounds = new List<MergeData>(data.Count);
		for (int i = 0, sizei = data.Count; i < sizei; ++i)
		{
			// Falling or deactivated pieces drop out here, which is how a fallen pair's collision
			// disappears.
			if (!data[i].piece.isActive)
				continue;

			if (data[i].bounds.IsNonZeroSize())
			{
				allBounds.Add(new MergeData(data[i].bounds));
			}
		}

		// Get all the bounds that overlap
		MultiMap<int, int> overlapsMap = new MultiMap<int, int>(allBounds.Count);
		// Builds a symmetric adjacency map so each overlapping pair is tested only once but can be
		// walked from either end.
		for (int i = 0, sizei = allBounds.Count; i < sizei; ++i)
		{
			overlapsMap.AddKey(i);
			for (int j = i + 1, sizej = allBounds.Count; j < sizej; ++j)
			{
				if (allBounds[i].bounds.Overlaps(allBounds[j].bounds, encapsulationTolerance))
				{
					overlapsMap.AddValue(i, j);
					// Add the other way around
					overlapsMap.AddValue(j, i);
				}
			}
		}

		// Merge recursively all wall pieces that overlap with the next
		HashSet<int> merged = new HashSet<int>();
		// Flood-fills connected components. The first unmerged index of each component becomes its
		// owner, and later members are skipped. Example: if 0 overlaps 1 and 1 overlaps 2, index 0
		// gets {0,1,2} and indices 1 and 2 keep null.
		for (int i = 0, sizei = allBounds.Count; i < sizei; ++i)
		{
			if (merged.Contains(i))
				continue;

			allBounds[i].mergedBounds = new HashSet<int>();
			MergeBoundsRecursively(i, overlapsMap, ref allBounds[i].mergedBounds);
			merged.UnionWith(allBounds[i].mergedBounds);
		}

		// Merge all bounds
		for (int i = 0, sizei = allBounds.Count; i < sizei; ++i)
		{
			if (allBounds[i].mergedBounds != null && allBounds[i].mergedBounds.Count > 0)
			{
				foreach (int mergeWith in allBounds[i].mergedBounds)
				{
					if (i == mergeWith)
						continue;

					// Merges each whole group into one axis-aligned box. That box can also cover
					// empty space between pieces that only touch diagonally.
					allBounds[i].Encapsulate(allBounds[mergeWith].bounds);
				}
			}
		}

		// Delete all merged bounds
		for (int i = allBounds.Count - 1; i >= 0; --i)
		{
			if (allBounds[i].mergedBounds == null || allBounds[i].mergedBounds.Count <= 0)
			   allBounds.RemoveAt(i);
		}

		return allBounds;
	}

	/// <summary>
	/// Depth-first recursion, so stack depth grows with the size of the group. The check for an
	/// index already visited is what stops cycles in the symmetric map.
	/// </summary>
	private void MergeBoundsRecursively(int currentBounds, MultiMap<int, int> overlapsMap, ref HashSet<int> merged)
	{
		// Ensure it is not in the merged list already
		if (merged.Contains(currentBounds))
			return;

		// Add to the merged bounds
		merged.Add(currentBounds);

		// Check all bounds that overlap with the current one
		List<int> overlaps = overlapsMap.GetValuesSafe(currentBounds);
		for (int i = 0, size = overlaps.Count; i < size; ++i)
		{
			MergeBoundsRecursively(overlaps[i], overlapsMap, ref merged);
		}
	}

	private void OnCollisionStay2D(Collision2D col)
	{
		// While colliders are waiting to be rebuilt, the boxes may still cover pieces that are
		// falling, so touches are ignored.
		if (collidersTimer.IsRunningSafe())
			return;

		if (!col.collider.CompareTag("Player"))
			return;

		LightFallRect playerRect = new LightFallRect(Singletons.noxController.cachedCollider.bounds);
		for (int i = 0, size = data.Count; i < size; ++i)
		{
			// Tell the pieces which of them are being touched by the player
			// at the moment.
			if (!data[i].piece.isActive
			    || data[i].bounds.IsZeroSize()
			    || !playerRect.OverlapsHorionztally(data[i].bounds, 0.001f))
			{
				data[i].piece.StopTouching();
				continue;
			}

			data[i].piece.StartTouching();
		}
	}

	private void OnCollisionExit2D(Collision2D col)
	{
		if (!col.collider.CompareTag("Player"))
			return;

		for (int i = 0, size = data.Count; i < size; ++i)
		{
			// Stop touching any piece when player leaves
			data[i].piece.StopTouching();
		}
	}

	/// <summary>
	/// Runs for every elevator whenever any piece's static onShouldFall fires, including pieces
	/// that belong to other elevators. An instigator that is not one of this elevator's pieces is
	/// ignored.
	/// </summary>
	public void SelectFallingPieces(UnstableElevatorPiece instigator)
	{
		if (instigator != null && !data.Exists((PieceData d) => d.piece == instigator))
			return;

		// Get all the active pairs
		PiecesPair pair;
		switch (fallingPieceSelection)
		{
		case EPieceSelectionMethod.TouchedPieceByPairs: { pair = GetActivePair(instigator); break; }
		case EPieceSelectionMethod.RandomPairs: { pair = GetRandomActivePair(); break; }
		case EPieceSelectionMethod.OrderedPairs:
		default: { pair = GetFirstActivePair(); break; }
		}

		if (pair != null)
		{
			for (int i = 0, size = pair.pieces.Length; i < size; ++i)
			{
				if (pair.pieces[i] != null)
				{
					pair.pieces[i].StartFalling();
				}
			}
		}

		// Start camera shake
		shakeOnFallingPieces.Start();

		// Also reset all other pieces that were touching
		for (int i = 0, size = data.Count; i < size; ++i)
		{
			data[i].piece.ResetOnFallingPieces();
		}

		// Create the colliders
		collidersTimer.StartAutoTimer(COLLIDERS_UPDATE_DELAY, UpdateColliders);
	}

	public int NumActivePairs()
	{
		int numActive = 0;
		for (int i = 0, size = pairs.Length; i < size; ++i)
		{
			if (NumActivePieces(pairs[i]) > 0)
				++numActive;
		}

		return numActive;
	}

	// Other methods for choosing the falling pieces
	public PiecesPair GetActivePair(UnstableElevatorPiece piece)
	{
		for (int i = 0, size = pairs.Length; i < size; ++i)
		{
			int active;
			if (PairContains(pairs[i], piece, out active) && active > 0)
				return pairs[i];
		}
		return null;
	}

	public PiecesPair GetRandomActivePair()
	{
		List<int> candidates = new List<int>(pairs.Length);
		for (int i = 0, size = pairs.Length; i < size; ++i)
		{
			if (NumActivePieces(pairs[i]) > 0)
				candidates.Add(i);
		}

		// Random.Range(int, int) excludes its maximum, so any candidate index can be chosen.
		if (candidates.Count < 1)
			return null;
		else if (candidates.Count == 1)
			return pairs[candidates[0]];
		else
			return pairs[candidates[UnityEngine.Random.Range(0, candidates.Count)]];
	}

	public PiecesPair GetFirstActivePair()
	{
		for (int i = 0, size = pairs.Length; i < size; ++i)
		{
			if (NumActivePieces(pairs[i]) > 0)
				return pairs[i];
		}
		return null;
	}

	public int NumActivePieces(PiecesPair pair)
	{
		if (pair == null) return 0;

		int numActive = 0;
		for (int i = 0, size = pair.pieces.Length; i < size; ++i)
		{
			if (pair.pieces[i] != null && pair.pieces[i].isActive)
				++numActive;
		}
		return numActive;
	}

	// Returns TRUE if it finds one of the pieces array, FALSE otherwise.
	// Sets active to the number of active pieces
	public bool PairContains(PiecesPair pair, UnstableElevatorPiece piece, out int active)
	{
		active = 0;
		if (pair == null) return false;

		bool matchFound = false;
		for (int i = 0, size = pair.pieces.Length; i < size; ++i)
		{
			if (pair.pieces[i] != null)
			{
				if (pair.pieces[i] == piece)
					matchFound = true;
				if (pair.pieces[i].isActive)
					++active;
			}
		}
		return matchFound;
	}

	/// <summary>
	/// Picks up to num distinct active pieces without repeats; it returns fewer when not enough
	/// pieces are active.
	/// </summary>
	public List<UnstableElevatorPiece> GetRandomActivePieces(PiecesPair pair, int num)
	{
		List<UnstableElevatorPiece> pieces = new List<UnstableElevatorPiece>(num);
		if (pair == null) return pieces;

		List<int> candidates = new List<int>(pair.pieces.Length);
		for (int i = 0, size = pair.pieces.Length; i < size; ++i)
		{
			if (pair.pieces[i] != null && pair.pieces[i].isActive)
				candidates.Add(i);
		}

		for (int i = 0; i < num && candidates.Count > 0; ++i)
		{
			int selected = UnityEngine.Random.Range(0, candidates.Count);
			pieces.Add(pair.pieces[candidates[selected]]);
			candidates.RemoveAt(selected);
		}

		return pieces;
	}
}
