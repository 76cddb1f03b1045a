/*
 * Converts terrain detail density into instance matrices for one patch. Spawn asks TerrainData for
 * detail transforms, caps their count at 65,535, and grows the caller's buffer if needed. It then
 * tilts each instance to the interpolated terrain normal and adds its yaw rotation, using
 * double-precision quaternion helpers on the private Double3 and Double4 structs. It also reports
 * the lowest and highest instance height. Profiler samplers exist only in the editor or debug
 * builds, and the null-conditional calls skip them otherwise.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BrisaFen.Rendering.Instancing;
using UnityEngine;
using UnityEngine.Profiling;

namespace BrisaFen.Rendering.Nature
{
    // We can't use the UnityEngine quaternion & vector structs with doubles.
	
    /// <summary>
    /// Spawns terrain detail instances given a density value.
    /// </summary>
    public class TerrainGrassSpawner
    {
        private readonly TerrainData _terrainData;
        private readonly CustomSampler _spawnSampler;
        private readonly CustomSampler _alignSampler;


		public TerrainGrassSpawner(TerrainData terrainData)
        {
	        // The spawner cannot work without terrain data, so null fails at construction.
	        _terrainData = terrainData ?? throw new ArgumentNullException(nameof(terrainData));

	        if (Application.isEditor || Debug.isDebugBuild)
	        {
		        _spawnSampler = CustomSampler.Create("Spawn", false);
		        _alignSampler = CustomSampler.Create("Align", false);
	        }
        }

		/// <summary>
		/// The spawner holds nothing that needs releasing.
		/// </summary>
		public void Dispose()
        {
        }

		/// <summary>
		/// Returns the number of entries written. instances can be longer, and entries past the
		/// count keep old data. With no transforms, minY is float.MaxValue and maxY float.MinValue,
		/// an empty range.
		/// </summary>
		public int Spawn(int x, int z, int layer, float density, ref InstanceMatrix[] instances, out float minY, out float maxY)
		{
			_spawnSampler?.Begin();
			var xforms = _terrainData.ComputeDetailInstanceTransforms(x, z, layer, density, out var bounds);
			_spawnSampler?.End();
			
			int xformCount = xforms.Length;
			
			// Transforms past the cap are dropped and an error is logged.
			if (xformCount > 65535)
			{
				xformCount = 65535;
				Debug.LogError("Reached maximum number of grass instances per patch (65,535). Reduce the density or Detail Resolution Per Patch in the terrain settings.");
			}

			// The buffer is replaced only when too small, so one array can be reused across
			// patches.
			if (instances.Length < xformCount)
				instances = new InstanceMatrix[xformCount];
			
			var size = _terrainData.size;

			minY = xformCount > 0 ? xforms[0].posY : float.MaxValue;
			maxY = xformCount > 0 ? xforms[0].posY : float.MinValue;

			_alignSampler?.Begin();

			// Scratch quaternions are created once and overwritten for each instance.
			var newRotation = new Double4();
			var axisYRotation = new Double4();
			var finalRotation = new Double4();

			for (int i = 0; i < xformCount; i++)
			{
				ref var xform = ref xforms[i];

				// Dividing by terrain size gives the normalized coordinates GetInterpolatedNormal
				// expects. Example: posX 250 on a 500-wide terrain gives 0.5.
				var lerpX = xform.posX / size.x;
				var lerpZ = xform.posZ / size.z;

				// World normal calculation
				var normal = _terrainData.GetInterpolatedNormal(lerpX, lerpZ);

				// Quaternion.FromToRotation
				if (normal.y > 0.999999) 
				{
					// Normal points up, so no alignment rotation is needed.
					newRotation.x = 0.0;
					newRotation.y = 0.0;
					newRotation.z = 0.0;
					newRotation.w = 1.0;
				}
				else
				{
					var v1 = Double3.Up;
					var v2 = new Double3(normal);
					// For a normal pointing straight down, cross product and 1 + dot are both
					// zero, and Normalize turns that into identity.
					FromToRotationFast(v1, v2, ref newRotation);
				}

				// Additional rotation by terran detail rotation
				AngleAxis(xform.rotationY, Double3.Up, ref axisYRotation);
				// newRotation * axisYRotation applies the yaw first, about local up, then the tilt
				// to the normal.
				MultiplyQuaternions(newRotation, axisYRotation, ref finalRotation);
				
				if (xform.posY < minY)
					minY = xform.posY;
				
				if (xform.posY > maxY)
					maxY = xform.posY;

				// Doubles are narrowed to float for the matrix; scaleXZ covers both horizontal
				// axes.
				instances[i] = new InstanceMatrix(xform.posX, xform.posY, xform.posZ, (float)finalRotation.x, (float)finalRotation.y,
					(float)finalRotation.z, (float)finalRotation.w, xform.scaleXZ, xform.scaleY);
			}

			_alignSampler?.End();
			
			return xformCount;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void AngleAxis(double angle, in Double3 axis, ref Double4 quaternion)
		{
			double sinHalfAngle = Math.Sin(angle * 0.5);

			quaternion.x = axis.x * sinHalfAngle;
			quaternion.y = axis.y * sinHalfAngle;
			quaternion.z = axis.z * sinHalfAngle;
			quaternion.w = Math.Cos(angle * 0.5);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void FromToRotation(in Double3 v1, in Double3 v2, ref Double4 q)
		{
			//
			// Compute quaternion
			//
		        
			double dot = Dot(in v1, in v2);
		        
			if (dot < -0.999999)
			{
				// If vectors are pointing in opposite directions, rotate 180 degrees around any perpendicular axis
				var axis = new Double3(1, 0, 0); // or any perpendicular axis
				var fallback = new Double3(0, 1, 0); // Backup axis in case of perpendicular vectors
				var perpendicularAxis = Cross(in axis, in v1);
		            
				if (Magnitude(in perpendicularAxis) < 0.000001) {
					// If the vectors are parallel to each other, use about the fallback axis
					perpendicularAxis = Cross(in fallback, in v1);
				}

				Normalize(ref perpendicularAxis);
				AngleAxis(Mathf.PI, in perpendicularAxis, ref q);
			}
			else if (dot > 0.999999)
			{
				q = new Double4(0, 0, 0, 1); // Identity quaternion for parallel vectors
			}
			else
			{
				// General case
				Cross(in v1, in v2, ref q);
				// q.w: 1 + cos(dot, v1, v2) = 1 + cos((vec(v1) dot vec(v2))
				q.w = 1d + dot;
				// Example: v1 up, v2 (1,0,0): cross (0,0,-1), w 1, normalized to
				// (0,0,-0.7071,0.7071), a 90-degree turn about -z taking up to +x.
				Normalize(ref q);
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void FromToRotationFast(in Double3 v1, in Double3 v2, ref Double4 q)
		{
			//
			// Compute quaternion
			//
		        
			double dot = Dot(in v1, in v2);
			
			Cross(in v1, in v2, ref q);
			q.w = 1d + dot;
			Normalize(ref q);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private double Dot(in Double3 lhs, in Double3 rhs)
		{
			return lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Double3 Cross(in Double3 lhs, in Double3 rhs)
		{
			return new Double3(
				lhs.y * rhs.z - lhs.z * rhs.y,
				lhs.z * rhs.x - lhs.x * rhs.z,
				lhs.x * rhs.y - lhs.y * rhs.x);
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Cross(in Double3 lhs, in Double3 rhs, ref Double4 o)
		{
			o.x = lhs.y * rhs.z - lhs.z * rhs.y;
			o.y = lhs.z * rhs.x - lhs.x * rhs.z;
			o.z = lhs.x * rhs.y - lhs.y * rhs.x;
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Normalize(ref Double3 value)
		{
			var magnitude = Magnitude(value);
			
			// Vectors shorter than the threshold collapse to zero instead of dividing by a tiny
			// magnitude.
			if (magnitude > 0.00001)
			{
				value.x /= magnitude;
				value.y /= magnitude;
				value.z /= magnitude;
			}
			else
			{
				value.x = 0;
				value.y = 0;
				value.z = 0;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private double Magnitude(in Double3 vector)
		{
			return Math.Sqrt(vector.x * vector.x + vector.y * vector.y + vector.z * vector.z);
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private double Magnitude(in Double4 vector)
		{
			return Math.Sqrt(vector.x * vector.x + vector.y * vector.y + vector.z * vector.z + vector.w * vector.w);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void Normalize(ref Double4 value)
		{
			var magnitude = Magnitude(in value);
			
			if (magnitude > 0.00001)
			{
				value.x /= magnitude;
				value.y /= magnitude;
				value.z /= magnitude;
				value.w /= magnitude;
			}
			else
			{
				// A near-zero quaternion falls back to identity, so no instance gets a degenerate
				// rotation.
				value.x = 0;
				value.y = 0;
				value.z = 0;
				value.w = 1;
			}
		}
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private void MultiplyQuaternions(in Double4 q1, in Double4 q2, ref Double4 result)
		{
			// Extract the scalar and vector parts of the quaternions
			Double3 v1 = new Double3(q1.x, q1.y, q1.z);
			Double3 v2 = new Double3(q2.x, q2.y, q2.z);
            
			// Scalar parts
			Double3 d1 = v1; 
			d1.x *= q2.w;
			d1.y *= q2.w;
			d1.z *= q2.w;
            
			Double3 d2 = v2;
			d2.x *= q1.w;
			d2.y *= q1.w;
			d2.z *= q1.w;
				
			// Calculate the cross product of the vector parts
			var crossProduct = new Double4();
			Cross(v1, v2, ref crossProduct);

			// Resulting quaternion
			result.x = d2.x + d1.x + crossProduct.x;
			result.y = d2.y + d1.y + crossProduct.y;
			result.z = d2.z + d1.z + crossProduct.z; 
			result.w = q1.w * q2.w - Dot(v1, v2);
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct Double3
		{
			public double x, y, z;

			public Double3(in Vector3 vector)
			{
				x = vector.x;
				y = vector.y;
				z = vector.z;
			}

			public Double3(double x, double y, double z)
			{
				this.x = x;
				this.y = y;
				this.z = z;
			}
			
			public static readonly Double3 Up = new Double3(0, 1, 0);
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct Double4
		{
			public double x, y, z, w;
			
			public Double4(in Vector4 vector)
			{
				x = vector.x;
				y = vector.y;
				z = vector.z;
				w = vector.w;
			}
			
			public Double4(in Quaternion vector)
			{
				x = vector.x;
				y = vector.y;
				z = vector.z;
				w = vector.w;
			}
			
			public Double4(double x, double y, double z, double w)
			{
				this.x = x;
				this.y = y;
				this.z = z;
				this.w = w;
			}

			/// <summary>
			/// Narrows each component to float for Unity's Quaternion.
			/// </summary>
			public Quaternion ToQuaternion()
			{
				return new Quaternion((float)x, (float)y, (float)z, (float)w);
			}
		}
    }
}
