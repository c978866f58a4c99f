/*
 * Builds a navigation area from this object's geometry when Start runs and keeps its activation in
 * step with the component. Start picks one source: a path terrain that makes its own collider, or
 * a solid box or polygon collider, searching the hierarchy when this object has neither. It
 * registers the vertices with NavData as a dynamic area tagged with the surface type. onInit fires
 * only when usable vertices were found, while wasInit becomes true either way. With
 * autoHandleActivation, enabling and disabling the component toggle the area.
 */
using UnityEngine;

#pragma warning disable 0067

namespace TelmeTra.CharacterNavigation { 
    public class DynamicNavigationArea : MonoBehaviour {

        public bool activateOnStart;
        public bool autoHandleActivation;
        public bool removeCollider = true;
        public Collider2D overrideCollider;
        public ESurfaceType surfaceType;

        public event System.Action onInit;

        public NavArea area { get; private set; }
        public bool wasInit { get; private set; }
        public bool isActive { get; protected set; }

        protected virtual void Start()
        {
            Transform vTransform  = null;
            Vector2[] vertices    = null;
            // An assigned override collider replaces the one on this object.
            Collider2D col        = overrideCollider == null ? GetComponent<Collider2D>() : overrideCollider;
            Ferr2DT_PathTerrain t = GetComponent<Ferr2DT_PathTerrain>();

            // A terrain that makes its own collider wins, so its path points are used instead of
            // any collider.
            if( t != null && t.createCollider )
            {
                col = null;
            }
            else if( col != null && !col.isTrigger )
            {
                // A solid collider on this object is used as is, and the terrain is ignored.
                t = null;
            }
            else
            {
                if( t == null )
                {
                    // Nothing usable is on this object, so the hierarchy is searched, terrain
                    // first.
                    t = this.GetComponentInHierarchy<Ferr2DT_PathTerrain>();
                }

                if( t == null || !t.createCollider )
                {
                    // A terrain without its own collider gives way to a collider, and trigger
                    // colliders are never taken as geometry.
                    t = null;
                    if( col == null )
                    {
                        col = this.GetComponentInHierarchy<Collider2D>();
                    }

                    if( col != null && col.isTrigger )
                    {
                        col = null;
                    }
                }
                else
                {
                    col = null;
                }
            }

            // Only box and polygon colliders yield vertices; any other collider type ends in the
            // no-area branch below.
            if( col != null )
            {
                BoxCollider2D box = col as BoxCollider2D;
                if( box != null )
                {
                    vertices = NavColliderUtil.GetBoxColliderVertexes( box );
                    vTransform = box.transform;
                }
                else
                {
                    PolygonCollider2D poly = col as PolygonCollider2D;
                    if( poly != null )
                    {
                        vertices = NavColliderUtil.GetPolygonColliderVertexes( poly );
                        vTransform = poly.transform;
                    }
                }
            }
            else if( t != null )
            {
                vertices = NavColliderUtil.TerrainToPoints( t );
                vTransform = t.transform;
            }

            if( vertices != null && vTransform != null && vertices.Length > 2 )
            {
                area = NavData.Instance.AddDynamicArea( vertices, vTransform, removeCollider );
                if( area != null )
                {
                    area.RefreshMetaData( "Surface", NoxCharacterController.GetBytesForSurface( surfaceType ), NoxCharacterController.SURFACE_TYPE_ENUM_TYPE );
                }

                bool shouldActivate = activateOnStart || autoHandleActivation;

                // isActive is preset to the opposite of the target so SetActive does not return
                // early. For example, with shouldActivate false, isActive starts true, and
                // SetActive(false) still reaches SetActive_Internal to clear area.isActive.
                isActive = !shouldActivate;
                SetActive( shouldActivate );

                wasInit = true;

                onInit.SafeInvoke();
            }
            else
            {
                // Without usable geometry the component still counts as initialized, and later
                // SetActive calls change nothing because area is null.
                area = null;
                isActive = false;
                wasInit  = true;
            }
        }

        protected virtual void OnDestroy()
        {
            if( NavData.hasInstance )
            {
                if( area != null )
                {
                    NavData.Instance.RemoveDynamicArea( area );
                }
            }
        }

        protected virtual void OnEnable()
        {
            // On the first enable, OnEnable runs before Start, so activation waits until Start has
            // built the area.
            if( wasInit && autoHandleActivation )
            {
                Activate();
            }
        }

        protected virtual void OnDisable()
        {
            if( autoHandleActivation )
            {
                Deactivate();
            }
        }

        public void Activate()
        {
            SetActive( true );
        }

        public void Deactivate()
        {
            SetActive( false );
        }

        public void SetActive( bool enable )
        {
            // Asking for the current state goes to an overridable hook instead of refreshing
            // again.
            if( isActive == enable )
            {
                OnAttemptToSetToCurrentState();
                return;
            }
        
            if( area != null )
            {
                SetActive_Internal( enable );
            }
        }

        protected virtual void SetActive_Internal( bool enable )
        {
            isActive = enable;
            area.isActive = isActive;
            if( isActive )
            {
                // Only activation refreshes grid indices and, if configured, point matrices;
                // deactivation just clears the flags.
                NavData.Instance.UpdateGridIndicesForDynamicArea( this );
                if( NavigationConfig.GetInstance().refreshMatricesOnActivation )
                {
                    area.RefreshLastMatricesForAllPoints();
                }
            }
        }

        protected virtual void OnAttemptToSetToCurrentState()
        { }
    }

}
