/*
 * In Awake, finds the first entry whose platform equals the current one and passes this object's
 * RectTransform to CopyValues on that entry's transformToCopy. Later matches are ignored, and with
 * no match the layout is left unchanged.
 */
using UnityEngine;

public class MoveUIByPlatform : MonoBehaviour
{
    public PlatformPosition[] positionsPerPlatform;

    private void Awake()
    {
        RuntimePlatform runtimePlatform = SupportedPlatforms.GetCurrentPlatform();
        RectTransform target = (RectTransform)transform;

        for (int i = 0; i < positionsPerPlatform.Length; i++)
        {
            if (runtimePlatform == positionsPerPlatform[i].platform)
            {
                RectTransform source = positionsPerPlatform[i].transformToCopy;
                source.CopyValues(target);
                return;
            }
        }
    }

    [System.Serializable]
    public class PlatformPosition
    {
        public RuntimePlatform platform;
        public RectTransform transformToCopy;
    }
}
