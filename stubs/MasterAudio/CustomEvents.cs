// Stand-in for DarkTonic's Master Audio (audio plug-in): the contract of a custom event receiver, which
// MasterAudio.FireCustomEvent calls back, and the event description such a receiver lists.
using System.Collections.Generic;
using UnityEngine;

namespace DarkTonic.MasterAudio
{
    public interface ICustomEventReceiver
    {
        void CheckForIllegalCustomEvents();
        void ReceiveEvent(string customEventName, Vector3 originPoint);
        bool SubscribesToEvent(string customEventName);
        void RegisterReceiver();
        void UnregisterReceiver();
        IList<AudioEventGroup> GetAllEvents();
    }

    /// <summary>A custom event a receiver listens to.</summary>
    public class AudioEventGroup
    {
        public string customEventName;
    }
}
