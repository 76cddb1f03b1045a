/*
 * Streams the grass instances of one terrain detail layer cell by cell. Cells that the base
 * streamer reports in range are either spawned at once, when they are close to the reference point
 * or to a recent edit, or queued in a list sorted by distance. Each GetBuffersForCellsInRange call
 * drains that queue until an instance budget is spent. LoadCell fills a per-cell InstanceBuffer
 * from the spawner, or uses a shared one-element buffer when nothing spawns, and stamps the cell
 * with the current update id. Update counts down a per-cell keep-alive value and unloads loaded
 * cells whose count has run out.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Profiling;
using BrisaFen.Rendering.Instancing;

namespace BrisaFen.Rendering.Nature
{
    public class TerrainGrassStreamer : InstanceStreamer
    {
        private readonly Terrain _terrain;
        private readonly TerrainData _terrainData;
        private readonly int _layer;
        private readonly TerrainGrassSpawner _spawner;
        /// <summary>
        /// Per-cell keep-alive countdown. It is set to 300 while a cell is in range, or to
        /// keepInMemoryDuration by LoadCells, and is decremented on every Update call. Once it
        /// reaches zero or less, a cell that holds a buffer is unloaded.
        /// </summary>
        private readonly int[] _inRangeOfAnyCamera;
        /// <summary>
        /// Terrain density that was in effect when the current buffers were spawned. A mismatch
        /// causes every cell to be unloaded.
        /// </summary>
        private float _cachedDetailDensity;
        private CustomSampler _loadCellSampler;
        /// <summary>
        /// Shared buffer for cells that spawned zero instances, so that their slot is not null.
        /// UnloadCell and LoadCell never dispose it; only Dispose does. CellIsLoaded counts it as
        /// not loaded.
        /// </summary>
        private InstanceBuffer _emptyBuffer;
        /// <summary>
        /// Value of _updateId when each cell's buffer was filled. CellIsLoaded compares the two.
        /// </summary>
        private int[] _bufferUpdateId;

        /// <summary>
        /// Instance budget shared by all grass streamers. UpdateLoadCellsAsync receives it by
        /// reference and subtracts the instance count of each cell it loads, so the remaining value
        /// carries over between calls and between streamers until SetStreamingBudget assigns it
        /// again.
        /// </summary>
        private static int _globalStreamingBudget = NatureRendererDefaultSettings.DefaultStreamingBudget;
        /// <summary>
        /// When true, in-range cells within the nearby distance of the reference point are spawned
        /// synchronously instead of being queued.
        /// </summary>
        private static bool _globalNearbyCellLoading = NatureRendererDefaultSettings.DefaultForceLoadNearbyCells;

        public static void SetStreamingBudget(int budget)
        {
            _globalStreamingBudget = budget;
        }

        public static void SetForceLoadNearbyCells(bool forceLoad)
        {
            _globalNearbyCellLoading = forceLoad;
        }

        /// <summary>
        /// Shared by all grass streamers. In edit mode, cells within the nearby distance of this
        /// point are spawned synchronously.
        /// </summary>
        internal static Vector3? LastEditedPoint;

        /// <summary>
        /// Generation counter raised by Recycle. It makes every existing buffer fail CellIsLoaded.
        /// </summary>
        private int _updateId = 0;
        /// <summary>
        /// Scratch array shared by all grass streamers. The spawner receives it by reference, and
        /// its contents are copied into a cell's buffer right after each spawn.
        /// </summary>
        private static InstanceMatrix[] _instances;

        /// <summary>
        /// Maps a sort key to a cell index, and the lowest key loads first. OnCellInRange uses the
        /// squared distance as the key, and LoadCells uses the index plus one. Each key gets random
        /// jitter because SortedList rejects duplicate keys.
        /// </summary>
        private readonly SortedList<double, int> _sortedCellsToLoad;

        public TerrainGrassStreamer(InstancePrototype prototype, Terrain terrain, TerrainData terrainData, int layer, Bounds worldBounds, float patchSizeX, float patchSizeZ, CellLayout layout)
            : base(prototype, patchSizeX, patchSizeZ, worldBounds, layout)
        {
            _terrain = terrain;
            _terrainData = terrainData;
            _layer = layer;
            // The density is cached here so that GetBuffersForCellsInRange can detect when it
            // changes.
            _cachedDetailDensity = _terrain.detailObjectDensity;
            _sortedCellsToLoad = new SortedList<double, int>(Cells.Length);
            _inRangeOfAnyCamera = new int[Cells.Length];
            _spawner = new TerrainGrassSpawner(_terrainData);
            _emptyBuffer = new InstanceBuffer(1, InstanceBufferType.DrawProcedural, InstanceBufferSpace.Local);
            _bufferUpdateId = new int[Buffers.Length];
            // The sampler exists only in the editor or in debug builds, so LoadCell calls it with
            // ?. and the profiling marker disappears elsewhere.
            if (Application.isEditor || Debug.isDebugBuild)
                _loadCellSampler = CustomSampler.Create("Load Cell");
        }

        /// <summary>
        /// Set the maxWidth and maxHeight of the object. The actual culling size will be caculated by a fixed scale of the detailPrototype.
        /// </summary>
        public void SetDetailSize(float maxWidth, float maxHeight)
        {
            var size = new Vector3(maxWidth, maxHeight, maxWidth);
            var calculatedSize = Prototype.CalculateCullingSize(ref size);
            var maxSize = Mathf.Max(calculatedSize.x, calculatedSize.z);
            // The horizontal extent is raised to at least the mean of itself and the height. For
            // example, a calculated size of (2,4,2) gives max(2, (2+4)*0.5) = 3 horizontally, with
            // 4 as the vertical extent.
            maxSize = Mathf.Max(maxSize, (maxSize + calculatedSize.y) * .5f);
            CellLayout.SetCullingExtends(maxSize, calculatedSize.y);
        }

        public override void Dispose()
        {
            // The empty buffer is disposed only here, because UnloadCell and LoadCell skip it.
            _emptyBuffer.Dispose();
            _spawner.Dispose();
            base.Dispose();
        }

        public void Recycle()
        {
            // Existing buffers are not released here; they stay drawn until LoadCell respawns
            // them, because CellIsLoaded now fails for each of them.
            _updateId++;
            CellLayout.OverwriteCellHeightBounds();
        }

        public int GetPendingLoadTasks()
        {
            return _sortedCellsToLoad?.Count ?? 0;
        }

        /// <summary>
        /// Marks every cell that overlaps rect as kept for keepInMemoryDuration Update calls. Cells
        /// without a buffer are loaded at once, or queued with their index as the sort key when
        /// async is set.
        /// </summary>
        public void LoadCells(in TerrainRect rect, int keepInMemoryDuration, bool async)
        {
            int numCells = Cells.Length;
            for (int i = 0; i < numCells; i++)
            {
                ref Cell cell = ref Cells[i];
                // The cell rectangle is rebuilt from the cell center minus half a cell, so rect
                // must use the same coordinates as the cell centers.
                var cellRect = new TerrainRect((float)cell.CenterX - CellSizeX * 0.5f, (float)cell.CenterZ - CellSizeZ * 0.5f, CellSizeX, CellSizeZ);
                if (rect.Overlaps(cellRect))
                {
                    if (Buffers[i] == null)
                    {
                        if (async)
                            LoadCellAsync(i, i + 1);
                        else
                            LoadCell(i, ref cell);
                    }
                    else
                    {
                        // A cell that already has a buffer is passed to LoadCell, which returns
                        // early if the buffer is current. It respawns the cell if the buffer is
                        // stale or is the empty buffer.
                        LoadCell(i, ref cell);
                    }
                    _inRangeOfAnyCamera[i] = keepInMemoryDuration;
                }
            }
        }

        public void ClearQueue()
        {
            // After the queued loads are dropped, cells that are in range but have no buffer would
            // otherwise look handled, so their InRange flag is cleared.
            _sortedCellsToLoad.Clear();
            int numCells = Cells.Length;
            for (int i = 0; i < numCells; i++)
                if (Cells[i].InRange && Buffers[i] == null)
                    Cells[i].InRange = false;
        }

        public void ClearStatus(CellLayout layout)
        {
            // Buffers survive this call; only the queue and every InRange flag are reset before
            // the layout is swapped.
            _sortedCellsToLoad.Clear();
            int numCells = Cells.Length;
            for (int i = 0; i < numCells; i++)
                Cells[i].InRange = false;
            CellLayout = layout;
        }

        /// <summary>
        /// Nothing is prepared up front, because cells are spawned on demand by LoadCell.
        /// </summary>
        public override void Build()
        {
        }

        public void Update()
        {
            for (int i = 0; i < _inRangeOfAnyCamera.Length; i++)
            {
                if (_inRangeOfAnyCamera[i] <= 0 && Buffers[i] != null)
                {
                    Cells[i].InRange = false;
                    UnloadCell(i, ref Cells[i]);
                }
                // The check comes before the decrement, so a count of N keeps a cell for N Update
                // calls and unloads it on call N+1. Cells without a buffer keep counting below
                // zero.
                _inRangeOfAnyCamera[i]--;
            }
        }

        public override void GetBuffersForCellsInRange(Camera camera, int frameId, double range, CullingSettings cullingSettings, List<InstanceBuffer> buffers)
        {
            // Returns no buffers when the terrain's detail render flag is cleared.
            if (!_terrain.editorRenderFlags.HasFlag(TerrainRenderFlags.details))
                return;

            // A density change alters how many instances every cell spawns, so all in-range
            // and loaded cells are dropped and rebuilt.
            if (_terrain.detailObjectDensity != _cachedDetailDensity)
            {
                _cachedDetailDensity = _terrain.detailObjectDensity;
                UnloadAll();
            }

            //in the editor only load one cell per frame
            if (!Application.isPlaying)
                _globalStreamingBudget = 1;

            // The queue is drained before the base culling pass. Loads queued by OnCellInRange
            // during this frame's pass are therefore handled on a later call.
            UpdateLoadCellsAsync(ref _globalStreamingBudget);

            // The reference camera from NatureRenderer may replace both camera and cullingSettings
            // before the base pass.
            camera = NatureRenderer.GetReferenceCamera(_terrain, camera, ref cullingSettings);
            base.GetBuffersForCellsInRange(camera, frameId, range, cullingSettings, buffers);

            int numCells = Cells.Length;
            // Every cell that the base pass left in range gets its keep-alive reset to 300 Update
            // calls.
            for (int i = 0; i < numCells; i++)
                if (Cells[i].InRange)
                    _inRangeOfAnyCamera[i] = 300;
        }

        protected override void OnCellInRange(ref Cell cell, int i, in Vector3 referencePoint)
        {
            // A cell with a current, non-empty buffer needs nothing more.
            if (CellIsLoaded(i))
                return;

            // This is the squared distance in the xz plane between the reference point and the
            // cell center, with both taken relative to Origin.
            double dx = referencePoint.x - Origin.x - cell.CenterX;
            double dz = referencePoint.z - Origin.z - cell.CenterZ;

            var distSqr = dx * dx + dz * dz;

            // A cell counts as nearby within 0.75 of a cell size on each axis. For 10 x 10 cells
            // that is 7.5² + 7.5² = 112.5, a radius of about 10.6 units.
            double nearbyX = CellSizeX * 0.75;
            double nearbyZ = CellSizeZ * 0.75;
            double nearbyDistanceSqr = nearbyX * nearbyX + nearbyZ * nearbyZ;

            //force load if we just edited a chunk.
            if (Application.isEditor && !Application.isPlaying)
                if (LastEditedPoint.HasValue)
                {
                    double dxlastedited = LastEditedPoint.Value.x - Origin.x - cell.CenterX;
                    double dzlastedited = LastEditedPoint.Value.z - Origin.z - cell.CenterZ;

                    var distSqrLastEdited = dxlastedited * dxlastedited + dzlastedited * dzlastedited;
                    if (distSqrLastEdited < nearbyDistanceSqr)
                    {
                        LoadCell(i, ref cell);
                        return;
                    }
                }

            //load directly when its quite close to the scene camera.
            if (_globalNearbyCellLoading && distSqr < nearbyDistanceSqr)
                LoadCell(i, ref cell);
            else
                LoadCellAsync(i, distSqr);
        }

        protected override void OnCellOutOfRange(ref Cell cell, int i, in Vector3 referencePoint)
        {
            //we don't unload cells when they leave range, since this would cause them to
            //constantly generate/reclaim. Instead, we count down a timer from 300 every time a
            //camera frustum hits it and unload once it's not hit by any camera for 300 frames.
        }

        private void LoadCellAsync(int cellIndex, double distFromCamera)
        {
            // A cell that is already queued keeps its existing key. ContainsValue scans the whole
            // list.
            if (!_sortedCellsToLoad.ContainsValue(cellIndex))
            {
                // The jitter lies between 0.005 and 0.015. It is repeated until the key is unused,
                // because SortedList.Add throws on a duplicate key.
                distFromCamera += (UnityEngine.Random.value + 0.5f) * 0.01f; //prevent key duplicates
                while (_sortedCellsToLoad.ContainsKey(distFromCamera))
                    distFromCamera += (UnityEngine.Random.value + 0.5f) * 0.01f; //prevent key duplicates
                _sortedCellsToLoad.Add(distFromCamera, cellIndex);
            }
        }

        private void UpdateLoadCellsAsync(ref int instanceCountBudget)
        {
            // When the budget is already spent, no queued cell is loaded on this call.
            if (instanceCountBudget <= 0)
                return;

            while (_sortedCellsToLoad.Count > 0)
            {
                int i = _sortedCellsToLoad.Values[0];
                // The entry is removed before LoadCell runs, so LoadCell's own queue lookup finds
                // nothing to remove.
                _sortedCellsToLoad.RemoveAt(0);
                LoadCell(i, ref Cells[i]);
                instanceCountBudget -= (int)Cells[i].InstanceCount;
                // The cell that crosses the limit is still loaded, so the budget can end below
                // zero. For example, with a budget of 1 in edit mode, one cell with instances is
                // loaded. Cells that spawn nothing cost nothing, so loading continues after them.
                if (instanceCountBudget <= 0)
                    return;
            }
        }

        /// <summary>
        /// Releases every cell that is either in range or holds a buffer, and clears both its flag
        /// and its buffer.
        /// </summary>
        private void UnloadAll()
        {
            int numCells = Cells.Length;
            for (int i = 0; i < numCells; i++)
                if (Cells[i].InRange || Buffers[i] != null)
                {
                    Cells[i].InRange = false;
                    UnloadCell(i, ref Cells[i]);
                }
        }

        private void UnloadCell(int cellIndex, ref Cell cell)
        {
            if (Buffers[cellIndex] != null)
            {
                // The shared empty buffer must not be disposed per cell.
                if (Buffers[cellIndex] != _emptyBuffer)
                    Buffers[cellIndex].Dispose();
                Buffers[cellIndex] = null;
            }

            cell.InstanceCount = 0;

            // A pending load is dropped as well, so the unloaded cell is not respawned from the
            // queue.
            int i = _sortedCellsToLoad.IndexOfValue(cellIndex);
            if (i > -1)
                _sortedCellsToLoad.RemoveAt(i);
        }

        private bool CellIsLoaded(int cellIndex)
        {
            // Buffers from an older _updateId, and cells that hold the empty buffer, both count as
            // not loaded and are respawned when requested.
            return Buffers[cellIndex] != null && Buffers[cellIndex] != _emptyBuffer && _bufferUpdateId[cellIndex] == _updateId;
        }

        private void LoadCell(int cellIndex, ref Cell cell)
        {
            if (CellIsLoaded(cellIndex))
                return;

            _loadCellSampler?.Begin();

            // The tile index is the cell center divided by the cell size and rounded down. For
            // example, a center of 15 with a size of 10 gives tile 1.
            var tileX = Mathf.FloorToInt((float)cell.CenterX / CellSizeX);
            var tileZ = Mathf.FloorToInt((float)cell.CenterZ / CellSizeZ);

            if (_instances == null)
                _instances = new InstanceMatrix[0];

            // Spawn writes the instances into the shared _instances array and returns how many are
            // valid, along with their height range.
            int instanceCount = _spawner.Spawn(tileX, tileZ, _layer, _terrain.detailObjectDensity, ref _instances, out var minY, out var maxY);
            cell.InstanceCount = (uint)instanceCount;

            //update cache cell height bounds
            if (instanceCount > 0)
                CellLayout.SetCellHeightBounds(cellIndex, minY, maxY);

            // The previous buffer of the cell is released unless it is the shared empty one.
            if (Buffers[cellIndex] != null && Buffers[cellIndex] != _emptyBuffer)
                Buffers[cellIndex].Dispose();

            Buffers[cellIndex] = cell.InstanceCount > 0 ? new InstanceBuffer((int)cell.InstanceCount, InstanceBufferType.DrawProcedural, InstanceBufferSpace.Local) : _emptyBuffer;
            // Only the first instanceCount entries are copied; for the empty buffer, that count is
            // zero.
            Buffers[cellIndex].SetData(_instances, instanceCount);
            Buffers[cellIndex].Origin = Origin;

            // Stamping the cell makes CellIsLoaded true until the next Recycle.
            _bufferUpdateId[cellIndex] = _updateId;

            int i = _sortedCellsToLoad.IndexOfValue(cellIndex);
            if (i > -1)
                _sortedCellsToLoad.RemoveAt(i);

            _loadCellSampler?.End();
        }
    }
}
