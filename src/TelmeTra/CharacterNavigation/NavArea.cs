/*
 * Represents one navigation polygon made of NavPoints held by NavData. The points are serialized
 * as indices into NavData.Instance.points and rebuilt into the live points list by
 * PopulatePointsList. pointIndices and points must therefore stay parallel, and each point's
 * areaPointIndex must match its position. As points are added, the area grows its bounds and, once
 * per transform, gathers hit receivers and initializes companion components; hits are later
 * forwarded to those receivers. It also stores keyed byte metadata and the movable, hookable and
 * active flags that the component scripts change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelmeTra.CharacterNavigation {

    [Serializable]
    public class NavArea : ISerializationCallbackReceiver {
        public const char STRING_PRINTING_SEPARATOR = '_';

        /// <summary>
        /// Only the indices are saved; points is rebuilt from them after loading.
        /// </summary>
        [SerializeField]
        private List<int> pointIndices;
        [NonSerialized]
        public List<NavPoint> points;

        /// <summary>
        /// Bounds only grow as points are added; removing points never shrinks them.
        /// </summary>
        [SerializeField]
        private Rect bounds;

        [NonSerialized]
        public bool isActive;
        [NonSerialized]
        public bool isHookable;
        [SerializeField]
        private bool isMovable;

        public bool isDynamic;
        public bool canBeMerged;

        public Color color;

        private bool isCurrentMovable;
        private bool wasCurrentMovableEverSet;
        /// <summary>
        /// Setting false is ignored, so once able to move the area stays so. The first true also
        /// makes it currently movable, unless isCurrentlyMovable was set before.
        /// </summary>
        public bool canEverBeMoved
        {
            get
            {
                return isMovable;
            }
            set
            {
                if( value )
                {
                    isMovable = value;
                    if( !wasCurrentMovableEverSet )
                    {
                        isCurrentlyMovable = value;
                    }
                }
            }
        }
        public bool isCurrentlyMovable
        {
            get
            {
                return isCurrentMovable;
            }
            // Setting true also enables canEverBeMoved. Any set marks the value as chosen, so
            // later canEverBeMoved changes leave it alone.
            set
            {
                if( value && !canEverBeMoved )
                {
                    canEverBeMoved = true;
                }

                wasCurrentMovableEverSet = true;
                isCurrentMovable         = value;
            }
        }

        private ComplexPolygon polyInternal;
        public ComplexPolygon polygon
        {
            // points is repopulated when out of step with pointIndices, as after deserialization
            // leaves it empty. The polygon is null with no points. It is rebuilt when missing,
            // when its vertex count differs, or on every access while movable, since the points
            // may have moved.
            get
            {
                if( points.Count != pointIndices.Count )
                {
                    PopulatePointsList();
                }

                if( points.Count < 1 )
                {
                    return null;
                }
            
                if( polyInternal == null || polyInternal.GetVertices() == null || polyInternal.GetVertices().Count != points.Count || isCurrentlyMovable )
                {
                    polyInternal = new ComplexPolygon( points.ConvertAll( p => new ComplexPolygon.Vertex( p.position, new NavPointVertexMetaData( p.CanBeGrabbed() ) ) ) );
                }

                return polyInternal;
            }
        }

        private List<Transform> trs;
        public List<Transform> transforms
        {
            // Built once on first access from the distinct transforms of the points, and not
            // refreshed if points change later.
            get
            {
                if( trs == null )
                {
                    trs = new List<Transform>();
                    for( int i = 0; i < points.Count; i++ )
                    {
                        trs.AddIfUnique( points[ i ].transform );
                    }
                }

                return trs;
            }
        }

        private List<INavigationHitPropagator> receivers;
        [SerializeField]
        private List<NavMetaData> metadata;
        /// <summary>
        /// Holds transforms whose components were already registered, so each transform is handled
        /// once.
        /// </summary>
        private HashSet<Transform> initTransforms;

        public NavArea()
        {
            isActive      = true;
            isHookable    = true;
            canBeMerged   = true;
            metadata      = new List<NavMetaData>();
            initTransforms = new HashSet<Transform>();

            pointIndices = new List<int>();
            // Each channel is NextDouble() in [0, 1) times 0.65 plus 0.25, giving 0.25 up to just
            // under 0.9; for example 0.5 gives 0.575.
            System.Random random = new System.Random( DateTime.Now.Millisecond );
            double min = 0.25;
            double range = 0.9 - min;
            color = new Color( ( float )( random.NextDouble() * range + min ), ( float )( random.NextDouble() * range + min ), ( float )( random.NextDouble() * range + min ) );

            points = new List<NavPoint>();
            receivers = new List<INavigationHitPropagator>();
        }

        /// <summary>
        /// Rebuilds points from the stored indices, which must all be valid in
        /// NavData.Instance.points, and writes each point's global index, place in this area and
        /// owning area back onto it. Receivers and registered transforms are cleared first so every
        /// component registers again.
        /// </summary>
        public void PopulatePointsList()
        {
            points.Clear();
            receivers.Clear();
            initTransforms.Clear();

            for( int i = 0; i < pointIndices.Count; i++ )
            {
                points.Add( NavData.Instance.points[ pointIndices[ i ] ] );
                points[ i ].pointIndex = pointIndices[ i ];
                points[ i ].areaPointIndex = i;
                points[ i ].area = this;
                RegisterNavigationComponents( points[ i ] );
            }
        }

        /// <summary>
        /// Appends the point to both parallel lists and returns its place in the area; with three
        /// points already present it returns 3.
        /// </summary>
        public int AddPoint( NavPoint point, int pointIndex )
        {
            ResizeBounds( point.position );

            int areaPointIndex = pointIndices.Count;
            pointIndices.Add( pointIndex );
            points.Add( point );

            RegisterNavigationComponents( point );

            return areaPointIndex;
        }

        public int AddPointAt( NavPoint point, int pointIndex, int areaIndex )
        {
            ResizeBounds( point.position );

            points.Insert( areaIndex, point );
            pointIndices.Insert( areaIndex, pointIndex );

            // Points after the insert moved one place along, so their areaPointIndex rises by one;
            // global indices are unchanged.
            for( int i = areaIndex + 1; i < points.Count; i++ )
            {
                points[ i ].areaPointIndex++;
            }

            RegisterNavigationComponents( point );

            return areaIndex;
        }

        private void ResizeBounds( Vector2 position )
        {
            // An unset rect counts as empty, so the first point gives a zero-size rect at its
            // position.
            if( bounds == default( Rect ) )
            {
                bounds = new Rect( position, Vector2.zero );
            }
            else
            {
                bounds = bounds.Encapsulate( position );
            }
        }

        #region Serialization
        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            // After loading, the current movable state starts equal to the saved one, and this
            // counts as having set it.
            isCurrentlyMovable = canEverBeMoved;
        }
        #endregion

        public override string ToString()
        {
            // Produces text such as NavArea_2_4i_4p_ followed by the bounds, where 2 is the place
            // in NavData's area list and 4i and 4p are the index and point counts.
            return "NavArea" + STRING_PRINTING_SEPARATOR + NavData.Instance.areas.IndexOf( this ) + STRING_PRINTING_SEPARATOR + pointIndices.Count + "i" + STRING_PRINTING_SEPARATOR + points.Count + "p" + STRING_PRINTING_SEPARATOR + bounds.ToString();
        }

        public void RefreshLastMatricesForAllPoints()
        {
        }

        public bool IsValid()
        {
            // At least three points are needed to enclose an area.
            return points.Count > 2;
        }

        /// <summary>
        /// Walks every edge, including the closing one from the last point to the first, and
        /// removes the end point of any edge shorter than minLineLength. Squared lengths are
        /// compared: with minLineLength 0.1, an edge of 0.05 has square 0.0025, below 0.01, so its
        /// end point goes.
        /// </summary>
        public void RemoveShortLines( float minLineLength )
        {
            if( !IsValid() )
            {
                return;
            }

            float minLengthSq = minLineLength * minLineLength;

            for( int i = 0; i < points.Count; i++ )
            {
                // Removal stops once fewer than five points remain, so the area keeps at least
                // four.
                if( points.Count < 5 )
                {
                    continue;
                }

                int nextIndex = i + 1;
                if( nextIndex >= points.Count )
                {
                    nextIndex = 0;
                }

                LineSegment line = new LineSegment( points[ i ].position, points[ nextIndex ].position, false );
                if( line.sqLength < minLengthSq )
                {
                    // The removed point is detached from this area, and the later points move back
                    // one place.
                    points[ nextIndex ].area = null;
                    pointIndices.RemoveAt( nextIndex );
                    points.RemoveAt( nextIndex );

                    for( ; nextIndex < points.Count; nextIndex++ )
                    {
                        points[ nextIndex ].areaPointIndex--;
                    }

                    // The same start point is tested again against its new neighbour.
                    i--;
                }
            }
        }

        /// <summary>
        /// Turns each union vertex into a new NavPoint owned by this area and appends it to
        /// navPoints, with its place in that list as its index. The transform comes from the old
        /// point at the same location, or else from the last transform found; vertices before the
        /// first match are skipped.
        /// </summary>
        public void AddPointsFromPolygonUnion( List<NavArea> oldAreas, ComplexPolygon union, ref List<NavPoint> navPoints )
        {
            Transform t = null;

            List<ComplexPolygon.Vertex> vertices = union.GetVertices();
            for( int i = 0; i < vertices.Count; i++ )
            {
                NavPoint p = GetPointInAreaGroupAtLocation( ( Vector2 )vertices[ i ], oldAreas );
                if( p != null )
                {
                    t = p.transform;
                }

                if( t != null )
                {
                    NavPointVertexMetaData navMeta = vertices[ i ].meta as NavPointVertexMetaData;

                    int newIndex = navPoints.Count;
                    NavPoint np = new NavPoint( vertices[ i ].pos, navMeta != null && navMeta.isGrabbable, t, newIndex, this );
                    navPoints.Add( np );
                }
            }
        }

        /// <summary>
        /// Returns the first match in list order, checking each area's points in turn.
        /// </summary>
        public static NavPoint GetPointInAreaGroupAtLocation( Vector2 location, List<NavArea> areaGroup )
        {
            for( int i = 0; i < areaGroup.Count; i++ )
            {
                NavPoint p = areaGroup[ i ].GetPointAtLocation( location );
                if( p != null )
                {
                    return p;
                }
            }

            return null;
        }

        public NavPoint GetPointAtLocation( Vector2 location )
        {
            for( int i = 0; i < points.Count; i++ )
            {
                if( location.IsApproxEqual( points[ i ].position ) )
                {
                    return points[ i ];
                }
            }

            return null;
        }

        public void ForceRefreshPolygon()
        {
            polyInternal = null;
        }

        private void RegisterNavigationComponents( NavPoint p )
        {
            if( p == null || p.transform == null )
            {
                return;
            }

            // Ignore initialization if we've already intialized components for this transform
            if( !initTransforms.Add( p.transform ) )
            {
                return;
            }

            INavigationHitPropagator p1 = p.transform.GetComponent<INavigationHitPropagator>();
            if( p1 != null && !receivers.Contains( p1 ) )
            {
                receivers.Add( p1 );
            }

            // Companion components receive this area; MovableNavigationArea's Initialize ignores
            // every call after its first.
            MovableNavigationArea p2 = p.transform.GetComponent<MovableNavigationArea>();
            if( p2 != null )
            {
                p2.Initialize( this );
            }

            UnmergeableNavigationArea p3 = p.transform.GetComponent<UnmergeableNavigationArea>();
            if( p3 != null )
            {
                p3.Initialize( this );
            }
            
            NavMetaDataSetter p4 = p.transform.GetComponent<NavMetaDataSetter>();
            if( p4 != null )
            {
                p4.Initialize( this );
            }
        }

        public void PropagateHit( AreaNavigator navigator, AreaNavigator.SweepHitWrapper hit )
        {
            // Null receivers are removed during the loop, and i-- keeps the next entry from being
            // skipped.
            for( int i = 0; i < receivers.Count; i++ )
            {
                if( receivers[ i ] != null )
                {
                    receivers[ i ].OnNavigationHit( navigator, hit );
                }
                else
                {
                    receivers.RemoveAt( i-- );
                }
            }
        }

        public void PropagateHit( NavigationBody body, NavAABBSweepHit hit )
        {
            for( int i = 0; i < receivers.Count; i++ )
            {
                if( receivers[ i ] != null )
                {
                    receivers[ i ].OnNavigationBodyAABBHit( body, hit );
                }
                else
                {
                    receivers.RemoveAt( i-- );
                }
            }
        }

        public void PropagateHit( NavigationBody body, NavCircleSweepHit hit )
        {
            for( int i = 0; i < receivers.Count; i++ )
            {
                if( receivers[ i ] != null )
                {
                    receivers[ i ].OnNavigationBodyCircleHit( body, hit );
                }
                else
                {
                    receivers.RemoveAt( i-- );
                }
            }
        }

        public LightFallRect GetBounds()
        {
            // A movable area measures its current point positions, since the stored bounds reflect
            // where points were when added; otherwise the stored bounds are used.
            if( canEverBeMoved && points.Count > 0 )
            {
                LightFallRect r = new LightFallRect( points[ 0 ].position, Vector2.zero );
                for( int i = 1; i < points.Count; i++ )
                {
                    r.Encapsulate( points[ i ].position );
                }

                return r;
            }
            else
            {
                return ( LightFallRect )bounds;
            }
        }

        public bool AreBoundsOverlapping( NavArea other )
        {
            // Compares stored bounds only, with a tolerance of 0.001.
            return ( ( LightFallRect )bounds ).Overlaps( ( LightFallRect )other.bounds, 0.001f );
        }

        /// <summary>
        /// Rejects early when bounds do not overlap. It then raycasts between pairs of this area's
        /// points using navPoints and gridIndices. The areas touch when some ray first hits a point
        /// of area, and the callback then returns false.
        /// </summary>
        public bool IsTouchingArea( NavArea area, List<NavPoint> navPoints, List<int> gridIndices )
        {
            if( !( ( LightFallRect )bounds ).Overlaps( ( LightFallRect )area.bounds, 0.001f ) )
            {
                return false;
            }

            bool isTouching = false;
            points.ForEveryPair( ( p1, p2 ) => 
            {
                NavHit hit = NavData.Instance.RaycastLine( p1.position, p2.position, navPoints, gridIndices );
                if( hit.hasHit && hit.navPoint.area == area )
                {
                    isTouching = true;
                    return false;
                }

                return true;
            } );

            return isTouching;
        }

        public void RefreshMetaData( string key, byte[] data, Type type )
        {
            // An empty key or null data is ignored. Keys match without regard to case, so an
            // existing entry has its data replaced in place and no duplicate is added.
            if( string.IsNullOrEmpty( key ) || data == null )
            {
                return;
            }

            int keyIndex = metadata.FindIndex( k => key.Equals( k.key, StringComparison.OrdinalIgnoreCase ) );
            if( keyIndex < 0 )
            {
                AddMetaData_Internal( key, data, type );
            }
            else
            {
                metadata[ keyIndex ].data = data;
            }
        }

        /// <summary>
        /// Returns the data of the first key that matches without regard to case, or null when the
        /// key is empty or absent.
        /// </summary>
        public byte[] GetMetaData( string key )
        {
            if( !string.IsNullOrEmpty( key ) )
            {
                int keyIndex = -1;
                for( int i = 0; i < metadata.Count; ++i )
                {
                    if( metadata[ i ].key.Equals( key, StringComparison.OrdinalIgnoreCase ) )
                    {
                        keyIndex = i;
                        break;
                    }
                }

                if( keyIndex >= 0 )
                {
                    return metadata[ keyIndex ].data;
                }
            }

            return null;
        }

        private bool MetadataCompare( NavMetaData meta )
        {
            return false;
        }

        public void RemoveMetaData( string key )
        {
            if( string.IsNullOrEmpty( key ) )
            {
                return;
            }

            int keyIndex = metadata.FindIndex( k => key.Equals( k.key, StringComparison.OrdinalIgnoreCase ) );
            if( keyIndex >= 0 )
            {
                RemoveMetaData_Internal( keyIndex );
            }
        }

        private void AddMetaData_Internal( string key, byte[] bytes, Type type )
        {
            metadata.Add( new NavMetaData()
            {
                key = key,
                data = bytes
            } );
        }

        private void RemoveMetaData_Internal( int keyIndex )
        {
            metadata.RemoveAt( keyIndex );
        }

        public void UpdatePointIndex( int areaIndex, int pointIndex )
        {
            // Changes only the stored global index; the points list is not touched.
            pointIndices[ areaIndex ] = pointIndex;
        }

        public NavPoint GetPointAt( int areaIndex )
        {
            // Wraps any index into range, counting negatives from the end: with four points, -1
            // gives 3 and 5 gives 1. The area must have at least one point.
            areaIndex %= points.Count;
            if( areaIndex < 0 )
            {
                // + because it will be < 0 here
                areaIndex = points.Count + areaIndex;
            }

            return points[ areaIndex ];
        }

        public int GetPointIndex( NavPoint point )
        {
            // The point must belong to this area; its place in points selects the matching global
            // index.
            int areaIndex = points.IndexOf( point );
            return pointIndices[ areaIndex ];
        }

        public int GetPointIndex( int areaIndex )
        {
            return pointIndices[ areaIndex ];
        }

        public void Draw( Color color = default( Color ) )
        {
        }
    }

}
