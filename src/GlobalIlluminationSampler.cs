/*
 * Binds a terrain's baked lightmap textures to materials. Refresh reads the terrain's lightmap
 * index and turns sampling on unless the index is -1; Apply then either enables the
 * SAMPLE_TERRAIN_LIGHTMAP keyword with that lightmap's color, direction and shadow-mask textures,
 * or disables it with null textures.
 */
using System;
using UnityEngine;

namespace BrisaFen.Rendering.Nature {
    public class GlobalIlluminationSampler {
        private readonly Terrain _terrain;
        private bool _isEnabled;
        public GlobalIlluminationSampler(Terrain terrain) {
            _terrain = terrain ?? throw new ArgumentNullException(nameof(terrain));
        }
        public void Refresh() {
            var lightmapIndex = _terrain.lightmapIndex;
            if (lightmapIndex == -1) {
                Disable();
            } else {
                Enable();
            }
        }
        public void Apply(Material material) {
            if (_isEnabled) {
                // The index is read again here, so Refresh should run after lightmaps change;
                // before the first Refresh sampling stays disabled.
                var lightmapData = LightmapSettings.lightmaps[_terrain.lightmapIndex];
                var lightmap = lightmapData.lightmapColor;
                var directionalLightmap = lightmapData.lightmapDir;
                var shadowMask = lightmapData.shadowMask;
                material.EnableKeyword("SAMPLE_TERRAIN_LIGHTMAP");
                material.SetTexture("_TerrainLightmap", lightmap);
                material.SetTexture("_TerrainLightmapDir", directionalLightmap);
                material.SetTexture("_TerrainShadowMask", shadowMask);
                material.SetVector("_TerrainLightmapScaleOffset", _terrain.lightmapScaleOffset);
            } else {
                material.DisableKeyword("SAMPLE_TERRAIN_LIGHTMAP");
                material.SetTexture("_TerrainLightmap", null);
                material.SetTexture("_TerrainLightmapDir", null);
                material.SetTexture("_TerrainShadowMask", null);
                // (1, 1, 0, 0) is the identity scale and offset.
                material.SetVector("_TerrainLightmapScaleOffset", new Vector4(1.0f, 1.0f, 0.0f, 0.0f));
            }
        }
        void Disable() {
            if (_isEnabled) {
                _isEnabled = false;
            }
        }
        void Enable() {
            if (!_isEnabled) {
                _isEnabled = true;
            }
        }
    }
}
