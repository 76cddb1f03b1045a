/*
 * Mirrors a terrain's tree instances into instanced rendering. Load registers one
 * TerrainTreeStreamer for each tree prototype whose prefab supports procedural instancing, with
 * every streamer sharing one CellLayout. It then hands each tree instance that lies inside the
 * terrain to its prototype's streamer and builds the streamers. OnTerrainChanged only marks the
 * renderer dirty. LateUpdate performs the reload, rechecks the prototypes in edit mode, and sets
 * the terrain position as every streamer's origin. Recycle unregisters and disposes everything
 * before each reload and on Destroy.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaFen.Rendering.Instancing;

namespace BrisaFen.Rendering.Nature
{
    [ExecuteAlways]
    public class TerrainTreeRenderer
    {
        /// <summary>
        /// _trees and _streamers are parallel lists indexed by tree prototype index. They hold
        /// ObjectId.Invalid and null for prototypes that cannot be rendered.
        /// </summary>
        private List<ObjectId> _trees;
        private List<TerrainTreeStreamer> _streamers;
        private readonly Terrain _terrain;
        private readonly TerrainData _terrainData;

        private Bounds _worldBounds;
        private bool _isDirty;
        private Vector3 _terrainPosition;
        private CellLayout _cellLayout;

        public TerrainTreeRenderer(Terrain terrain)
        {
            _terrain = terrain;
            _terrainData = terrain.terrainData;
        }

        public void OnTerrainChanged(TerrainChangedFlags flags)
        {
            // Any one of these flags triggers the same full reload on the next LateUpdate.
            if (flags.HasFlag(TerrainChangedFlags.TreeInstances))
                _isDirty = true;
            else if (flags.HasFlag(TerrainChangedFlags.DelayedHeightmapUpdate))
                _isDirty = true;
            else if (flags.HasFlag(TerrainChangedFlags.Heightmap))
                _isDirty = true;
            else if (flags.HasFlag(TerrainChangedFlags.HeightmapResolution))
                _isDirty = true;
            else if (flags.HasFlag(TerrainChangedFlags.Holes))
                _isDirty = true;
            else if (flags.HasFlag(TerrainChangedFlags.DelayedHolesUpdate))
                _isDirty = true;
            else if (flags.HasFlag(TerrainChangedFlags.FlushEverythingImmediately))
                _isDirty = true;
        }

        public void SetOrigin(in Vector3 origin)
        {
            if (_streamers != null)
                foreach (var streamer in _streamers)
                    if (streamer != null)
                        streamer.Origin = origin;
        }

        public void Destroy()
        {
            Recycle();
            Instancing.Instancing.DisposeUnusedRenderers();
        }

        public void LateUpdate()
        {
            if (_isDirty)
            {
                // The flag is cleared before Load, so a reload runs once per dirty period.
                _isDirty = false;
                Load();
            }

            if (Application.isEditor && !Application.isPlaying)
            {
                RebuildChangedPrototypes();
            }

            // Instance matrices are stored relative to the terrain, so moving the terrain only
            // requires updating each streamer's Origin.
            _terrainPosition = _terrain.GetPosition();
            SetOrigin(_terrainPosition);
        }

        public void Load()
        {
            Recycle();
            var terrainSize = _terrainData.size;

            var terrainPosition = _terrain.GetPosition();

            _worldBounds = _terrainData.bounds;
            // The terrain data bounds are local to the terrain, so the terrain position is added
            // to place them in the world.
            _worldBounds.center += terrainPosition;

            var treePrototypes = _terrainData.treePrototypes;

            if (_trees == null)
                _trees = new List<ObjectId>();

            if (_streamers == null)
                _streamers = new List<TerrainTreeStreamer>();

            // All streamers of this terrain share one layout built from the tree cell size.
            _cellLayout = new CellLayout(NatureRendererDefaultSettings.DefaultTreeCellSize, NatureRendererDefaultSettings.DefaultTreeCellSize, _worldBounds);

            for (int i = 0; i < treePrototypes.Length; i++)
            {
                var prefab = treePrototypes[i].prefab;
                if (prefab == null)
                {
                    // Placeholder entries keep the list indices equal to the prototype index,
                    // which the instance loop below relies on.
                    _streamers.Add(null);
                    _trees.Add(ObjectId.Invalid);
                }
                else if (!NatureRendererUtility.SupportsProceduralInstancing(prefab))
                {
                    _streamers.Add(null);
                    _trees.Add(ObjectId.Invalid);
                }
                else
                {
                    // Each registration is tied to this terrain's hash code.
                    var id = RendererPool.RegisterObject(prefab, GetSettingsOrDefault(prefab), _terrain.GetHashCode());
                    var prototype = RendererPool.GetPrototype(id);
                    var newStreamer = new TerrainTreeStreamer(prototype, _terrain, NatureRendererDefaultSettings.DefaultTreeCellSize, _worldBounds, _cellLayout);
                    RendererPool.RegisterStreamer(id, newStreamer);
                    _streamers.Add(newStreamer);
                    _trees.Add(id);
                }
            }

            int numInstances = _terrainData.treeInstanceCount;
            for (int i = 0; i < numInstances; i++)
            {
                var instance = _terrainData.GetTreeInstance(i);
                var streamer = _streamers[instance.prototypeIndex];
                if (streamer == null)
                    continue;

                // Tree positions are normalized to the 0..1 range on x and z. Instances outside
                // that range are skipped, with a warning in the editor.
                if (instance.position.x < 0 || instance.position.x > 1 || instance.position.z < 0 || instance.position.z > 1)
                {
                    if (Application.isEditor)
                        Debug.LogWarning("[Nature Renderer] Tree instance is placed outside of the terrain bounds and can't be rendered");
                    continue;
                }

                // Scaling by the terrain size gives a position local to the terrain. For example,
                // x = 0.5 on a terrain 1000 units wide gives x = 500.
                var x = instance.position.x * terrainSize.x;
                var y = instance.position.y * terrainSize.y;
                var z = instance.position.z * terrainSize.z;
                // The instance rotation is stored in radians and is applied around the y axis.
                var rotation = Quaternion.Euler(0, Mathf.Rad2Deg * instance.rotation, 0);
                var matrix = new InstanceMatrix(x, y, z, ref rotation, instance.widthScale, instance.heightScale);
                streamer.AddInstance(ref matrix, numInstances);
            }

            foreach (var streamer in _streamers)
            {
                if (streamer == null)
                    continue;
                streamer.Build();
            }

            // Renderers that are no longer referenced after the rebuild are released.
            Instancing.Instancing.DisposeUnusedRenderers();
        }

        private void Recycle()
        {
            if (_trees == null || _streamers == null)
                return;

            for (int i = 0; i < _trees.Count; i++)
            {
                // Invalid ids have no streamer and no renderer to release.
                if (!_trees[i].IsValid)
                    continue;

                if (_streamers[i] != null)
                {
                    // The streamer is unregistered from the pool before it is disposed.
                    RendererPool.RemoveStreamer(_trees[i], _streamers[i]);
                    _streamers[i].Dispose();
                }
                Instancing.Instancing.Destroy(_trees[i], _terrain);
            }

            // The lists are emptied so that Load can append fresh entries in prototype order.
            _trees.Clear();
            _streamers.Clear();
        }

        private void RebuildChangedPrototypes()
        {
            var prototypes = _terrainData.treePrototypes;
            // A change in the number of prototypes shifts the indices, so everything is reloaded.
            if (prototypes.Length != _trees.Count)
            {
                Load();
                return;
            }

            for (int i = 0; i < prototypes.Length; i++)
            {
                if (!_trees[i].IsValid)
                    continue;

                var prefab = prototypes[i].prefab;
                // The prototype's prefab was swapped or cleared. The old object is unregistered
                // and the existing streamer is either moved to the new id or disposed.
                if (prefab != RendererPool.GetObject(_trees[i]))
                {
                    RendererPool.RemoveObject(_trees[i], _terrain.GetHashCode(), false);
                    if (prefab != null)
                    {
                        RendererPool.RemoveStreamer(_trees[i], _streamers[i]);
                        _trees[i] = RendererPool.RegisterObject(prefab, GetSettingsOrDefault(prefab), _terrain.GetHashCode());
                        RendererPool.RegisterStreamer(_trees[i], _streamers[i]);
                    }
                    else
                    {
                        if (_streamers[i] != null)
                        {
                            RendererPool.RemoveStreamer(_trees[i], _streamers[i]);
                            _streamers[i].Dispose();
                            _streamers[i] = null;
                        }
                        _trees[i] = ObjectId.Invalid;
                    }
                    continue;
                }

                // The prefab's content changed, so its renderers are rebuilt in place.
                if (Instancing.Instancing.ContentHashChanged(_trees[i], true))
                {
                    Instancing.Instancing.RebuildRenderersForObject(_trees[i]);
                    continue;
                }

                //settings probably changed
                if (prefab != null)
                    RendererPool.SetObjectSettings(prefab, GetSettingsOrDefault(prefab));
            }
        }

        private IInstanceRenderSettings GetSettingsOrDefault(GameObject gameObject)
        {
            // A NatureRendererObjectSettings component on the prefab is used as the settings
            // source. Its DefaultSettings is filled in if it is null.
            if (gameObject.TryGetComponent<NatureRendererObjectSettings>(out var settings))
            {
                if (settings.DefaultSettings == null)
                    settings.DefaultSettings = new DefaultRenderSettings();
                return settings;
            }
            return new DefaultRenderSettings();
        }

        /// <summary>
        /// Each read of Settings builds a new value. It uses the NatureRendererDefaultSettings
        /// instance when one exists, otherwise the built-in constants.
        /// </summary>
        private class DefaultRenderSettings : IInstanceRenderSettings
        {
            public InstanceRenderSettings Settings
            {
                get
                {
                    if (NatureRendererDefaultSettings.Instance != null)
                        return new InstanceRenderSettings()
                        {
                            Render = true,
                            DensityInDistance = NatureRendererDefaultSettings.Instance.TreeDensityInDistance,
                            DensityInDistanceFalloff = NatureRendererDefaultSettings.Instance.TreeDensityInDistanceFalloff,
                            RenderDistance = NatureRendererDefaultSettings.Instance.TreeRenderDistance,
                            ShadowDistance = NatureRendererDefaultSettings.Instance.TreeShadowDistance,
                            Shadows = true,
                            Supported = true,
                            PerObjectMotionVectors = true,
                            LodBias = 1
                        };
                    return new InstanceRenderSettings()
                    {
                        Render = true,
                        DensityInDistance = NatureRendererDefaultSettings.DefaultTreeDensityInDistance,
                        DensityInDistanceFalloff = NatureRendererDefaultSettings.DefaultTreeDensityInDistanceFalloff,
                        RenderDistance = NatureRendererDefaultSettings.DefaultTreeRenderDistance,
                        ShadowDistance = NatureRendererDefaultSettings.DefaultTreeShadowDistance,
                        Shadows = true,
                        Supported = true,
                        PerObjectMotionVectors = true,
                        LodBias = NatureRendererDefaultSettings.DefaultLodBias
                    };
                }
            }
        }
    }
}
