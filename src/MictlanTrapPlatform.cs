/*
 * Siphonable trap platform that, each time it comes back, picks one variation at random weighted
 * by difficulty-dependent weights and applies that variation's object on/off states.
 */
using System;
using UnityEngine;

public class MictlanTrapPlatform : MictlanSiphonObject
{
    [Serializable]
    public struct ObjectData
    {
        public GameObject obj;
        public bool isActive;
    }

    [Serializable]
    public struct VariationData
    {
        public DifficultyDependentFloat weight;
        public ObjectData[] variations;
    }

    /// <summary>
    /// Each entry's weight is read through Get(), and its ObjectData list sets which objects are
    /// active.
    /// </summary>
    public VariationData[] variations = new VariationData[0];

    public void SetRandomVariation()
    {
        if (variations.Length > 0)
        {
            float totalWeight = 0f;

            for (int i = 0; i < variations.Length; i++)
            {
                totalWeight += variations[i].weight.Get();
            }

            // Skipped entirely when IsApproxOrLess reports the summed weights at or below zero.
            if (!LightfallUtilities.IsApproxOrLess(totalWeight, 0f))
            {
                // Example: weights 1 and 3 give a total of 4; a roll of 2.5 exceeds the first
                // cumulative value 1, then is at most 4, so index 1 is chosen.
                float weight = UnityEngine.Random.Range(0f, totalWeight);
                int variation = -1;

                float totalCheckedWeight = 0f;

                for (int i = 0; i < variations.Length; i++)
                {
                    totalCheckedWeight += variations[i].weight.Get();
                    if (LightfallUtilities.IsApproxOrLess(weight, totalCheckedWeight))
                    {
                        variation = i;
                        break;
                    }
                }

                if (variation >= 0 && variations[variation].variations != null)
                {
                    for (int i = 0; i < variations[variation].variations.Length; i++)
                    {
                        // Objects not listed keep their current state, and null entries are
                        // skipped.
                        if (variations[variation].variations[i].obj != null)
                        {
                            variations[variation].variations[i].obj.SetActive(variations[variation].variations[i].isActive);
                        }
                    }
                }
            }
        }
    }

    protected override void ActivateSiphonable_Internal()
    {
        base.ActivateSiphonable_Internal();
        // Runs after the base has reactivated the platform, so a fresh layout is applied on each
        // return.
        SetRandomVariation();
    }

    protected override void DeactivateSiphonable_Internal()
    {
        base.DeactivateSiphonable_Internal();
    }
}
