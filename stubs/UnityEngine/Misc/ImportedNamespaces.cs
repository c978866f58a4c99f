// Stand-in for Unity namespaces that the game's files import but take nothing from (Assertions, Playables,
// Rendering, Scripting): one plain Unity type each, so that the namespaces exist.
using System;

namespace UnityEngine.Assertions
{
    /// <summary>Thrown by a failed assertion.</summary>
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage)
            : base(string.IsNullOrEmpty(userMessage) ? message : userMessage + "\n" + message)
        {
        }
    }
}

namespace UnityEngine.Playables
{
    /// <summary>Whether a playable is playing.</summary>
    public enum PlayState
    {
        Paused = 0,
        Playing = 1
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>How a renderer casts shadows.</summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}

namespace UnityEngine.Scripting
{
    /// <summary>Marks code that code stripping must keep.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute
    {
    }
}
