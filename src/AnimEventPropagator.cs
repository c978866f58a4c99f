/*
 * Routes animation events to inspector-set callbacks: PlayProxy takes the event's intParameter,
 * finds the first entry with that id and invokes its UnityEvent with the event, doing nothing when
 * no id matches.
 */
using UnityEngine;
using UnityEngine.Events;

public class AnimEventPropagator : MonoBehaviour {

    [System.Serializable]
    public struct Event {
        public int id;
        public AnimUnityEvent callback;
    }

    [System.Serializable]
    public class AnimUnityEvent : UnityEvent<AnimationEvent>{}

    [SerializeField] private Event[] events = new Event[0];

    private void PlayProxy(AnimationEvent e) {
        int nFound = events.FirstIndex(ee => ee.id == e.intParameter);
        if (nFound >= 0) {
            events[nFound].callback.SafeInvoke(e); //actually play the event now
        }
    }
}
