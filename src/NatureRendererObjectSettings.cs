#pragma warning disable 0618

using System;
using UnityEngine;
using BrisaFen.Rendering.Instancing;

namespace BrisaFen.Rendering.Nature
{
    [HelpURL("https://docs.example/nature-renderer/docs/2021/object-settings?utm_source=unity-editor&utm_medium=referral&utm_campaign=nature-renderer-2021-doc-url")]
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public class NatureRendererObjectSettings : MonoBehaviour, IInstanceRenderSettings
    {
        #region Serialized Properties

        /// <summary>
        /// Each _override flag decides whether Settings uses the value field declared after it. The
        /// value keeps its content while the flag is off.
        /// </summary>
        [SerializeField]
        bool _overrideRendering;

        [SerializeField]
        bool _render = NatureRendererDefaultSettings.DefaultRender;

        [SerializeField]
        bool _overrideRenderDistance;

        [Min(0)]
        [SerializeField]
        float _renderDistance = NatureRendererDefaultSettings.DefaultTreeRenderDistance;

        [SerializeField]
        bool _overrideRenderShadows;

        [SerializeField]
        bool _renderShadows = NatureRendererDefaultSettings.DefaultRenderShadows;

        [SerializeField]
        bool _overrideShadowDistance;

        [Min(0)]
        [SerializeField]
        float _shadowDistance = NatureRendererDefaultSettings.DefaultTreeShadowDistance;

        [SerializeField]
        bool _overrideDensityInDistance;

        /// <summary>
        /// The starting value is the detail default of 0.125, whereas the built-in fallback in
        /// Settings uses the tree default of 1.
        /// </summary>
        [Range(0.01f, 1)]
        [SerializeField]
        float _densityInDistance = NatureRendererDefaultSettings.DefaultDetailDensityInDistance;

        [SerializeField]
        bool _overrideDensityInDistanceFalloff;

        [SerializeField]
        Vector2 _densityInDistanceFalloff = NatureRendererDefaultSettings.DefaultDetailDensityInDistanceFalloff;

        #endregion

        /// <summary>
        /// Set in OnEnable. It stays null when this GameObject has no probe, which turns OnDisable
        /// and OnValidate into no-ops.
        /// </summary>
        ReflectionProbe _reflectionProbe;

        public InstanceRenderSettings Settings
        {
            get
            {
                // The built-in fallback takes density and falloff from the tree constants, not the
                // detail ones.
                InstanceRenderSettings def = DefaultSettings != null ? DefaultSettings.Settings : new InstanceRenderSettings
                {
                    Supported = NatureRendererDefaultSettings.DefaultSupported,
                    Render = NatureRendererDefaultSettings.DefaultRender,
                    RenderDistance = -1, // Default renderer setting.
                    ShadowDistance = -1, // Default renderer setting.
                    Shadows = NatureRendererDefaultSettings.DefaultRenderShadows,
                    DensityInDistance = NatureRendererDefaultSettings.DefaultTreeDensityInDistance,
                    DensityInDistanceFalloff = NatureRendererDefaultSettings.DefaultTreeDensityInDistanceFalloff,
                    LodBias = NatureRendererDefaultSettings.DefaultLodBias,
                    PerObjectMotionVectors = NatureRendererDefaultSettings.DefaultPerObjectMotionVectors
                };

                // A disabled component ignores every override. For example, with
                // _overrideRendering true and _render false, Render is false while the component
                // is enabled and def.Render once it is disabled.
                bool enabled = this.enabled;
                return new InstanceRenderSettings
                {
                    Supported = true,
                    Render = enabled && _overrideRendering ? _render : def.Render,
                    RenderDistance = enabled && _overrideRenderDistance ? _renderDistance : def.RenderDistance,
                    ShadowDistance = enabled && _overrideShadowDistance ? _shadowDistance : def.ShadowDistance,
                    Shadows = enabled && _overrideRenderShadows ? _renderShadows : def.Shadows,
                    DensityInDistance = enabled && _overrideDensityInDistance ? _densityInDistance : def.DensityInDistance,
                    DensityInDistanceFalloff = enabled && _overrideDensityInDistanceFalloff ? _densityInDistanceFalloff : def.DensityInDistanceFalloff,

                    LodBias = def.LodBias,
                    PerObjectMotionVectors = def.PerObjectMotionVectors
                };
            }
        }

        /// <summary>
        /// Nothing in this class assigns this; while it is null, Settings uses the built-in
        /// constants above.
        /// </summary>
        public IInstanceRenderSettings DefaultSettings { get; set; }

        /// <summary>
        /// Setting null clears only the flag and leaves _render untouched, so turning the flag back
        /// on in the Inspector restores the earlier value. The other nullable properties below
        /// follow the same pattern.
        /// </summary>
        public bool? Render
        {
            get
            {
                return _overrideRendering ? (bool?)_render : null;
            }
            set
            {
                _overrideRendering = value != null;
                if (value != null)
                    _render = value.Value;
            }
        }

        /// <summary>
        /// No Min(0) check is applied here, so a negative value can be stored.
        /// </summary>
        public float? RenderDistance
        {
            get
            {
                return _overrideRenderDistance ? (float?)_renderDistance : null;
            }
            set
            {
                _overrideRenderDistance = value != null;
                if (value != null)
                    _renderDistance = value.Value;
            }
        }

        public bool? RenderShadows
        {
            get
            {
                return _overrideRenderShadows ? (bool?)_renderShadows : null;
            }
            set
            {
                _overrideRenderShadows = value != null;
                if (value != null)
                    _renderShadows = value.Value;
            }
        }

        public float? ShadowDistance
        {
            get
            {
                return _overrideShadowDistance ? (float?)_shadowDistance : null;
            }
            set
            {
                _overrideShadowDistance = value != null;
                if (value != null)
                    _shadowDistance = value.Value;
            }
        }

        /// <summary>
        /// Values outside the 0.01 to 1 Inspector range are accepted as given.
        /// </summary>
        public float? DensityInDistance
        {
            get
            {
                return _overrideDensityInDistance ? (float?)_densityInDistance : null;
            }
            set
            {
                _overrideDensityInDistance = value != null;
                if (value != null)
                    _densityInDistance = value.Value;
            }
        }

        public Vector2? DensityInDistanceFalloff
        {
            get
            {
                return _overrideDensityInDistanceFalloff ? (Vector2?)_densityInDistanceFalloff : null;
            }
            set
            {
                _overrideDensityInDistanceFalloff = value != null;
                if (value != null)
                    _densityInDistanceFalloff = value.Value;
            }
        }

        void OnEnable()
        {
            // The probe is looked up on each enable, so a probe added while the component is
            // enabled is only seen after a disable and re-enable.
            _reflectionProbe = GetComponent<ReflectionProbe>();
            if (_reflectionProbe != null)
                CameraRenderer.ReflectionProbeSettings = this;
        }

        void OnDisable()
        {
            if (_reflectionProbe != null)
            {
                // Clearing only when this component is the registered one keeps a disable here
                // from removing another object's registration.
                if (CameraRenderer.ReflectionProbeSettings as NatureRendererObjectSettings == this)
                    CameraRenderer.ReflectionProbeSettings = null;
            }
        }

        // Force reflection probe to render when settings are changed.
        void OnValidate()
        {
            // OnValidate can run before OnEnable has cached the probe, and in that case nothing is
            // re-rendered.
            if (_reflectionProbe != null && Application.isEditor)
                _reflectionProbe.RenderProbe();
        }
    }
}
