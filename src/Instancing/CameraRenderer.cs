using System.Collections.Generic;
using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// The per-camera pass: merges camera and object settings, collects the buffers of the cells
	/// in range and has each object's renderer draw them.
	/// </summary>
	public static class CameraRenderer
	{
		/// <summary>
		/// Settings for the cameras that render reflection probes.
		/// </summary>
		public static IInstanceRenderSettings ReflectionProbeSettings { get; set; }

		/// <summary>
		/// What a camera without settings of its own uses: it changes nothing of the object's.
		/// </summary>
		private static readonly InstanceRenderSettings _defaultCameraSettings = new InstanceRenderSettings
		{
			Supported = true,
			Render = true,
			RenderDistance = -1f,
			ShadowDistance = -1f,
			Shadows = true,
			DensityInDistance = 1f,
			DensityInDistanceFalloff = Vector2.zero,
			LodBias = 1f,
			PerObjectMotionVectors = true
		};

		private static readonly List<InstanceBuffer> _buffers = new List<InstanceBuffer>();

		public static void Render(Camera camera)
		{
			var cameraSettings = GetCameraSettings(camera);
			if (!cameraSettings.Supported)
				return;

			var cullingSettings = new CullingSettings(camera);
			var objects = RendererPool.Objects;
			for (int i = 0; i < objects.Count; i++)
			{
				var poolObject = objects[i];
				if (poolObject.Streamers.Count == 0)
					continue;

				var settings = Merge(poolObject.Settings.Settings, cameraSettings, camera);
				if (!settings.Supported || !settings.Render)
					continue;

				_buffers.Clear();
				foreach (var streamer in poolObject.Streamers)
					streamer.GetBuffersForCellsInRange(camera, Time.frameCount, settings.RenderDistance, cullingSettings, _buffers);

				poolObject.Renderer.Render(camera, settings, _buffers);
			}
		}

		private static InstanceRenderSettings GetCameraSettings(Camera camera)
		{
			var settings = camera.cameraType == CameraType.Reflection ? ReflectionProbeSettings : camera.GetComponent<IInstanceRenderSettings>();
			return settings?.Settings ?? _defaultCameraSettings;
		}

		/// <summary>
		/// Flags must be on for both; a camera distance of 0 or more replaces the object's and a
		/// non-zero camera falloff replaces the object's; density and LOD bias multiply. A
		/// distance of 0 or less then means the camera's far clip plane.
		/// </summary>
		private static InstanceRenderSettings Merge(in InstanceRenderSettings objectSettings, in InstanceRenderSettings cameraSettings, Camera camera)
		{
			var settings = new InstanceRenderSettings
			{
				Supported = objectSettings.Supported && cameraSettings.Supported,
				Render = objectSettings.Render && cameraSettings.Render,
				Shadows = objectSettings.Shadows && cameraSettings.Shadows,
				PerObjectMotionVectors = objectSettings.PerObjectMotionVectors && cameraSettings.PerObjectMotionVectors,
				RenderDistance = cameraSettings.RenderDistance >= 0f ? cameraSettings.RenderDistance : objectSettings.RenderDistance,
				ShadowDistance = cameraSettings.ShadowDistance >= 0f ? cameraSettings.ShadowDistance : objectSettings.ShadowDistance,
				DensityInDistanceFalloff = cameraSettings.DensityInDistanceFalloff != Vector2.zero ? cameraSettings.DensityInDistanceFalloff : objectSettings.DensityInDistanceFalloff,
				DensityInDistance = objectSettings.DensityInDistance * cameraSettings.DensityInDistance,
				LodBias = objectSettings.LodBias * cameraSettings.LodBias
			};

			if (settings.RenderDistance <= 0f)
				settings.RenderDistance = camera.farClipPlane;
			if (settings.ShadowDistance <= 0f)
				settings.ShadowDistance = camera.farClipPlane;

			return settings;
		}
	}
}
