/*
 * On first access, Instance creates one GameObject carrying this component and keeps it across
 * scene loads. Later accesses return that same component while it exists.
 */
using UnityEngine;

public class CoroutineProxy : MonoBehaviour
{
    public static CoroutineProxy Instance
    {
        get
        {
            if(instance == null)
            {
                var obj = new GameObject("CoroutineProxy");
                DontDestroyOnLoad(obj);
                instance = obj.AddComponent<CoroutineProxy>();
            }
            return instance;
        }
    }
    private static CoroutineProxy instance;
}
