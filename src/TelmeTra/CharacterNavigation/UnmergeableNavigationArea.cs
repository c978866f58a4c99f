using UnityEngine;

namespace TelmeTra.CharacterNavigation {

    /// <summary>
    /// Keeps the navigation area built from this transform out of area merging.
    /// </summary>
    public class UnmergeableNavigationArea : MonoBehaviour {

        /// <summary>
        /// Called by the area when it registers a point of this transform.
        /// </summary>
        public void Initialize( NavArea area )
        {
            if( area != null )
            {
                area.canBeMerged = false;
            }
        }
    }

}
