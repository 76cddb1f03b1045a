/*
 * A tree streamer with one square cell size for both axes. It returns no buffers while the
 * terrain's tree render flag is off. Otherwise it substitutes NatureRenderer's reference camera
 * before running the base culling pass.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaFen.Rendering.Instancing;

namespace BrisaFen.Rendering.Nature
{
    public class TerrainTreeStreamer : InstanceStreamer
    {
        private readonly Terrain _terrain;

        public TerrainTreeStreamer(InstancePrototype prototype, Terrain terrain, float cellSize, Bounds worldBounds, CellLayout layout) : base(prototype, cellSize, cellSize, worldBounds, layout)
        {
            _terrain = terrain;
        }

        public override void GetBuffersForCellsInRange(Camera camera, int frameId, double range, CullingSettings cullingSettings, List<InstanceBuffer> buffers)
        {
            if (!_terrain.editorRenderFlags.HasFlag(TerrainRenderFlags.trees))
                return;

            camera = NatureRenderer.GetReferenceCamera(_terrain, camera, ref cullingSettings);
            base.GetBuffersForCellsInRange(camera, frameId, range, cullingSettings, buffers);
        }
    }
}
