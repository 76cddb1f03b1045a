// The host's part: does what the engine would do with the library. It starts the runtime, builds a
// small terrain scene in code, adds Nature Renderer and runs a few frames, printing what the
// engine stand-in's device recorded.
using System;
using System.Linq;
using System.Reflection;
using BrisaFen.Rendering.Nature;
using UnityEngine;

namespace BrisaFen.Rendering.Nature.Example
{
	public static class Program
	{
		public static void Main()
		{
			Application.isPlaying = true;
			Application.isEditor = false;

			// Start-up, as the engine does it.
			var startMethods = typeof(NatureRenderer).Assembly.GetTypes()
				.SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				.Where(method => method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)));
			foreach (var method in startMethods)
				method.Invoke(null, null);

			// A 128 x 20 x 128 m terrain that rises along x.
			var terrainData = new TerrainData { name = "Terrain Data" };
			terrainData.size = new Vector3(128, 20, 128);
			terrainData.heightmapResolution = 129;
			var heights = new float[129, 129];
			for (int y = 0; y < 129; y++)
				for (int x = 0; x < 129; x++)
					heights[y, x] = x / 128f * 0.5f;
			terrainData.SetHeights(0, 0, heights);
			terrainData.SetDetailResolution(128, 32);

			// Mesh grass painted in front of the camera, and a sprite detail left to the engine.
			var grass = CreatePrefab("Grass", true);
			terrainData.detailPrototypes = new[]
			{
				new DetailPrototype { prototype = grass, usePrototypeMesh = true },
				new DetailPrototype { prototypeTexture = new Texture2D(64, 64) }
			};
			var painted = new int[32, 32];
			for (int y = 0; y < 32; y++)
				for (int x = 0; x < 32; x++)
					painted[y, x] = 2;
			terrainData.SetDetailLayer(48, 8, 0, painted);
			terrainData.SetDetailLayer(48, 8, 1, painted);

			// A supported tree, a tree whose material lacks instancing support, a dozen instances
			// and one outside the terrain.
			var tree = CreatePrefab("Tree", true);
			terrainData.treePrototypes = new[] { new TreePrototype { prefab = tree }, new TreePrototype { prefab = CreatePrefab("Bush", false) } };
			terrainData.treeInstances = Enumerable.Range(0, 12)
				.Select(i => new TreeInstance { position = new Vector3(0.1f + i * 0.07f, 0.2f, 0.5f), prototypeIndex = i % 3 == 2 ? 1 : 0, widthScale = 1, heightScale = 1 })
				.Append(new TreeInstance { position = new Vector3(1.2f, 0f, 0.5f), widthScale = 1, heightScale = 1 })
				.ToArray();

			var terrainObject = new GameObject("Terrain");
			var terrain = terrainObject.AddComponent<Terrain>();
			terrain.terrainData = terrainData;

			var cameraObject = new GameObject("Main Camera");
			cameraObject.transform.position = new Vector3(64, 15, 0);
			cameraObject.transform.rotation = Quaternion.Euler(15, 0, 0);
			var camera = cameraObject.AddComponent<Camera>();

			var natureRenderer = terrainObject.AddComponent<NatureRenderer>();
			terrainObject.SendMessage("Start");

			for (int frame = 1; frame <= 4; frame++)
			{
				Time.frameCount = frame;
				Graphics.RecordedDraws.Clear();
				terrainObject.SendMessage("LateUpdate");
				camera.Render();

				var draws = Graphics.RecordedDraws;
				int grassInstances = draws.Where(d => d.Mesh.name == "Grass").Sum(d => d.InstanceCount);
				int treeInstances = draws.Where(d => d.Mesh.name == "Tree").Sum(d => d.InstanceCount);
				Console.WriteLine($"Frame {frame}: {grassInstances} grass and {treeInstances} tree instances drawn in {draws.Count} draws");
			}

			Console.WriteLine($"Terrain drawTreesAndFoliage while enabled: {terrain.drawTreesAndFoliage}");
			natureRenderer.enabled = false;
			Console.WriteLine($"Terrain drawTreesAndFoliage after disabling: {terrain.drawTreesAndFoliage}");
		}

		/// <summary>
		/// A prefab with a placeholder mesh; its material carries the instancing tag when supported.
		/// </summary>
		private static GameObject CreatePrefab(string name, bool supportsInstancing)
		{
			var prefab = new GameObject(name);
			prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(new Vector3(0, 0.5f, 0), Vector3.one) };
			var material = new Material(new Shader { name = "Nature Shaders/" + name }) { name = name };
			if (supportsInstancing)
				material.SetOverrideTag("NatureRendererInstancing", "True");
			prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
			return prefab;
		}
	}
}
