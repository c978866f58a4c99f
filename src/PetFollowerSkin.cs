/*
 * Describes a pet follower skin as a single resource loader. LoadAndInstantiate first checks the
 * path, then loads the prefab, spawns it at the given position and stores its TargetFollower in
 * Singletons.petFollower. It returns false at the first step that fails.
 */
using System;
using UnityEngine;

[Serializable]
public class PetFollowerSkin : SecretCodeUnlockable
{
    public ResourcesItemLoader pet;

    public bool SeemsValidQuick()
    {
        return pet != null && !string.IsNullOrEmpty(pet.resourcesPath);
    }

    public bool IsValid()
    { 
        return SeemsValidQuick() && pet.Load() != null;
    }

    public bool LoadAndInstantiate(Vector3 position)
    { 
        if(!SeemsValidQuick()) 
            return false;

        var petObject = (GameObject)pet.Load();
        if (petObject == null)
            return false;

        GameObject petCharacter = GameObject.Instantiate(petObject, position, Quaternion.identity);
        if (petCharacter == null)
            return false;

        petCharacter.name = "PetFollower";

        Singletons.petFollower = petCharacter.GetComponentInHierarchy<TargetFollower>();
        if (Singletons.petFollower == null)
            return false;

        return true;
    }
}
