using System;
using UnityEngine;

namespace TelmeTra.CharacterNavigation {

    /// <summary>
    /// Gives the navigation area built from this transform its surface metadata, and answers for
    /// the points of this transform.
    /// </summary>
    public class NavMetaDataSetter : MonoBehaviour {

        public ESurfaceType surface;

        /// <summary>
        /// Called by the area when it registers a point of this transform.
        /// </summary>
        public void Initialize( NavArea area )
        {
            if( area == null )
            {
                return;
            }

            area.RefreshMetaData( NoxCharacterController.SURFACE_TYPE_META_KEY, NoxCharacterController.GetBytesForSurface( surface ), NoxCharacterController.SURFACE_TYPE_ENUM_TYPE );
        }

        /// <summary>
        /// Keys match case-insensitively, as the area's do.
        /// </summary>
        public byte[] GetMetaData( string key )
        {
            if( string.Equals( key, NoxCharacterController.SURFACE_TYPE_META_KEY, StringComparison.OrdinalIgnoreCase ) )
            {
                return NoxCharacterController.GetBytesForSurface( surface );
            }

            return null;
        }
    }

}
