using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// The meshes and materials of an object, by LOD level, as the InstanceRenderer draws them.
	/// </summary>
	public class InstancePrototype
	{
		#region Subtypes
		public class MeshData
		{
			public Mesh Mesh;
			public Material[] Materials;
		}

		public class Level
		{
			/// <summary>
			/// Share of the view's height below which the next level takes over.
			/// </summary>
			public float ScreenRelativeTransitionHeight;
			public MeshData[] Meshes;
		}
		#endregion Subtypes


		/// <summary>
		/// The LODGroup's levels, or one level of every MeshRenderer below the object when it has
		/// no LODGroup.
		/// </summary>
		public InstancePrototype(GameObject gameObject)
		{
			GameObject = gameObject;
			LodGroup = gameObject.GetComponent<LODGroup>();

			if (LodGroup != null)
			{
				var lods = LodGroup.GetLODs();
				Levels = new Level[lods.Length];
				for (int i = 0; i < lods.Length; i++)
					Levels[i] = CreateLevel(lods[i].screenRelativeTransitionHeight, lods[i].renderers);
			}
			else
			{
				Levels = new[] { CreateLevel(0f, gameObject.GetComponentsInChildren<MeshRenderer>()) };
			}
		}


		#region Properties
		public GameObject GameObject { get; }
		public LODGroup LodGroup { get; }
		public Level[] Levels { get; }
		#endregion Properties


		#region Methods
		/// <summary>
		/// The size of LOD 0's mesh bounds, scaled by size per axis.
		/// </summary>
		public Vector3 CalculateCullingSize(ref Vector3 size)
		{
			var bounds = GetBounds(0);
			return new Vector3(bounds.size.x * size.x, bounds.size.y * size.y, bounds.size.z * size.z);
		}

		/// <summary>
		/// The mesh bounds of one level, all its meshes together.
		/// </summary>
		public Bounds GetBounds(int level)
		{
			Bounds? bounds = null;
			if (level < Levels.Length)
				foreach (var mesh in Levels[level].Meshes)
				{
					var meshBounds = mesh.Mesh.bounds;
					if (bounds == null)
					{
						bounds = meshBounds;
					}
					else
					{
						var b = bounds.Value;
						b.Encapsulate(meshBounds.min);
						b.Encapsulate(meshBounds.max);
						bounds = b;
					}
				}
			return bounds ?? new Bounds();
		}

		/// <summary>
		/// One (start, end) distance per level for this camera: a level ends where the group's
		/// size fills its transition height of the view. With no LODGroup the one level never ends.
		/// </summary>
		public Vector2[] GetCullingDistances(Camera camera, float lodBias)
		{
			var distances = new Vector2[Levels.Length];
			if (LodGroup == null)
			{
				distances[0] = new Vector2(0f, float.MaxValue);
				return distances;
			}

			float start = 0f;
			float viewHeight = 2f * Mathf.Tan(camera.fieldOfView * Mathf.Deg2Rad * 0.5f);
			for (int i = 0; i < Levels.Length; i++)
			{
				float end = LodGroup.size / (Levels[i].ScreenRelativeTransitionHeight * viewHeight) * lodBias;
				distances[i] = new Vector2(start, end);
				start = end;
			}
			return distances;
		}

		/// <summary>
		/// A hash of the object's meshes, materials and LOD levels as they are now.
		/// </summary>
		public static int CalculateContentHash(GameObject gameObject)
		{
			var hash = new HashCode();
			foreach (var level in new InstancePrototype(gameObject).Levels)
			{
				hash.Add(level.ScreenRelativeTransitionHeight);
				foreach (var mesh in level.Meshes)
				{
					hash.Add(mesh.Mesh);
					foreach (var material in mesh.Materials)
						hash.Add(material);
				}
			}
			return hash.ToHashCode();
		}

		private static Level CreateLevel(float transitionHeight, IEnumerable<Renderer> renderers)
		{
			var meshes = new List<MeshData>();
			foreach (var renderer in renderers)
			{
				var mesh = renderer != null ? renderer.GetComponent<MeshFilter>()?.sharedMesh : null;
				if (mesh != null)
					meshes.Add(new MeshData { Mesh = mesh, Materials = renderer.sharedMaterials });
			}
			return new Level { ScreenRelativeTransitionHeight = transitionHeight, Meshes = meshes.ToArray() };
		}
		#endregion Methods
	}
}
