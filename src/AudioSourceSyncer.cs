/*
 * Each frame sets an AudioSource's volume to its MasterAudio bus volume times a master level. The
 * playlist master volume is used for the Music category and the global master volume for any
 * other. The bus lookup is cached, so changing the category has to clear the cache, which
 * SetCategory does.
 */
using UnityEngine;
using DarkTonic.MasterAudio;


public class AudioSourceSyncer : MonoBehaviour
{
    [SerializeField]
    private MasterAudioCategory category = new MasterAudioCategory();

    public AudioSource target;
    
    private GroupBus cache;
    

    private void Start()
    {
        if (target == null)
        {
            target = this.GetComponentInHierarchy<AudioSource>();
        }
    }

    private void Update()
    {
        if (target != null)
        {
            // category converts implicitly to its name string here, and the comparison ignores
            // case.
            float mult = "Music".Equals(category, System.StringComparison.OrdinalIgnoreCase) ? MasterAudio.PlaylistMasterVolume : MasterAudio.MasterVolumeLevel;
            target.volume = category.GetVolumeWithCache(ref cache) * mult;
        }
    }
    
    public MasterAudioCategory GetCategory()
    {
        return category;
    }

    public void SetCategory(MasterAudioCategory cat)
    {
        category = cat;
        ResetCache();
    }

    public void ResetCache()
    {
        cache = null;
    }
}
