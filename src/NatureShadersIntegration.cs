/*
 * Hooks InstanceRenderer.OnPreRender to feed distance-fade data to materials that have both
 * _ScaleFade and _NatureRendererDistanceControl. For each such material in a draw call, it writes
 * the camera position into that draw's property block. When distance control is 1, it also
 * recomputes the fade start and width from the render and culling distances. Whether a material
 * has these properties is cached per hash code in play mode and checked again every time in edit
 * mode.
 */
using System.Collections.Generic;
using UnityEngine;
using BrisaFen.Rendering.Instancing;

namespace BrisaFen.Rendering.Nature
{
    internal static class NatureShadersIntegration
    {
        static readonly int _scaleFade = Shader.PropertyToID("_ScaleFade");
        static readonly int _natureRendererDistanceControl = Shader.PropertyToID("_NatureRendererDistanceControl");
        static readonly int _worldSpaceCameraPos = Shader.PropertyToID("_WorldSpaceCameraPos");

        static readonly Dictionary<int, bool> _materialCache = new Dictionary<int, bool>();

        [RuntimeInitializeOnLoadMethod]
        public static void Initialize()
        {
            // Unsubscribing before subscribing leaves exactly one handler if Initialize runs more
            // than once. Clearing the cache discards entries from an earlier run.
            _materialCache.Clear();
            InstanceRenderer.OnPreRender -= OnPreRender;
            InstanceRenderer.OnPreRender += OnPreRender;
        }

        static void OnPreRender(object renderer, InstanceRenderer.PreRenderEventArgs e)
        {
            for (int i = 0; i < e.DrawCall.Materials.Length; i++)
            {
                if (!MaterialSupportsFade(e.DrawCall.Materials[i]))
                    continue;

                // RenderParams is indexed by the material index, so entry i carries the property
                // block for material i.
                e.DrawCall.RenderParams[i].matProps.SetVector(_worldSpaceCameraPos, e.InstanceRenderer.ReferenceCamera.transform.position);

                if (e.DrawCall.Materials[i].GetFloat(_natureRendererDistanceControl) == 1)
                {
                    // Example: RenderDistance 200 and a last culling y of 150 give far = 150. A
                    // _ScaleFade.y of 120 gives start 120 and width 30. A y of 500 is clamped to
                    // 150, which gives width max(1, 0) = 1, and a y of 0 is clamped to 0.1.
                    float far = Mathf.Min(e.InstanceRenderSettings.RenderDistance, e.CullingDistances[e.CullingDistances.Length - 1].y);
                    float farFadeStart = Mathf.Clamp(e.DrawCall.Materials[i].GetVector(_scaleFade).y, 0.1f, far);
                    float farFadeWidth = Mathf.Max(1, far - farFadeStart);

                    e.DrawCall.RenderParams[i].matProps.SetVector(_scaleFade, new Vector4(farFadeWidth, farFadeStart, 0, 0));
                }
                else if (Application.isEditor && !Application.isPlaying)
                {
                    // In edit mode without distance control, the material's own _ScaleFade is
                    // copied into the block unchanged.
                    e.DrawCall.RenderParams[i].matProps.SetVector(_scaleFade, e.DrawCall.Materials[i].GetVector(_scaleFade));
                }
            }
        }

        static bool MaterialSupportsFade(Material material)
        {
            if (material == null)
                return false;

            bool isEditMode = Application.isEditor && !Application.isPlaying;
            int hash = material.GetHashCode();

            // In edit mode the property check always runs again and overwrites the cached result;
            // in play mode the first answer for each hash code is kept.
            if (!_materialCache.TryGetValue(hash, out bool hasProperty) || isEditMode)
            {
                hasProperty = material.HasProperty(_scaleFade) && material.HasProperty(_natureRendererDistanceControl);
                _materialCache[hash] = hasProperty;
            }

            return hasProperty;
        }
    }
}
