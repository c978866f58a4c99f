using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Map icon for one level: unlocked and highlight state, plus direction-based navigation to
/// neighbouring icons.
/// </summary>
public class LevelOnMap : MonoBehaviour
{
	/// <summary>
	/// Angular sector, in degrees, that selects the target. When max &lt; min the sector wraps past
	/// 0/360.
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
	/// The first icon set to NONE or Max is remembered until the level-end black fade clears it.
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
		// NONE and Max are always shown as unlocked and do not wait for the save data.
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
			// Unlock state is applied only once the save has loaded, so until then the icon keeps
			// its previous animator state.
			Singletons.saveGame.WaitUntilLoaded(delegate
			{
				ELevel lastUnlockedLevel;
				EDifficulty lastUnlockedDifficulty;
				int num2;
				float num3;
				Singletons.saveGame.currentProgressionSlot.GetProgression(out lastUnlockedLevel, out lastUnlockedDifficulty, out num2, out num3);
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

	private MapNavigationData[] GetNeighbors(MapNavigationData[] rawData, bool isSpeedRun)
	{
		if (rawData == null || parentMap == null)
		{
			return new MapNavigationData[0];
		}
		MapNavigationData[] array = new MapNavigationData[rawData.Length];
		for (int i = 0; i < array.Length; i++)
		{
			if (rawData[i] == null || rawData[i].target == null)
			{
				array[i] = null;
				continue;
			}
			if (rawData[i].target.level == ELevel.Max)
			{
				// Max is rewritten to NONE in the container's own data, so the change remains
				// after this call.
				rawData[i].target.level = ELevel.NONE;
			}
			// Targets at or past this level step forward along the story or speedrun order, and
			// earlier targets step back.
			LevelConfigData levelConfigData = ((!isSpeedRun) ? ((rawData[i].target.level >= level) ? ELevelsMap.GetNextStoryLevel(rawData[i].target.level) : ELevelsMap.GetPreviousStoryLevel(rawData[i].target.level)) : ((rawData[i].target.level >= level) ? ELevelsMap.GetNextSpeedRunLevel(rawData[i].target.level) : ELevelsMap.GetPreviousSpeedRunLevel(rawData[i].target.level)));
			if (levelConfigData == null)
			{
				array[i] = null;
				continue;
			}
			MapLevelContainerUI levelContainer = parentMap.GetLevel(levelConfigData.Level());
			if (levelContainer == null)
			{
				array[i] = null;
			}
			else
			{
				array[i] = new MapNavigationData(levelContainer);
			}
		}
		return array;
	}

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
		Vector2 v = base.transform.position.ToVector2();
		for (int i = 0; i < data.Length; i++)
		{
			if (data[i] == null || data[i].target == null || data[i].target.spawnedObject == null)
			{
				continue;
			}
			LevelOnMap obj = data[i].target.obj;
			if (!(obj == null))
			{
				LevelConfigData data2 = ELevelsMap.GetData(data[i].target.level);
				// Speedrun maps keep only speedrun-capable levels, and story maps drop levels that
				// exist only in speedrun mode.
				if (!(data2 == null) && (!isSpeedRun || data2.CanSpeedRun()) && (isSpeedRun || !data2.IsSpeedRunExclusive()))
				{
					Vector2 vector = data[i].GetDir(v);
					navMap.Add(new MapNavigationAngles(vector.PolarAngle(), obj, data[i].target.level));
				}
			}
		}
		if (tolerance.IsApproxOrLess(0f))
		{
			return;
		}
		// Each sector starts as angle ± tolerance and is then cut back to half the overlap with
		// neighbouring sectors, never going past its own angle. Neighbours at 80° and 100° with
		// tolerance 20 split at about 90°.
		for (int j = 0; j < navMap.Count; j++)
		{
			float num = navMap[j].angle - tolerance;
			float num2 = navMap[j].angle + tolerance;
			for (int k = 0; k < navMap.Count; k++)
			{
				if (j == k)
				{
					continue;
				}
				float num3 = navMap[k].angle - tolerance;
				float num4 = num3.ClampAngle();
				float num5 = navMap[k].angle + tolerance;
				float num6 = num5.ClampAngle();
				float num7 = num2.ClampAngle();
				if ((!num3.IsApproxOrMore(0f) && num2.IsApproxOrMore(360f)) || (num4 < num7 && navMap[k].angle > navMap[j].angle))
				{
					float num8 = (!num3.IsApproxOrMore(0f) && num2.IsApproxOrMore(360f)) ? (num2 - 360f - num3) : Mathf.Abs(num4 - num7);
					num2 = Mathf.Max(num2 - num8 / 2f, navMap[j].angle);
				}
				float num9 = num.ClampAngle();
				if ((!num.IsApproxOrMore(0f) && num5.IsApproxOrMore(360f)) || (num6 > num9 && navMap[k].angle < navMap[j].angle))
				{
					float num10 = (!num.IsApproxOrMore(0f) && num5.IsApproxOrMore(360f)) ? (num5 - 360f - num) : Mathf.Abs(num6 - num9);
					num = Mathf.Min(num + num10 / 2f, navMap[j].angle);
				}
			}
			navMap[j].min = num.ClampAngle();
			navMap[j].max = num2.ClampAngle();
		}
	}

	public LevelOnMap GetNext(Vector2 direction)
	{
		float polarAngle = direction.PolarAngle();
		// Returns the first sector that contains the direction, or null when none does.
		int num = navMap.FindIndex((MapNavigationAngles nav) => (!(nav.max < nav.min)) ? (polarAngle.IsApproxOrMore(nav.min) && polarAngle.IsApproxOrLess(nav.max)) : (polarAngle < nav.max || polarAngle > nav.min));
		return (num >= 0) ? navMap[num].target : null;
	}
}
