using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Started by the engine: holds the runtime's resources and has every camera that renders draw
	/// the RendererPool.
	/// </summary>
	public class RuntimeEntryPoint
	{
		private RuntimeEntryPoint()
		{
			Resources = new RuntimeResources();
		}

		public static RuntimeEntryPoint EntryPoint { get; private set; }

		public RuntimeResources Resources { get; }

		/// <summary>
		/// Runs once; a second call changes nothing.
		/// </summary>
		[RuntimeInitializeOnLoadMethod]
		private static void Initialize()
		{
			if (EntryPoint != null)
				return;

			EntryPoint = new RuntimeEntryPoint();
			Camera.onPreCull += CameraRenderer.Render;
		}
	}

	/// <summary>
	/// Shader globals that the runtime's shaders read.
	/// </summary>
	public class RuntimeResources
	{
		private static readonly int _floatingOrigin = Shader.PropertyToID("_InstancingFloatingOrigin");

		/// <summary>
		/// Publishes the floating origin offset (x and z) to the shaders.
		/// </summary>
		public void SetFloatingOrigin(double x, double z)
		{
			Shader.SetGlobalVector(_floatingOrigin, new Vector4((float)x, 0f, (float)z, 0f));
		}
	}
}
