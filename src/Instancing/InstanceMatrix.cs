/*
 * Holds one instance as three position floats, a rotation and two scales, one shared by x and z
 * and one for y.
 */
using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Position, rotation and scale of one instance, local to the space of its buffer.
	/// </summary>
	public struct InstanceMatrix
	{
		public float PositionX;
		public float PositionY;
		public float PositionZ;
		public Quaternion Rotation;
		public float ScaleXZ;
		public float ScaleY;

		public InstanceMatrix(float x, float y, float z, float rotationX, float rotationY, float rotationZ, float rotationW, float scaleXZ, float scaleY)
		{
			PositionX = x;
			PositionY = y;
			PositionZ = z;
			Rotation = new Quaternion(rotationX, rotationY, rotationZ, rotationW);
			ScaleXZ = scaleXZ;
			ScaleY = scaleY;
		}

		/// <summary>
		/// Reads the rotation's four components into the main constructor; the ref rotation is
		/// never changed.
		/// </summary>
		public InstanceMatrix(float x, float y, float z, ref Quaternion rotation, float scaleXZ, float scaleY)
			: this(x, y, z, rotation.x, rotation.y, rotation.z, rotation.w, scaleXZ, scaleY)
		{
		}

		/// <summary>
		/// InstanceRenderer adds its buffer's offset to this to get the instance's position in
		/// shifted space.
		/// </summary>
		public Vector3 Position => new Vector3(PositionX, PositionY, PositionZ);
	}
}
