/*
 * Forwards an event name string to `onEvent` subscribers; with no subscribers, `TriggerEvent` does
 * nothing.
 */
using UnityEngine;

public class AnimationEventProxy : MonoBehaviour
{
    //-----------------------------------
    public event System.Action<string> onEvent = null;
    
    //-----------------------------------
    public void TriggerEvent(string eventName)
    {
        if (onEvent != null)
        {
            onEvent(eventName);
        }
    }
}
