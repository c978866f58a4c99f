using UnityEngine;
using BishopAssetUtils;


/// <summary>
/// Class drives the presentation aspect of the level completion collectibles
/// displayed in the level's main collectible reader, i.e. well of the mute.
/// This does not handle toggling a single orb's description
/// </summary>
public class CollectibleLevelDisplay
{
    #region Constants
    /// <summary>
    /// The same parameter name is read and written on every display, so the "was already unlocked"
    /// check compares against the animator's own last value.
    /// </summary>
    const string COLLECTIBLE_UNLOCKED_ANIM_PARAM = "IsUnlocked";
    const string COLLECTIBLE_ACTIVATE_ANIM_TRIGGER = "Activate";
    #endregion
    
    
    // Unique collectible reference
    public int id { get; private set; }
    
    // Level display object
    public GameObject obj { get; private set; }
    public Animator anim { get; private set; }
    
    /// <summary>
    /// With autoRefresh the display sets its start state from the save slot and then follows unlock
    /// events. Without it, the caller must drive RefreshAnim.
    /// </summary>
    public CollectibleLevelDisplay(int id, GameObject obj, bool autoRefresh = false)
    {
        this.id = id;
        this.obj = obj;
        anim = obj.GetComponentInHierarchy<Animator>();

        // Refresh sprite swapper(s) - one sprite swapper per anim icon
        var spriteSwappers = obj.GetComponentsInHierarchy<CollectibleSpriteSwapper>();
        for (int i = 0; i < spriteSwappers.Count; i++)
        {
            spriteSwappers[i].Refresh(id);
        }

        if (autoRefresh)
        {
            // In a speed run the display always starts locked, whatever the save slot holds.
            RefreshAnim(!Singletons.gameMode.isSpeedRun && Singletons.saveGame.currentProgressionSlot.IsCollectibleUnlocked(id));
            Collectible.onUnlocked += OnCollectibleUnlocked;
        }
    }

    /// <summary>
    /// Unsubscribing here only happens once the instance is collected. The static event keeps a
    /// reference to the subscribed instance until then, so that may be never.
    /// </summary>
    ~CollectibleLevelDisplay()
    {
        Collectible.onUnlocked -= OnCollectibleUnlocked;
    }

    public void RefreshAnim(bool isUnlocked)
    {
        if (anim != null)
        {
            // The activation trigger fires only on a false-to-true change of the bool, so repeated
            // refreshes while unlocked do not replay the animation.
            if (isUnlocked && !anim.GetBool(COLLECTIBLE_UNLOCKED_ANIM_PARAM))
            {
                anim.SetTrigger(COLLECTIBLE_ACTIVATE_ANIM_TRIGGER);
            }

            anim.SetBool(COLLECTIBLE_UNLOCKED_ANIM_PARAM, isUnlocked);
        }
    }

    public void PlayActivationAnimIfUnlocked()
    {
        if (anim != null && anim.GetBool(COLLECTIBLE_UNLOCKED_ANIM_PARAM))
        {
            anim.SetTrigger(COLLECTIBLE_ACTIVATE_ANIM_TRIGGER);
        }
    }

    private void OnCollectibleUnlocked(Collectible collectible)
    {
        // Every display receives every unlock, so events for other ids have to be filtered out
        // here.
        if (collectible.id == id)
        {
            RefreshAnim(collectible.isUnlocked);
        }
    }
}
