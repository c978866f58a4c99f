using UnityEngine;
using BishopAssetUtils;

/// <summary>
/// Use this script in collectible animations to refresh the sprite based on the requested collectible (represented by the KamloopCollectibleId enum).
/// 
/// Make sure that the object that contains this script has a reference to the correct SpriteRenderer, or it can find its own renderer elsewhere in the hierarchy on Start().
/// You can also refresh this via script with calls to one of the Refresh() functions.
/// </summary>
public class CollectibleSpriteSwapper : MonoBehaviour 
{
    public SpriteRenderer target;
    public bool refreshOnStart = false;

    public KamloopCollectibleId collectible = KamloopCollectibleId.NONE;

    void Start()
    {
        if (target == null)
        {
            target = this.GetComponentInHierarchy<SpriteRenderer>();
        }

        if (refreshOnStart)
        {
            Refresh();
        }
    }

    public void Refresh()
    {
        // Ids below zero, such as NONE if its value is negative, leave the current sprite
        // unchanged.
        if (target != null && collectible >= 0)
        {
	        target.sprite = StoryData.GetInGameSpriteForKamloopCollectible((int)collectible);
	    }
    }

    /// <summary>
    /// Lets a level display change which sprite is shown, even after Start has already run with
    /// refreshOnStart.
    /// </summary>
    public void Refresh(int collectibleId)
    {
        collectible = (KamloopCollectibleId)collectibleId;
        Refresh();
    }
}
