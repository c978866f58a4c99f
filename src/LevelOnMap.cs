/*
 * Shows one level as an icon on the map menu: its map sprite, plus animator bools for highlight
 * and unlock state. It also builds a table of directions to neighboring level icons.
 * InitFromContainer sets the level, resolves each raw neighbor to the next or previous story or
 * speed-run level, and turns those into angular sectors around this icon. GetNext then picks the
 * neighbor whose sector contains an input direction. Unlock state is read from the save only once
 * the save has loaded, so it can arrive after the call returns.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LevelOnMap : MonoBehaviour
{
	/// <summary>
	/// One navigation entry. angle is the polar angle from this icon to target, and min/max bound
	/// the input angles that select it. Both bounds start at angle, so with no tolerance the sector
	/// is a single direction.
	/// </summary>
	public class MapNavigationAngles
	{
		public float min;

		public float max;

		internal float angle;

		internal LevelOnMap target;

		internal ELevel level;

		public MapNavigationAngles(float ang, LevelOnMap target, ELevel targetLevel)
		{
			angle = ang;
			min = ang;
			max = ang;
			this.target = target;
			level = targetLevel;
		}
	}

	private const string HIGHLIGHT_ANIM_PARAM = "IsHighlighted";

	private const string UNLOCKED_ANIM_PARAM = "IsUnlocked";

	/// <summary>
	/// Held by the first icon refreshed with NONE or Max and cleared when the level manager's
	/// black-fade level end fires. While it is set, later full-run icons do not subscribe again.
	/// </summary>
	private static LevelOnMap s_FullRunInstance;

	[Header("Map Level")]
	public Image icon;

	private List<MapNavigationAngles> navMap;

	[Header("Auto Activation")]
	public bool setOnStart = true;

	public ELevel levelOnStart = ELevel.A1L01;

	public MapMainMenuPanel parentMap { get; private set; }

	public Animator anim { get; private set; }

	public bool isHighlighted { get; private set; }

	public bool isUnlocked { get; private set; }

	public ELevel level { get; private set; }

	private void Awake()
	{
		anim = this.GetComponentInHierarchy<Animator>();
		parentMap = this.GetParent<MapMainMenuPanel>();
		// NONE until Start or InitFromContainer assigns a level.
		level = ELevel.NONE;
	}

	private void Start()
	{
		if (setOnStart)
		{
			RefreshMapIconForLevel(levelOnStart);
		}
	}

	private void OnDestroy()
	{
		// Runs whether or not this instance subscribed; removing a handler that was never added
		// leaves the delegate unchanged.
		Singletons.levelManager.onLevelEnd_BlackFade -= OnLevelUnloaded;
	}

	private void OnLevelUnloaded()
	{
		s_FullRunInstance = null;
	}

	public void Highlight()
	{
		SetHighlight(true);
	}

	public void StopHighlight()
	{
		SetHighlight(false);
	}

	public void SetHighlight(bool enable)
	{
		if (anim != null)
		{
			anim.SetBool("IsHighlighted", enable);
		}
		isHighlighted = enable;
	}

	public void RefreshMapIconForLevel(ELevel level)
	{
		this.level = level;
		// NONE and Max are always shown as unlocked and skip the save lookup.
		if (this.level == ELevel.NONE || this.level == ELevel.Max)
		{
			isUnlocked = true;
			if (s_FullRunInstance == null)
			{
				s_FullRunInstance = this;
				Singletons.levelManager.onLevelEnd_BlackFade += OnLevelUnloaded;
			}
			if (anim != null)
			{
				anim.SetBool("IsUnlocked", isUnlocked);
			}
		}
		else
		{
			// Unlock compares enum values, so it depends on ELevel declaration order: a level
			// counts as unlocked when it is at or before the progression slot's last unlocked
			// level. The sprite below is set at once, without waiting for this callback.
			Singletons.saveGame.WaitUntilLoaded(delegate
			{
				ELevel lastUnlockedLevel;
				EDifficulty lastUnlockedDifficulty;
				int lastUnlockedCheckpoint;
				float lastUnlockedPlayTime;
				Singletons.saveGame.currentProgressionSlot.GetProgression(out lastUnlockedLevel, out lastUnlockedDifficulty, out lastUnlockedCheckpoint, out lastUnlockedPlayTime);
				isUnlocked = this.level <= lastUnlockedLevel;
				if (anim != null)
				{
					anim.SetBool("IsUnlocked", isUnlocked);
				}
			});
		}
		if (icon != null)
		{
			LevelConfigData data = ELevelsMap.GetData(level);
			if (data != null)
			{
				icon.sprite = data.LevelIconOnMap();
			}
		}
	}

	public void InitFromContainer(MapLevelContainerUI container, float angleToleranceForNavigation, bool isSpeedRun)
	{
		if (!(container == null))
		{
			RefreshMapIconForLevel(container.level);
			MapNavigationData[] neighbors = GetNeighbors(container.navData, isSpeedRun);
			BuildNavigationMap(neighbors, angleToleranceForNavigation, isSpeedRun);
		}
	}

	/// <summary>
	/// Returns an array with the same indexes as rawData, holding null wherever an entry, its
	/// target, the follow-up level or its container can't be found. A target at or after this level
	/// is replaced by the level that follows it, and one before is replaced by the level that
	/// precedes it, using story or speed-run order.
	/// </summary>
	private MapNavigationData[] GetNeighbors(MapNavigationData[] rawData, bool isSpeedRun)
	{
		if (rawData == null || parentMap == null)
		{
			return new MapNavigationData[0];
		}
		MapNavigationData[] neighbors = new MapNavigationData[rawData.Length];
		for (int i = 0; i < neighbors.Length; i++)
		{
			if (rawData[i] == null || rawData[i].target == null)
			{
				neighbors[i] = null;
				continue;
			}
			if (rawData[i].target.level == ELevel.Max)
			{
				// This writes into the target container itself, so the change persists for later
				// calls.
				rawData[i].target.level = ELevel.NONE;
			}
			LevelConfigData levelConfigData = ((!isSpeedRun) ? ((rawData[i].target.level >= level) ? ELevelsMap.GetNextStoryLevel(rawData[i].target.level) : ELevelsMap.GetPreviousStoryLevel(rawData[i].target.level)) : ((rawData[i].target.level >= level) ? ELevelsMap.GetNextSpeedRunLevel(rawData[i].target.level) : ELevelsMap.GetPreviousSpeedRunLevel(rawData[i].target.level)));
			if (levelConfigData == null)
			{
				neighbors[i] = null;
				continue;
			}
			MapLevelContainerUI levelContainer = parentMap.GetLevel(levelConfigData.Level());
			if (levelContainer == null)
			{
				neighbors[i] = null;
			}
			else
			{
				neighbors[i] = new MapNavigationData(levelContainer);
			}
		}
		return neighbors;
	}

	/// <summary>
	/// In speed-run mode only levels that allow speed runs are kept; otherwise speed-run-exclusive
	/// levels are dropped. Each kept sector starts as angle ± tolerance. Wherever it overlaps
	/// another sector it is pulled back by half the overlap, but never past its own angle.
	/// </summary>
	private void BuildNavigationMap(MapNavigationData[] data, float tolerance, bool isSpeedRun)
	{
		if (data == null || data.Length < 1)
		{
			navMap = new List<MapNavigationAngles>();
			return;
		}
		if (navMap == null)
		{
			navMap = new List<MapNavigationAngles>();
		}
		else
		{
			navMap.Clear();
		}
		Vector2 ownPosition = base.transform.position.ToVector2();
		for (int i = 0; i < data.Length; i++)
		{
			if (data[i] == null || data[i].target == null || data[i].target.spawnedObject == null)
			{
				continue;
			}
			LevelOnMap targetIcon = data[i].target.obj;
			if (!(targetIcon == null))
			{
				LevelConfigData targetConfig = ELevelsMap.GetData(data[i].target.level);
				if (!(targetConfig == null) && (!isSpeedRun || targetConfig.CanSpeedRun()) && (isSpeedRun || !targetConfig.IsSpeedRunExclusive()))
				{
					Vector2 direction = data[i].GetDir(ownPosition);
					navMap.Add(new MapNavigationAngles(direction.PolarAngle(), targetIcon, data[i].target.level));
				}
			}
		}
		// With zero or negative tolerance, min and max stay equal to angle, so only near-exact
		// directions match in GetNext.
		if (tolerance.IsApproxOrLess(0f))
		{
			return;
		}
		for (int j = 0; j < navMap.Count; j++)
		{
			float sectorMin = navMap[j].angle - tolerance;
			float sectorMax = navMap[j].angle + tolerance;
			for (int k = 0; k < navMap.Count; k++)
			{
				if (j == k)
				{
					continue;
				}
				float otherMin = navMap[k].angle - tolerance;
				float otherMinClamped = otherMin.ClampAngle();
				float otherMax = navMap[k].angle + tolerance;
				float otherMaxClamped = otherMax.ClampAngle();
				float sectorMaxClamped = sectorMax.ClampAngle();
				// Example with angles 80 and 100 and tolerance 30: for 80, sectorMax 110 overlaps
				// the other's min of 70 by 40, so it becomes 90; for 100, sectorMin 70 likewise
				// becomes 90, and the sectors meet at 90. The first condition handles the 0/360
				// seam: for 350 against 10, sectorMax 380 overlaps -20 by 380-360+20 = 40, so it
				// shrinks to 360.
				if ((!otherMin.IsApproxOrMore(0f) && sectorMax.IsApproxOrMore(360f)) || (otherMinClamped < sectorMaxClamped && navMap[k].angle > navMap[j].angle))
				{
					float maxOverlap = (!otherMin.IsApproxOrMore(0f) && sectorMax.IsApproxOrMore(360f)) ? (sectorMax - 360f - otherMin) : Mathf.Abs(otherMinClamped - sectorMaxClamped);
					sectorMax = Mathf.Max(sectorMax - maxOverlap / 2f, navMap[j].angle);
				}
				float sectorMinClamped = sectorMin.ClampAngle();
				if ((!sectorMin.IsApproxOrMore(0f) && otherMax.IsApproxOrMore(360f)) || (otherMaxClamped > sectorMinClamped && navMap[k].angle < navMap[j].angle))
				{
					float minOverlap = (!sectorMin.IsApproxOrMore(0f) && otherMax.IsApproxOrMore(360f)) ? (otherMax - 360f - sectorMin) : Mathf.Abs(otherMaxClamped - sectorMinClamped);
					sectorMin = Mathf.Min(sectorMin + minOverlap / 2f, navMap[j].angle);
				}
			}
			// When clamping leaves max below min, GetNext reads the sector as wrapping through 0.
			navMap[j].min = sectorMin.ClampAngle();
			navMap[j].max = sectorMax.ClampAngle();
		}
	}

	public LevelOnMap GetNext(Vector2 direction)
	{
		float polarAngle = direction.PolarAngle();
		// navMap is built only by InitFromContainer, which must run first. The first matching
		// sector wins; if no sector contains the angle, the result is null.
		int sectorIndex = navMap.FindIndex((MapNavigationAngles nav) => (!(nav.max < nav.min)) ? (polarAngle.IsApproxOrMore(nav.min) && polarAngle.IsApproxOrLess(nav.max)) : (polarAngle < nav.max || polarAngle > nav.min));
		return (sectorIndex >= 0) ? navMap[sectorIndex].target : null;
	}
}
