/*
 * Exposes one static SpawnPoolsDict; the readonly field cannot be reassigned.
 */
using UnityEngine;


namespace PathologicalGames
{
    public static class PoolManager
    {
        public static readonly SpawnPoolsDict Pools = new SpawnPoolsDict();
    }
}
