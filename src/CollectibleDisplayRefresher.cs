using UnityEngine;

/// <summary>
/// This is a game object that can be placed in editor (or under a cog) to refresh the presentation (animation + image)
/// of a collectible. The collectible to visualize is set via the GlobalCollectibleId enum.
/// </summary>
public class CollectibleDisplayRefresher : MonoBehaviour 
{
	// ID of the collectible we want to refresh
	public GlobalCollectibleId id = GlobalCollectibleId.NONE;
    
    public bool refreshOnStart = true;

    CollectibleLevelDisplay display;

	void Start () 
    {
        if (refreshOnStart)
        {
            Refresh();
        }
	}

    /// <summary>
    /// Ids below zero, such as NONE if its value is negative, create no display. Each call builds a
    /// new display and keeps only the latest one.
    /// </summary>
    public void Refresh()
    {
        if (id >= 0)
        {
            display = new CollectibleLevelDisplay((int)id, gameObject, autoRefresh: true);
        }
    }

    /// <summary>
    /// Overrides the inspector id and rebuilds the display.
    /// </summary>
    public void Refresh(int id)
    {
        this.id = (GlobalCollectibleId)id;
        Refresh();
    }

    public void PlayActivationAnimifUnlocked()
    {
        if (display != null)
        {
            display.PlayActivationAnimIfUnlocked();
        }
    }

    public void RefreshCollectibleState(bool isUnlocked)
    {
        if (display != null)
        {
            display.RefreshAnim(isUnlocked);
        }
    }
}
