using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Draws the instances of one prototype: picks each instance's LOD level, thins them out in the
	/// distance, splits shadow casters from the rest and makes one instanced draw per submesh.
	/// </summary>
	public class InstanceRenderer
	{
		#region Subtypes
		/// <summary>
		/// One mesh of one LOD level: a material and render params for each submesh.
		/// </summary>
		public class DrawCall
		{
			public int Level;
			public Mesh Mesh;
			public Material[] Materials;
			public RenderParams[] RenderParams;
		}

		public class PreRenderEventArgs : EventArgs
		{
			public DrawCall DrawCall;
			public InstanceRenderer InstanceRenderer;
			/// <summary>
			/// The merged settings, with the render distance resolved.
			/// </summary>
			public InstanceRenderSettings InstanceRenderSettings;
			/// <summary>
			/// One (start, end) distance per LOD level.
			/// </summary>
			public Vector2[] CullingDistances;
		}
		#endregion Subtypes


		#region Fields
		/// <summary>
		/// Golden ratio conjugate: the fractions of its multiples spread evenly over 0 to 1, so
		/// instances are dropped in a fixed order.
		/// </summary>
		private const double _densityStep = 0.6180339887498949;

		private readonly DrawCall[] _drawCalls;
		private readonly float _boundsMargin;
		#endregion Fields


		public static event EventHandler<PreRenderEventArgs> OnPreRender;


		public InstanceRenderer(InstancePrototype prototype)
		{
			Prototype = prototype;
			_boundsMargin = prototype.GetBounds(0).size.magnitude;

			var drawCalls = new List<DrawCall>();
			for (int level = 0; level < prototype.Levels.Length; level++)
				foreach (var mesh in prototype.Levels[level].Meshes)
				{
					var drawCall = new DrawCall
					{
						Level = level,
						Mesh = mesh.Mesh,
						Materials = new Material[mesh.Mesh.subMeshCount],
						RenderParams = new RenderParams[mesh.Mesh.subMeshCount]
					};
					for (int i = 0; i < drawCall.Materials.Length; i++)
					{
						drawCall.Materials[i] = mesh.Materials.Length > 0 ? mesh.Materials[Mathf.Min(i, mesh.Materials.Length - 1)] : null;
						drawCall.RenderParams[i] = new RenderParams(drawCall.Materials[i]) { matProps = new MaterialPropertyBlock() };
					}
					drawCalls.Add(drawCall);
				}
			_drawCalls = drawCalls.ToArray();
		}


		#region Properties
		public InstancePrototype Prototype { get; }

		/// <summary>
		/// The camera that is being drawn for.
		/// </summary>
		public Camera ReferenceCamera { get; private set; }
		#endregion Properties


		#region Methods
		/// <summary>
		/// Draws the buffers for the camera with settings merged and resolved by the CameraRenderer.
		/// </summary>
		public void Render(Camera camera, in InstanceRenderSettings settings, List<InstanceBuffer> buffers)
		{
			ReferenceCamera = camera;

			var cullingDistances = Prototype.GetCullingDistances(camera, settings.LodBias);
			var levelCount = cullingDistances.Length;
			// Per level: [0] instances that cast shadows, [1] the rest.
			var counts = new int[levelCount, 2];
			var bounds = new Bounds?[levelCount];

			var cameraPosition = camera.transform.position;
			var floatingOrigin = RendererPool.FloatingOrigin;
			float nearDistance = settings.DensityInDistanceFalloff.x * settings.RenderDistance;
			float fadeDistance = settings.DensityInDistanceFalloff.y * settings.RenderDistance;

			foreach (var buffer in buffers)
			{
				var offset = buffer.Origin - floatingOrigin;
				for (int i = 0; i < buffer.Count; i++)
				{
					var position = buffer.Data[i].Position + offset;
					float distance = Vector3.Distance(position, cameraPosition);
					if (distance > settings.RenderDistance)
						continue;

					int level = GetLevel(cullingDistances, distance);
					if (level < 0)
						continue;

					if (!KeepInDistance(i, distance, nearDistance, fadeDistance, settings.DensityInDistance))
						continue;

					bool castsShadows = settings.Shadows && distance <= settings.ShadowDistance;
					counts[level, castsShadows ? 0 : 1]++;

					if (bounds[level] is Bounds levelBounds)
					{
						levelBounds.Encapsulate(position);
						bounds[level] = levelBounds;
					}
					else
					{
						bounds[level] = new Bounds(position, Vector3.zero);
					}
				}
			}

			foreach (var drawCall in _drawCalls)
			{
				var level = drawCall.Level;
				if (counts[level, 0] + counts[level, 1] == 0)
					continue;

				OnPreRender?.Invoke(this, new PreRenderEventArgs
				{
					DrawCall = drawCall,
					InstanceRenderer = this,
					InstanceRenderSettings = settings,
					CullingDistances = cullingDistances
				});

				var worldBounds = bounds[level].Value;
				worldBounds.Expand(_boundsMargin);

				for (int pass = 0; pass < 2; pass++)
				{
					if (counts[level, pass] == 0)
						continue;

					for (int submesh = 0; submesh < drawCall.RenderParams.Length; submesh++)
					{
						ref var renderParams = ref drawCall.RenderParams[submesh];
						renderParams.camera = camera;
						renderParams.worldBounds = worldBounds;
						renderParams.shadowCastingMode = pass == 0 ? ShadowCastingMode.On : ShadowCastingMode.Off;
						renderParams.motionVectorMode = settings.PerObjectMotionVectors ? MotionVectorGenerationMode.Object : MotionVectorGenerationMode.Camera;

						Graphics.RenderMeshPrimitives(renderParams, drawCall.Mesh, submesh, counts[level, pass]);
					}
				}
			}
		}

		/// <summary>
		/// The level whose culling distances hold the distance; -1 past the last level.
		/// </summary>
		private static int GetLevel(Vector2[] cullingDistances, float distance)
		{
			for (int level = 0; level < cullingDistances.Length; level++)
				if (distance < cullingDistances[level].y)
					return level;

			return -1;
		}

		/// <summary>
		/// Within the near distance less its fade every instance is kept; past the near distance
		/// only the density share; within the fade the share goes from one to the density.
		/// </summary>
		private static bool KeepInDistance(int index, float distance, float nearDistance, float fadeDistance, float density)
		{
			float share;
			if (distance >= nearDistance)
				share = density;
			else if (distance <= nearDistance - fadeDistance)
				share = 1f;
			else
				share = Mathf.Lerp(1f, density, (distance - (nearDistance - fadeDistance)) / fadeDistance);

			double fraction = index * _densityStep % 1.0;
			return fraction < share;
		}
		#endregion Methods
	}
}
