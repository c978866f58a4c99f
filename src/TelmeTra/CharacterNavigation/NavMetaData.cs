using System;

namespace TelmeTra.CharacterNavigation
{
    /// <summary>
    /// One keyed entry of a navigation area's metadata, e.g. "Surface" with the surface type as its
    /// first byte.
    /// </summary>
    [Serializable]
    public class NavMetaData
    {
        public string key;
        public byte[] data;
    }
}
