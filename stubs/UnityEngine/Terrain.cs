// Stand-in for the Unity engine (a host these machines lack): the terrain, its data and the
// detail instances the engine computes for a patch.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum TerrainChangedFlags
    {
        Heightmap = 1,
        TreeInstances = 2,
        DelayedHeightmapUpdate = 4,
        FlushEverythingImmediately = 8,
        RemoveDirtyDetailsImmediately = 16,
        HeightmapResolution = 32,
        Holes = 64,
        DelayedHolesUpdate = 128,
        WillBeDestroyed = 256
    }

    [Flags]
    public enum TerrainRenderFlags
    {
        heightmap = 1,
        trees = 2,
        details = 4,
        all = heightmap | trees | details
    }

    public class Terrain : Behaviour
    {
        private TerrainData _terrainData;

        public TerrainData terrainData
        {
            get => _terrainData;
            set
            {
                _terrainData?.Users.Remove(this);
                _terrainData = value;
                _terrainData?.Users.Add(this);
            }
        }

        public bool drawTreesAndFoliage { get; set; } = true;
        public float detailObjectDistance { get; set; } = 80f;
        public float treeDistance { get; set; } = 5000f;
        public float detailObjectDensity { get; set; } = 1f;
        public TerrainRenderFlags editorRenderFlags { get; set; } = TerrainRenderFlags.all;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);

        public Vector3 GetPosition() => transform.position;
    }

    public class DetailPrototype
    {
        public GameObject prototype { get; set; }
        public Texture2D prototypeTexture { get; set; }
        public bool usePrototypeMesh { get; set; }
        public float minWidth { get; set; } = 1f;
        public float maxWidth { get; set; } = 2f;
        public float minHeight { get; set; } = 1f;
        public float maxHeight { get; set; } = 2f;

        internal DetailPrototype Copy() => (DetailPrototype)MemberwiseClone();
    }

    public class TreePrototype
    {
        public GameObject prefab { get; set; }

        internal TreePrototype Copy() => (TreePrototype)MemberwiseClone();
    }

    public struct TreeInstance
    {
        /// <summary>
        /// Normalised 0 to 1 across the terrain.
        /// </summary>
        public Vector3 position;
        public float widthScale;
        public float heightScale;
        /// <summary>
        /// Yaw in radians.
        /// </summary>
        public float rotation;
        public int prototypeIndex;
    }

    public struct DetailInstanceTransform
    {
        public float posX, posY, posZ;
        public float scaleXZ, scaleY;
        public float rotationY;
    }

    public class TerrainData : Object
    {
        internal readonly List<Terrain> Users = new List<Terrain>();

        private Vector3 _size = new Vector3(1000, 600, 1000);
        private float[,] _heights = new float[33, 33];
        private DetailPrototype[] _detailPrototypes = new DetailPrototype[0];
        private List<int[,]> _detailLayers = new List<int[,]>();
        private TreePrototype[] _treePrototypes = new TreePrototype[0];
        private TreeInstance[] _treeInstances = new TreeInstance[0];

        public Vector3 size
        {
            get => _size;
            set { _size = value; Changed(TerrainChangedFlags.Heightmap); }
        }

        public Bounds bounds => new Bounds(_size * 0.5f, _size);

        public int heightmapResolution
        {
            get => _heights.GetLength(0);
            // Any value is taken as the grid size in this stub, whereas Unity clamps the heightmap
            // resolution to its supported range and rounds it to a power of two plus one.
            set { _heights = new float[value, value]; Changed(TerrainChangedFlags.HeightmapResolution); }
        }

        public int alphamapResolution { get; set; } = 512;

        public int detailResolution { get; private set; }

        public int detailResolutionPerPatch { get; private set; } = 32;

        public DetailPrototype[] detailPrototypes
        {
            get => _detailPrototypes.Select(p => p.Copy()).ToArray();
            set
            {
                _detailPrototypes = value.Select(p => p.Copy()).ToArray();
                while (_detailLayers.Count > value.Length) _detailLayers.RemoveAt(_detailLayers.Count - 1);
                while (_detailLayers.Count < value.Length) _detailLayers.Add(new int[detailResolution, detailResolution]);
                Changed(TerrainChangedFlags.FlushEverythingImmediately);
            }
        }

        public TreePrototype[] treePrototypes
        {
            get => _treePrototypes.Select(p => p.Copy()).ToArray();
            set { _treePrototypes = value.Select(p => p.Copy()).ToArray(); Changed(TerrainChangedFlags.FlushEverythingImmediately); }
        }

        public TreeInstance[] treeInstances
        {
            get => (TreeInstance[])_treeInstances.Clone();
            set { _treeInstances = (TreeInstance[])value.Clone(); Changed(TerrainChangedFlags.TreeInstances); }
        }

        public int treeInstanceCount => _treeInstances.Length;

        public TreeInstance GetTreeInstance(int index) => _treeInstances[index];

        /// <summary>
        /// Heights are 0 to 1 of size.y, indexed [y, x].
        /// </summary>
        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            for (int y = 0; y < heights.GetLength(0); y++)
                for (int x = 0; x < heights.GetLength(1); x++)
                    _heights[yBase + y, xBase + x] = heights[y, x];
            Changed(TerrainChangedFlags.Heightmap);
        }

        /// <summary>
        /// The height in metres at normalised coordinates, interpolated between heightmap samples.
        /// </summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            int last = heightmapResolution - 1;
            float fx = Mathf.Clamp01(x) * last, fy = Mathf.Clamp01(y) * last;
            int x0 = Math.Min((int)fx, last - 1), y0 = Math.Min((int)fy, last - 1);
            float tx = fx - x0, ty = fy - y0;
            float h0 = _heights[y0, x0] + (_heights[y0, x0 + 1] - _heights[y0, x0]) * tx;
            float h1 = _heights[y0 + 1, x0] + (_heights[y0 + 1, x0 + 1] - _heights[y0 + 1, x0]) * tx;
            return (h0 + (h1 - h0) * ty) * _size.y;
        }

        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            float step = 1f / (heightmapResolution - 1);
            float dx = (GetInterpolatedHeight(x + step, y) - GetInterpolatedHeight(x - step, y)) / (2f * step * _size.x);
            float dz = (GetInterpolatedHeight(x, y + step) - GetInterpolatedHeight(x, y - step)) / (2f * step * _size.z);
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        public void SetDetailResolution(int detailResolution, int resolutionPerPatch)
        {
            // Both values are stored as given here, whereas Unity clamps the resolution per patch
            // to 8 to 128 and the detail resolution to its own allowed range.
            this.detailResolution = detailResolution;
            detailResolutionPerPatch = resolutionPerPatch;
            _detailLayers = _detailPrototypes.Select(p => new int[detailResolution, detailResolution]).ToList();
            Changed(TerrainChangedFlags.FlushEverythingImmediately);
        }

        /// <summary>
        /// Instance counts per detail texel, indexed [y, x].
        /// </summary>
        public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer)
        {
            var result = new int[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = _detailLayers[layer][yBase + y, xBase + x];
            return result;
        }

        public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details)
        {
            for (int y = 0; y < details.GetLength(0); y++)
                for (int x = 0; x < details.GetLength(1); x++)
                    _detailLayers[layer][yBase + y, xBase + x] = details[y, x];
            Changed(TerrainChangedFlags.RemoveDirtyDetailsImmediately);
        }

        /// <summary>
        /// For each detail texel of the patch, round(count x density) instances inside the texel,
        /// at the height there, with a scale between the prototype's min and max and a yaw in
        /// radians. Positions are local to the terrain; the same input gives the same output.
        /// </summary>
        public DetailInstanceTransform[] ComputeDetailInstanceTransforms(int patchX, int patchY, int layer, float density, out Bounds bounds)
        {
            var prototype = _detailPrototypes[layer];
            var random = new System.Random(HashCode.Combine(patchX, patchY, layer));
            var result = new List<DetailInstanceTransform>();
            float texelX = _size.x / detailResolution, texelZ = _size.z / detailResolution;
            bounds = new Bounds();
            int start = 0;
            for (int y = patchY * detailResolutionPerPatch; y < Math.Min((patchY + 1) * detailResolutionPerPatch, detailResolution); y++)
                for (int x = patchX * detailResolutionPerPatch; x < Math.Min((patchX + 1) * detailResolutionPerPatch, detailResolution); x++)
                    for (int n = (int)Math.Round(_detailLayers[layer][y, x] * density); n > 0; n--)
                    {
                        float posX = (x + (float)random.NextDouble()) * texelX;
                        float posZ = (y + (float)random.NextDouble()) * texelZ;
                        var t = new DetailInstanceTransform
                        {
                            posX = posX,
                            posZ = posZ,
                            posY = GetInterpolatedHeight(posX / _size.x, posZ / _size.z),
                            scaleXZ = prototype.minWidth + (prototype.maxWidth - prototype.minWidth) * (float)random.NextDouble(),
                            scaleY = prototype.minHeight + (prototype.maxHeight - prototype.minHeight) * (float)random.NextDouble(),
                            rotationY = (float)(random.NextDouble() * 2 * Math.PI)
                        };
                        var position = new Vector3(t.posX, t.posY, t.posZ);
                        if (start++ == 0) bounds = new Bounds(position, Vector3.zero);
                        else bounds.Encapsulate(position);
                        result.Add(t);
                    }
            return result.ToArray();
        }

        /// <summary>
        /// Tells every terrain that uses this data, as the engine does.
        /// </summary>
        private void Changed(TerrainChangedFlags flags)
        {
            foreach (var terrain in Users.ToArray())
                terrain.gameObject.SendMessage("OnTerrainChanged", flags);
        }
    }
}
