/*
 * Applies start-up movable and hookable settings to the navigation area built from this object,
 * and afterwards lets SetMovable and SetHookable change them. The area arrives by whichever path
 * comes first: NavArea registering this component, the sibling DynamicNavigationArea's onInit, or,
 * without that sibling, a one-shot LateUpdater callback that looks the area up by transform.
 * wasInitialized makes only the first path count, and onInit fires after the settings are applied.
 */
using UnityEngine;

#pragma warning disable 0067

namespace TelmeTra.CharacterNavigation {

    public class MovableNavigationArea : MonoBehaviour {

        public event System.Action onInit;

        public bool wasInitialized { get; private set; }
        public bool startMovable = true;
        public bool isHookableOnStart = true;

        public float pushBackForce;
        public ESurfaceType surface;

        private NavArea internalArea;
        public DynamicNavigationArea dynNavArea { get; private set; }
        /// <summary>
        /// A sibling dynamic area's area always takes precedence over the one stored at
        /// initialization.
        /// </summary>
        public NavArea area { get { return dynNavArea == null ? internalArea : dynNavArea.area; } }

        protected virtual void Awake()
        {
            dynNavArea = GetComponent<DynamicNavigationArea>();
            if( dynNavArea != null )
            {
                dynNavArea.onInit += OnDynamicAreaInit;
            }
            else if( !wasInitialized )
            {
                // The fallback runs on the same kind of update that NavData uses for its cells.
                if( NavData.Instance.updateCellsOnFixedUpdate )
                {
                    LateUpdater.onFixedUpdate += EnsureInitialization;
                }
                else
                {
                    LateUpdater.onUpdate += EnsureInitialization;
                }
            }
        }

        protected virtual void OnDestroy()
        {
            if( dynNavArea != null )
            {
                dynNavArea.onInit -= OnDynamicAreaInit;
            }

            // Both are removed because either one may have been added.
            LateUpdater.onFixedUpdate -= EnsureInitialization;
            LateUpdater.onUpdate -= EnsureInitialization;
        }

        public void Initialize( NavArea a )
        {
            // Only the first call counts, whether from NavArea registration, the dynamic area
            // event or the update fallback. Registration while the dynamic area is still being
            // built is skipped, so its onInit does the initialization.
            if( wasInitialized || ( dynNavArea != null && dynNavArea.area == null ) )
            {
                return;
            }

            InitializeInternal( a );
        }
        private void InitializeInternal( NavArea a )
        {
            wasInitialized = true;
            internalArea = a;
            // Surface metadata is written here only without a dynamic area, because
            // DynamicNavigationArea writes its own surface.
            if( area != null && dynNavArea == null )
            {
                area.RefreshMetaData( "Surface", NoxCharacterController.GetBytesForSurface( surface ), NoxCharacterController.SURFACE_TYPE_ENUM_TYPE );
            }

            SetMovable( startMovable );
            SetHookable( isHookableOnStart );
            
            onInit.SafeInvoke();
        }

        private void OnDynamicAreaInit()
        {
            // One-shot: it unsubscribes before initializing.
            dynNavArea.onInit -= OnDynamicAreaInit;
            Initialize( dynNavArea.area );
        }

        private void EnsureInitialization( float deltaTime )
        {
            LateUpdater.onFixedUpdate -= EnsureInitialization;
            LateUpdater.onUpdate      -= EnsureInitialization;

            // A failed lookup still marks the component initialized with a null area, so
            // SetMovable and SetHookable then do nothing.
            if( !wasInitialized )
            {
                InitializeInternal( FindArea() );
            }
        }

        private NavArea FindArea()
        {
            // Takes the first NavData point whose transform is this object's.
            int foundIndex = NavData.Instance.points.FindIndex( np => np.transform == transform );
            if( foundIndex < 0 )
            {
                return null;
            }

            return NavData.Instance.points[ foundIndex ].area;
        }

        public void MakeStatic()
        {
            SetMovable( false );
        }
        public void MakeMovable()
        {
            SetMovable( true );
        }
        public void SetMovable( bool isMovable )
        {
            if( area != null )
            {
                if( area.isCurrentlyMovable == isMovable )
                {
                    return;
                }

                // The cached polygon is dropped so it is rebuilt from current positions; while
                // movable, the getter rebuilds on every access anyway.
                area.ForceRefreshPolygon();
                area.isCurrentlyMovable = isMovable;

                // Grid indices and matrices refresh only when the area becomes movable.
                if( area.isCurrentlyMovable )
                {
                    NavData.Instance.UpdateGridIndicesForMovableArea( area );
                    area.RefreshLastMatricesForAllPoints();
                }
            }
        }

        public void MakeUnhookable()
        {
            SetHookable( false );
        }
        public void MakeHookable()
        {
            SetHookable( true );
        }
        public void SetHookable( bool isHookable )
        {
            if( area != null )
            {
                if( area.isHookable == isHookable )
                {
                    return;
                }

                area.isHookable = isHookable;
            }
        }
    }

}
