/*
 * Wraps a MasterAudio bus name so it can be serialized and converted to and from a plain string.
 * Volume reads return 1 when no bus has that name, so an unknown or empty category leaves volume
 * unscaled.
 */
using System;
using DarkTonic.MasterAudio;


[Serializable]
public class MasterAudioCategory
{
    public string category;

    public MasterAudioCategory()
    {
        category = string.Empty;
    }

    public MasterAudioCategory(string category)
    {
        this.category = category;
    }

    public bool IsEmpty()
    {
        return string.IsNullOrEmpty(category);
    }

    public bool IsValid()
    {
        GroupBus bus;
        return IsValid(out bus);
    }

    public bool IsValid(out GroupBus bus)
    {
        bus = MasterAudio.GrabBusByName(category);
        return bus != null;
    }

    public float GetVolume()
    {
        GroupBus bus = MasterAudio.GrabBusByName(category);
        if (bus != null)
        {
            return bus.volume;
        }

        return 1;
    }

    public float GetVolumeWithCache(ref GroupBus cache)
    {
        if (cache == null)
        {
            // A failed lookup leaves cache null, so the next call searches again. A found bus is
            // reused until the caller clears its variable.
            cache = MasterAudio.GrabBusByName(category);
        }

        if (cache != null)
        {
            return cache.volume;
        }

        return 1;
    }

    public void SetVolume(float vol)
    {
        MasterAudio.SetBusVolumeByName(category, vol);
    }

    public static implicit operator string(MasterAudioCategory obj)
    {
        return obj.category;
    }

    public static implicit operator MasterAudioCategory(string obj)
    {
        return new MasterAudioCategory(obj);
    }
}
