using UnityEngine;

public class SpeedrunOption : MonoBehaviour
{
    /// <summary>
    /// deleteInSpeedrun removes the object in speedrun mode. Only one of the two checks below can
    /// match.
    /// </summary>
    public enum SpeedrunOptionEnum { deleteInSpeedrun, deleteInStory }
        // deleteInStory means this UI object only appears in speedrun. Destroy it in story mode so UI graph stops complaining.
    public SpeedrunOptionEnum deleteOption = SpeedrunOptionEnum.deleteInStory;
    
	// Use this for initialization
	void Awake ()
    {
        bool isSR = Singletons.gameMode.isSpeedRun;
        if (isSR && deleteOption == SpeedrunOptionEnum.deleteInSpeedrun)
            Destroy(this.gameObject);
        if (!isSR && deleteOption == SpeedrunOptionEnum.deleteInStory)
            Destroy(this.gameObject);
    }
}
