/*
 * Destroys its GameObject in Awake when the current platform appears in the inspector list; an
 * empty list keeps the object on every platform.
 */
using UnityEngine;

public class DeleteOnPlatform : MonoBehaviour
{
    public RuntimePlatform[] platforms;

    private void Awake()
    {
        if (ShouldDelete())
        {
            Destroy(gameObject);
        }
    }

    public bool ShouldDelete()
    {
        RuntimePlatform currentPlatform = SupportedPlatforms.GetCurrentPlatform();
        for (int i = 0; i < platforms.Length; i++)
        {
            if (platforms[i] == currentPlatform)
            {
                return true;
            }
        }
        return false;
    }
}
