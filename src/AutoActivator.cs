/*
 * On Start, activates every non-null activable in the serialized array, then, when the flag is
 * set, every AbstractActivable on this object and its children.
 */
using UnityEngine;

public class AutoActivator : MonoBehaviour
{
    [SerializeField]
    private bool activateChildrenOnStart;
    [SerializeField]
    private AbstractActivable[] activateOnStart = new AbstractActivable[0];

    private void Start()
    {
        for(int i = 0; i < activateOnStart.Length; ++i)
        {
            if(activateOnStart[i] != null)
            {
                activateOnStart[i].Activate();
            }
        }

        if(activateChildrenOnStart)
        {
            // An activable that is also listed in the array gets Activate a second time.
            var children = GetComponentsInChildren<AbstractActivable>();
            for(int i = 0; i < children.Length; ++i)
            {
                children[i].Activate();
            }
        }
    }
}
