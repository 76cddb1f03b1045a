using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// What the streamers cull against for one camera.
	/// </summary>
	public class CullingSettings
	{
		public CullingSettings(Camera camera)
		{
			FrustumPlanes = GeometryUtility.CalculateFrustumPlanes(camera);
		}

		public Plane[] FrustumPlanes { get; }
	}
}
