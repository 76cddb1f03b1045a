/*
 * Decides which terrain cells to build and which to dispose from how far each lies from the
 * cameras on the XZ plane. A flat _hotCellData array, indexed z * width + x, mirrors the grid and
 * holds each cell's center, nearest squared camera distance, a view-direction term and a
 * built-or-building flag. Stream(Camera) collects cameras until one repeats, then runs a pass: it
 * bounds each camera's reach to a cell rectangle, keeps the minimum distance over cameras, queues
 * unbuilt cells inside the stream-in radius for the grid builder and clears built cells beyond the
 * stream-out radius. Builder events write results back into the same array.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaFen.Rendering.Nature.Profiling;
using BrisaFen.Threading;

namespace BrisaFen.Rendering.Nature {
    /// <summary>
    /// Builds/Disposes <see cref="Nature.Cell"/>'s according to their distances to cameras
    /// </summary>
    public class CellStreamer {
        public StreamSettings Settings;

        /// <summary>
        /// Cameras seen since the last pass; a pass runs when a camera already in this list calls
        /// Stream again.
        /// </summary>
        private readonly List<Camera> _cameras = new List<Camera>();
        private List<Camera> _sceneViewCameras = new List<Camera>();
        private int _totalCellsInRange = 0;
        private int _totalCellsBuilt = 0;

        /// <summary>
        /// Scratch list of cells queued in the current pass; only the first cellsToStreamCount
        /// entries are meaningful, later slots may hold entries from earlier passes.
        /// </summary>
        private CellData[] _cellsToStream;
        /// <summary>
        /// Cells handed to _grid.Build together with a count, so entries past that count are
        /// ignored by this class.
        /// </summary>
        private Cell[] _sortedCells;
        private Dictionary<Camera, string> _cameraNameLookup = new Dictionary<Camera, string>();

        private readonly Grid _grid;
        private readonly TerrainData _terrainData;
        private Camera[] _sceneCameras;
        /// <summary>
        /// One entry per grid cell, indexed z * width + x with width = cells.GetLength(0); for a
        /// 4-wide grid, cell (x 1, z 2) sits at 2 * 4 + 1 = 9.
        /// </summary>
        private CellData[] _hotCellData;

        /// <summary>
        /// Camera rectangles from the previous pass, kept so their distances can be reset before
        /// new ones are written.
        /// </summary>
        private List<CameraData> _cameraData = new List<CameraData>(32);

        public CellStreamer(Grid cells, TerrainData terrainData) {
            _grid = cells ?? throw new System.ArgumentNullException("Terrain Cells");
            _grid.Builder.OnBuilt += OnBuildFinished;
            _grid.Builder.OnSkipped += OnBuildSkipped;
            _terrainData = terrainData ?? throw new System.ArgumentNullException("Terrain Data");
            _cellsToStream = new CellData[_grid.Cells.Length];
            _sortedCells = new Cell[_grid.Cells.Length];
            _hotCellData = new CellData[_grid.Cells.Length];
            // Starts every cell with MaxValue distance and direction and not built, so the first
            // pass queues every cell in range.
            UpdateHotCells(cells.Cells, null, true);
        }

        public void Dispose() {
            if (_grid?.Builder != null) {
                _grid.Builder.OnBuilt -= OnBuildFinished;
                _grid.Builder.OnSkipped -= OnBuildSkipped;
            }
        }
        /// <summary>
        /// Shifts the stored centers by offset (its z goes into Center.y) and resets distances to
        /// MaxValue, keeping the built flags, so the next pass measures from the moved positions.
        /// </summary>
        public void Move(Vector3 offset) {
            for (int i = 0; i < _hotCellData.Length; i++) {
                var cellData = _hotCellData[i];
                _hotCellData[i] = new CellData(cellData.Cell, cellData.X, cellData.Y, new Vector2(cellData.Center.x + offset.x, cellData.Center.y + offset.z), float.MaxValue, float.MaxValue, cellData.IsBuiltOrBuilding);
            }
        }

        /// <summary>
        /// Clears only the flag, so a skipped cell still in range is queued again on the next pass.
        /// </summary>
        private void OnBuildSkipped(Cell cell) {
            int cellsPerRow = _grid.Cells.GetLength(0);
            int index = cell.Z * cellsPerRow + cell.X;
            _hotCellData[index] = new CellData(cell, _hotCellData[index].X, _hotCellData[index].Y, _hotCellData[index].Center, _hotCellData[index].DistanceToCamera, _hotCellData[index].DirectionToCamera, false);
        }
        /// <summary>
        /// Refreshes the cell's center from its current world bounds while keeping its distance,
        /// direction and flag.
        /// </summary>
        private void OnBuildFinished(Cell cell) {
            UpdateHotCells(_grid.Cells, cell);
        }

        /// <summary>
        /// Values come from the last pass; cells queued in that pass count as in range but not
        /// built, e.g. 30 in range and 15 already built gives 0.5.
        /// </summary>
        public float GetVisibleCellBuildProgress() {
            if (_totalCellsInRange == 0) return 0;
            return (float)_totalCellsBuilt / (float)_totalCellsInRange;
        }

        /// <summary>
        /// Resets the tracking only and does not clear the cells themselves, so the next pass
        /// queues everything in range again.
        /// </summary>
        public void Clear() {
            for (int i = 0; i < _hotCellData.Length; i++) {
                _hotCellData[i] = _hotCellData[i].SetBuiltOrBuilding(false).SetDistance(float.MaxValue).SetDirection(float.MaxValue);
            }
        }
        /// <summary>
        /// Does nothing while Settings.Stream is off; otherwise a pass runs only when the given
        /// camera is already in _cameras, e.g. calls for A, B, A run one pass at the second A.
        /// </summary>
        internal void Stream(Camera camera) {
            if (!Settings.Stream) return;
            // Verify that the hot cell data is the correct size
            if (_hotCellData.Length != _grid.Cells.Length) {
                UpdateHotCells(_grid.Cells, null, false);
            }

            #region Setup Cameras To Stream
            ProfilerSampleScope.Begin("Stream Loop");
            // Scene view cameras are remembered permanently so they join every later pass.
            if (CameraName(camera) == "SceneCamera") {
                if (!_sceneViewCameras.Contains(camera)) _sceneViewCameras.Add(camera);
            }
            if (!_cameras.Contains(camera)) {
                _cameras.Add(camera);
            } else {
                // The camera array is fetched again only when the camera count differs from the
                // cached array length.
                if (_sceneCameras == null || _sceneCameras.Length != Camera.allCamerasCount) {
                    _sceneCameras = new Camera[Camera.allCamerasCount];
                    Camera.GetAllCameras(_sceneCameras);
                }
                foreach (var c in _sceneCameras) {
                    if (!_cameras.Contains(c)) _cameras.Add(c);
                }
                foreach (var c in _sceneViewCameras) {
                    if (!_cameras.Contains(c)) _cameras.Add(c);
                }
                Stream(_cameras, _grid.Cells);
                // Leaves the triggering camera in the list so the next cycle ends when it calls
                // again.
                _cameras.Clear();
                _cameras.Add(camera);
            }
            ProfilerSampleScope.End();
            #endregion
        }

        /// <summary>
        /// Refreshes one entry from the cell's world bounds, keeping its distance, direction and
        /// flag.
        /// </summary>
        private void UpdateHotCells(Cell[,] cells, Cell cell) {
            int cellsPerRow = cells.GetLength(0);
            int index = cell.Z * cellsPerRow + cell.X;
            _hotCellData[index] = new CellData(cell, cell.X, cell.Z, new Vector2(cell.WorldBounds.center.x, cell.WorldBounds.center.z), _hotCellData[index].DistanceToCamera, _hotCellData[index].DirectionToCamera, _hotCellData[index].IsBuiltOrBuilding);
        }
        /// <summary>
        /// With a list, only those cells are refreshed; with null, every entry is rewritten in
        /// z-major order, matching z * width + x. When clean is true, distances and directions
        /// become MaxValue and flags false.
        /// </summary>
        private void UpdateHotCells(Cell[,] cells, List<Cell> updatedCells, bool clean) {
            if (updatedCells != null) {
                int cellsPerRow = cells.GetLength(0);
                int totalCells = _hotCellData.Length;
                int index;
                foreach (var cell in updatedCells) {
                    index = cell.Z * cellsPerRow + cell.X;
                    _hotCellData[index] = new CellData(cell, cell.X, cell.Z, new Vector2(cell.WorldBounds.center.x, cell.WorldBounds.center.z), clean ? float.MaxValue : _hotCellData[index].DistanceToCamera, clean ? float.MaxValue : _hotCellData[index].DirectionToCamera, !clean && _hotCellData[index].IsBuiltOrBuilding);
                }
            } else {
                // A size change means old entries no longer line up with the grid, so the array is
                // reallocated and forced clean.
                if (_hotCellData.Length != cells.Length) {
                    _hotCellData = new CellData[cells.Length];
                    clean = true;
                }
                int height = cells.GetLength(1);
                int width = cells.GetLength(0);
                int index = 0;
                int totalCells = _hotCellData.Length;
                for (int z = 0; z < height; z++) {
                    for (int x = 0; x < width; x++) {
                        var cell = cells[x, z];
                        _hotCellData[index] = new CellData(cell, x, z, new Vector2(cell.WorldBounds.center.x, cell.WorldBounds.center.z), clean ? float.MaxValue : _hotCellData[index].DistanceToCamera, clean ? float.MaxValue : _hotCellData[index].DirectionToCamera, !clean && _hotCellData[index].IsBuiltOrBuilding);
                        index++;
                    }
                }
            }
        }
        private void Stream(List<Camera> cameras, Cell[,] cells) {
            ProfilerSampleScope.Begin("Stream");
            // Both radii are squared because stored distances are squared, which avoids square
            // roots per cell.
            var streamInDistanceSqr = Settings.StreamInDistance;
            streamInDistanceSqr *= streamInDistanceSqr;
            var streamOutDistanceSqr = Settings.StreamOutDistance;
            streamOutDistanceSqr *= streamOutDistanceSqr;

            _totalCellsInRange = 0;
            _totalCellsBuilt = 0;

            // Resets the cells covered by the previous pass's cameras so cells no camera reaches
            // now end at MaxValue and fall beyond the stream-out radius.
            ResetCachedDistances(_cameraData, cells);

            _cameraData.Clear();

            foreach (var camera in cameras) CalculateCameraData(camera, _cameraData, cells);

            // Afterwards each covered cell holds its smallest squared distance over all cameras.
            CalculateDistanceToCameras(_cameraData, cells);

            int cellsToStreamCount = 0;
            #region Update Status
            ProfilerSampleScope.Begin("Update State");
            if (_hotCellData.Length != _grid.Cells.Length) UpdateHotCells(_grid.Cells, null, false);
            if (_cellsToStream.Length != _grid.Cells.Length) System.Array.Resize(ref _cellsToStream, _grid.Cells.Length);
            if (_sortedCells.Length != _grid.Cells.Length) System.Array.Resize(ref _sortedCells, _grid.Cells.Length);
            int totalCellsCount = _hotCellData.Length;
            for (int i = 0; i < totalCellsCount; i++) {
                var c = _hotCellData[i];
                // Cells between the two radii are left unchanged, which keeps cells near the
                // boundary from being built and cleared on alternating passes.
                if (c.DistanceToCamera < streamInDistanceSqr) {
                    _totalCellsInRange++;
                    if (!c.IsBuiltOrBuilding) {
                        _hotCellData[i] = c.SetBuiltOrBuilding(true);
                        _cellsToStream[cellsToStreamCount] = c;
                        cellsToStreamCount++;
                    } else _totalCellsBuilt++;
                } else if (c.DistanceToCamera > streamOutDistanceSqr) {
                    // A cell still building, or whose result is Empty, keeps its flag and is
                    // checked again on the next pass.
                    if (c.IsBuiltOrBuilding) {
                        var cell = c.Cell;
                        if (cell.IsBuilt != Cell.BuildResult.Empty && !cell.IsBuilding) {
                            ProfilerSampleScope.Begin("Dispose");
                            cell.Clear();
                            ProfilerSampleScope.End();
                            _hotCellData[i] = c.SetBuiltOrBuilding(false);
                        }
                    }
                }
            }
            ProfilerSampleScope.End();
            #endregion
            if (cellsToStreamCount > 0) {
                ProfilerSampleScope.Begin("Build");
                for (int i = 0; i < cellsToStreamCount; i++) {
                    // The flag was set when the cell was queued, so it is not queued again until a
                    // skip, a clear or a reset clears it.
                    _sortedCells[i] = _cellsToStream[i].Cell;
                }
                _grid.Builder.PrioritizeView = Settings.PrioritizeView;
                // PrioritizeView is copied to the builder before the build call so that call sees
                // the current setting.
                _grid.Build(_sortedCells, cellsToStreamCount, _terrainData, Settings);
                ProfilerSampleScope.End();
            }
            ProfilerSampleScope.End();
        }
        /// <summary>
        /// Sets to MaxValue the distance of every cell inside the given camera rectangles, both
        /// here and on the cell's CachedDistance.
        /// </summary>
        private void ResetCachedDistances(List<CameraData> cameraDatas, Cell[,] cells) {
            ProfilerSampleScope.Begin("Reset");
            int index;
            int totalCellsCount = _hotCellData.Length;
            int width = cells.GetLength(0);
            int height = cells.GetLength(1);
            for (int c = 0; c < cameraDatas.Count; c++) {
                CameraData cameraData = cameraDatas[c];
                for (int z = cameraData.MinZ; z < cameraData.MaxZ; z++) {
                    for (int x = cameraData.MinX; x < cameraData.MaxX; x++) {
                        index = z * width + x;
                        if (_hotCellData[index].DistanceToCamera != float.MaxValue) {
                            _hotCellData[index] = _hotCellData[index].SetDistance(float.MaxValue);
                            _hotCellData[index].Cell.CachedDistance = float.MaxValue;
                        }
                    }
                }
            }
            ProfilerSampleScope.End();
        }
        /// <summary>
        /// Resets the new rectangles first, then takes for each cell the smallest squared planar
        /// distance over cameras, so overlapping cameras keep the nearest one.
        /// </summary>
        private void CalculateDistanceToCameras(List<CameraData> cameraDatas, Cell[,] cells) {
            ResetCachedDistances(cameraDatas, cells);

            int index;
            int totalCellsCount = _hotCellData.Length;
            int width = cells.GetLength(0);
            int height = cells.GetLength(1);
            ProfilerSampleScope.Begin("Calculate Distance");
            for (int c = 0; c < cameraDatas.Count; c++) {
                CameraData cameraData = cameraDatas[c];
                Vector2 cameraPosition = new Vector2(cameraData.Camera.transform.position.x, cameraData.Camera.transform.position.z);
                // The direction term is the dot product of the camera forward projected onto XZ,
                // not renormalized, with the unit vector toward the cell; it is positive for cells
                // ahead of the camera.
                var cameraDirection = cameraData.Camera.transform.TransformDirection(Vector3.forward);
                Vector2 viewDirection = new Vector2(cameraDirection.x, cameraDirection.z);
                CellData cellData;
                float distToCam;
                for (int z = cameraData.MinZ; z < cameraData.MaxZ; z++) {
                    for (int x = cameraData.MinX; x < cameraData.MaxX; x++) {
                        index = z * width + x;
                        cellData = _hotCellData[index];
                        distToCam = (cellData.Center - cameraPosition).sqrMagnitude;
                        // Direction is written only when the distance improves, so it always
                        // belongs to the nearest camera.
                        if (distToCam < cellData.DistanceToCamera) {
                            _hotCellData[index] = cellData.SetDistance(distToCam).SetDirection(Vector2.Dot(viewDirection, (cellData.Center - cameraPosition).normalized));
                            _hotCellData[index].Cell.CachedDistance = distToCam;
                            _hotCellData[index].Cell.CachedDirection = _hotCellData[index].DirectionToCamera;
                        }
                    }
                }
            }
            ProfilerSampleScope.End();
        }
        /// <summary>
        /// Null cameras are ignored; in the editor, inactive cameras other than the scene camera
        /// are ignored too, while outside the editor inactive cameras still count.
        /// </summary>
        private void CalculateCameraData(Camera camera, List<CameraData> cameraData, Cell[,] cells) {
            if (camera == null) return;
            if (!camera.isActiveAndEnabled && (Application.isEditor && CameraName(camera) != "SceneCamera")) return;

            var cameraPosition = new Vector2(camera.transform.position.x, camera.transform.position.z);
            var relX = cameraPosition.x - _terrainData.Position.x;
            var relZ = cameraPosition.y - _terrainData.Position.z;
            float oneOverCellSize = 1f / _grid.CellSize;
            // The rectangle spans StreamOutDistance around the camera in cell units with exclusive
            // maxima: relX 250, radius 100 and cell size 64 give columns floor(150/64) = 2 up to
            // ceil(350/64) = 6. A camera far outside the grid can get max below min, leaving an
            // empty rectangle.
            var minX = Mathf.Max(Mathf.FloorToInt((relX - Settings.StreamOutDistance) * oneOverCellSize), 0);
            var minZ = Mathf.Max(Mathf.FloorToInt((relZ - Settings.StreamOutDistance) * oneOverCellSize), 0);
            var maxX = Mathf.Min(Mathf.CeilToInt((relX + Settings.StreamOutDistance) * oneOverCellSize), cells.GetLength(0));
            var maxZ = Mathf.Min(Mathf.CeilToInt((relZ + Settings.StreamOutDistance) * oneOverCellSize), cells.GetLength(1));

            // for each camera any cells, relative to its position, that are in view must have their data set
            cameraData.Add(new CameraData(camera, minX, minZ, maxX, maxZ));
        }

        /// <summary>
        /// Returns the name of the camera however avoids unneeded memory allocations from <see cref=" UnityEngine.Object.name"/>. 
        /// This will only store the return value of <see cref="UnityEngine.Object.name"/> and persist it. 
        /// If the name of an object changes without a reboot of the Engine/Application this will return the incorrect value
        /// </summary>
        private string CameraName(Camera camera) {
            // Names are cached per camera and never removed, so a renamed camera keeps its first
            // name here.
            string name;
            if (_cameraNameLookup.TryGetValue(camera, out name)) return name;
            else return _cameraNameLookup[camera] = camera.name;
        }

        /// <summary>
        /// Immutable per-cell record; Y holds the z index, DistanceToCamera is squared, and each
        /// Set method returns a changed copy that must be stored back.
        /// </summary>
        struct CellData {
            public readonly int X;
            public readonly int Y;
            public readonly Cell Cell;
            public readonly float DistanceToCamera;
            public readonly float DirectionToCamera;
            public readonly Vector2 Center;
            public readonly bool IsBuiltOrBuilding;

            public CellData(Cell cell, int x, int y, Vector2 center, float distance, float direction, bool isBuiltOrBuilding) {
                X = x; Y = y; Cell = cell; Center = center; DistanceToCamera = distance; DirectionToCamera = direction; IsBuiltOrBuilding = isBuiltOrBuilding;
            }
            public CellData SetDistance(float distance) {
                return new CellData(Cell, X, Y, Center, distance, DirectionToCamera, IsBuiltOrBuilding);
            }
            public CellData SetBuiltOrBuilding(bool isBuiltOrBuilding) {
                return new CellData(Cell, X, Y, Center, DistanceToCamera, DirectionToCamera, isBuiltOrBuilding);
            }
            public CellData SetDirection(float direction) {
                return new CellData(Cell, X, Y, Center, DistanceToCamera, direction, IsBuiltOrBuilding);
            }
        }

        /// <summary>
        /// Cell-index rectangle for one camera, with MinX and MinZ inclusive and MaxX and MaxZ
        /// exclusive.
        /// </summary>
        struct CameraData {
            public readonly Camera Camera;
            public readonly int MinX;
            public readonly int MinZ;
            public readonly int MaxX;
            public readonly int MaxZ;
            public CameraData(Camera camera, int minX, int minZ, int maxX, int maxZ) {
                Camera = camera;
                MinX = minX;
                MinZ = minZ;
                MaxX = maxX;
                MaxZ = maxZ;
            }
        }
    }
}
