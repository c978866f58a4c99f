/*
 * Destroys its GameObject in Awake unless the current platform is listed; an empty list keeps the
 * object on every platform.
 */
using UnityEngine;

public class KeepOnPlatform : MonoBehaviour
{
    public RuntimePlatform[] platforms;

    private void Awake()
    {
        RuntimePlatform currentPlatform = SupportedPlatforms.GetCurrentPlatform();
        for (int i = 0; i < platforms.Length; i++)
        {
            if (platforms[i] == currentPlatform)
            {
                return;
            }
        }
        if (platforms.Length > 0)
        {
            Destroy(gameObject);
        }
    }
}
