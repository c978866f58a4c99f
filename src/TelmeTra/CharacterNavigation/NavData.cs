/*
 * Keeps a uniform grid of collision outlines so that shape queries only test outline edges near
 * the shape, not every edge in the level. Each outline is a NavArea of ordered NavPoints, and the
 * edge from a point to its next point is "burned" into every cell it crosses: pointsGrid holds,
 * per cell, the indices into points of the points whose outgoing edge passes through that cell.
 * Areas are added through AddArea or AddDynamicArea, RefreshGrid rebuilds every cell, and movable
 * areas near the player and camera are re-bucketed each early update, with LateUpdateLastPositions
 * committing the positions that the next pass compares against. Every query (raycast, box, circle
 * and polygon overlaps, box and circle sweeps, circle casts) collects grid cells from a rect or
 * line, then the unique active points in those cells, then tests each point's edge. Many queries
 * reuse member lists as scratch space, so what those lists hold lasts only until the next call
 * that uses them.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

/// <summary>
/// This is used to update the Nav World.
/// If you want to add obstacles or updates to the Nav World Data
/// this is the single global instance to use.
/// 
/// Please note that the World is broken up into a grid
/// with each grid cell always the same size. The size per cell and the 
/// ammount of cells are set in the scene editor data, not here. Please try 
/// to appraoch the grid size desired for the lightfall world as best as possible.
/// The smaller the world, the smaller the cells should be. If the world is very
/// large or linear, the cells can be larger.
/// 
/// General must conditions:
/// - Static Collidable areas and points do not move after being added
/// - Move Collidable areas and points (if allowed) will require updating
/// - Invalid id numbers will throw an exception
/// - Take care when modifying this object, it is pretty powerful and delicate
/// </summary>
namespace TelmeTra.CharacterNavigation
{
    public class NavData : MonoBehaviour
    {
        /// <summary>
        /// World position of the grid's lower-left corner; cell (0,0) starts here and cells extend
        /// toward positive x and y.
        /// </summary>
        public Vector2 worldOrigin = Vector2.zero;
        /// <summary>
        /// Size of one cell in world units. Together with the counts below it sets the world size:
        /// 1x1 cells with 100x50 cells cover 100 by 50 units.
        /// </summary>
        public Vector2 cellSize = Vector2.one;
        /// <summary>
        /// Columns in the grid; also the row stride of every cell index (index = y * cellCountX +
        /// x).
        /// </summary>
        public int cellCountX = 100;
        public int cellCountY = 50;

        /// <summary>
        /// Read in Start and OnLevelLoaded to choose between the fixed-update and frame-update
        /// hooks; changing it afterwards does not move the existing subscriptions.
        /// </summary>
        public bool updateCellsOnFixedUpdate = true;
        public bool detailedDrawMode;

        /// <summary>
        /// One ListOfInt per cell, laid out row by row. Each int is a position in points, naming
        /// the point whose edge to its next point crosses the cell. Init and RefreshGrid size this
        /// list; burning into it before then indexes past its end.
        /// </summary>
        public List<ListOfInt> pointsGrid = new List<ListOfInt>();
        /// <summary>
        /// Every point created through CreatePointAt, where a point's position in this list equals
        /// its pointIndex. RemoveDynamicArea writes null into slots instead of removing them, so
        /// later indices do not shift; readers skip null entries.
        /// </summary>
        public List<NavPoint> points = new List<NavPoint>();
        /// <summary>
        /// Areas that passed IsValid when added; RefreshGrid, EarlyUpdate and the draw helpers walk
        /// this list.
        /// </summary>
        public List<NavArea> areas = new List<NavArea>();
        public LightFallRect bounds
        {
            get
            {
                // World size is the cell size scaled by the counts; with origin (0,0), cells of
                // (2,1) and 100x50 cells the rect is 200 by 50 starting at the origin.
                Vector2 worldSize = cellSize;
                worldSize.x *= cellCountX;
                worldSize.y *= cellCountY;
                return new LightFallRect(worldOrigin, worldSize);
            }
        }

        // Misc internal variables
        private static NavData instance;
        /// <summary>
        /// Shared buffer for the Physics2D non-allocating casts; a single RaycastAll or
        /// CircleCastAll call adds at most 25 physics hits.
        /// </summary>
        RaycastHit2D[] preAllocHits = new RaycastHit2D[25];
        public static bool hasInstance
        {
            get
            {
                // Only checks the cached reference and, unlike Instance, never searches for or
                // creates a component.
                return instance != null;
            }
        }
        public static NavData Instance
        {
            // Resolves lazily: the cached instance, then any NavData in the scene, then a NavData
            // on a game object named "NavigationData", and finally a new component on that object,
            // created first if needed.
            get { 
                if (instance == null) {
                    instance = GameObject.FindObjectOfType<NavData>() as NavData;
                    if (instance == null)
                    {
                        // find it manually
                        GameObject go = GameObject.Find("NavigationData");
                        if(go == null)
                        {
                            // Add it if necessary
                            go = new GameObject("NavigationData");
                        }
                        // now get the component and don't search anymore
                        instance = go.GetComponent<NavData>();
                        if (instance == null)
                        {
                            // if it did not exis, keep the new game object
                            // and add the component
                            instance = go.AddComponent<NavData>();
                        }
                    }
                }
                return instance; 
            }
        }

        // Singleton
        void CheckSingleton()
        {
            // The first NavData to run this becomes the instance; the same component may run it
            // again. A second NavData removes itself, so one grid backs every query.
            if(instance == null || instance == this) {
                instance = this;

                // on assign, if we are the instance, add the points back into the move lists
                for(int i = 0; i < areas.Count; i++)
                {
                    // Runs each time this component becomes or confirms itself as the instance, so
                    // every area rebuilds its point list before any update touches it.
                    areas[i].PopulatePointsList();
                }
            }
            else {
                // Destroys only the duplicate component, not its game object, and does so at once
                // rather than at the end of the frame.
                DestroyImmediate(this);
            }
        }

        // Initializing
        public void Init()
        {
            // cleanup
            areas.Clear();
            // Points and areas are cleared along with the grid because stored point indices would
            // no longer match a fresh grid.
            points.Clear();
            pointsGrid.Clear();

            // generate new grid
            int cellCount = cellCountX * cellCountY;
            // One empty list per cell; the default 100x50 grid gets 5000 lists.
            for(int i = 0; i < cellCount; i++)
            {
                pointsGrid.Add(new ListOfInt());
            }
        }

        // Unity Functions
        void Awake()
        {
            CheckSingleton();
        }

        void Start()
        {
            // Subscribes for later level loads, then handles the current level at once because it
            // may already be loaded.
            Singletons.levelManager.onLevelLoaded += OnLevelLoaded;
            OnLevelLoaded();
            // The grid update and the last-position commit go on the same loop, so positions
            // recorded during an update are committed before the next update compares against
            // them.
            if(updateCellsOnFixedUpdate)
            {
                EarlyUpdater.onFixedUpdate += EarlyUpdate;
                LateUpdater.onFixedUpdate += LateUpdateLastPositions;
            }
            else
            {
                EarlyUpdater.onUpdate += EarlyUpdate;
                LateUpdater.onUpdate += LateUpdateLastPositions;
            }
            
        }

        void OnDestroy()
        {
            // Clears the static reference only if it points at this component, so a destroyed
            // duplicate leaves the real instance in place.
            if (instance == this) { instance = null; }

            if (DrawTool.hasInstance)
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines -= DrawAreas;
                DrawTool.GetInstance().onDrawGameOrSceneLines -= DrawGrid;
                DrawTool.GetInstance().onDrawGameOrSceneLines -= DrawPoints;
            }
            if (Singletons.levelManager != null)
            {
                Singletons.levelManager.onLevelLoaded -= OnLevelLoaded;
            }

            // Unsubscribes from both loops whatever updateCellsOnFixedUpdate says; removing a
            // handler that was never added does nothing in C#.
            EarlyUpdater.onFixedUpdate -= EarlyUpdate;
            LateUpdater.onFixedUpdate -= LateUpdateLastPositions;
            EarlyUpdater.onUpdate -= EarlyUpdate;
            LateUpdater.onUpdate -= LateUpdateLastPositions;
        }

        void OnLevelLoaded()
        {
            // Delays the collider cleanup to the start of the next update of the chosen kind, not
            // the load callback itself.
            if (updateCellsOnFixedUpdate)
            {
                EarlyUpdater.DoAtStartOfFixedUpdate(PreFirstUpdate);
            }
            else
            {
                EarlyUpdater.DoAtStartOfUpdate(PreFirstUpdate);
            }
        }

        void PreFirstUpdate()
        {
            for (int i = 0; i < points.Count; i++)
            {
                // Skips null slots and dynamic points; AddDynamicArea handles colliders of dynamic
                // areas itself.
                if (points[i] != null && !points[i].isDynamic)
                {
                    RemoveColldier(points[i].transform);
                }
            }
        }

        /// <summary>
        /// Removes the Collider2D on the given transform, if it has one; a null transform is
        /// ignored. Unity's Destroy takes effect at the end of the frame.
        /// </summary>
        void RemoveColldier(Transform tr)
        {
            if(tr == null) { return; }
            Collider2D col2d = tr.GetComponent<Collider2D>();
            if (col2d != null)
            {
                Destroy(col2d);
            }
        }

        void EarlyUpdate(float deltaTime)
        {
            // Without the player, its block, the block's controller or the camera there is no
            // region to test, so nothing is refreshed this step.
            if (Singletons.noxController == null || Singletons.noxBlox == null || Singletons.noxBlox.blox == null || Singletons.camera2d == null)
            {
                return;
            }

            // The region of interest starts as the player's collider bounds and takes in the
            // controlled block's bounds whenever its control mode is anything but Nothing.
            LightFallRect aabb = (LightFallRect)Singletons.noxController.cachedCollider.bounds;
            if (Singletons.noxBlox.blox.controlMode != BloxControlMode.Nothing)
            {
                aabb.Encapsulate((LightFallRect)Singletons.noxBlox.blox.cachedCollider2D.bounds);
            }
            // Viewport corners (0,0) and (1,1) give the world-space lower-left and upper-right of
            // the visible area, whose rect is added to the region.
            Vector2 camMin = Singletons.camera2d.cam.ViewportToWorldPoint(Vector3.zero).ToVector2();
            Vector2 camMax = Singletons.camera2d.cam.ViewportToWorldPoint(new Vector3(1, 1, 0)).ToVector2();
            aabb.Encapsulate(new LightFallRect(camMin, camMax - camMin));
            // The region is then enlarged by 10 horizontally and 7.5 vertically through Grow, so
            // areas slightly outside the view are still kept current.
            aabb.Grow(10f, 7.5f);

            for (int i = 0; i < areas.Count; i++)
            {
                if (areas[i].isCurrentlyMovable)
                {
                    // An active movable area overlapping the region gets its grid cells moved;
                    // other movable areas only refresh their polygon and keep their old cells.
                    bool refreshCells = areas[i].isActive && aabb.Overlaps(areas[i].GetBounds(), 0.001f);
                    if (refreshCells)
                    {
                        UpdateGridIndicesForMovableArea_Internal(areas[i]);
                    }
                    else
                    {
                        areas[i].ForceRefreshPolygon();
                    }
                }
            }
        }

        /// <summary>
        /// Commits the positions recorded by UpdateGridIndicesForMovableArea_Internal into
        /// lastPosition and empties the queue. Until this runs, lastPosition still holds the
        /// positions the grid was last built from, which the next diff needs.
        /// </summary>
        void LateUpdateLastPositions(float deltaTime)
        {
            for (int i = 0; i < ddUpdateData.Count; i++)
            {
                PositionUpdateData pud = ddUpdateData[i];
                pud.nav.lastPosition = pud.pos;
            }
            ddUpdateData.Clear();
        }

        /// <summary>
        /// Scratch lists for the old and new cells of one edge; both are cleared after each edge so
        /// GetGridCellsFromLine, which appends, starts empty.
        /// </summary>
        List<int> ddOldIndices = new List<int>();
        List<int> ddNewIndices = new List<int>();
        /// <summary>
        /// Pairs a point with the position to write into its lastPosition in the late update.
        /// </summary>
        class PositionUpdateData { public NavPoint nav; public Vector2 pos; }
        List<PositionUpdateData> ddUpdateData = new List<PositionUpdateData>();
        public void UpdateGridIndicesForMovableArea(NavArea area)
        {
            // Null-checked public entry to the same re-bucketing that EarlyUpdate runs for movable
            // areas.
            if (area == null) { return; }
            UpdateGridIndicesForMovableArea_Internal(area);
        }

        /// <summary>
        /// For each point, compares its edge as last committed (lastPosition of it and its next
        /// point) with the edge now. If either end moved, the point's index is removed from every
        /// cell of the old edge and added to every cell of the new one. Example with 1x1 cells at
        /// the origin and cellCountX 100: an edge from (0.5,0.5) to (1.5,0.5) lying in cells 0 and
        /// 1 that moves to y 1.5 is taken out of cells 0 and 1 and added to cells 100 and 101.
        /// </summary>
        void UpdateGridIndicesForMovableArea_Internal(NavArea area)
        {
            for (int i = 0; i < area.points.Count; i++)
            {
                NavPoint p = area.points[i];
                // Points whose transform is gone are left where they are in the grid and get no
                // position record.
                if (p.transform == null) { continue; }

                NavPoint pNext = p.GetNext();
                Vector2 oldPos = p.lastPosition;
                Vector2 oldPosNext = pNext.lastPosition;

                // The current position is queued even when nothing moved, so every live point's
                // lastPosition is refreshed in the late update.
                PositionUpdateData pud = new PositionUpdateData() { nav = p, pos = p.position };
                ddUpdateData.Add(pud);
                // The edge is compared at both ends because moving the next point alone also
                // changes which cells this point's edge crosses.
                if (!oldPos.IsApproxEqual(pud.pos) || !oldPosNext.IsApproxEqual(pNext.position))
                {
                    GetGridCellsFromLine(oldPos, oldPosNext, ddOldIndices);
                    GetGridCellsFromLine(pud.pos, pNext.position, ddNewIndices);

                    for (int j = 0; j < ddOldIndices.Count; j++)
                    {
                        // List.Remove takes out the first matching index only.
                        pointsGrid[ddOldIndices[j]].list.Remove(p.pointIndex);
                    }
                    for (int j = 0; j < ddNewIndices.Count; j++)
                    {
                        pointsGrid[ddNewIndices[j]].list.Add(p.pointIndex);
                    }

                    ddOldIndices.Clear();
                    ddNewIndices.Clear();
                }
            }
        }

        public void UpdateGridIndicesForDynamicArea(DynamicNavigationArea area)
        {
            if (area == null) { return; }
            // Unwraps the NavArea held by the component and goes on with the overload below.
            UpdateGridIndicesForDynamicArea(area.area);
        }

        /// <summary>
        /// Same old-edge versus new-edge re-bucketing as the movable version, but it neither skips
        /// points without a transform nor queues positions, so lastPosition is not changed here.
        /// </summary>
        public void UpdateGridIndicesForDynamicArea(NavArea area)
        {
            if (area == null) { return; }
            for (int i = 0; i < area.points.Count; i++)
            {
                NavPoint p = area.points[i];

                Vector2 oldPos = p.lastPosition;
                NavPoint pNext = p.GetNext();
                Vector2 oldPosNext = pNext.lastPosition;
                
                if (!oldPos.IsApproxEqual(p.position) || !oldPosNext.IsApproxEqual(pNext.position))
                {
                    GetGridCellsFromLine(oldPos, oldPosNext, ddOldIndices);
                    GetGridCellsFromLine(p.position, pNext.position, ddNewIndices);

                    for(int j = 0; j < ddOldIndices.Count; j++)
                    {
                        pointsGrid[ddOldIndices[j]].list.Remove(p.pointIndex);
                    }
                    for (int j = 0; j < ddNewIndices.Count; j++)
                    {
                        pointsGrid[ddNewIndices[j]].list.Add(p.pointIndex);
                    }

                    ddOldIndices.Clear();
                    ddNewIndices.Clear();

                }
            }
        }
        
        // Utilities
        public GridPos WorldToGrid(Vector2 worldPos)
        {
            // Works relative to the grid origin. The cast to int truncates toward zero and the
            // result is clamped, so any position outside the grid maps to the nearest border cell.
            // Example with 2x1 cells at the origin and a 100x50 grid: (5.3, -4) gives x = 2 and y
            // = -4, clamped to 0.
            worldPos -= worldOrigin;
            int x = Mathf.Clamp((int)(worldPos.x / cellSize.x), 0, cellCountX-1);
            int y = Mathf.Clamp((int)(worldPos.y / cellSize.y), 0, cellCountY-1);
            return new GridPos(x, y);
        }

        public int WorldPosToIndex(Vector2 worldPos)
        {
            // Because WorldToGrid clamps, any world position, even far outside the grid, yields a
            // valid cell index.
            GridPos gp = WorldToGrid(worldPos);
            return GridPosToIndex(gp);
        }

        public Vector2 IndexToWorldPos(int index)
        {
            // Inverse of the row layout: with cellCountX 100, index 205 is column 5, row 2. The
            // result is the cell's lower-left corner, not its center.
            int x = index % cellCountX;
            int y = index / cellCountX;
            Vector2 worldPos = new Vector2(x * cellSize.x, y * cellSize.y) + worldOrigin;
            return worldPos;
        }

        public Rect GridIndexToRect(int index)
        {
            // Rect of the cell's area, from its lower-left corner and the shared cell size.
            return new Rect(IndexToWorldPos(index), cellSize);
        }

        public int GridPosToIndex(GridPos gridPos)
        {
            // Row-major index with no range check; callers must pass in-range coordinates, as
            // WorldToGrid already does.
            return (gridPos.y * cellCountX) + gridPos.x;
        }

        public int GridPosToIndex(int gridX, int gridY)
        {
            return (gridY * cellCountX) + gridX;
        }

        public Vector2 GridToWorld(GridPos gridPos)
        {
            // Lower-left corner of the cell, unclamped, so out-of-range coordinates give positions
            // outside the grid.
            return new Vector2(gridPos.x * cellSize.x, gridPos.y * cellSize.y) + worldOrigin;
        }

        public bool IsInNavigationGrid(LightFallRect aabb)
        {
            LightFallRect bounds = this.bounds;
            // A rect counts as inside only when all four of its corners lie within the grid
            // bounds.
            return bounds.Contains(aabb.position) && 
                bounds.Contains(aabb.bottomRight) && 
                bounds.Contains(aabb.max) && 
                bounds.Contains(aabb.topLeft);
        }

        public bool IsInNavigationGrid(Vector2 pt)
        {
            return bounds.Contains(pt);
        }

        public bool IsInNavigationGrid(LightFallRect aabb, out LightFallRect bounds)
        {
            // Same test, also handing back the computed bounds so the caller need not rebuild
            // them.
            bounds = this.bounds;
            return bounds.Contains(aabb.position) &&
                bounds.Contains(aabb.bottomRight) &&
                bounds.Contains(aabb.max) &&
                bounds.Contains(aabb.topLeft);
        }

        public bool IsInNavigationGrid(Vector2 pt, out LightFallRect bounds)
        {
            bounds = this.bounds;
            return bounds.Contains(pt);
        }

        public void GetNavPointsForGridCell(GridPos gridPos, List<NavPoint> list)
        {
            // Forwards to the index form through the row-major conversion.
            GetNavPointsForGridCell(gridPos.x, gridPos.y, list);
        }

        public void GetNavPointsForGridCell(int gridX, int gridY, List<NavPoint> list)
        {
            GetNavPointsForGridCell(GridPosToIndex(gridX, gridY), list);
        }

        public void GetNavPointsForGridCell(int index, List<NavPoint> list)
        {
            // An index outside the grid adds nothing. Active points are appended to the caller's
            // list without clearing it or removing duplicates.
            if (index < 0 || index >= pointsGrid.Count) { return; }
            for (int i = 0; i < pointsGrid[index].list.Count; i++)
            {
                NavPoint np = points[pointsGrid[index].list[i]];
                if (np != null && np.isActive)
                {
                    list.Add(points[pointsGrid[index].list[i]]);
                }
            }
        }

        HashSet<NavPoint> navPointsHash = new HashSet<NavPoint>();
        /// <summary>
        /// Gathers the active points from several cells without duplicates: an edge crossing
        /// several cells is listed in each, and the hash set keeps only its first sighting. Appends
        /// to navPoints without clearing it and does no range check on the indices.
        /// </summary>
        public void GetNavPointsForGridCells(List<int> gridIndices, List<NavPoint> navPoints)
        {
            navPointsHash.Clear();
            for (int i = 0; i < gridIndices.Count; i++)
            {
                int index = gridIndices[i];

                ListOfInt loi = pointsGrid[index];

                for (int j = 0; j < loi.list.Count; j++)
                {
                    NavPoint np = points[loi.list[j]];
                    if (np != null && np.isActive && navPointsHash.Add(np))
                    {
                        navPoints.Add(np);
                    }
                }
            }
        }

        /// <summary>
        /// Adds every cell in the inclusive block between the cells of the rect's corners, column
        /// by column. Example with cellCountX 100: a rect whose corners fall in cells (2,3) and
        /// (4,3) adds 302, 303 and 304. Both corners are clamped, so a rect that is partly off the
        /// grid still yields border cells.
        /// </summary>
        public void GetGridCellsFromRect(LightFallRect rect, List<int> gridIndices)
        {
            GridPos gp_min = WorldToGrid(rect.min);
            GridPos gp_max = WorldToGrid(rect.max);
            int xDiff = gp_max.x - gp_min.x;
            int yDiff = gp_max.y - gp_min.y;
            for (int x = 0; x <= xDiff; x++)
            {
                for (int y = 0; y <= yDiff; y++)
                {
                    gridIndices.Add(GridPosToIndex(gp_min.x + x, gp_min.y + y));
                }
            }
        }

        /// <summary>
        /// Visits the block of cells between the two endpoints' cells, starting at p1's cell and
        /// stepping toward p2, and keeps each cell whose rect meets or holds the segment. Every
        /// cell of that block is tested once, so an edge from cell (0,0) to cell (2,1) tests 6
        /// cells. Appends to the list without clearing it.
        /// </summary>
        public void GetGridCellsFromLine(Vector2 p1, Vector2 p2, List<int> gridIndices)
        {
            GridPos gp1 = WorldToGrid(p1);
            GridPos gp2 = WorldToGrid(p2);

            int diffX = Mathf.Abs(gp2.x - gp1.x);
            int diffY = Mathf.Abs(gp2.y - gp1.y);
            // The steps follow the endpoint order, so p1's cell is visited first whichever way the
            // line runs.
            int stepX = gp2.x >= gp1.x ? 1 : -1;
            int stepY = gp2.y >= gp1.y ? 1 : -1;

            GridPos gp = gp1;
            for (int dX = 0; dX <= diffX; dX++)
            {
                for (int dY = 0; dY <= diffY; dY++)
                {
                    Vector2 pos = GridToWorld(gp);
                    LightFallRect cell = new LightFallRect(pos, cellSize);
                    if (cell.IntersectsOrContains(p1, p2))
                    {
                        int index = GridPosToIndex(gp);
                        gridIndices.Add(index);
                    }
                    gp.y += stepY;
                }
                gp.x += stepX;
                // Resets to p1's row before starting the next column.
                gp.y = gp1.y;
            }
        }

        public void GetNavPointsFromLine(Vector2 p1, Vector2 p2, List<NavPoint> navPoints, List<int> gridIndexes)
        {
            // Appends to both caller lists; callers that reuse them clear them first.
            GetGridCellsFromLine(p1, p2, gridIndexes);
            GetNavPointsForGridCells(gridIndexes, navPoints);
        }

        HashSet<int> gridHash = new HashSet<int>();
        /// <summary>
        /// Like GetGridCellsFromLine for several segments, with a hash set shared across the whole
        /// batch so a cell crossed by more than one segment is added once.
        /// </summary>
        void GetGridCellsFromLines(List<LineSegment> lines, List<int> gridIndices)
        {
            gridHash.Clear();
            for (int i = 0; i < lines.Count; i++)
            {
                GetGridCellsFromLineWithCache(lines[i], gridIndices);
            }
        }

        void GetGridCellsFromLineWithCache(LineSegment line, List<int> gridIndices)
        {
            GridPos gp1 = WorldToGrid(line.from);
            GridPos gp2 = WorldToGrid(line.to);

            int diffX = Mathf.Abs(gp2.x - gp1.x);
            int diffY = Mathf.Abs(gp2.y - gp1.y);
            int stepX = gp2.x >= gp1.x ? 1 : -1;
            int stepY = gp2.y >= gp1.y ? 1 : -1;

            GridPos gp = gp1;
            for (int dX = 0; dX <= diffX; dX++)
            {
                for (int dY = 0; dY <= diffY; dY++)
                {
                    // Performance improvement, try not to add indices in, causes garbage
                    int index = GridPosToIndex(gp);
                    // Cells already added by an earlier segment of the batch skip the rect test as
                    // well as the append.
                    if (!gridHash.Contains(index))
                    {
                        Vector2 pos = GridToWorld(gp);
                        LightFallRect cell = new LightFallRect(pos, cellSize);
                        if (cell.IntersectsOrContains(line.from, line.to))
                        {
                            gridHash.Add(index);
                            gridIndices.Add(index);
                        }
                    }
                    gp.y += stepY;
                }
                gp.x += stepX;
                gp.y = gp1.y;
            }
        }

        // Add / Remove a collidable area, use in the scene normally
        public void AddArea(Vector2[] vertices, Transform trans)
        {
            // Adds an area that is not marked dynamic. Its points are created but not burned into
            // the grid here; they enter it through RefreshGrid or, for movable areas, through the
            // movement update.
            AddArea(vertices, trans, NavigationConfig.GetInstance().IsMovable(trans), false);
        }

        public NavArea AddDynamicArea(Vector2[] vertices, Transform trans, bool removeCollider = true)
        {
            // Unlike AddArea, every edge of the new area is burned into the grid at once; the
            // scratch list is cleared before each edge because BurnLine appends to it.
            NavArea area = AddArea(vertices, trans, NavigationConfig.GetInstance().IsMovable(trans), true);
            List<int> array = new List<int>();

            area.points.ForEveryPair((p1, p2) =>
            {
                array.Clear();
                BurnLine(p1, p2, array);
                return true;
            });

            // The collider goes by default, leaving the nav outline to describe the shape; passing
            // false keeps it.
            if (removeCollider)
            {
                RemoveColldier(trans);
            }

            // The area is returned even when it failed IsValid and so was never added to areas.
            return area;
        }

        public void RemoveDynamicArea(NavArea area)
        {
            // Static and movable areas are left untouched.
            if (!area.isDynamic)
            {
                return;
            }

            for (int i = 0; i < area.points.Count; i++)
            {
                // Slots are nulled rather than removed so every other point keeps its index; grid
                // cells may still name these indices, and every reader checks for null.
                points[area.points[i].pointIndex] = null;
            }
            areas.Remove(area);
        }

        NavArea AddArea(Vector2[] vertices, Transform trans, bool isMovable, bool isDynamic)
        {
            NavArea area = new NavArea();

            // The given flags are stored before any point is created, so the points see a fully
            // set-up area.
            area.canEverBeMoved = isMovable;
            area.isDynamic = isDynamic;
            // An area can be merged unless its transform carries an UnmergeableNavigationArea
            // component.
            area.canBeMerged = trans.GetComponent<UnmergeableNavigationArea>() == null;
            for (int i = 0; i < vertices.Length; i++)
            {
                // Each vertex becomes a point appended to the global points list and linked to the
                // area, in vertex order.
                CreatePoint(vertices[i], trans, area);
            }
            // cull short edges on load
            area.RemoveShortLines(NavigationConfig.GetInstance().minLineLength);

            // Areas that fail IsValid after culling are not stored, so updates, RefreshGrid and
            // drawing never see them.
            if (area.IsValid())
            {
                areas.Add(area);
            }

            return area;
        }

        NavPoint CreatePoint(Vector2 position, Transform trans, NavArea area)
        {
            // The -1 is passed through as the area index of the new point.
            return CreatePointAt(position, trans, area, -1);
        }

        NavPoint CreatePointAt(Vector2 position, Transform trans, NavArea area, int areaIndex)
        {
            // Taking the index from the list count before adding keeps pointIndex equal to the
            // point's position in points.
            int index = points.Count;
            NavPoint np = new NavPoint(position, trans, index, area, areaIndex);
            points.Add(np);
            return np;
        }

        // Query Utilities
        public NavHit RaycastLine(Vector2 v1, Vector2 v2, List<NavPoint> navPoints, List<int> gridIndices)
        {
            // Finds the nearest crossing of the segment v1 to v2 with any edge in the cells it
            // passes through; nearness is the squared distance from v1. With no crossing the
            // default NavHit is returned. The two lists are appended to, not cleared.
            GetNavPointsFromLine(v1, v2, navPoints, gridIndices);
            NavHit minHit = new NavHit();
            float minDist = float.MaxValue;
            for (int i = 0; i < navPoints.Count; i++)
            {
                NavPoint np = navPoints[i];
                NavPoint next = np.GetNext();
                bool hasHit;
                Vector2 hit = Vector2Util.FindIntersectionPoint(v1, v2, np.position, next.position, out hasHit);
                if (hasHit)
                {
                    float dist = LightfallUtilities.SqDistance(v1, hit);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        // A strictly smaller distance replaces the best hit, so on a tie the first
                        // edge found wins.
                        minHit = new NavHit(np, hit);
                    }
                }
            }
            return minHit;
        }
        
        /// <summary>
        /// Returns every crossing along v1 to v2, in a new list sorted nearest to v1 first.
        /// </summary>
        public List<NavHit> RaycastLineAll(Vector2 v1, Vector2 v2, List<NavPoint> navPoints, List<int> gridIndices)
        {
            GetNavPointsFromLine(v1, v2, navPoints, gridIndices);
            List<NavHit> hits = new List<NavHit>();
            for (int i = 0; i < navPoints.Count; i++)
            {
                NavPoint np = navPoints[i];
                NavPoint next = np.GetNext();

                // Edges that share an exact endpoint with the query line are skipped, so a line
                // drawn from an outline vertex does not report the edges meeting at that vertex.
                if (np.position == v1 || np.position == v2 || next.position == v1 || next.position == v2) { continue; }

                bool hasHit;
                Vector2 hit = Vector2Util.FindIntersectionPoint(v1, v2, np.position, next.position, out hasHit);
                if (hasHit)
                {
                    hits.Add(new NavHit(np, hit));
                }
            }
            SortClosestToPoint(hits, v1);
            return hits;
        }

        public void SortClosestToPoint(List<NavHit> hits, Vector2 position)
        {
            // Zero or one hit needs no sort.
            if(hits.Count <= 1) { return; }

            hits.Sort(delegate (NavHit p1, NavHit p2)
            {
                // Orders by true distance to the given position; List.Sort does not promise to
                // keep the order of equal entries.
                float p1_d = Vector2.Distance(p1.point, position);
                float p2_d = Vector2.Distance(p2.point, position);
                if (p1_d > p2_d)
                {
                    return 1;
                }
                else if (p1_d < p2_d)
                {
                    return -1;
                }
                return 0;
            });
        }

        // Burning
        public void BurnLine(NavPoint from, NavPoint to, List<int> indices)
        {
            // Marks every cell the edge from-to crosses as holding from's index; an edge is always
            // stored under its starting point. The list is appended to, and duplicates in a cell
            // are not checked.
            GetGridCellsFromLine(from.position, to.position, indices);
            for(int i = 0; i < indices.Count; i++)
            {
                pointsGrid[indices[i]].list.Add(from.pointIndex);
            }
        }

        void ReplaceBurn(NavPoint eraseFrom, NavPoint eraseTo, NavPoint replaceA, NavPoint replaceB, NavPoint replaceC, List<int> gridIndices)
        {
            // Each call appends to gridIndices, so clearing it between them keeps one segment's
            // cells out of the next.
            gridIndices.Clear();
            // Takes out the old edge, then burns A-B and B-C, the two edges that now cover that
            // stretch through B.
            UnburnLine(eraseFrom, eraseTo, gridIndices);
            gridIndices.Clear();
            BurnLine(replaceA, replaceB, gridIndices);
            gridIndices.Clear();
            BurnLine(replaceB, replaceC, gridIndices);
        }

        public void UnburnLine(NavPoint from, NavPoint to, List<int> gridIndices)
        {
            // Finds the point by searching the list, not by its pointIndex; a point missing from
            // the list gives -1, which matches nothing.
            int fromIndex = points.IndexOf(from);
            GetGridCellsFromLine(from.position, to.position, gridIndices);
            for (int i = 0; i < gridIndices.Count; i++)
            {
                ListOfInt loi = pointsGrid[gridIndices[i]];
                // Removes one occurrence of the index per cell.
                loi.list.Remove(fromIndex);
            }
        }

        // clears and regenerates the grid
        public void RefreshGrid()
        {
            // Discards every cell and re-burns every edge of every stored area; areas not in the
            // list, such as removed dynamic ones, no longer appear in any cell.
            int cellCount = cellCountX * cellCountY;
            pointsGrid.Clear();
            for (int i = 0; i < cellCount; i++)
            {
                pointsGrid.Add(new ListOfInt());
            }

            List<int> gridIndices = new List<int>();
            for (int outer = 0; outer < areas.Count; outer++)
            {
                for (int i = 0; i < areas[outer].points.Count; i++)
                {
                    int j = i + 1;
                    // The last point links back to the first, closing the outline.
                    if (j >= areas[outer].points.Count) { j = 0; }
                    NavPoint p1 = areas[outer].points[i];
                    NavPoint p2 = areas[outer].points[j];

                    gridIndices.Clear();
                    BurnLine(p1, p2, gridIndices);
                }
            }
        }

        // Casting

        // AABB tests
        List<LineSegment> aabbOverlapSides = new List<LineSegment>(4);
        List<Vector2> aabbOverlapIntersections = new List<Vector2>(2);
        /// <summary>
        /// Clips each edge against the box. Two side crossings mean the edge passes through, and
        /// the piece between them is kept; one crossing means one end lies inside, and the piece
        /// from the crossing to that end is kept. Edges with no crossing, including edges entirely
        /// inside, add nothing. Pieces whose two ends sit on the same box side within tolerance are
        /// dropped. Hits are appended to the list, so true may also reflect earlier contents.
        /// </summary>
        public bool AABBOverlapAgainstPoints(LightFallRect aabb, List<NavPoint> navPoints, ref List<NavAABBOverlapHit> hits, float tolerance = 0.001f, bool draw = false)
        {
            if (hits == null) { hits = new List<NavAABBOverlapHit>(); }

            aabbOverlapSides.Clear();
            aabbOverlapSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Bottom).line);
            aabbOverlapSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Right).line);
            aabbOverlapSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Top).line);
            aabbOverlapSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Left).line);

            for (int i = 0; i < navPoints.Count; i++)
            {
                LineSegment line = new LineSegment(navPoints[i].position, navPoints[i].GetNext().position, false);
                aabbOverlapIntersections.Clear();
                for (int j = 0; j < aabbOverlapSides.Count; j++)
                {
                    Vector2 sideImpact;
                    if (aabbOverlapSides[j].Intersects(line, out sideImpact))
                    {
                        aabbOverlapIntersections.Add(sideImpact);
                        // At most two crossings are taken per edge; later sides are not tested.
                        if (aabbOverlapIntersections.Count > 1) { break; }
                    }
                }

                // length 2
                if (aabbOverlapIntersections.Count > 1)
                {
                    // Offsets from the box corner, which the checks below compare with 0 and with
                    // the box width and height.
                    Vector2 p1 = aabbOverlapIntersections[0] - aabb.position;
                    Vector2 p2 = aabbOverlapIntersections[1] - aabb.position;
                    RectLocalSpacePoint rlp1 = new RectLocalSpacePoint(p1, p1.InverseScale(aabb.size), aabbOverlapIntersections[0]);
                    RectLocalSpacePoint rlp2 = new RectLocalSpacePoint(p2, p2.InverseScale(aabb.size), aabbOverlapIntersections[1]);

                    // skip check
                    bool doIncompleteCheck = true;

                    // check single width
                    if (rlp1.pos.x.IsApproxOrLess(0f, tolerance))
                    {
                        if (rlp2.pos.x.IsApproxOrLess(0f, tolerance))
                        {
                            doIncompleteCheck = false;
                        }
                    }
                    else if (rlp1.pos.x.IsApproxOrMore(aabb.width, tolerance))
                    {
                        if (rlp2.pos.x.IsApproxOrMore(aabb.width, tolerance))
                        {
                            doIncompleteCheck = false;
                        }
                    }

                    // check height
                    if (doIncompleteCheck)
                    {
                        if (rlp1.pos.y.IsApproxOrLess(0f, tolerance))
                        {
                            if (rlp2.pos.y.IsApproxOrLess(0f, tolerance))
                            {
                                doIncompleteCheck = false;
                            }
                        }
                        else if (rlp1.pos.y.IsApproxOrMore(aabb.height, tolerance))
                        {
                            if (rlp2.pos.y.IsApproxOrMore(aabb.height, tolerance))
                            {
                                doIncompleteCheck = false;
                            }
                        }
                    }

                    // perform add
                    if (doIncompleteCheck)
                    {
                        LineSegment complete = new LineSegment(rlp1.world, rlp2.world, false);
                        // The clipped piece is flipped if needed so it runs the same way as the
                        // edge it came from.
                        if (Vector2.Dot(complete.direction, line.direction) < 0) { complete.Invert(); }

                        hits.Add(new NavAABBOverlapHit(navPoints[i], complete, rlp1, rlp2));
                    }
                }
                // length n == 1
                else if (aabbOverlapIntersections.Count > 0)
                {
                    Vector2 p1 = aabbOverlapIntersections[0] - aabb.position;
                    RectLocalSpacePoint rlp1 = new RectLocalSpacePoint(p1, p1.InverseScale(aabb.size), aabbOverlapIntersections[0]);

                    // validate segment partially crossing line
                    RectLocalSpacePoint rlp2;
                    bool hasNextFirst;
                    // If the edge's start lies in the box, the piece runs from that start to the
                    // crossing; otherwise the edge's end is taken as the inside end, and the piece
                    // runs from the crossing to it. Either way it keeps the edge's direction.
                    if(aabb.Contains(line.from)) 
                    {
                        Vector2 p2 = line.from - aabb.position;
                        rlp2 = new RectLocalSpacePoint(p2, p2.InverseScale(aabb.size), line.from);
                        hasNextFirst = true;
                    }
                    else
                    {
                        Vector2 p2 = line.to - aabb.position;
                        rlp2 = new RectLocalSpacePoint(p2, p2.InverseScale(aabb.size), line.to);
                        hasNextFirst = false;
                    }

                    // skip check
                    bool doIncompleteCheck = true;

                    // check single width
                    if (rlp1.pos.x.IsApproxOrLess(0f, tolerance))
                    {
                        if (rlp2.pos.x.IsApproxOrLess(0f, tolerance))
                        {
                            doIncompleteCheck = false;
                        }
                    }
                    else if (rlp1.pos.x.IsApproxOrMore(aabb.width, tolerance))
                    {
                        if (rlp2.pos.x.IsApproxOrMore(aabb.width, tolerance))
                        {
                            doIncompleteCheck = false;
                        }
                    }

                    // check height
                    if (doIncompleteCheck)
                    {
                        if (rlp1.pos.y.IsApproxOrLess(0f, tolerance))
                        {
                            if (rlp2.pos.y.IsApproxOrLess(0f, tolerance))
                            {
                                doIncompleteCheck = false;
                            }
                        }
                        else if (rlp1.pos.y.IsApproxOrMore(aabb.height, tolerance))
                        {
                            if (rlp2.pos.y.IsApproxOrMore(aabb.height, tolerance))
                            {
                                doIncompleteCheck = false;
                            }
                        }
                    }

                    // perform add
                    if (doIncompleteCheck)
                    {
                        LineSegment complete;
                        if(hasNextFirst) { complete = new LineSegment(rlp2.world, rlp1.world, false); }
                        else { complete = new LineSegment(rlp1.world, rlp2.world, false); }

                        // In this case the inside end is passed first and the crossing second.
                        hits.Add(new NavAABBOverlapHit(navPoints[i], complete, rlp2, rlp1));
                    }

                }
            }

            return hits.Count > 0;
        }

        /// <summary>
        /// Clears the caller's lists, or creates them when null, then fills them with the cells
        /// under the box and the unique active points in them before clipping. The lists are reused
        /// across calls to avoid allocations, and on return they show what was examined.
        /// </summary>
        public bool AABBOverlapTest(LightFallRect aabb, ref List<int> gridCells, ref List<NavPoint> points, ref List<NavAABBOverlapHit> hits, float tolerance = 0.001f, bool draw = false)
        {
            if (hits == null) { hits = new List<NavAABBOverlapHit>(); }
            else { hits.Clear(); }

            if (points == null) { points = new List<NavPoint>(); }
            else { points.Clear(); }

            if (gridCells == null) { gridCells = new List<int>(); }
            else { gridCells.Clear(); }

            GetGridCellsFromRect(aabb, gridCells);
            GetNavPointsForGridCells(gridCells, points);

            return AABBOverlapAgainstPoints(aabb, points, ref hits, tolerance, draw);
        }

        /// <summary>
        /// Leading sides and corners for one sweep, and the candidate hits found with them.
        /// </summary>
        List<RectSideData> sweepSides = new List<RectSideData>(2);
        List<CornerSweepData> sweepCorners = new List<CornerSweepData>(3);
        List<NavAABBSweepHit> sweepHits = new List<NavAABBSweepHit>();
        /// <summary>
        /// A box side and its segment. Sides run counterclockwise: bottom from min to bottomRight,
        /// right up to max, top back to topLeft and left down to min.
        /// </summary>
        public class RectSideData
        {
            public enum ESide { Left, Right, Bottom, Top }
            public LineSegment line;
            public ESide side;
            public RectSideData(LineSegment line, ESide side)
            {
                this.line = line;
                this.side = side;
            }

            public static RectSideData FromSide(LightFallRect aabb, ESide side)
            {
                LineSegment line;
                switch (side)
                {
                    case ESide.Bottom:
                        line = new LineSegment(aabb.min, aabb.bottomRight, false);
                        break;
                    case ESide.Right:
                        line = new LineSegment(aabb.bottomRight, aabb.max, false);
                        break;
                    case ESide.Top:
                        line = new LineSegment(aabb.max, aabb.topLeft, false);
                        break;
                    case ESide.Left:
                        line = new LineSegment(aabb.topLeft, aabb.min, false);
                        break;
                    default:
                        // Any side value outside the four gives a null segment, which
                        // GetClosestPointToSide rejects.
                        line = null;
                        break;
                }
                return new RectSideData(line, side);
            }
        }

        /// <summary>
        /// A box corner and the path it travels, from the corner to the corner plus the sweep.
        /// </summary>
        class CornerSweepData
        {
            public RectLocalSpacePoint corner;
            public LineSegment sweepLine;

            public CornerSweepData(RectLocalSpacePoint corner, Vector2 sweep)
            {
                this.corner = corner;
                sweepLine = new LineSegment(corner.world, corner.world + sweep, false);
            }

            public static CornerSweepData BottomLeft(LightFallRect aabb, Vector2 sweep)
            {
                return new CornerSweepData(RectLocalSpacePoint.BottomLeft(aabb), sweep);
            }
            public static CornerSweepData BottomRight(LightFallRect aabb, Vector2 sweep)
            {
                return new CornerSweepData(RectLocalSpacePoint.BottomRight(aabb), sweep);
            }
            public static CornerSweepData TopRight(LightFallRect aabb, Vector2 sweep)
            {
                return new CornerSweepData(RectLocalSpacePoint.TopRight(aabb), sweep);
            }
            public static CornerSweepData TopLeft(LightFallRect aabb, Vector2 sweep)
            {
                return new CornerSweepData(RectLocalSpacePoint.TopLeft(aabb), sweep);
            }
        }

        public bool AABBSweepAgainstPoints(LightFallRect aabb, Vector2 sweep, List<NavPoint> points, out NavAABBSweepHit hit, bool draw = false)
        {
            // Tests the given points directly, without a grid lookup.
            return GetAABBSweepContactPoint(aabb, sweep, points, out hit, draw);
        }

        List<int> sweepGridCells = new List<int>();
        List<NavPoint> sweepNavPoints = new List<NavPoint>();
        public bool AABBSweepTest(LightFallRect aabb, Vector2 sweep, List<NavPoint> ignore, out NavAABBSweepHit hit, bool draw = false)
        {
            // The candidate cells come from the bounds of the whole swept shape, covering the
            // start box, the end box and the space between them.
            ComplexPolygon sweepingPoly = GetAABBSweepingPolygonCCW(aabb, sweep);

            sweepGridCells.Clear();
            GetGridCellsFromRect(sweepingPoly.GetBounds(), sweepGridCells);

            sweepNavPoints.Clear();
            GetNavPointsForGridCells(sweepGridCells, sweepNavPoints);

            if(ignore != null)
            {
                for (int i = 0; i < ignore.Count; i++)
                {
                    // Ignored points are removed after the lookup; each appears at most once,
                    // since GetNavPointsForGridCells does not repeat points.
                    sweepNavPoints.Remove(ignore[i]);
                }
            }
            return AABBSweepAgainstPoints(aabb, sweep, sweepNavPoints, out hit, draw);
        }

        /// <summary>
        /// Finds the first edge the box would touch moving along sweep. The sides and corners that
        /// lead the movement are picked first. Each edge is then tested two ways: the edge end
        /// nearest a leading side is cast backward along the sweep onto that side, and each leading
        /// corner's path is tested against the edge. Only edges facing against the movement count,
        /// and the smallest squared travel wins. A null list, a box with no width or height, or a
        /// zero sweep gives no hit.
        /// </summary>
        bool GetAABBSweepContactPoint(LightFallRect aabb, Vector2 sweep, List<NavPoint> nav, out NavAABBSweepHit hit, bool draw)
        {
            if (nav == null || aabb.width <= 0 || aabb.height <= 0 || sweep.IsApproxEqual(Vector2.zero))
            {
                hit = new NavAABBSweepHit();
                return false;
            }

            sweepSides.Clear();
            sweepCorners.Clear();

            // sweep check optimization
            if (sweep.x.IsApproxEqual(0f))
            {
                if (!sweep.y.IsApproxEqual(0f))
                {
                    // 2 sides, 2 corners
                    if (sweep.y > 0)
                    {
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Top));
                        sweepCorners.Add(CornerSweepData.TopLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.TopRight(aabb, sweep));
                    }
                    // sweep.y < 0
                    else
                    {
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Bottom));
                        sweepCorners.Add(CornerSweepData.BottomLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.BottomRight(aabb, sweep));
                    }
                }
            }
            else if (sweep.y.IsApproxEqual(0f))
            {
                // 2 sides, 2 corners
                if (sweep.x > 0)
                {
                    sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Right));
                    sweepCorners.Add(CornerSweepData.BottomRight(aabb, sweep));
                    sweepCorners.Add(CornerSweepData.TopRight(aabb, sweep));
                }
                // sweep.x < 0
                else
                {
                    sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Left));
                    sweepCorners.Add(CornerSweepData.BottomLeft(aabb, sweep));
                    sweepCorners.Add(CornerSweepData.TopLeft(aabb, sweep));
                }
            }
            // sweep.x != 0 and sweep.y != 0
            else
            {
                // 3 sides, 3 corners
                if (sweep.x > 0)
                {
                    if (sweep.y > 0)
                    {
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Top));
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Right));
                        sweepCorners.Add(CornerSweepData.TopLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.TopRight(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.BottomRight(aabb, sweep));
                    }
                    // sweep.y < 0
                    else
                    {
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Bottom));
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Right));
                        sweepCorners.Add(CornerSweepData.BottomLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.BottomRight(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.TopRight(aabb, sweep));
                    }
                }
                // sweep.x < 0
                else
                {
                    if (sweep.y > 0)
                    {
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Top));
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Left));
                        sweepCorners.Add(CornerSweepData.BottomLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.TopLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.TopRight(aabb, sweep));
                    }
                    // sweep.y < 0
                    else
                    {
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Bottom));
                        sweepSides.Add(RectSideData.FromSide(aabb, RectSideData.ESide.Left));
                        sweepCorners.Add(CornerSweepData.TopLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.BottomLeft(aabb, sweep));
                        sweepCorners.Add(CornerSweepData.BottomRight(aabb, sweep));
                    }
                }
            }

            sweepHits.Clear();
            for (int i = 0; i < nav.Count; i++)
            {
                Vector2 contact;
                LineSegment line = new LineSegment(nav[i].position, nav[i].GetNext().position, false);

                for (int j = 0; j < sweepSides.Count; j++)
                {
                    // The edge end that this side would reach first is cast backward along the
                    // sweep; where that backward line meets the side is the point on the box that
                    // touches the end.
                    if (GetClosestPointToSide(sweepSides[j], line, out contact))
                    {
                        LineSegment sweepLine = new LineSegment(contact, contact - sweep, false);
                        Vector2 intersection;
                        if (sweepLine.Intersects(sweepSides[j].line, out intersection))
                        {
                            Vector2 normal = line.normal;
                            // Edges must face against the sweep, so the box passes through edges
                            // facing the same way it moves.
                            if(Vector2.Dot(sweep, normal) < 0)
                            {
                                Vector2 diff = intersection - aabb.min;
                                // Squared distance between the side point and the edge end, i.e.
                                // the squared travel before contact.
                                sweepHits.Add(new NavAABBSweepHit(nav[i], new RectLocalSpacePoint(diff, diff.InverseScale(aabb.size), contact), normal, LightfallUtilities.SqDistance(intersection, contact)));
                            }
                        }
                    }
                }

                // Example: the bottom-left corner at (0,2) swept by (0,-3) travels to (0,-1); a
                // horizontal edge at y 0 facing up is met at (0,0), a squared distance of 4,
                // meaning 2 units of travel.
                for (int j = 0; j < sweepCorners.Count; j++)
                {
                    if (sweepCorners[j].sweepLine.Intersects(line, out contact))
                    {
                        Vector2 normal = line.normal;
                        // The corner test also accepts edges parallel to the sweep (dot exactly
                        // 0), which the side test rejects.
                        if (Vector2.Dot(sweep, normal) <= 0)
                        {
                            float sqDist = LightfallUtilities.SqDistance(sweepCorners[j].corner.world, contact);
                            RectLocalSpacePoint rlsp = sweepCorners[j].corner;
                            // The hit keeps the corner's position within the box but its world
                            // point becomes the contact on the edge.
                            rlsp.world = contact;
                            sweepHits.Add(new NavAABBSweepHit(nav[i], rlsp, normal, sqDist));
                        }
                    }
                }
            }

            float smallestSqDist = float.MaxValue;
            int smallestSqDistIndex = -1;
            for(int i = 0; i < sweepHits.Count; i++)
            {
                // A strictly smaller distance replaces the best, so the first hit wins a tie.
                if(sweepHits[i].sqDistance < smallestSqDist)
                {
                    smallestSqDist = sweepHits[i].sqDistance;
                    smallestSqDistIndex = i;
                }
            }

            if (smallestSqDistIndex >= 0)
            {
                hit = sweepHits[smallestSqDistIndex];
                return true;
            }
            else
            {
                hit = new NavAABBSweepHit();
                return false;
            }
        }


        /// <summary>
        /// Picks the edge end that a side moving outward would reach first: the lower x for the
        /// right side, the higher x for the left, the lower y for the top and the higher y for the
        /// bottom. Example for the right side: an edge from (5,0) to (7,3) yields (5,0).
        /// </summary>
        bool GetClosestPointToSide(RectSideData side, LineSegment line, out Vector2 point)
        {
            if (side == null || line == null)
            {
                point = Vector2.zero;
                return false;
            }

            switch (side.side)
            {
                case RectSideData.ESide.Right:
                    point = line.from.x < line.to.x ? line.from : line.to;
                    break;
                case RectSideData.ESide.Left:
                    point = line.from.x > line.to.x ? line.from : line.to;
                    break;
                case RectSideData.ESide.Top:
                    point = line.from.y < line.to.y ? line.from : line.to;
                    break;
                case RectSideData.ESide.Bottom:
                    point = line.from.y > line.to.y ? line.from : line.to;
                    break;
                default:
                    point = Vector2.zero;
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Builds the outline of the area the box covers while moving, counterclockwise: four
        /// points for no movement or movement along one axis, six for a diagonal. Example with min
        /// (0,0), size (2,1): sweep (3,0) gives (0,0),(5,0),(5,1),(0,1); sweep (1,1) gives
        /// (0,0),(2,0),(3,1),(3,2),(1,2),(0,1).
        /// </summary>
        public ComplexPolygon GetAABBSweepingPolygonCCW(LightFallRect aabb, Vector2 sweep)
        {
            List<Vector2> pts = new List<Vector2>(6);

            // zero sweeps
            if (sweep.x.IsApproxEqual(0f))
            {
                // zero sweeps
                if (sweep.y.IsApproxEqual(0f))
                {
                    // no width or height
                    pts.Add(aabb.max);
                    // With no movement this is just the box itself, starting at its top-right
                    // corner.
                    pts.Add(new Vector2(aabb.x, aabb.yMax));
                    pts.Add(aabb.min);
                    pts.Add(new Vector2(aabb.xMax, aabb.y));
                }
                else if (sweep.y > 0)
                {
                    // expand height
                    float top = aabb.yMax + sweep.y;
                    pts.Add(aabb.min);
                    pts.Add(new Vector2(aabb.xMax, aabb.y));
                    pts.Add(new Vector2(aabb.xMax, top));
                    pts.Add(new Vector2(aabb.x, top));
                }
                else
                {
                    // expand height
                    float bottom = aabb.y + sweep.y;
                    pts.Add(aabb.max);
                    pts.Add(new Vector2(aabb.x, aabb.yMax));
                    pts.Add(new Vector2(aabb.x, bottom));
                    pts.Add(new Vector2(aabb.xMax, bottom));
                }
            }
            // sweep.x > 0
            else if (sweep.x > 0)
            {
                // zero sweeps
                if (sweep.y.IsApproxEqual(0f))
                {
                    // expand width right
                    float right = aabb.xMax + sweep.x;
                    pts.Add(aabb.min);
                    pts.Add(new Vector2(right, aabb.y));
                    pts.Add(new Vector2(right, aabb.yMax));
                    pts.Add(new Vector2(aabb.x, aabb.yMax));
                }
                else if (sweep.y > 0)
                {
                    pts.Add(aabb.min);
                    Vector2 right = new Vector2(aabb.xMax, aabb.y);
                    pts.Add(right);
                    pts.Add(right + sweep);
                    pts.Add(aabb.max + sweep);
                    Vector2 left = new Vector2(aabb.x, aabb.yMax);
                    pts.Add(left + sweep);
                    pts.Add(left);
                }
                else
                {
                    pts.Add(new Vector2(aabb.x, aabb.yMax));
                    pts.Add(aabb.min);
                    pts.Add(aabb.min + sweep);
                    pts.Add(new Vector2(aabb.xMax, aabb.y) + sweep);
                    pts.Add(aabb.max + sweep);
                    pts.Add(aabb.max);
                }
            }
            // sweep.x < 0
            else
            {
                // zero sweeps
                if (sweep.y.IsApproxEqual(0f))
                {
                    // expand width left
                    float left = aabb.x + sweep.x;
                    pts.Add(aabb.max);
                    pts.Add(new Vector2(left, aabb.yMax));
                    pts.Add(new Vector2(left, aabb.y));
                    pts.Add(new Vector2(aabb.xMax, aabb.y));
                }
                else if (sweep.y > 0)
                {
                    pts.Add(new Vector2(aabb.xMax, aabb.y));
                    pts.Add(aabb.max);
                    pts.Add(aabb.max + sweep);
                    pts.Add(new Vector2(aabb.x, aabb.yMax) + sweep);
                    pts.Add(aabb.min + sweep);
                    pts.Add(aabb.min);
                }
                else
                {
                    pts.Add(aabb.max);
                    Vector2 left = new Vector2(aabb.x, aabb.yMax);
                    pts.Add(left);
                    pts.Add(left + sweep);
                    pts.Add(aabb.min + sweep);
                    Vector2 right = new Vector2(aabb.xMax, aabb.y);
                    pts.Add(right + sweep);
                    pts.Add(right);
                }
            }

            return new ComplexPolygon(pts);
        }

        // Circle tests
        List<Vector2> circleOverlapIntersections = new List<Vector2>(2);
        /// <summary>
        /// For each edge, finds where its line meets the circle, keeping points that lie on the
        /// segment. When a point falls off the segment, the clamped end is kept instead, put first,
        /// provided it lies inside the circle. The first kept point becomes hit0 and a second, if
        /// any, hit1. Hits are appended, not cleared.
        /// </summary>
        public bool CircleOverlapAgainstPoints(Circle circle, List<NavPoint> navPoints, ref List<NavCircleOverlapHit> hits, float tolerance = 0.001f, bool draw = false)
        {
            if(hits == null) { hits = new List<NavCircleOverlapHit>(); }

            Vector2 posIntersection;
            Vector2 negIntersection;
            float temp = circle.radius;
            // The radius shrinks by the tolerance for the tests, so edges just grazing the rim are
            // not counted. The circle is a reference type, so the change is visible to the caller
            // until the restore at the end.
            circle.radius -= tolerance; // tolerance
            for (int i = 0; i < navPoints.Count; i++)
            {
                LineSegment line = new LineSegment(navPoints[i].position, navPoints[i].GetNext().position, false);
                circleOverlapIntersections.Clear();
                int result = circle.Intersects(line, out posIntersection, out negIntersection);
                // The result is read as a count of line crossings: more than one means the second
                // point is tested too, and more than zero means the first is.
                if (result > 1)
                {
                    // check this intersection is more or less actually on the line
                    Vector2 neg = line.ClosestPointOnLine(negIntersection, true);
                    // Clamping the crossing onto the segment and comparing tells whether the
                    // crossing actually lies on the edge.
                    if(neg.IsApproxEqual(negIntersection))
                    {
                        circleOverlapIntersections.Add(negIntersection);
                    }
                    else if(neg.IsApproxEqual(line.from))
                    {
                        if(circle.Contains(line.from))
                        {
                            circleOverlapIntersections.Insert(0, line.from); // insert 1 as the first on the list
                        }
                    }
                    else if (neg.IsApproxEqual(line.to))
                    {
                        if (circle.Contains(line.to))
                        {
                            circleOverlapIntersections.Insert(0, line.to); // insert 1 as the first on the list
                        }
                    }
                }
                if (result > 0)
                {
                    Vector2 pos = line.ClosestPointOnLine(posIntersection, true);
                    if (pos.IsApproxEqual(posIntersection))
                    {
                        circleOverlapIntersections.Add(posIntersection);
                    }
                    else if (pos.IsApproxEqual(line.from))
                    {
                        if (circle.Contains(line.from))
                        {
                            circleOverlapIntersections.Insert(0, line.from); // insert 1 as the first on the list
                        }
                    }
                    else if (pos.IsApproxEqual(line.to))
                    {
                        if (circle.Contains(line.to))
                        {
                            circleOverlapIntersections.Insert(0, line.to); // insert 1 as the first on the list
                        }
                    }
                }

                if (circleOverlapIntersections.Count > 0)
                {
                    hits.Add(new NavCircleOverlapHit(navPoints[i], line, new CircleLocalSpacePoint(circle, circleOverlapIntersections[0]), circleOverlapIntersections.Count > 1 ? new CircleLocalSpacePoint(circle, circleOverlapIntersections[1]) : default(CircleLocalSpacePoint)));
                }
            }
            circle.radius = temp;
            return hits.Count > 0;
        }

        public bool CircleOverlapTest(Circle circle, ref List<int> gridCells, ref List<NavPoint> points, ref List<NavCircleOverlapHit> hits, float tolerance = 0.001f, bool draw = false)
        {
            // Lists are cleared or created before the null check, so a null circle still leaves
            // them empty.
            if (hits == null) { hits = new List<NavCircleOverlapHit>(); }
            else { hits.Clear();  }

            if (points == null) { points = new List<NavPoint>();  }
            else { points.Clear(); }

            if (gridCells == null) { gridCells = new List<int>();  }
            else { gridCells.Clear(); }

            if(circle == null) { return false; }

            // Candidate cells come from the circle's bounding rect.
            GetGridCellsFromRect(circle.GetBounds(), gridCells);
            GetNavPointsForGridCells(gridCells, points);

            return CircleOverlapAgainstPoints(circle, points, ref hits, tolerance, draw);
        }

        // Polygon tests
        List<Vector2> polyOverlapIntersections = new List<Vector2>(8);
        /// <summary>
        /// For each edge that crosses or lies in the polygon, the crossings found by the polygon
        /// are kept, and any end lying inside it more than 0.01 from its border is put at the
        /// front. When both ends are inside, the end point is inserted last and so comes first,
        /// followed by the start. Appends to hits without clearing it.
        /// </summary>
        public bool PolygonOverlapAgainstPoints(ComplexPolygon poly, List<NavPoint> navPoints, ref List<NavPolygonOverlapHit> hits, bool draw = false)
        {
            for (int i = 0; i < navPoints.Count; i++)
            {
                LineSegment line = new LineSegment(navPoints[i].position, navPoints[i].GetNext().position, false);
                polyOverlapIntersections.Clear();
                if (poly.IntersectsOrContains(line, ref polyOverlapIntersections))
                {
                    if (poly.ContainsButNotOnEdge(line.from, 0.01f))
                    {
                        polyOverlapIntersections.Insert(0, line.from);
                    }
                    if (poly.ContainsButNotOnEdge(line.to, 0.01f))
                    {
                        polyOverlapIntersections.Insert(0, line.to);
                    }
                }

                if (polyOverlapIntersections.Count > 0)
                {
                    hits.Add(new NavPolygonOverlapHit(navPoints[i], line, polyOverlapIntersections));
                }
            }
            return hits.Count > 0;
        }

        public bool PolygonOverlapTest(ComplexPolygon poly, ref List<int> gridCells, ref List<NavPoint> points, ref List<NavPolygonOverlapHit> hits, bool draw = false)
        {
            // Same preparation as the other overlap tests: caller lists are reset or created, then
            // filled with the cells and points examined.
            if (hits == null) { hits = new List<NavPolygonOverlapHit>(); }
            else { hits.Clear(); }

            if (points == null) { points = new List<NavPoint>(); }
            else { points.Clear(); }

            if (gridCells == null) { gridCells = new List<int>(); }
            else { gridCells.Clear(); }

            if (poly == null) { return false; }

            // Candidate cells come from the polygon's bounding rect.
            GetGridCellsFromRect(poly.GetBounds(), gridCells);
            GetNavPointsForGridCells(gridCells, points);

            return PolygonOverlapAgainstPoints(poly, points, ref hits, draw);
        }

        List<int> circleSweepCells = new List<int>();
        List<NavPoint> circleSweepNavPoints = new List<NavPoint>();
        List<NavCircleSweepHit> circleSweepHits = new List<NavCircleSweepHit>();
        List<Vector2> circleSweepCorners = new List<Vector2>();

        /// <summary>
        /// The rect spanning the start and end circles holds the whole straight path of the circle,
        /// so its cells hold every edge the sweep can reach.
        /// </summary>
        public bool CircleSweepTest(Circle circle, Vector2 sweep, List<NavPoint> ignore, out NavCircleSweepHit hit, bool draw = false)
        {
            circleSweepCells.Clear();
            LightFallRect temp = circle.GetBounds();
            temp.Encapsulate(new Circle(circle.center + sweep, circle.radius).GetBounds());
            GetGridCellsFromRect(temp, circleSweepCells);

            circleSweepNavPoints.Clear();
            GetNavPointsForGridCells(circleSweepCells, circleSweepNavPoints);

            if (ignore != null)
            {
                for (int i = 0; i < ignore.Count; i++)
                {
                    circleSweepNavPoints.Remove(ignore[i]);
                }
            }
            return CircleSweepAgainstPoints(circle, sweep, circleSweepNavPoints, out hit, draw);
        }

        /// <summary>
        /// Finds the first edge the circle meets moving along sweep. Edges facing along the
        /// movement, and edges lying wholly behind the center, are skipped. Each remaining edge is
        /// tested for a face contact, by moving the circle point built from the edge's tangent
        /// angle along the sweep, and for contacts at its ends, by casting each end that lies ahead
        /// of the center backward onto the circle. The hit with the smallest stored squared
        /// distance wins.
        /// </summary>
        public bool CircleSweepAgainstPoints(Circle circle, Vector2 sweep, List<NavPoint> nav, out NavCircleSweepHit hit, bool draw = false)
        {
            if (nav == null || circle.radius <= 0f || sweep.IsApproxEqual(Vector2.zero))
            {
                hit = new NavCircleSweepHit();
                return false;
            }

            circleSweepHits.Clear();
            // hit 0 will always be closer to the normal than hit 1
            for (int i = 0; i < nav.Count; i++)
            {
                LineSegment line = new LineSegment(nav[i].position, nav[i].GetNext().position, false);
                Vector2 normal = line.normal;
                if(Vector2.Dot(sweep, normal) <= 0)
                {
                    float dotF = Vector2.Dot(line.from - circle.center, sweep);
                    float dotT = Vector2.Dot(line.to - circle.center, sweep);
                    // Both ends behind the center relative to the sweep means the edge is behind
                    // the circle. Example: sweep (1,0), center (0,0), ends at x -2 and -1 give -2
                    // and -1, so the edge is skipped.
                    if(dotF < 0 && dotT < 0)
                    {
                        continue;
                    }

                    // test tangent hit
                    float tangentAngle = circle.TangentAngle(line);
                    CircleLocalSpacePoint pt = new CircleLocalSpacePoint(circle, tangentAngle, 1f);
                    LineSegment sweepLine = new LineSegment(pt.world, pt.world + sweep, false);
                    Vector2 intersect;
                    bool hasIntersection = line.Intersects(sweepLine, out intersect);
                    if(hasIntersection)
                    {
                        Vector2 diff = intersect - pt.world;
                        float sqDist = diff.sqrMagnitude;
                        pt.world = intersect;
                        // The stored distance is the squared travel from the circle point to where
                        // its path meets the edge.
                        circleSweepHits.Add(new NavCircleSweepHit(nav[i], pt, normal, sqDist));
                    }

                    // test non tangent hits
                    circleSweepCorners.Clear();
                    // Only edge ends level with or ahead of the center are cast back onto the
                    // circle.
                    if(dotF < 0)
                    {
                        circleSweepCorners.Add(line.to);
                    }
                    else if(dotT < 0)
                    {
                        circleSweepCorners.Add(line.from);
                    }
                    else
                    {
                        circleSweepCorners.Add(line.from);
                        circleSweepCorners.Add(line.to);
                    }

                    Vector2 a, b;
                    for (int j = 0; j < circleSweepCorners.Count; j++)
                    {
                        LineSegment temp = new LineSegment(circleSweepCorners[j], circleSweepCorners[j] - sweep, false);
                        Vector2 tempN = temp.normal;
                        int result = circle.Intersects(temp, out a, out b);
                        // second
                        if (result > 1)
                        {
                            if(temp.IsPointOnLineClamped(b))
                            {
                                Vector2 toPoint = b - circle.center;
                                // Only points on the leading half of the circle, facing the sweep,
                                // count as end contacts.
                                if (Vector2.Dot(toPoint, sweep) >= 0)
                                {
                                    CircleLocalSpacePoint p = new CircleLocalSpacePoint(circle, toPoint.PolarAngle(), 1f);
                                    Vector2 w = p.world;
                                    p.world = b;
                                    // End contacts use the normal of the backward cast segment,
                                    // not the edge's normal.
                                    circleSweepHits.Add(new NavCircleSweepHit(nav[i], p, tempN, LightfallUtilities.SqDistance(w, p.world)));
                                }
                            }
                        }
                        // first
                        if(result > 0)
                        {
                            if(temp.IsPointOnLineClamped(a))
                            {
                                Vector2 toPoint = a - circle.center;
                                if (Vector2.Dot(toPoint, sweep) >= 0)
                                {
                                    CircleLocalSpacePoint p = new CircleLocalSpacePoint(circle, toPoint.PolarAngle(), 1f);
                                    Vector2 w = p.world;
                                    p.world = a;
                                    circleSweepHits.Add(new NavCircleSweepHit(nav[i], p, tempN, LightfallUtilities.SqDistance(w, p.world)));
                                }
                            }
                        }
                    }
                }
            }

            float smallestSqDist = float.MaxValue;
            int smallestSqDistIndex = -1;
            for (int i = 0; i < circleSweepHits.Count; i++)
            {
                if (circleSweepHits[i].sqDistance < smallestSqDist)
                {
                    smallestSqDist = circleSweepHits[i].sqDistance;
                    smallestSqDistIndex = i;
                }
            }

            if (smallestSqDistIndex >= 0)
            {
                // A strictly smaller distance replaces the best, so the first hit wins a tie.
                hit = circleSweepHits[smallestSqDistIndex];
                return true;
            }
            else
            {
                hit = new NavCircleSweepHit();
                return false;
            }
        }


        /// <summary>
        /// Scratch lists for the polygon and circle overlap tests inside NavCircleCastAll.
        /// </summary>
        List<NavPoint> circlecastMavPoints = new List<NavPoint>();
        List<int> circlecastCells = new List<int>();
        List<NavPolygonOverlapHit> circlecastPolyHits = new List<NavPolygonOverlapHit>();
        List<NavCircleOverlapHit> circlecastOverlaps = new List<NavCircleOverlapHit>();

        /// <summary>
        /// Combines nav outline hits with Physics2D circle cast hits and sorts them by distance.
        /// Both kinds store the squared distance, so they sort on one scale.
        /// </summary>
        public bool CircleCastAll(ref List<NavRaycastHit> hits, UnityEngine.Vector2 origin, float radius, UnityEngine.Vector2 direction, float distance = float.MaxValue, int layers = -1, bool draw = false)
        {
            // Wraps origin and radius in a new Circle and goes on with the Circle overload.
            Circle circle = new Circle(origin, radius);
            return CircleCastAll(ref hits, circle, direction, distance, layers, draw);
        }

        public bool CircleCastAll(ref List<NavRaycastHit> hits, Circle circle, UnityEngine.Vector2 direction, float distance = float.MaxValue, int layers = -1, bool draw = false)
        {
            // Nav hits are gathered unsorted (the call clears hits first), physics hits are
            // appended, and one sort orders them together. The layer mask filters only the physics
            // cast here.
            NavCircleCastAll(ref hits, circle, direction, distance, false, draw);

            int count = Physics2D.CircleCastNonAlloc(circle.center, circle.radius, direction, preAllocHits, distance, layers);
            for(int i = 0; i < count; i++)
            {
                hits.Add(new NavRaycastHit(preAllocHits[i]));
            }

            SortByDistance(hits);

            return hits.Count > 0;
        }

        /// <summary>
        /// Approximates the circle's path with three tests: edges crossing the band the circle
        /// sweeps through (two opposite points on the circle, perpendicular to the direction, moved
        /// by the sweep), edges overlapping the start circle, recorded at distance 0, and edges
        /// overlapping the end circle, recorded at the full squared distance. Example: direction
        /// (1,0), distance 5 and radius 1 at the origin give a band from x 0 to 5 between y -1 and
        /// 1.
        /// </summary>
        public bool NavCircleCastAll(ref List<NavRaycastHit> hits, Circle circle, UnityEngine.Vector2 direction, float distance = float.MaxValue, bool sortByDistance = true, bool draw = false)
        {
            if (hits == null) { hits = new List<NavRaycastHit>(); }
            else { hits.Clear(); }

            UnityEngine.Vector2 sweep = direction * distance;
            UnityEngine.Vector2 interCenterCounterDir = (UnityEngine.Vector2)(LineSegment.COUNTER_CLOCKWISE_90_ROT * direction);
            UnityEngine.Vector2 interCenterClockDir = (UnityEngine.Vector2)(LineSegment.CLOCKWISE_90_ROT * direction);

            float counterAngle = interCenterCounterDir.PolarAngleNormalized();
            float clockAngle = interCenterClockDir.PolarAngleNormalized();

            CircleLocalSpacePoint counterLocalPt = new CircleLocalSpacePoint(circle, counterAngle, 1f);
            CircleLocalSpacePoint clockLocalPt = new CircleLocalSpacePoint(circle, clockAngle, 1f);

            // A new list is allocated for every call.
            List<UnityEngine.Vector2> circlecastPolygonPoints = new List<UnityEngine.Vector2>();
            circlecastPolygonPoints.Add(counterLocalPt.world);
            circlecastPolygonPoints.Add(clockLocalPt.world);
            circlecastPolygonPoints.Add(clockLocalPt.world + sweep);
            circlecastPolygonPoints.Add(counterLocalPt.world + sweep);

            ComplexPolygon castSweep = new ComplexPolygon(circlecastPolygonPoints);
            if (PolygonOverlapTest(castSweep, ref circlecastCells, ref circlecastMavPoints, ref circlecastPolyHits, draw))
            {
                for (int i = 0; i < circlecastPolyHits.Count; i++)
                {
                    NavPolygonOverlapHit pOverlap = circlecastPolyHits[i];
                    if(!pOverlap.hasHit) { continue; }

                    Vector2 polyHit = pOverlap.hits[0]; // always use the first

                    // A line from the overlap point backward along the sweep is tested against the
                    // circle to find where it meets the start circle.
                    LineSegment line = new LineSegment(polyHit, polyHit - sweep, false);
                    Vector2 a, b;
                    int result = circle.Intersects(line, out a, out b);
                    if(result > 0)
                    {
                        float sqDist;
                        Vector2 contact;
                        // With one crossing it is used directly; with two the one nearer the
                        // overlap point is taken, and the stored squared distance is from the
                        // overlap point to that crossing.
                        if (result == 1)
                        {
                            contact = a;
                            sqDist = LightfallUtilities.SqDistance(contact, polyHit);
                        }
                        else
                        {
                            float sqDistA = LightfallUtilities.SqDistance(line.from, a);
                            float sqDistB = LightfallUtilities.SqDistance(line.from, b);
                            if (sqDistA < sqDistB)
                            {
                                sqDist = sqDistA;
                                contact = a;
                            }
                            else
                            {
                                sqDist = sqDistB;
                                contact = b;
                            }
                        }
                        hits.Add(new NavRaycastHit(circlecastPolyHits[i].nav, polyHit, sqDist));
                    }
                }
            }

            // hit preceeding
            // - test same as raycasting nav, if the line segment passes through the cirlce
            if (CircleOverlapTest(circle, ref raycastCells, ref raycastNavPoints, ref circlecastOverlaps, 0f, draw))
            {
                for(int i = 0; i < circlecastOverlaps.Count; i++)
                {
                    NavCircleOverlapHit hit = circlecastOverlaps[i];
                    if (!hit.hasHit) { continue; }

                    hits.Add(new NavRaycastHit(hit.nav, hit.hit0.world, 0f));
                }
            }

            // hit proceeding
            // - test where the sweep end is
            Circle end = new Circle(circle.center + sweep, circle.radius);
            if (CircleOverlapTest(end, ref raycastCells, ref raycastNavPoints, ref circlecastOverlaps, 0f, draw))
            {
                for (int i = 0; i < circlecastOverlaps.Count; i++)
                {
                    NavCircleOverlapHit hit = circlecastOverlaps[i];
                    if (!hit.hasHit) { continue; }

                    hits.Add(new NavRaycastHit(hit.nav, hit.hit0.world, distance * distance));
                }
            }

            if(sortByDistance)
            {
                SortByDistance(hits);
            }
            return hits.Count > 0;
        }

        // Raycast in nav
        List<NavPoint> raycastNavPoints = new List<NavPoint>();
        List<int> raycastCells = new List<int>();
        
        public bool RaycastAll(ref List<NavRaycastHit> hits, UnityEngine.Vector2 origin, UnityEngine.Vector2 direction, float distance = float.MaxValue, int layers = -1, bool draw = false)
        {
            // Same merge as CircleCastAll, except that the layer mask is applied to both the nav
            // edges and the physics cast.
            NavRaycastAll(ref hits, origin, direction, distance, layers, false, draw);

            int count = Physics2D.RaycastNonAlloc(origin, direction, preAllocHits, distance, layers);
            for(int i = 0; i < count; i++)
            {
                hits.Add(new NavRaycastHit(preAllocHits[i]));
            }

            SortByDistance(hits);

            return hits.Count > 0;
        }

        /// <summary>
        /// Builds the ray as a segment of length distance, gathers the edges in the cells it
        /// crosses and records each crossing with its squared distance from the origin. The hits
        /// list is cleared or created first.
        /// </summary>
        public bool NavRaycastAll(ref List<NavRaycastHit> hits, UnityEngine.Vector2 origin, UnityEngine.Vector2 direction, float distance = float.MaxValue, int layers = -1, bool doSortByDistance = true, bool draw = false)
        {
            if (hits == null) { hits = new List<NavRaycastHit>(); }
            else { hits.Clear(); }

            LineSegment ray = new LineSegment(origin, origin + (direction * distance), false);

            raycastNavPoints.Clear();
            raycastCells.Clear();
            GetNavPointsFromLine(ray.from, ray.to, raycastNavPoints, raycastCells);
            
            for (int i = 0; i < raycastNavPoints.Count; i++)
            {
                NavPoint p0 = raycastNavPoints[i];
                NavPoint p1 = raycastNavPoints[i].GetNext();

                // An edge passes the filter when either end's game object layer is in the mask;
                // for example, layer 8 is bit 256. The default mask of -1 sets every bit.
                int p0Mask = 1 << p0.transform.gameObject.layer;
                int p1Mask = 1 << p1.transform.gameObject.layer;
                int layerMask = p0Mask | p1Mask;
                if ((layerMask & layers) == 0) { continue; }
                
                LineSegment line = new LineSegment(p0.position, p1.position, false);
                // Only edges whose normal opposes the ray direction are hit, so a ray leaving an
                // outline from inside passes through the edges facing the way it travels.
                float normalAlignment = Vector2.Dot(line.unnormalizedNormal, direction);
                if (normalAlignment < 0)
                {
                    Vector2 intersection;
                    if (ray.Intersects(line, out intersection))
                    {
                        // The hit is stored on the edge's start point.
                        hits.Add(new NavRaycastHit(p0, intersection, LightfallUtilities.SqDistance(origin, intersection)));
                    }
                }
            }

            if(doSortByDistance)
            {
                SortByDistance(hits);
            }
            return hits.Count > 0;
        }

        /// <summary>
        /// Sorts ascending by sqDistance.
        /// </summary>
        public void SortByDistance(List<NavRaycastHit> hits)
        {
            // Ascending sqDistance; nav hits store squared distances, so both kinds are compared
            // on the same scale.
            hits.Sort(delegate (NavRaycastHit h0, NavRaycastHit h1)
            {
                return h0.sqDistance.CompareTo(h1.sqDistance);
            });
        }

        // NavData debugging tools

        public void SetDrawAreas(bool draw)
        {
            // Each true adds one more subscription, so turning it on twice draws twice until it is
            // turned off twice.
            if (draw)
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines += DrawAreas;
            }
            else
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines -= DrawAreas;
            }
        }

        void DrawAreas()
        {
            // Nothing is drawn unless the navigation config allows it, and inactive areas are
            // skipped.
            if (!NavigationConfig.GetInstance().canDrawNavData) { return; }
            for (int i = 0; i < areas.Count; i++)
            {
                if (areas[i].isActive)
                {
                    areas[i].Draw(default(Color));
                }
            }
        }

        public void SetDrawGrid(bool draw)
        {
            if (draw)
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines += DrawGrid;
            }
            else
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines -= DrawGrid;
            }
        }

        void DrawGrid()
        {
            if (!NavigationConfig.GetInstance().canDrawNavData) { return; }

            // One line per column and row boundary, so cellCountX + 1 vertical and cellCountY + 1
            // horizontal lines, drawn in white at quarter alpha.
            float width = cellCountX * cellSize.x;
            float height = cellCountY * cellSize.y;
            Color gridColor = Color.white;
            gridColor.a = 0.25f;
            for (int x = 0; x <= cellCountX; x++)
            {
                float dX = (x * cellSize.x) + worldOrigin.x;
                float dY = worldOrigin.y;
                DrawTool.GetInstance().DrawRay(new Vector2(dX, dY), Vector2.up * height, gridColor, 0f);
            }
            for (int y = 0; y <= cellCountY; y++)
            {
                float dX = worldOrigin.x;
                float dY = (y * cellSize.y) + worldOrigin.y;
                DrawTool.GetInstance().DrawRay(new Vector2(dX, dY), Vector2.right * width, gridColor, 0f);
            }
        }

        public void SetDrawPoints(bool draw)
        {
            if (draw)
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines += DrawPoints;
            }
            else
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines -= DrawPoints;
            }
        }

        void DrawPoints()
        {
            if (!NavigationConfig.GetInstance().canDrawNavData) { return; }
            for(int i = 0; i < areas.Count; i++)
            {
                int count = 0;
                // Colors shade from white toward red along each area's points; each point gets a
                // circle of radius 1 and a line to the point paired with it.
                areas[i].points.ForEveryPair((p1, p2) =>
                {
                        count++;
                        Color c = Color.Lerp(Color.white, Color.red, (float)count / (float)areas[i].points.Count);
                        DrawTool.GetInstance().DrawCircle(p1.position, 1, c, 0);
                        DrawTool.GetInstance().DrawLine(p1.position, p2.position, c, 0);
                        return true;
                });
            }
        }

        /// <summary>
        /// The point whose burned cells DrawBurns highlights.
        /// </summary>
        NavPoint pointToDrawBurn;
        public void SetDrawBurns(bool draw, NavPoint point)
        {
            // The point is stored even when drawing is turned off, and each true adds another
            // subscription.
            pointToDrawBurn = point;
            if (draw)
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines += DrawBurns;
            }
            else
            {
                DrawTool.GetInstance().onDrawGameOrSceneLines -= DrawBurns;
            }
        }

        void DrawBurns()
        {
            // Draws the point's area in yellow and its edge in cyan, then checks every cell in the
            // grid for the point's index and fills each match at half alpha, so the cost grows
            // with the total cell count.
            if (pointToDrawBurn == null) { return; }
            if (!NavigationConfig.GetInstance().canDrawNavData) { return; }

            pointToDrawBurn.area.Draw(Color.yellow);
            NavPoint next = pointToDrawBurn.GetNext();

            DrawTool.GetInstance().DrawLine(pointToDrawBurn.position, next.position, Color.cyan, 0f);
            int pointIndex = points.IndexOf(pointToDrawBurn);
            for (int i = 0; i < pointsGrid.Count; i++)
            {
                ListOfInt loi = pointsGrid[i];
                if(loi.list.Contains(pointIndex))
                {
                    DrawTool.GetInstance().DrawRect(new Rect(IndexToWorldPos(i), cellSize), Color.cyan.ToAlpha(0.5f), 0f);
                }
            }
        }
    }
}
