/*
 * Describes one Nox skin as three resource loaders, for the character, its particles and the blox,
 * and spawns them. SeemsValidQuick only checks that each loader has a non-empty path, while
 * IsValid also loads all three. LoadAndInstantiate creates the blox anchor, then Nox at the given
 * position, records Nox's components in Singletons, then creates the particles handler. It returns
 * false at the first step that fails.
 */
using System;
using UnityEngine;

[Serializable]
public class NoxSkin : SecretCodeUnlockable
{
    public ResourcesItemLoader nox;
    public ResourcesItemLoader particles;
    public ResourcesItemLoader blox;

    public bool SeemsValidQuick()
    {
        return nox != null && !string.IsNullOrEmpty(nox.resourcesPath) &&
               particles != null && !string.IsNullOrEmpty(particles.resourcesPath) &&
               blox != null && !string.IsNullOrEmpty(blox.resourcesPath);
    }

    public bool IsValid()
    {
        return SeemsValidQuick() && nox.Load() != null && particles.Load() != null && blox.Load() != null;
    }

    public bool LoadAndInstantiate(Vector3 position)
    {
        // The blox anchor is instantiated without a position, so it keeps the prefab's own
        // transform.
        var bloxObject = (GameObject)blox.Load();
        if (bloxObject == null)
            return false;

        GameObject bloxAnchor = GameObject.Instantiate(bloxObject);
        if (bloxAnchor == null)
            return false;

        bloxAnchor.name = "BloxAnchor";

        var noxObject = (GameObject)nox.Load();
        if (noxObject == null)
            return false;

        GameObject noxCharacter = GameObject.Instantiate(noxObject, position, Quaternion.identity);
        if (noxCharacter == null)
            return false;

        noxCharacter.name = "Nox";

        // All four lookups are stored before the check, and any missing component makes the call
        // return false.
        Singletons.noxState      = noxCharacter.GetComponent<NoxState>();
        Singletons.noxController = noxCharacter.GetComponentInHierarchy<NoxCharacterController>();
        Singletons.noxAnim       = noxCharacter.GetComponent<NoxAnimations>();
        Singletons.noxBlox       = noxCharacter.GetComponent<NoxBlox>();

        if (Singletons.noxState == null || Singletons.noxController == null || Singletons.noxAnim == null ||
            Singletons.noxBlox == null)
            return false;

        var particlesObj = (GameObject)particles.Load();
        if (particlesObj == null)
            return false;

        GameObject particlesHandler = GameObject.Instantiate(particlesObj);
        if (particlesHandler == null)
            return false;

        particlesHandler.name = "NoxParticles";
        // The particles prefab must carry a NoxParticles component, otherwise the whole load
        // reports failure.
        Singletons.noxParticles = particlesHandler.GetComponent<NoxParticles>();

        if (Singletons.noxParticles == null)
            return false;

        return true;
    }
}
