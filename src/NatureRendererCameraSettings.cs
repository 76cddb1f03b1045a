/*
 * Holds per-camera overrides for instanced rendering, where each setting pairs a serialized
 * override flag with a stored value. The nullable properties set or clear both at once, and
 * Settings folds them into one InstanceRenderSettings, using defaults for settings that are not
 * overridden. When the component shares a GameObject with a ReflectionProbe, enabling it registers
 * it as the static CameraRenderer.ReflectionProbeSettings, and disabling it removes it again.
 */
using UnityEngine;



namespace BrisaFen.Rendering.Nature
{
	[HelpURL("https://brisafen.com/nature-renderer/docs/2021/camera-settings?utm_source=unity-editor&utm_medium=referral&utm_campaign=nature-renderer-2021-doc-url")]
	[DisallowMultipleComponent]
	[ExecuteAlways]
	public class NatureRendererCameraSettings : MonoBehaviour, Rendering.Instancing.IInstanceRenderSettings
	{
		[SerializeField] private bool _overrideSupported = false;
		[SerializeField] private bool _overrideRendering = false;
		[SerializeField] private bool _overrideRenderDistance = false;
		[SerializeField] private bool  _overrideRenderShadows = false;
		[SerializeField] private bool  _overrideShadowDistance = false;
		[SerializeField] private bool  _overrideDensityInDistance = false;
		[SerializeField] private bool  _overrideDensityInDistanceFalloff = false;
		[SerializeField] private bool  _overrideLodBias = false;
		[SerializeField] private bool  _overridePerObjectMotionVectors = false;
		private ReflectionProbe _reflectionProbe;



		public Rendering.Instancing.InstanceRenderSettings Settings
		{
			get
			{
				// Read once so that a disabled component reports defaults for every setting, as if
				// nothing were overridden. The defaults are -1 for both distances, 1 for density
				// and LOD bias, zero falloff, and true for the flags. For example, with
				// _overrideRenderDistance on and _renderDistance 50, disabling the component turns
				// RenderDistance from 50 into -1.
				bool enabled = this.enabled;

				return new Rendering.Instancing.InstanceRenderSettings
				{
					Supported = enabled && _overrideSupported ? _supported : true,
					Render = enabled && _overrideRendering ? _render : true,
					RenderDistance = enabled && _overrideRenderDistance ? _renderDistance : -1f,
					ShadowDistance = enabled && _overrideShadowDistance ? _shadowDistance : -1f,
					Shadows = enabled && _overrideRenderShadows ? _renderShadows : true,
					DensityInDistance = enabled && _overrideDensityInDistance ? _densityInDistance : 1f,
					DensityInDistanceFalloff = enabled && _overrideDensityInDistanceFalloff ? _densityInDistanceFalloff : Vector2.zero,
					LodBias = enabled && _overrideLodBias ? _lodBias : 1f,
					PerObjectMotionVectors = enabled && _overridePerObjectMotionVectors ? _perObjectMotionVectors : true
				};
			}
		}



		public bool? Supported
		{
			get
			{
				// Null means not overridden. Assigning null clears only the flag and leaves
				// _supported as it was. For example, after Supported = false and then Supported =
				// null, _supported is still false but Settings reports true.
				return _overrideSupported ? (bool?)_supported : null;
			}
			set
			{
				_overrideSupported = value != null;
				if( value != null) _supported = (bool)value;
			}
		}

		[SerializeField] private bool _supported = true;



		public bool? Render
		{
			get
			{
				return _overrideRendering ? (bool?)_render : null;
			}

			set
			{
				_overrideRendering = value != null;
				if( value != null) _render = (bool)value;
			}
		}

		[SerializeField] private bool _render = true;



		public float? LodBias
		{
			get
			{
				return _overrideLodBias ? (float?)_lodBias : null;
			}
			set
			{
				_overrideLodBias = value != null;
				if( value != null) _lodBias = (float)value;
			}
		}

		/// <summary>
		/// Range only limits Inspector edits; assigning through LodBias stores any value, so
		/// LodBias = 10 keeps 10.
		/// </summary>
		[Range(0.01f, 4f)]
		[SerializeField] private float _lodBias = 1f;


		public float? RenderDistance
		{
			get
			{
				return _overrideRenderDistance ? (float?)_renderDistance : null;
			}
			set
			{
				_overrideRenderDistance = value != null;
				if( value != null) _renderDistance = (float)value;
			}
		}

		[Min(0f)]
		[SerializeField] private float _renderDistance = 0f;



		public bool? RenderShadows
		{
			get
			{
				return _overrideRenderShadows ? (bool?)_renderShadows : null;
			}
			set
			{
				_overrideRenderShadows = value != null;
				if( value != null) _renderShadows = (bool)value;
			}
		}

		[SerializeField] private bool _renderShadows = true;



		public float? ShadowDistance
		{
			get
			{
				return _overrideShadowDistance ? (float?)_shadowDistance : null;
			}
			set
			{
				_overrideShadowDistance = value != null;
				if( value != null) _shadowDistance = (float)value;
			}
		}

		[Min(0f)]
		[SerializeField] private float _shadowDistance = 0f;



		public float? DensityInDistance
		{
			get
			{
				return _overrideDensityInDistance ? (float?)_densityInDistance : null;
			}
			set
			{
				_overrideDensityInDistance = value != null;
				if( value != null) _densityInDistance = (float)value;
			}
		}

		/// <summary>
		/// This default of 0.125 only takes effect once _overrideDensityInDistance is set;
		/// otherwise Settings reports 1.
		/// </summary>
		[Range(0.01f, 1f)]
		[SerializeField] private float  _densityInDistance = 0.125f;



		public Vector2? DensityInDistanceFalloff
		{
			get
			{
				return _overrideDensityInDistanceFalloff ? (Vector2?)_densityInDistanceFalloff : null;
			}
			set
			{
				_overrideDensityInDistanceFalloff = value != null;
				if( value != null) _densityInDistanceFalloff = (Vector2)value;
			}
		}

		[SerializeField] private Vector2 _densityInDistanceFalloff = NatureRendererDefaultSettings.DefaultDetailDensityInDistanceFalloff;



		public bool? PerObjectMotionVectors
		{
			get
			{
				return _overridePerObjectMotionVectors ? (bool?)_perObjectMotionVectors : null;
			}
			set
			{
				_overridePerObjectMotionVectors = value != null;
				if( value != null) _perObjectMotionVectors = (bool)value;
			}
		}

		[SerializeField] private bool  _perObjectMotionVectors = true;



		private void OnEnable()
		{
			_reflectionProbe = GetComponent<ReflectionProbe>();
			// Only one settings object is held in the static, so the most recently enabled probe
			// component replaces any earlier one.
			if( _reflectionProbe != null) Rendering.Instancing.CameraRenderer.ReflectionProbeSettings = this;
		}

		private void OnDisable()
		{
			// The static is cleared only if it still points here, so disabling this component does
			// not drop another probe's settings that were registered after it.
			if( _reflectionProbe != null)
				if( Rendering.Instancing.CameraRenderer.ReflectionProbeSettings as NatureRendererCameraSettings == this) Rendering.Instancing.CameraRenderer.ReflectionProbeSettings = null;
		}

		private void OnValidate()
		{
			// Re-renders the probe after Inspector edits so the changes show. _reflectionProbe is
			// only looked up in OnEnable, so nothing happens before the first enable.
			if( _reflectionProbe != null && Application.isEditor) _reflectionProbe.RenderProbe();
		}
	}
}
