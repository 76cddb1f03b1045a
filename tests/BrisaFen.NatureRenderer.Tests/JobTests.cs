/*
 * Runs the nature renderer end to end inside a simulated scene, one test per job it does. Each
 * test builds a Scene with a terrain, a camera and painted grass or trees, adds a NatureRenderer,
 * steps Frame or LateUpdate, and reads back the recorded draws: instance counts per mesh name,
 * bounds, cameras and material properties. Each Frame yields a fresh set of draws, which is why a
 * count can fall back to zero between frames. Log handlers and SystemInfo flags are static, so the
 * tests that change them undo the change at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaFen.Nature;
using BrisaFen.Rendering.Instancing;
using UnityEngine;
using Xunit;

namespace BrisaFen.Rendering.Nature.Tests
{
	/// <summary>
	/// One test a job, through the program as it joins itself.
	/// </summary>
	public class JobTests
	{
		[Fact]
		public void Grass_MeshDetailIsDrawnWithItsPaintedCount_SpritesAndUnsupportedAreLeftToTheEngine()
		{
			using var scene = new Scene();
			scene.AddGrass(scene.Prefab("Grass"), 3, Scene.AreaA);
			scene.AddGrass(null, 3, Scene.AreaA);
			scene.AddGrass(scene.Prefab("Fern", false), 3, Scene.AreaA);
			// Painted in the next cell only: its empty load of cell 0 must not cull Grass there.
			scene.AddGrass(scene.Prefab("Clover"), 1, Scene.AreaB);
			scene.AddRenderer();

			scene.Frame();
			scene.Frame();

			// Each painted texel of AreaA holds 3 instances, so 8 × 8 texels give 192 Grass;
			// Clover's count of 1 gives 64. The null prefab and Fern, built unsupported, must add
			// no draws, since every draw is checked to be Grass or Clover.
			Assert.Equal(8 * 8 * 3, scene.Drawn("Grass"));
			Assert.Equal(8 * 8, scene.Drawn("Clover"));
			Assert.Equal(0, scene.Drawn("Fern"));
			Assert.All(scene.Draws, d => Assert.Contains(d.Mesh.name, new[] { "Grass", "Clover" }));
		}

		[Fact]
		public void Trees_AreDrawnPerPrototype_SkippingMissingOrUnsupportedPrefabsAndTreesOutside()
		{
			using var scene = new Scene(playing: true, editor: true);
			var warnings = new List<string>();
			// Only warnings are collected. The handler is removed in finally because
			// logMessageReceived is static and would otherwise fire in later tests.
			Application.LogCallback log = (message, stack, type) => { if (type == LogType.Warning) warnings.Add(message); };
			Application.logMessageReceived += log;
			try
			{
				// Each tuple is a prototype index and an x, z position in metres. Oak gets three
				// trees and Pine two. The trees of the null prototype (index 2) and of the
				// unsupported Bad prefab (index 3) are skipped. The last Oak, at x 96, lies past
				// the 64-metre-wide terrain (see the TerrainRect clamp test), so it is dropped
				// with a warning: 3 Oaks, not 4.
				scene.SetTrees(new[] { scene.Prefab("Oak"), scene.Prefab("Pine"), null, scene.Prefab("Bad", false) },
					(0, 30, 20), (0, 32, 20), (0, 34, 20), (1, 30, 30), (1, 34, 30), (2, 32, 25), (3, 32, 25), (0, 96, 20));
				scene.AddRenderer();

				scene.Frame();

				Assert.Equal(3, scene.Drawn("Oak"));
				Assert.Equal(2, scene.Drawn("Pine"));
				Assert.Equal(0, scene.Drawn("Bad"));
				Assert.Contains(warnings, w => w.Contains("outside of the terrain bounds"));
			}
			finally
			{
				Application.logMessageReceived -= log;
			}
		}

		[Fact]
		public void Lifecycle_InitializesAtFirstLateUpdateInPlayMode_AndRestoresTheEngineWhenDisabled()
		{
			using (var scene = new Scene())
			{
				// In play mode the renderer waits for the first LateUpdate to start. It then takes
				// over drawing by switching the terrain's drawTreesAndFoliage off and setting
				// detailResolutionPerPatch to 64. Disabling the renderer hands drawing back to the
				// terrain.
				var renderer = scene.AddRenderer();
				Assert.False(renderer.IsInitialized);
				Assert.True(scene.Terrain.drawTreesAndFoliage);

				scene.LateUpdate();
				Assert.True(renderer.IsInitialized);
				Assert.False(scene.Terrain.drawTreesAndFoliage);
				Assert.Equal(64, scene.Data.detailResolutionPerPatch);

				renderer.enabled = false;
				Assert.False(renderer.IsInitialized);
				Assert.True(scene.Terrain.drawTreesAndFoliage);
			}

			// In edit mode it initialises as soon as it is added, with no LateUpdate.
			using (var scene = new Scene(playing: false, editor: true))
			{
				Assert.True(scene.AddRenderer().IsInitialized);
			}
		}

		[Theory]
		[InlineData(true, false)]
		[InlineData(false, true)]
		public void Lifecycle_AnInvalidTerrainOrAnUnsupportedDeviceStaysUninitialized(bool invalidTerrain, bool unsupportedDevice)
		{
			using var scene = new Scene();
			// A detail resolution of 0 makes the terrain invalid for the renderer.
			if (invalidTerrain)
				scene.Data.SetDetailResolution(0, 16);
			SystemInfo.supportsComputeShaders = !unsupportedDevice;
			var renderer = scene.AddRenderer();

			scene.Frame();

			Assert.False(renderer.IsInitialized);
			Assert.True(scene.Terrain.drawTreesAndFoliage);
			// Restores the static device flag for the tests that follow.
			SystemInfo.supportsComputeShaders = true;
		}

		[Fact]
		public void TerrainChanges_ReloadAtTheNextLateUpdate_OrRestartWhenTheSizeChanges()
		{
			using var scene = new Scene();
			// A terrain above 0, and its camera with it.
			scene.TerrainObject.transform.position = new Vector3(0, 200, 0);
			scene.Camera.transform.position += new Vector3(0, 200, 0);
			scene.AddGrass(scene.Prefab("Grass"), 1, Scene.AreaA);
			scene.SetTrees(new[] { scene.Prefab("Oak") }, (0, 32, 20));
			var renderer = scene.AddRenderer();
			scene.Frame();
			// With flat heights the grass sits at the terrain's own y of 200.
			Assert.Equal(200f, scene.Draws.First(d => d.Mesh.name == "Grass").WorldBounds.center.y, 3);
			Assert.Equal(1, scene.Drawn("Oak"));

			// A 65 × 65 heightmap at 0.5. With the terrain height of 10 that the expected value
			// implies, the grass rises to 200 + 0.5 × 10 = 205.
			var raised = new float[65, 65];
			for (int z = 0; z < 65; z++)
				for (int x = 0; x < 65; x++)
					raised[z, x] = 0.5f;
			scene.Data.SetHeights(0, 0, raised);
			// One more Oak; the next frame picks up both changes and draws 2.
			scene.Data.treeInstances = scene.Data.treeInstances.Append(new TreeInstance { position = new Vector3(0.5f, 0, 0.4f) }).ToArray();
			scene.Frame();
			Assert.Equal(205f, scene.Draws.First(d => d.Mesh.name == "Grass").WorldBounds.center.y, 3);
			Assert.Equal(2, scene.Drawn("Oak"));

			// With auto refresh off, removing every tree goes unseen and both Oaks are still
			// drawn.
			renderer.AutoRefreshTerrainAtRuntime = false;
			scene.Data.treeInstances = new TreeInstance[0];
			scene.Frame();
			Assert.Equal(2, scene.Drawn("Oak"));

			renderer.AutoRefreshTerrainAtRuntime = true;
			// A size change stops the renderer at once, without waiting for a LateUpdate. The next
			// frame restarts it, and the restart reads the tree list emptied above, so no Oak is
			// drawn.
			scene.Data.size = new Vector3(64, 20, 64);
			Assert.False(renderer.IsInitialized);
			scene.Frame();
			Assert.True(renderer.IsInitialized);
			Assert.Equal(0, scene.Drawn("Oak"));

			using var other = new Scene();
			// Refresh on a renderer that has not yet initialised throws.
			Assert.Throws<Exception>(() => other.AddRenderer().Refresh(TerrainChangedFlags.Heightmap));
		}

		[Fact]
		public void Loading_LoadsOverlappingCellsAtOnce_OrQueuesThemWhenAsync()
		{
			using var scene = new Scene();
			// The streaming budget starts at 0 here, so grass appears only through the explicit
			// Load calls.
			var settings = scene.GlobalSettings(0, false);
			scene.AddGrass(scene.Prefab("Grass"), 1, Scene.AreaA, Scene.AreaB);
			var renderer = scene.AddRenderer();
			scene.LateUpdate();

			// An async load only queues a build task; clearing the queue drops it before it runs.
			renderer.Load(new TerrainRect(32, 4, 4, 4), 100, true);
			Assert.Equal(1, renderer.GetPendingBuildTaskCount());
			renderer.ClearLoadingQueue();
			Assert.Equal(0, renderer.GetPendingBuildTaskCount());

			// A synchronous load builds the rect's cell at once: one cell of grass, 64 instances.
			renderer.Load(new TerrainRect(28, 4, 4, 4), 100, false);
			scene.Frame();
			Assert.Equal(64, scene.Drawn("Grass"));

			// With a budget, the queued async load is built on the next frame and adds the second
			// cell: 64 + 64 = 128.
			settings.StreamingBudget = 1024;
			renderer.ClearLoadingQueue();
			renderer.Load(new TerrainRect(32, 4, 4, 4), 100, true);
			scene.Frame();
			Assert.Equal(128, scene.Drawn("Grass"));
		}

		[Fact]
		public void Loading_PreloadTerrainDataLoadsEachRectGiven()
		{
			using var scene = new Scene();
			scene.GlobalSettings(0, false);
			scene.AddGrass(scene.Prefab("Grass"), 1, Scene.AreaA, Scene.AreaB);
			var renderer = scene.AddRenderer();
			scene.LateUpdate();

			// Each rect reaches one painted cell, so both cells load: 2 × 64 = 128.
			renderer.PreloadTerrainData(new[] { new TerrainRect(28, 4, 4, 4), new TerrainRect(32, 4, 4, 4) });
			scene.Frame();

			Assert.Equal(128, scene.Drawn("Grass"));
		}

		[Fact]
		public void Streaming_FollowsTheGlobalBudget_UnloadsUnreachedCellsAfter300Frames_AndReloadsOnDensityChange()
		{
			using var scene = new Scene();
			// A budget of 1 loads one cell per frame. The first frame draws nothing, then each
			// frame adds a cell of 8 × 8 × 4 = 256 instances.
			var settings = scene.GlobalSettings(1, false);
			scene.AddGrass(scene.Prefab("Grass"), 4, Scene.AreaA, Scene.AreaB);
			scene.AddRenderer();

			Assert.Empty(scene.Frame());
			scene.Frame();
			Assert.Equal(256, scene.Drawn("Grass"));
			scene.Frame();
			Assert.Equal(512, scene.Drawn("Grass"));

			// A frame's LateUpdate counts too: 300 without a camera keep the cells, the 301st unloads.
			settings.StreamingBudget = 0;
			for (int i = 0; i < 299; i++)
				scene.LateUpdate();
			scene.Frame();
			Assert.Equal(512, scene.Drawn("Grass"));
			// The last Frame reached the cells again, so counting starts over: these 300 plus the
			// next Frame's LateUpdate make 301.
			for (int i = 0; i < 300; i++)
				scene.LateUpdate();
			scene.Frame();
			Assert.Equal(0, scene.Drawn("Grass"));

			// With the budget back and nearby cells forced, both cells load in a single frame.
			settings.StreamingBudget = 1024;
			settings.ForceLoadNearbyCells = true;
			scene.Frame();
			Assert.Equal(512, scene.Drawn("Grass"));
			// Halving density gives round(4 × 0.5) = 2 per texel: 2 × 64 × 2 cells = 256.
			scene.Terrain.detailObjectDensity = 0.5f;
			scene.Frame();
			Assert.Equal(256, scene.Drawn("Grass"));

			// Cells kept loaded out of view are rebuilt with the new density too.
			scene.Camera.transform.position = new Vector3(32, 1, -1000);
			scene.Frame();
			Assert.Equal(0, scene.Drawn("Grass"));
			scene.Terrain.detailObjectDensity = 1;
			scene.Frame();
			// The first frame back must already show 4 per texel, 512 in all.
			scene.Camera.transform.position = new Vector3(32, 1, 0);
			scene.Frame();
			Assert.Equal(512, scene.Drawn("Grass"));
		}

		[Fact]
		public void CameraSettings_ChangeWhatThatCameraDraws_AndApplyToAReflectionProbe()
		{
			using var scene = new Scene();
			scene.AddGrass(scene.Prefab("Grass"), 4, Scene.AreaA);
			scene.AddRenderer();
			var cameraSettings = scene.Camera.gameObject.AddComponent<NatureRendererCameraSettings>();
			var probeObject = scene.Create("Probe");
			probeObject.transform.position = scene.Camera.transform.position;
			var probe = probeObject.AddComponent<ReflectionProbe>();
			var probeSettings = probeObject.AddComponent<NatureRendererCameraSettings>();

			// Supported false on the camera's settings stops all drawing for that camera; null
			// falls back to the default.
			cameraSettings.Supported = false;
			Assert.Empty(scene.Frame());

			cameraSettings.Supported = null;
			// A 6-metre render distance keeps only part of the 256 instances, hence a range rather
			// than a count.
			cameraSettings.RenderDistance = 6;
			scene.Frame();
			Assert.InRange(scene.Drawn("Grass"), 1, 255);

			probeSettings.Supported = false;
			// Clears the frame's draws so that only what the probe renders is checked.
			scene.Draws.Clear();
			probe.RenderProbe();
			Assert.Empty(scene.Draws);

			// The probe's own settings govern it as a camera's do, and its draws carry the
			// reflection camera type.
			probeSettings.Supported = null;
			probe.RenderProbe();
			Assert.NotEmpty(scene.Draws);
			Assert.All(scene.Draws, d => Assert.Equal(CameraType.Reflection, d.Camera.cameraType));
		}

		[Fact]
		public void ObjectAndDefaultSettings_ChangeWhatIsDrawn()
		{
			using var scene = new Scene();
			var oak = scene.Prefab("Oak");
			var objectSettings = oak.AddComponent<NatureRendererObjectSettings>();
			// Two Oaks, 12 and 50 metres along z.
			scene.SetTrees(new[] { oak }, (0, 32, 12), (0, 32, 50));
			scene.AddRenderer();
			scene.Frame();
			Assert.Equal(2, scene.Drawn("Oak"));

			// A defaults component with a tree distance of 20 drops the far Oak, leaving 1.
			scene.Create("Defaults").AddComponent<NatureRendererDefaultSettings>().TreeRenderDistance = 20;
			scene.Frame();
			Assert.Equal(1, scene.Drawn("Oak"));

			// Object settings on the prefab override the defaults and hide every Oak.
			objectSettings.Render = false;
			scene.Frame();
			Assert.Equal(0, scene.Drawn("Oak"));
		}

		[Fact]
		public void ObjectSettings_InEditModeASwappedPrototypeIsPickedUp()
		{
			using var scene = new Scene(playing: false, editor: true);
			scene.AddGrass(scene.Prefab("Grass"), 1, Scene.AreaA);
			scene.SetTrees(new[] { scene.Prefab("Oak") }, (0, 32, 12));
			var renderer = scene.AddRenderer();
			scene.Frame();
			Assert.Equal(1, scene.Drawn("Oak"));
			Assert.Equal(64, scene.Drawn("Grass"));

			// Even with auto refresh off, edit mode picks up the swapped prototypes on the next
			// frame.
			renderer.AutoRefreshTerrainAtRuntime = false;
			scene.Data.treePrototypes = new[] { new TreePrototype { prefab = scene.Prefab("Pine") } };
			// The detailPrototypes getter hands out copies, so the edited array must be assigned
			// back for the change to reach the terrain.
			var details = scene.Data.detailPrototypes;
			details[0].prototype = scene.Prefab("Clover");
			scene.Data.detailPrototypes = details;
			scene.Frame();

			Assert.Equal(1, scene.Drawn("Pine"));
			Assert.Equal(64, scene.Drawn("Clover"));
			Assert.Equal(0, scene.Drawn("Oak") + scene.Drawn("Grass"));
		}

		[Fact]
		public void ReferenceCameras_DecideTheCellsThatTheRenderingCameraDraws()
		{
			using var scene = new Scene();
			var grass = scene.Prefab("Grass");
			grass.AddComponent<NatureRendererObjectSettings>().DensityInDistance = 1;
			scene.AddGrass(grass, 1, Scene.AreaA);
			scene.SetTrees(new[] { scene.Prefab("Oak") }, (0, 32, 12));
			var renderer = scene.AddRenderer();
			var map = scene.Create("Map").AddComponent<Camera>();
			// The map camera stands behind the terrain's near edge, turned 180 degrees to face
			// away from it.
			map.transform.position = new Vector3(32, 1, -30);
			map.transform.rotation = Quaternion.Euler(0, 180, 0);
			renderer.EditorReferenceCamera = scene.Camera;
			scene.LateUpdate();

			// With a priority camera set, the map draws the cells that camera sees: all 64 grass
			// and the one Oak, each draw attributed to the map camera.
			renderer.PriorityCamera = scene.Camera;
			map.Render();
			Assert.Equal((64, 1), (scene.Drawn("Grass"), scene.Drawn("Oak")));
			Assert.All(scene.Draws, d => Assert.Same(map, d.Camera));

			// In play mode the editor reference camera is not used.
			renderer.PriorityCamera = null;
			scene.Draws.Clear();
			map.Render();
			Assert.Empty(scene.Draws);

			// Outside play mode, the editor reference camera plays the same part.
			Application.isPlaying = false;
			map.Render();
			Assert.Equal((64, 1), (scene.Drawn("Grass"), scene.Drawn("Oak")));
		}

		[Fact]
		public void FloatingOrigin_MovesWhatIsDrawn_AndReachesTheWindAndTheRuntime()
		{
			using var scene = new Scene();
			scene.Create("Wind").AddComponent<GlobalWind>();
			scene.AddGrass(scene.Prefab("Grass"), 1, Scene.AreaA);
			scene.AddRenderer();
			var before = scene.Frame().Single().WorldBounds.center;

			// Shifting the origin by (100, 50) and moving the camera by the same amount keeps the
			// same 64 instances in view, now 100 and 50 lower in x and z.
			NatureRenderer.SetFloatingOrigin(100, 50);
			scene.Camera.transform.position -= new Vector3(100, 0, 50);
			var after = scene.Frame().Single();

			Assert.Equal(64, after.InstanceCount);
			Assert.Equal(before.x - 100, after.WorldBounds.center.x, 3);
			Assert.Equal(before.z - 50, after.WorldBounds.center.z, 3);
			// The wind and the instancing shaders each receive the origin as a global vector.
			Assert.Equal(new Vector4(100, 0, 50, 0), Shader.GetGlobalVector("_WindFloatingOrigin"));
			Assert.Equal(new Vector4(100, 0, 50, 0), Shader.GetGlobalVector("_InstancingFloatingOrigin"));
		}

		[Fact]
		public void NatureShaders_FadeComesFromTheRenderDistanceBeforeEachDraw()
		{
			using var scene = new Scene();
			var oak = scene.Prefab("Oak");
			var material = oak.GetComponent<MeshRenderer>().sharedMaterials[0];
			// Sets a fade length of 80 with the renderer in control of distance. With a render
			// distance of 100, each draw expects a fade start of 100 − 80 = 20.
			material.SetVector("_ScaleFade", new Vector4(0, 80, 0, 0));
			material.SetFloat("_NatureRendererDistanceControl", 1);
			scene.SetTrees(new[] { oak }, (0, 32, 12));
			scene.Camera.gameObject.AddComponent<NatureRendererCameraSettings>().RenderDistance = 100;
			scene.AddRenderer();

			var draw = scene.Frame().Single();

			Assert.Equal(new Vector4(20, 80, 0, 0), draw.Properties.GetVector("_ScaleFade"));
		}

		[Fact]
		public void GlobalIlluminationSampler_AppliesOrClearsTheTerrainLightmap()
		{
			using var scene = new Scene();
			var lightmap = new LightmapData { lightmapColor = new Texture2D(4, 4) };
			LightmapSettings.lightmaps = new[] { lightmap };
			var sampler = new GlobalIlluminationSampler(scene.Terrain);
			var material = new Material(new Shader());

			// A valid lightmap index turns the keyword on and binds that lightmap's colour
			// texture.
			scene.Terrain.lightmapIndex = 0;
			sampler.Refresh();
			sampler.Apply(material);
			Assert.True(material.IsKeywordEnabled("SAMPLE_TERRAIN_LIGHTMAP"));
			Assert.Same(lightmap.lightmapColor, material.GetTexture("_TerrainLightmap"));

			// An index of -1 means no lightmap: the keyword is off, the texture is cleared and the
			// scale-offset is reset to (1, 1, 0, 0).
			scene.Terrain.lightmapIndex = -1;
			sampler.Refresh();
			sampler.Apply(material);
			Assert.False(material.IsKeywordEnabled("SAMPLE_TERRAIN_LIGHTMAP"));
			Assert.Null(material.GetTexture("_TerrainLightmap"));
			Assert.Equal(new Vector4(1, 1, 0, 0), material.GetVector("_TerrainLightmapScaleOffset"));
		}

		[Fact]
		public void TerrainUtility_KeepsPaintedDetails_AndDeletesLayersShiftingWhatIsAbove()
		{
			using var scene = new Scene();
			scene.AddGrass(scene.Prefab("Grass"), 1, Scene.AreaA);
			scene.AddGrass(scene.Prefab("Clover"), 2, Scene.AreaB);
			scene.SetTrees(new[] { scene.Prefab("Oak"), scene.Prefab("Pine"), scene.Prefab("Fir") }, (0, 1, 1), (1, 2, 2), (2, 3, 3));

			// Changing the patch size keeps painted counts: Clover's 2 is still at texel (64, 8)
			// of layer 1.
			scene.Data.SetDetailResolutionPerPatch(64);
			Assert.Equal(64, scene.Data.detailResolutionPerPatch);
			Assert.Equal(2, scene.Data.GetDetailLayer(64, 8, 1, 1, 1)[0, 0]);

			// Deleting Grass's layer moves Clover down to index 0. With one layer left, index 1 no
			// longer exists.
			scene.Data.DeleteDetailLayer(0);
			Assert.Equal("Clover", scene.Data.detailPrototypes.Single().prototype.name);
			Assert.Equal(2, scene.Data.GetDetailLayer(64, 8, 1, 1, 0)[0, 0]);
			Assert.Throws<ArgumentOutOfRangeException>(() => scene.Data.DeleteDetailLayer(1));

			// Removing Pine drops its tree and moves Fir's index from 2 to 1. Fir's x of 3 metres
			// over the 64-metre width is stored normalised as 3/64.
			scene.Data.DeleteTreeLayer(1);
			Assert.Equal(new[] { "Oak", "Fir" }, scene.Data.treePrototypes.Select(p => p.prefab.name));
			Assert.Equal(new[] { 0, 1 }, scene.Data.treeInstances.Select(t => t.prototypeIndex));
			Assert.Equal(3f / 64f, scene.Data.treeInstances[1].position.x);
		}

		[Fact]
		public void NatureRendererUtility_SupportByTagOrProperty_AndThePlaceholderForAnLodPrefab()
		{
			using var scene = new Scene();
			var byProperty = new Material(new Shader());
			byProperty.SetFloat("_NatureRendererInstancing", 1);
			var offByProperty = new Material(new Shader());
			offByProperty.SetFloat("_NatureRendererInstancing", 0);
			// Support comes from the prefab's tag or from _NatureRendererInstancing set to 1. A
			// value of 0, or a prefab built without support, is not supported.
			Assert.True(NatureRendererUtility.SupportsProceduralInstancing(scene.Prefab("Tagged")));
			Assert.True(NatureRendererUtility.SupportsProceduralInstancing(byProperty));
			Assert.False(NatureRendererUtility.SupportsProceduralInstancing(offByProperty));
			Assert.False(NatureRendererUtility.SupportsProceduralInstancing(scene.Prefab("Plain", false)));

			var lodPrefab = scene.Create("Lods");
			var levels = new[] { scene.Prefab("Lod0"), scene.Prefab("Lod1"), scene.Prefab("Lod2") };
			// A three-level LOD prefab used as a detail mesh. Unity is expected not to support it,
			// and the placeholder expected is levels[1], the second level.
			lodPrefab.AddComponent<LODGroup>().SetLODs(levels.Select(l => new LOD(0.1f, new Renderer[] { l.GetComponent<MeshRenderer>() })).ToArray());
			var prototype = new DetailPrototype { prototype = lodPrefab, usePrototypeMesh = true };

			Assert.False(NatureRendererUtility.IsSupportedByUnity(prototype));
			Assert.Same(levels[1], NatureRendererUtility.GetSupportedPlaceholder(prototype));
		}

		[Fact]
		public void TerrainRect_ContainsOverlapsAndClamp()
		{
			using var scene = new Scene();
			// Covers x from -10 to 20 and y from 0 to 10. Far edges are exclusive, so (20, 5) is
			// outside and a rect starting at x 20 only touches.
			var rect = new TerrainRect(-10, 0, 30, 10);

			Assert.True(rect.Contains(-10, 0));
			Assert.False(rect.Contains(20, 5));
			Assert.True(rect.Overlaps(new TerrainRect(19, 9, 5, 5)));
			Assert.False(rect.Overlaps(new TerrainRect(20, 0, 5, 5)));

			// Clamping to the 64-metre terrain trims x -10 to 20 down to 0 to 20. The wide rect
			// keeps x 50 to 64 (width 14) and y 0 to 15 (height 15).
			rect.Clamp(scene.Data);
			Assert.Equal((0f, 0f, 20f, 10f), (rect.X, rect.Y, rect.Width, rect.Height));
			var wide = new TerrainRect(50, -5, 30, 20);
			wide.Clamp(scene.Data);
			Assert.Equal((50f, 0f, 14f, 15f), (wide.X, wide.Y, wide.Width, wide.Height));
		}

		[Fact]
		public void ValidationMessage_KeepsItsTypeAndNamesTheContext()
		{
			var context = new GameObject("Oak");

			var info = ValidationMessage.Info("Check the prefab", context);
			var error = ValidationMessage.Error("Broken");

			Assert.Equal(ValidationMessageType.Info, info.Type);
			// The context is appended in brackets as its name followed by its type.
			Assert.Equal("Check the prefab (Oak (UnityEngine.GameObject))", info.Message);
			Assert.Equal((ValidationMessageType.Error, "Broken"), (error.Type, error.Message));
		}

		[Fact]
		public void PlayerStartup_LogsTheHardwareInfoOnce()
		{
			using var scene = new Scene();
			// A second terrain sharing the same data gets its own renderer. Both start, yet the
			// hardware info must be logged only once.
			var second = scene.Create("Second Terrain");
			second.AddComponent<Terrain>().terrainData = scene.Data;
			var logs = new List<string>();
			Application.LogCallback log = (message, stack, type) => logs.Add(message);
			Application.logMessageReceived += log;
			try
			{
				scene.AddRenderer();
				second.AddComponent<NatureRenderer>();
				scene.LateUpdate();
				second.SendMessage("LateUpdate");
			}
			finally
			{
				Application.logMessageReceived -= log;
			}

			Assert.Single(logs, l => l.StartsWith("Starting Nature Renderer") && l.Contains("Graphics Device Name: "));
		}

		[Fact]
		public void Initialized_AHandlerMayCallLoad()
		{
			using var scene = new Scene();
			scene.GlobalSettings(0, false);
			scene.AddGrass(scene.Prefab("Grass"), 1, Scene.AreaA);
			var renderer = scene.AddRenderer();
			// The handler loads during initialisation. With a budget of 0, its load is the only
			// source of the 64 grass instances.
			renderer.Initialized += (sender, r) => r.Load(new TerrainRect(28, 4, 4, 4), 100, false);

			scene.Frame();

			Assert.Equal(64, scene.Drawn("Grass"));
		}
	}
}
