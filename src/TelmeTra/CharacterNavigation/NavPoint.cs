using System;
using UnityEngine;

namespace TelmeTra.CharacterNavigation {

    /// <summary>
    /// One vertex of a navigation area's outline. Its edge runs to GetNext(), the following vertex
    /// of the same area, and the grid stores that edge under pointIndex. A point of a currently
    /// movable area follows the transform it was built from.
    /// </summary>
    [Serializable]
    public class NavPoint {

        /// <summary>
        /// Index of this point in NavData's global point list, the id the grid cells hold.
        /// </summary>
        public int pointIndex;
        public Transform transform;

        /// <summary>
        /// Owning area and the index in its point list; both are written back by the area itself
        /// when it rebuilds its list after a load.
        /// </summary>
        [NonSerialized]
        public NavArea area;
        [NonSerialized]
        public int areaPointIndex;

        /// <summary>
        /// Position the edge was last burned into the grid at. NavData compares it with position
        /// to move the edge between cells, then commits the new value.
        /// </summary>
        [NonSerialized]
        public Vector2 lastPosition;

        [SerializeField]
        private Vector2 worldPosition;
        /// <summary>
        /// The same position in the transform's local space, read back while the area moves.
        /// </summary>
        [SerializeField]
        private Vector3 localPosition;
        [SerializeField]
        private bool isGrabbable;

        public Vector2 position
        {
            get
            {
                // While the area moves, the point is carried by its transform; once static it
                // keeps the last position read.
                if( isCurrentlyMovable && transform != null )
                {
                    worldPosition = transform.TransformPoint( localPosition ).ToVector2();
                }

                return worldPosition;
            }
        }

        public bool isActive { get { return area != null && area.isActive; } }
        public bool isDynamic { get { return area != null && area.isDynamic; } }
        public bool isHookable { get { return area != null && area.isHookable; } }
        public bool canEverBeMoved { get { return area != null && area.canEverBeMoved; } }
        public bool isCurrentlyMovable { get { return area != null && area.isCurrentlyMovable; } }

        /// <summary>
        /// Appends the new point to the end of the area's outline.
        /// </summary>
        public NavPoint( Vector2 position, bool isGrabbable, Transform transform, int pointIndex, NavArea area )
            : this( position, isGrabbable, transform, pointIndex, area, -1 )
        {
        }

        /// <summary>
        /// A negative areaIndex appends the point, otherwise it is inserted there. Points built
        /// this way can be grabbed.
        /// </summary>
        public NavPoint( Vector2 position, Transform transform, int pointIndex, NavArea area, int areaIndex )
            : this( position, true, transform, pointIndex, area, areaIndex )
        {
        }

        private NavPoint( Vector2 position, bool isGrabbable, Transform transform, int pointIndex, NavArea area, int areaIndex )
        {
            this.transform   = transform;
            this.pointIndex  = pointIndex;
            this.isGrabbable = isGrabbable;
            RefreshPosition( position );
            lastPosition = position;

            if( area != null )
            {
                // Area and index are set before the area registers the point, since that can
                // already walk the outline through GetNext.
                this.area = area;
                if( areaIndex < 0 )
                {
                    areaPointIndex = area.points.Count;
                    areaPointIndex = area.AddPoint( this, pointIndex );
                }
                else
                {
                    areaPointIndex = areaIndex;
                    areaPointIndex = area.AddPointAt( this, pointIndex, areaIndex );
                }
            }
        }

        /// <summary>
        /// Moves the point to a world position. The grid is not touched: lastPosition still holds
        /// the burned position until NavData re-burns the edge.
        /// </summary>
        public void RefreshPosition( Vector2 newPosition )
        {
            worldPosition = newPosition;
            if( transform != null )
            {
                localPosition = transform.InverseTransformPoint( newPosition.ToVector3( transform.position.z ) );
            }

            if( area != null )
            {
                area.ForceRefreshPolygon();
            }
        }

        /// <summary>
        /// The outline wraps, so the last point's next is the first.
        /// </summary>
        public NavPoint GetNext()
        {
            return area != null ? area.GetPointAt( areaPointIndex + 1 ) : null;
        }

        public NavPoint GetPrevious()
        {
            return area != null ? area.GetPointAt( areaPointIndex - 1 ) : null;
        }

        public bool CanBeGrabbed()
        {
            return isGrabbable;
        }

        /// <summary>
        /// The point's own metadata is what a NavMetaDataSetter on its transform holds; null when
        /// there is none or it lacks the key.
        /// </summary>
        public byte[] GetMetaData( string key )
        {
            if( transform == null )
            {
                return null;
            }

            NavMetaDataSetter setter = transform.GetComponent<NavMetaDataSetter>();
            return setter != null ? setter.GetMetaData( key ) : null;
        }
    }

}
