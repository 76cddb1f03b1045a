using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// How an object is drawn. Camera and object settings are merged per camera by the
	/// CameraRenderer.
	/// </summary>
	public struct InstanceRenderSettings
	{
		public bool Supported;
		public bool Render;
		/// <summary>
		/// 0 or less means the camera's far clip plane once merged; -1 on a camera leaves the
		/// object's distance.
		/// </summary>
		public float RenderDistance;
		public float ShadowDistance;
		public bool Shadows;
		/// <summary>
		/// Share of the instances kept past the near distance.
		/// </summary>
		public float DensityInDistance;
		/// <summary>
		/// X: near distance. Y: falloff within the near distance. Both as shares of the render
		/// distance.
		/// </summary>
		public Vector2 DensityInDistanceFalloff;
		public float LodBias;
		public bool PerObjectMotionVectors;
	}

	public interface IInstanceRenderSettings
	{
		InstanceRenderSettings Settings { get; }
	}
}
