// Stand-in for Unity namespaces that the game's files import (Assertions, Playables, Rendering, Scripting): the
// Unity types taken from them, and an empty declaration of the namespaces nothing is taken from, so that they exist.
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
}

namespace UnityEngine.Rendering
{
}

namespace UnityEngine.Scripting
{
    /// <summary>Marks code that code stripping must keep.</summary>
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute
    {
    }
}
