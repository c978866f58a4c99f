// Stand-in for Unity's animation assets: AnimationClip (its length, kept as data) and AnimationEvent (the
// parameters an animation event hands to the method it calls).
namespace UnityEngine
{
    /// <summary>Base of the assets a state can play.</summary>
    public class Motion : Object
    {
    }

    public class AnimationClip : Motion
    {
        /// <summary>Length in seconds, as the asset's data gives it.</summary>
        [SerializeField]
        private float m_Length;

        public float length
        {
            get { return m_Length; }
        }
    }

    /// <summary>The parameters of an animation event, handed to the method the event names.</summary>
    public sealed class AnimationEvent
    {
        public string stringParameter { get; set; } = string.Empty;

        public int intParameter { get; set; }

        public float floatParameter { get; set; }

        public Object objectReferenceParameter { get; set; }
    }
}
