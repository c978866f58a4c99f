using UnityEngine;

namespace TelmeTra.CharacterNavigation {

    /// <summary>
    /// Project-wide navigation settings, loaded once from the config asset (or made with these
    /// defaults when there is none).
    /// </summary>
    public class NavigationConfig : ScriptableObject {

        private const string ASSET_PATH = "Assets/Resources/Config/Navigation.asset";

        private static NavigationConfig s_Instance;

        /// <summary>
        /// Outline edges shorter than this are dropped when an area is added.
        /// </summary>
        public float minLineLength = 0.01f;

        /// <summary>
        /// Areas built from objects on these layers start out movable.
        /// </summary>
        public LayerMask movableLayers;

        public bool refreshMatricesOnActivation = true;
        public bool canDrawNavData;

        public static NavigationConfig GetInstance()
        {
            if( s_Instance == null )
            {
                s_Instance = AssetUtilities.LoadOrCreateAsset<NavigationConfig>( ASSET_PATH, true );
            }

            return s_Instance;
        }

        public bool IsMovable( Transform trans )
        {
            if( trans == null )
            {
                return false;
            }

            return ( movableLayers.value & ( 1 << trans.gameObject.layer ) ) != 0;
        }
    }

}
