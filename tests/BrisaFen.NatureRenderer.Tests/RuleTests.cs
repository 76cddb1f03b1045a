/*
 * Checks the rules the nature renderer's jobs depend on, each test building a fresh Scene and
 * disposing it at the end. Most tests place trees or paint grass, add the renderer, run one or
 * more frames, then inspect the recorded draws or the settings passed to
 * InstanceRenderer.OnPreRender. Frame clears the recorded draws before the camera renders, so each
 * assertion sees only the last frame. The spawner test calls TerrainGrassSpawner directly and
 * compares its output with the terrain's own normals and detail transforms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaFen.Rendering.Instancing;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace BrisaFen.Rendering.Nature.Tests
{
	/// <summary>
	/// The rules that the jobs rest on.
	/// </summary>
	public class RuleTests
	{
		[Fact]
		public void SettingsMerge_CameraOverObjectOverDefaults()
		{
			using var scene = new Scene();
			var oak = scene.Prefab("Oak");
			oak.AddComponent<NatureRendererObjectSettings>().RenderDistance = 80;
			var defaults = scene.Create("Defaults").AddComponent<NatureRendererDefaultSettings>();
			defaults.TreeRenderDistance = 50;
			defaults.TreeDensityInDistance = 0.5f;
			var camera = scene.Camera.gameObject.AddComponent<NatureRendererCameraSettings>();
			camera.LodBias = 2;
			camera.DensityInDistance = 0.5f;
			camera.ShadowDistance = 0;
			camera.RenderShadows = false;
			scene.SetTrees(new[] { oak }, (0, 32, 12));
			scene.AddRenderer();

			var merged = new List<InstanceRenderSettings>();
			// OnPreRender is static, so the finally block must unsubscribe the handler; otherwise
			// it would keep collecting settings in later tests.
			System.EventHandler<InstanceRenderer.PreRenderEventArgs> capture = (sender, e) => merged.Add(e.InstanceRenderSettings);
			InstanceRenderer.OnPreRender += capture;
			try
			{
				scene.Frame();
				// Changing the camera's render distance between frames shows that the camera's
				// value replaces the object's 80 once it is set.
				camera.RenderDistance = 30;
				scene.Frame();
			}
			finally
			{
				InstanceRenderer.OnPreRender -= capture;
			}

			// The expected values are the object's 80 over the defaults' 50, density 0.25 as the
			// defaults' 0.5 times the camera's 0.5, and the camera's bias and disabled shadows.
			// Shadow distance stays at 1000, so the camera's 0 does not replace it.
			Assert.Equal((80f, 0.25f, 2f, false, 1000f), (merged[0].RenderDistance, merged[0].DensityInDistance, merged[0].LodBias, merged[0].Shadows, merged[0].ShadowDistance));
			Assert.Equal(30f, merged[1].RenderDistance);
		}

		[Theory]
		[InlineData(1f, 1, 1)]
		[InlineData(2f, 1, 2)]
		public void LodLevel_FollowsTheDistanceAndTheLodBias(float lodBias, int lod0, int lod1)
		{
			using var scene = new Scene();
			var tree = scene.Create("Tree");
			var levels = new[] { scene.Prefab("Lod0"), scene.Prefab("Lod1") };
			foreach (var level in levels)
				level.transform.parent = tree.transform;
			var group = tree.AddComponent<LODGroup>();
			group.size = 2;
			group.SetLODs(new[] { new LOD(0.5f, new Renderer[] { levels[0].GetComponent<MeshRenderer>() }), new LOD(0.1f, new Renderer[] { levels[1].GetComponent<MeshRenderer>() }) });
			scene.Camera.gameObject.AddComponent<NatureRendererCameraSettings>().LodBias = lodBias;
			// 2, 10 and 30 m away; the levels end at 3.5 and 17.3 m times the bias.
			scene.SetTrees(new[] { tree }, (0, 32, 2), (0, 32, 10), (0, 32, 30));
			scene.AddRenderer();

			scene.Frame();

			// With bias 1 the tree at 2 m draws Lod0, the one at 10 m draws Lod1, and the one at
			// 30 m draws neither. With bias 2 the limits become 7 and 34.6 m, so both the 10 m and
			// the 30 m trees draw Lod1.
			Assert.Equal((lod0, lod1), (scene.Drawn("Lod0"), scene.Drawn("Lod1")));
		}

		[Fact]
		public void DensityInDistance_KeepsItsSharePastTheNearDistance()
		{
			using var scene = new Scene();
			// 2048 instances 40 to 48 m away, past the grass's near distance of 12 m.
			scene.AddGrass(scene.Prefab("Grass"), 1, Enumerable.Range(0, 8).Select(i => new RectInt(i * 16, 16, 80)).ToArray());
			scene.AddRenderer();

			for (int frame = 0; frame < 3; frame++)
				scene.Frame();

			// One eighth of 2048 is 256, with a tolerance of 4 either way.
			Assert.InRange(scene.Drawn("Grass"), 2048 * 0.125 - 4, 2048 * 0.125 + 4);
		}

		[Fact]
		public void ShadowDistance_SplitsCastersFromTheRest()
		{
			using var scene = new Scene();
			var oak = scene.Prefab("Oak");
			var settings = oak.AddComponent<NatureRendererObjectSettings>();
			settings.ShadowDistance = 15;
			scene.SetTrees(new[] { oak }, (0, 32, 2), (0, 32, 10), (0, 32, 30));
			scene.AddRenderer();

			scene.Frame();
			// With a shadow distance of 15, the trees at 2 and 10 m go into the casting draw and
			// the one at 30 m does not.
			Assert.Equal(2, scene.Draws.Single(d => d.ShadowCastingMode == ShadowCastingMode.On).InstanceCount);
			Assert.Equal(1, scene.Draws.Single(d => d.ShadowCastingMode == ShadowCastingMode.Off).InstanceCount);

			settings.RenderShadows = false;
			scene.Frame();
			// Once RenderShadows is off, all three trees move into the non-casting draw.
			Assert.Equal(3, scene.Draws.Single(d => d.ShadowCastingMode == ShadowCastingMode.Off).InstanceCount);
		}

		[Theory]
		[InlineData(0f)]
		[InlineData(0.5f)]
		public void Spawner_AlignsEachInstanceToTheTerrainNormal(float slope)
		{
			using var scene = new Scene();
			scene.AddGrass(scene.Prefab("Grass"), 2, Scene.AreaA);
			var heights = new float[65, 65];
			for (int z = 0; z < 65; z++)
				for (int x = 0; x < 65; x++)
					heights[z, x] = x / 64f * slope;
			scene.Data.SetHeights(0, 0, heights);
			var normal = scene.Data.GetInterpolatedNormal(0.5f, 0.1f);
			var instances = new InstanceMatrix[0];
			// The terrain's own detail transforms give the reference yaw for the final check.
			var xforms = scene.Data.ComputeDetailInstanceTransforms(3, 0, 0, 1f, out _);

			int count = new TerrainGrassSpawner(scene.Data).Spawn(3, 0, 0, 1f, ref instances, out var minY, out var maxY);

			// AreaA is 8 x 8 texels with two instances each, which gives 128.
			Assert.Equal(128, count);
			Assert.True(slope == 0 ? maxY == 0 : maxY > minY);
			// A nonzero quaternion y means at least one instance carries a yaw.
			Assert.Contains(instances, i => i.Rotation.y != 0);
			foreach (var instance in instances.Take(count))
			{
				var up = instance.Rotation * Vector3.up;
				Assert.True((up - normal).magnitude < 1e-3f, $"{up} is not {normal}");
			}
			// The slope tilts about z, so the yaw in radians shows in the forward vector's z.
			Assert.All(Enumerable.Range(0, count), i => Assert.Equal(Math.Cos(xforms[i].rotationY), (instances[i].Rotation * Vector3.forward).z, 3));
		}

		[Fact]
		public void AsyncQueue_LoadsTheNearestCellFirst()
		{
			using var scene = new Scene();
			// A budget of 1 with forced loading off keeps the queue from loading every cell at
			// once.
			scene.GlobalSettings(1, false);
			scene.Camera.transform.position = new Vector3(16, 1, 0);
			scene.AddGrass(scene.Prefab("Grass"), 1, new RectInt(28, 8), Scene.AreaB);
			scene.AddRenderer();

			scene.Frame();
			var draw = scene.Frame().Single();

			Assert.Equal(64, draw.InstanceCount);
			// The single draw holds the 64 instances of the 8 x 8 area at 14 to 18 m, near the
			// camera at x 16, not AreaB, which begins at 32 m.
			Assert.True(draw.WorldBounds.center.x < 32);
		}

		[Theory]
		[InlineData(1f, 50f, true, 1f, 50f)]
		[InlineData(0f, 100f, false, 0f, 80f)]
		[InlineData(0f, 100f, true, 0f, 0f)]
		public void NatureShadersFade_Branches(float distanceControl, float renderDistance, bool playing, float width, float start)
		{
			using var scene = new Scene(playing, editor: true);
			var oak = scene.Prefab("Oak");
			var material = oak.GetComponent<MeshRenderer>().sharedMaterials[0];
			material.SetVector("_ScaleFade", new Vector4(0, 80, 0, 0));
			material.SetFloat("_NatureRendererDistanceControl", distanceControl);
			scene.SetTrees(new[] { oak }, (0, 32, 12));
			scene.Camera.gameObject.AddComponent<NatureRendererCameraSettings>().RenderDistance = renderDistance;
			scene.AddRenderer();

			var draw = scene.Frame().Single();

			// With distance control on, the fade starts at the render distance of 50. With it off,
			// the material's (0, 80) is kept when not playing and becomes zero in play mode.
			Assert.Equal(new Vector4(width, start, 0, 0), draw.Properties.GetVector("_ScaleFade"));
		}

		[Theory]
		[InlineData(true, false)]
		[InlineData(false, true)]
		public void EngineDrawing_OnlyTheReplacedPartIsTurnedOffAndRestored(bool trees, bool details)
		{
			using var scene = new Scene();
			scene.Terrain.detailObjectDistance = 80;
			scene.Terrain.treeDistance = 500;
			var renderer = scene.AddRenderer();
			renderer.RenderTreesWithNatureRenderer = trees;
			renderer.RenderDetailsWithNatureRenderer = details;

			scene.LateUpdate();
			Assert.True(scene.Terrain.drawTreesAndFoliage);
			// Only the distance of the part the renderer replaces drops to 0, and
			// drawTreesAndFoliage stays on.
			Assert.Equal((details ? 0 : 80, trees ? 0 : 500), (scene.Terrain.detailObjectDistance, scene.Terrain.treeDistance));

			renderer.enabled = false;
			// Disabling the renderer brings back both original distances.
			Assert.Equal((80f, 500f), (scene.Terrain.detailObjectDistance, scene.Terrain.treeDistance));
		}
	}
}
