/*
 * Fills a level info panel with collectible counts, a preview, the best time, and the localized
 * level name and description. The two public refresh methods differ only in how collectibles are
 * counted: for the level alone, or for one save slot. Both then share RefreshCommon_Internal for
 * everything else. SetSpeedRunMode swaps the description for the best-time widget.
 */
using UnityEngine;
using UnityEngine.UI;

public class LevelInfoUI : MonoBehaviour
{
	public LevelPreviewUI levelPreview;

	public Text levelName;

	public Text levelDesc;

	public CollectibleUI orbCollectibles;

	public CollectibleUI kamloopsCollectibles;

	public SpeedRunBestTimeUI time;

	/// <summary>
	/// The description and the best-time widget are always set to opposite visibility, so only one
	/// shows at a time.
	/// </summary>
	public void SetSpeedRunMode(bool isSpeedRun)
	{
		if (levelDesc != null)
		{
			levelDesc.gameObject.SetActive(!isSpeedRun);
		}
		time.gameObject.SetActive(isSpeedRun);
	}

	public void RefreshInfoForLevel(ELevel level, EDifficulty difficulty, bool isAnyPct)
	{
		if (orbCollectibles != null)
		{
			orbCollectibles.RefreshCollectiblesForLevel(ECollectibleType.Lore, level);
		}
		if (kamloopsCollectibles != null)
		{
			kamloopsCollectibles.RefreshCollectiblesForLevel(ECollectibleType.SimplePickUp, level);
		}
		RefreshCommon_Internal(level, difficulty, isAnyPct);
	}

	/// <summary>
	/// Collectible counts come from the given save slot instead of the level-only overloads; the
	/// rest of the refresh is the same.
	/// </summary>
	public void RefreshInfoForLevelAndSaveSlot(int slot, ELevel level, EDifficulty difficulty, bool isAnyPct)
	{
		if (orbCollectibles != null)
		{
			orbCollectibles.RefreshCollectibles(slot, ECollectibleType.Lore, level);
		}
		if (kamloopsCollectibles != null)
		{
			kamloopsCollectibles.RefreshCollectibles(slot, ECollectibleType.SimplePickUp, level);
		}
		RefreshCommon_Internal(level, difficulty, isAnyPct);
	}

	private void RefreshCommon_Internal(ELevel level, EDifficulty difficulty, bool isAnyPct)
	{
		if (levelPreview != null)
		{
			levelPreview.RefreshPreviewForLevel(level, false);
		}
		if (time != null)
		{
			time.RefreshBestTimeForLevel(level, difficulty, isAnyPct);
		}
		// If the level has no config data, the name and description texts keep whatever they
		// showed before.
		LevelConfigData data = ELevelsMap.GetData(level);
		if (data != null)
		{
			if (levelName != null)
			{
				LocalizationUtils.LocalizeText(ref levelName, data.FriendlyName(), "Font_UI-Text");
			}
			if (levelDesc != null)
			{
				LocalizationUtils.LocalizeText(ref levelDesc, data.Description(), "Font_UI-Text");
			}
		}
	}
}
