using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrisaFen.Rendering.Instancing;
using BrisaFen.Rendering.Nature;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaFen.Rendering.Nature.Tests
{
	/// <summary>
	/// A 64 x 10 x 64 m flat terrain (detail resolution 128, so a texel is 0.5 m) and a camera at
	/// (32, 1, 0) looking along z, with the library's statics set back to a clean state.
	/// </summary>
	internal sealed class Scene : IDisposable
	{
		/// <summary>
		/// Painted areas in texels: A lies in cell 0, B in cell 1, both within 9 m of the camera.
		/// </summary>
		public static readonly RectInt AreaA = new RectInt(56, 8), AreaB = new RectInt(64, 8);

		private readonly List<GameObject> _objects = new List<GameObject>();

		static Scene()
		{
			foreach (var method in typeof(NatureRenderer).Assembly.GetTypes()
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				.Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))))
				method.Invoke(null, null);
		}

		public Scene(bool playing = true, bool editor = false)
		{
			Application.isPlaying = playing;
			Application.isEditor = editor;
			SystemInfo.supportsComputeShaders = true;
			Time.frameCount = 0;
			Graphics.RecordedDraws.Clear();
			NatureRenderer.SetFloatingOrigin(0, 0);
			CameraRenderer.ReflectionProbeSettings = null;
			((System.Collections.IList)typeof(RendererPool).GetField("_objects", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
			typeof(NatureRenderer).GetField("_printedDebugInfo", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
			if (NatureRendererGlobalSettings.Instance != null)
			{
				NatureRendererGlobalSettings.Instance.StreamingBudget = 1024;
				NatureRendererGlobalSettings.Instance.ForceLoadNearbyCells = true;
			}

			Data = new TerrainData { name = "Terrain Data", size = new Vector3(64, 10, 64), heightmapResolution = 65 };
			Data.SetDetailResolution(128, 16);
			TerrainObject = Create("Terrain");
			Terrain = TerrainObject.AddComponent<Terrain>();
			Terrain.terrainData = Data;
			Camera = Create("Camera").AddComponent<Camera>();
			Camera.transform.position = new Vector3(32, 1, 0);
		}

		public TerrainData Data { get; }
		public GameObject TerrainObject { get; }
		public Terrain Terrain { get; }
		public Camera Camera { get; }
		public List<Graphics.Draw> Draws => Graphics.RecordedDraws;

		public GameObject Create(string name)
		{
			var gameObject = new GameObject(name);
			_objects.Add(gameObject);
			return gameObject;
		}

		/// <summary>
		/// A prefab with one mesh named after it; its material carries the instancing tag when
		/// supported.
		/// </summary>
		public GameObject Prefab(string name, bool supported = true)
		{
			var prefab = Create(name);
			prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
			var material = new Material(new Shader()) { name = name };
			if (supported)
				material.SetOverrideTag("NatureRendererInstancing", "True");
			prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
			return prefab;
		}

		/// <summary>
		/// Adds a mesh detail layer painted with count instances a texel over the areas.
		/// </summary>
		public void AddGrass(GameObject prefab, int count, params RectInt[] areas)
		{
			var prototypes = Data.detailPrototypes.ToList();
			prototypes.Add(new DetailPrototype { prototype = prefab, usePrototypeMesh = prefab != null });
			Data.detailPrototypes = prototypes.ToArray();
			foreach (var area in areas)
			{
				var layer = new int[area.Size, area.Size];
				for (int z = 0; z < area.Size; z++)
					for (int x = 0; x < area.Size; x++)
						layer[z, x] = count;
				Data.SetDetailLayer(area.X, area.Z, prototypes.Count - 1, layer);
			}
		}

		/// <summary>
		/// Sets the tree prototypes and places one tree per (prototype, x, z), x and z in metres.
		/// </summary>
		public void SetTrees(GameObject[] prefabs, params (int prototype, float x, float z)[] trees)
		{
			Data.treePrototypes = prefabs.Select(p => new TreePrototype { prefab = p }).ToArray();
			Data.treeInstances = trees.Select(t => new TreeInstance { prototypeIndex = t.prototype, position = new Vector3(t.x / 64f, 0, t.z / 64f), widthScale = 1, heightScale = 1 }).ToArray();
		}

		public NatureRenderer AddRenderer()
		{
			var renderer = TerrainObject.AddComponent<NatureRenderer>();
			TerrainObject.SendMessage("Start");
			return renderer;
		}

		public void LateUpdate()
		{
			Time.frameCount++;
			TerrainObject.SendMessage("LateUpdate");
		}

		/// <summary>
		/// One frame: LateUpdate, then the camera renders; returns what was drawn.
		/// </summary>
		public List<Graphics.Draw> Frame()
		{
			LateUpdate();
			Graphics.RecordedDraws.Clear();
			Camera.Render();
			return Draws;
		}

		public int Drawn(string mesh) => Draws.Where(d => d.Mesh.name == mesh).Sum(d => d.InstanceCount);

		public NatureRendererGlobalSettings GlobalSettings(int budget, bool forceLoadNearbyCells)
		{
			var settings = Create("Global Settings").AddComponent<NatureRendererGlobalSettings>();
			settings.StreamingBudget = budget;
			settings.ForceLoadNearbyCells = forceLoadNearbyCells;
			return settings;
		}

		public void Dispose()
		{
			foreach (var gameObject in _objects)
				UnityEngine.Object.DestroyImmediate(gameObject);
		}
	}

	/// <summary>
	/// A square of detail texels.
	/// </summary>
	internal readonly struct RectInt
	{
		public readonly int X, Z, Size;

		public RectInt(int x, int size, int z = 8)
		{
			X = x;
			Z = z;
			Size = size;
		}
	}
}
