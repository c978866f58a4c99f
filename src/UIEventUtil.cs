using UnityEngine;
using UnityEngine.EventSystems;

public static class UIEventUtil {
    public static void AddUIEvent (this GameObject obj, EventTriggerType type, UnityEngine.Events.UnityAction<BaseEventData> callback)
    {
        var et = obj.GetComponent<EventTrigger>();
        if (et == null) {
            et = obj.AddComponent <EventTrigger>();
        }
        var entry = new EventTrigger.Entry();
        entry.eventID = type;
        entry.callback.AddListener(callback);
        et.triggers.Add(entry);

    }
}
