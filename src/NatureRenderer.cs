using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using BrisaFen.Memory;
using BrisaFen.Nature;
using BrisaFen.Rendering.Instancing;

namespace BrisaFen.Rendering.Nature
{
	/// <summary>
	/// Controller for rendering terrain trees and terrain grass using hardware instancing.
	/// </summary>
	[HelpURL("https://brisafen.com/nature-renderer/docs/2021/terrain-settings?utm_source=unity-editor&utm_medium=referral&utm_campaign=nature-renderer-2021-doc-url")]
	[ExecuteInEditMode]
	[DisallowMultipleComponent]
	public partial class NatureRenderer : MonoBehaviour
	{
		#region Constants
		/// <summary>
		/// Patch size that initialization applies to the terrain when OptimizePatchSize is on.
		/// </summary>
		private const int _optimizedDetailResolutionPerPatch = 64;
		#endregion Constants
		
		#region Fields
		[Tooltip("Should Nature Renderer automatically refresh the terrain data if the terrain was modified at runtime? If disabled, use Refresh() from a custom script to refresh the terrain data.")]
		[SerializeField] private bool _autoRefreshTerrainAtRuntime = true;

		[Tooltip("Should the default grass and tree rendering of Unity be enabled when Nature Renderer is disabled?")]
		[SerializeField] private bool _enableUnityRendererWhenDisabled = true;

		[Tooltip("Delay the initialization of Nature Renderer until the first LateUpdate event")]
		[SerializeField] private bool _delayInitialize = true;

		[Tooltip("Should Nature Renderer be used to render trees? When disabled, Unity's default renderer is used.")]
		[SerializeField] private bool _renderTreesWithNatureRenderer = true;

		[Tooltip("Should Nature Renderer be used to render detail objects? When disabled, Unity's default renderer is used.")]
		[SerializeField] private bool _renderDetailsWithNatureRenderer = true;

		[Tooltip("Automatically optimize the patch size for detail objects? When disabled, the Detail Resolution Per Patch value from the terrain settings is used.")]
		[SerializeField] private bool _optimizePatchSize = true;
		#endregion Fields


		#region Static Fields
		/// <summary>
		/// All initialized renderers. Initialize adds to it and Destroy removes from it.
		/// </summary>
		private static readonly List<NatureRenderer> _renderers = new List<NatureRenderer>();
		internal static double FloatingOriginX = 0;
		internal static double FloatingOriginZ = 0;
		/// <summary>
		/// Shared by every instance so hardware info is logged once per process.
		/// </summary>
		private static bool _printedDebugInfo = false;
		#endregion Static Fields

		
		#region Private Fields
		[NonSerialized] private bool _isInitialized = false;
		[NonSerialized] private TerrainGrassRenderer _grassRenderer;
		[NonSerialized] private TerrainTreeRenderer _treeRenderer;
		[NonSerialized] private Vector3 _cachedTerrainSize;
		[NonSerialized] private int _cachedDetailResolution;
		[NonSerialized] private int _cachedDetailResolutionPerPatch;
		[NonSerialized] private bool _cachedOptimizePatchSize;
		[NonSerialized] private float _storedDetailDistance;
		[NonSerialized] private float _storedTreeDistance;
		#endregion Private Fields

		
		#region Properties and Events
		public static IEnumerable<NatureRenderer> Renderers => _renderers;

		internal static event Action<NatureRenderer> NatureRendererEnabled;
		internal static event Action<NatureRenderer> NatureRendererDisabled;
		public event EventHandler<NatureRenderer> Initialized;
		public event EventHandler<NatureRenderer> DrawGizmos;

		/// <summary>
		/// Is the renderer initialized?
		/// </summary>
		public bool IsInitialized => _isInitialized;


		/// <summary>
		/// When not null, use this camera to determine cell visibility. If the camera is null, use the current rendering/editor camera instead.
		/// </summary>
		public Camera PriorityCamera { get; set; } = null;


		/// <summary>
		/// Use the given camera to determine cell visibility when rendering in edit mode.
		/// </summary>
		public Camera EditorReferenceCamera { get; set; } = null;


		/// <summary>
		/// Terrain that is being rendered by Nature Renderer.
		/// </summary>
		public Terrain Terrain { get; private set; }


		/// <summary>
		/// Terrain Data of the terrain that is rendered by Nature Renderer.
		/// </summary>
		public TerrainData TerrainData { get; private set; }


		/// <summary>
		/// Delay the initialization of Nature Renderer until the first LateUpdate event.
		/// </summary>
		public bool DelayInitialize
		{
			get => _delayInitialize; set => _delayInitialize = value;
		}


		/// <summary>
		/// Should Nature Renderer automatically refresh the terrain data if the terrain was modified at runtime? If disabled, use Refresh() from a custom script to refresh the terrain data.
		/// </summary>
		public bool AutoRefreshTerrainAtRuntime
		{
			get => _autoRefreshTerrainAtRuntime; set => _autoRefreshTerrainAtRuntime = value;
		}


		/// <summary>
		/// Should the default grass and tree rendering of Unity be enabled when Nature Renderer is disabled?
		/// </summary>
		public bool EnableUnityRendererWhenDisabled
		{
			get => _enableUnityRendererWhenDisabled; set => _enableUnityRendererWhenDisabled = value;
		}


		/// <summary>
		/// Should Nature Renderer be used to render trees? When disabled, Unity's default renderer is used.
		/// </summary>
		public bool RenderTreesWithNatureRenderer
		{
			get => _renderTreesWithNatureRenderer; set => _renderTreesWithNatureRenderer = value;
		}


		/// <summary>
		/// Should Nature Renderer be used to render detail objects? When disabled, Unity's default renderer is used.
		/// </summary>
		public bool RenderDetailsWithNatureRenderer
		{
			get => _renderDetailsWithNatureRenderer; set => _renderDetailsWithNatureRenderer = value;
		}


		/// <summary>
		/// Automatically optimize the patch size for detail objects? When disabled, the Detail Resolution Per Patch value from the terrain settings is used.
		/// </summary>
		public bool OptimizePatchSize
		{
			get => _optimizePatchSize; set => _optimizePatchSize = value;
		}
		#endregion Properties and Events


		#region Static
		/// <summary>
		/// Passes the world shift to wind, runtime resources and the renderer pool so they all
		/// agree on one offset. Only x and z shift; height is never offset. Doubles are cast to
		/// float for the pool.
		/// </summary>
		public static void SetFloatingOrigin( double x, double z )
		{
			FloatingOriginX = x;
			FloatingOriginZ = z;

			if( GlobalWind.Instance != null) GlobalWind.Instance.SetFloatingOrigin(x, z);
			if( RuntimeEntryPoint.EntryPoint != null) RuntimeEntryPoint.EntryPoint.Resources?.SetFloatingOrigin(x, z);

			var offset = new Vector3((float)x, 0f, (float)z);
			RendererPool.SetFloatingOrigin(ref offset);
		}



		/// <summary>
		/// The camera that determines cell visibility for the terrain's streamers: its renderer's
		/// PriorityCamera, else in edit mode its EditorReferenceCamera, else the rendering camera.
		/// The culling settings are made anew when it is another camera.
		/// </summary>
		internal static Camera GetReferenceCamera( Terrain terrain, Camera camera, ref CullingSettings cullingSettings)
		{
			var renderer = terrain.GetComponent<NatureRenderer>();
			if( renderer == null) return camera;

			var referenceCamera = renderer.PriorityCamera;
			if( referenceCamera == null && Application.isPlaying == false) referenceCamera = renderer.EditorReferenceCamera;
			if( referenceCamera == null || referenceCamera == camera) return camera;

			cullingSettings = new CullingSettings(referenceCamera);
			return referenceCamera;
		}
		#endregion Static



		#region Instance Methods
		/// <summary>
		/// Get the number of cell build tasks that are in the queue.
		/// </summary>
		public int GetPendingBuildTaskCount()
		{
			if( _isInitialized == false || _grassRenderer == null) return 0;
			return _grassRenderer.GetPendingLoadTasks();
		}


		/// <summary>
		/// Called when the associated Terrain reports a change. Details can be obtained from the TerrainChangedFlags argument.
		/// </summary>
		public void OnTerrainChanged(TerrainChangedFlags flags)
		{
			// Terrain change callbacks can arrive before initialization; ignoring them avoids the
			// exception Refresh throws.
			if( _isInitialized == false) return;
			if( _autoRefreshTerrainAtRuntime == false) return;

			Refresh(flags);
		}


		/// <summary>
		/// Refresh the terrain data.
		/// </summary>
		public void Refresh( TerrainChangedFlags flags)
		{
			// Callers must wait for initialization, for example by using the Initialized event.
			if( _isInitialized == false) throw new Exception("Nature Renderer is not initialized");

			// When detail prototypes had to be replaced, assigning them back changes the terrain
			// and presumably causes another change notification, so this pass stops here.
			if( flags.HasFlag(TerrainChangedFlags.FlushEverythingImmediately)) if( ReplaceUnsupportedDetails()) return;

			// A change in size, detail resolution or patch size invalidates the cell layout, so a
			// full restart is needed instead of a partial update.
			if( TerrainSettingsChanged()) { Restart(); }
			else
			{
				CacheTerrainSettings();

				_grassRenderer?.OnTerrainChanged(flags);
				_treeRenderer?.OnTerrainChanged(flags);
			}
		}


		/// <summary>
		/// Restart the initialization process.
		/// </summary>
		public void Restart()
		{
			// OnDestroy disposes the sub-renderers so OnEnable builds new ones. With delayed
			// initialization in play mode, OnEnable returns early and LateUpdate initializes on
			// the next frame.
			OnDestroy();
			OnEnable();
		}


		/// <summary>
		/// Add an area to the keep in memory list. It will add all cells that overlap any part of the rect. Cached cells will always be kept in memory.
		/// </summary>
		/// <param name="rect">Area of the terrain. The bounds are defined in world space.</param>
		/// <param name="keepInMemoryDuration">If greater than 0, the cell will be kept in memory for at least that amount of frames.</param>
		/// <param name="async">Should cells be loaded asynchronously?</param>
		public void Load(in TerrainRect rect, int keepInMemoryDuration, bool async )
		{
			if( _isInitialized == false) throw new Exception("Nature Renderer is not initialized");
			_grassRenderer?.LoadCells(rect, keepInMemoryDuration, async);
		}


		/// <summary>
		/// Empty the loading queue.
		/// </summary>
		public void ClearLoadingQueue()
		{
			_grassRenderer?.ClearLoadingQueue();
		}


		/// <summary>
		/// Check if the terrain data is valid so Nature Renderer can be used.
		/// </summary>
		private bool HasValidTerrainData()
		{
			var terrainData = GetTerrainData();

			if( terrainData == null) return false;
			if( terrainData.detailResolution <= 0) return false;
			if( terrainData.alphamapResolution <= 0) return false;
			if( terrainData.heightmapResolution <= 0) return false;
			// A zero-sized terrain would give cells with no area.
			if( terrainData.size == Vector3.zero) return false;

			return true;
		}


		/// <summary>
		/// Check if all requirements are met to initialize Nature Renderer.
		/// </summary>
		private bool CanInitialize()
		{
			if( isActiveAndEnabled == false) return false;
			if( NatureRendererUtility.SystemSupportsProceduralInstancing() == false) return false;
			if( HasValidTerrainData() == false) return false;

			return true;
		}
		#endregion Instance Methods



		#region Events
		private void Initialize()
		{
			// Guards against a second initialization from OnEnable, Start and LateUpdate all
			// calling this.
			if( _isInitialized) return;

			if( _printedDebugInfo == false) PrintDebugInfo();
			if( _renderers.Contains(this) == false) _renderers.Add(this);

			MemoryPool.Shared.Touch();
			
			GetTerrainData();
			// Must run before CacheTerrainSettings so the new patch size is cached and does not
			// count as a later settings change.
			if( _optimizePatchSize) if( TerrainData.detailResolutionPerPatch != _optimizedDetailResolutionPerPatch) TerrainUtility.SetDetailResolutionPerPatch(TerrainData, _optimizedDetailResolutionPerPatch);
				
			// Unity's drawing is turned off before the sub-renderers load so trees and grass are
			// not drawn twice.
			DisableUnityRenderer();
			ReplaceUnsupportedDetails();
			CacheTerrainSettings();

			// Renderers are only created when null, so after OnDisable the renderers kept by
			// Destroy(false) are reused. A mode switched off later still keeps an existing
			// renderer.
			if( _grassRenderer == null && _renderDetailsWithNatureRenderer) _grassRenderer = new TerrainGrassRenderer(GetComponent<Terrain>());
			if( _treeRenderer == null && _renderTreesWithNatureRenderer) _treeRenderer = new TerrainTreeRenderer(GetComponent<Terrain>());

			_grassRenderer?.Load(true);
			_treeRenderer?.Load();

			// Set before the listeners run, so they may call Refresh or Load.
			_isInitialized = true;
			Initialized?.Invoke(this, this);
			NatureRendererEnabled?.Invoke(this);
		}


		private void OnEnable()
		{
			// In play mode with delayed initialization, only LateUpdate initializes. In edit mode
			// the flag is ignored.
			if( _delayInitialize && Application.isPlaying) return;

			if( _isInitialized == false)
				if( CanInitialize()) Initialize();
		}


		private void Start()
		{
			if( _delayInitialize && Application.isPlaying) return;

			if( _isInitialized == false)
				if( CanInitialize()) Initialize();
		}


		/// <summary>
		/// Keeps retrying each frame until the terrain data becomes valid.
		/// </summary>
		private void LateUpdate()
		{
			if( _isInitialized == false)
				if( CanInitialize()) Initialize();

			if( _isInitialized)
			{
				if( NatureRendererGlobalSettings.Instance != null)
				{
					// Streaming settings are static, so with several terrains the values are
					// applied again each frame by every renderer.
					TerrainGrassStreamer.SetStreamingBudget(NatureRendererGlobalSettings.Instance.StreamingBudget);
					TerrainGrassStreamer.SetForceLoadNearbyCells(NatureRendererGlobalSettings.Instance.ForceLoadNearbyCells);
				}
				else
				{
					// Fallback budget and nearby loading used when no global settings asset
					// exists.
					TerrainGrassStreamer.SetStreamingBudget(NatureRendererDefaultSettings.DefaultStreamingBudget);
					TerrainGrassStreamer.SetForceLoadNearbyCells(NatureRendererDefaultSettings.DefaultForceLoadNearbyCells);
				}

				_grassRenderer?.LateUpdate();
				_treeRenderer?.LateUpdate();
			}
		}


		/// <summary>
		/// When dispose is false, the sub-renderers are destroyed but kept so they can be reused on
		/// re-enable.
		/// </summary>
		private void Destroy(bool dispose)
		{
			if( _isInitialized == false) return;

			NatureRendererDisabled?.Invoke(this);

			_grassRenderer?.Destroy();
			if( dispose) _grassRenderer = null;

			_treeRenderer?.Destroy();
			if( dispose) _treeRenderer = null;

			_renderers.Remove(this);

			// Restores Unity drawing before the initialized flag is cleared.
			RestoreUnityRenderer();
			_isInitialized = false;
		}

		
		private void OnDisable()
		{
			if( _isInitialized) Destroy(false);
		}


		private void OnDestroy()
		{
			if( _isInitialized) Destroy(true);
		}


		private void OnDrawGizmos()
		{
			if( isActiveAndEnabled == false) return;
			if( _isInitialized == false) return;

			DrawGizmos?.Invoke(this, this);
		}


		private TerrainData GetTerrainData()
		{
			if( Terrain == null)
				Terrain = GetComponent<Terrain>();

			// Re-reads terrainData every call because the terrain's data asset can be swapped at
			// runtime.
			TerrainData = Terrain != null ? Terrain.terrainData : null;
			return TerrainData;
		}


		/// <summary>
		/// Disable the grass and tree renderer of the terrain if custom rendering is enabled for either one
		/// </summary>
		private void DisableUnityRenderer()
		{
			if( Terrain != null)
			{
				// drawTreesAndFoliage turns off both trees and details, so it is only used when
				// both are replaced. Otherwise only the replaced one's distance is set to zero.
				if( _renderDetailsWithNatureRenderer && _renderTreesWithNatureRenderer)
				{
					Terrain.drawTreesAndFoliage = false;
				}
				else
				{
					Terrain.drawTreesAndFoliage = true;

					if( _renderDetailsWithNatureRenderer)
					{
						_storedDetailDistance = Terrain.detailObjectDistance;
						Terrain.detailObjectDistance = 0f;
					}

					else
					{
						// Zero marks nothing to restore, because RestoreUnityRenderer only
						// restores positive values.
						_storedDetailDistance = 0f;
					}

					if( _renderTreesWithNatureRenderer)
					{
						_storedTreeDistance = Terrain.treeDistance;
						Terrain.treeDistance = 0f;
					}

					else
					{
						_storedTreeDistance = 0f;
					}
				}
			}
		}


		/// <summary>
		/// Restore the grass and tree renderer of the terrain if custom rendering was used in the terrain settings.
		/// </summary>
		private void RestoreUnityRenderer()
		{
			// With both distances stored as zero, only drawTreesAndFoliage is turned back on,
			// which re-enables Unity's drawing of both.
			if( Terrain != null && _enableUnityRendererWhenDisabled)
			{
				if( _storedDetailDistance > 0f) Terrain.detailObjectDistance = _storedDetailDistance;
				if( _storedTreeDistance > 0f) Terrain.treeDistance = _storedTreeDistance;
				
				Terrain.drawTreesAndFoliage = true;
			}
		}
		#endregion Events



		#region Terrain Settings
		/// <summary>
		/// Check if terrain settings changed
		/// </summary>
		private bool TerrainSettingsChanged()
		{
			if( _cachedTerrainSize != TerrainData.size) return true;
			if( _cachedDetailResolution != TerrainData.detailResolution) return true;
			if( _cachedDetailResolutionPerPatch != TerrainData.detailResolutionPerPatch) return true;
			// Switching the option changes the patch size Initialize applies, so it needs a
			// restart.
			if( _optimizePatchSize != _cachedOptimizePatchSize) return true;

			return false;
		}


		/// <summary>
		/// Cache the terrain settings so it can be compared with new terrain settings later
		/// </summary>
		private void CacheTerrainSettings()
		{
			_cachedTerrainSize = TerrainData.size;
			_cachedDetailResolution = TerrainData.detailResolution;
			_cachedDetailResolutionPerPatch = TerrainData.detailResolutionPerPatch;
			_cachedOptimizePatchSize = _optimizePatchSize;
		}
		#endregion Terrain Settings



		#region Detail Prototypes
		/// <summary>
		/// Replace unsupported detail prototypes with supported ones
		/// </summary>
		private bool ReplaceUnsupportedDetails()
		{
			bool requiresApply = false;

			var prototypes = TerrainData.detailPrototypes;
			foreach( var prototype in prototypes)
				if( NatureRendererUtility.IsSupportedByUnity(prototype) == false)
				{
					var supportedPrototype = NatureRendererUtility.GetSupportedPlaceholder(prototype);

					// Reassigns only when the placeholder differs, so terrain data is not
					// rewritten and change events are not triggered without need.
					if( supportedPrototype != prototype.prototype)
					{
						prototype.prototype = supportedPrototype;
						requiresApply = true;
					}
				}

			if( requiresApply)
				TerrainData.detailPrototypes = prototypes;

			return requiresApply;
		}
		#endregion Detail Prototypes



		#region Debug Info
		private void PrintDebugInfo()
		{
			_printedDebugInfo = true;
			

			// Logged only in players, not in the editor, though the once-only flag is still set
			// there.
			if( Application.isEditor == false)
			{
				var logEntry = new StringBuilder();

				logEntry.AppendLine("Starting Nature Renderer...");
				logEntry.AppendLine();

				logEntry.AppendLine("Hardware Info");
				logEntry.AppendLine("---");
				logEntry.AppendLine("Graphics Device Name: " + SystemInfo.graphicsDeviceName);
				logEntry.AppendLine("Graphics Device Type: " + SystemInfo.graphicsDeviceType);
				logEntry.AppendLine("Graphics Device Vendor: " + SystemInfo.graphicsDeviceVendor);
				logEntry.AppendLine("Graphics Device Vendor ID: " + SystemInfo.graphicsDeviceVendorID);
				logEntry.AppendLine("Graphics Device Version: " + SystemInfo.graphicsDeviceVersion);
				logEntry.AppendLine("Graphics Memory: " + SystemInfo.graphicsMemorySize);
				logEntry.AppendLine("Graphics MultiThreaded: " + SystemInfo.graphicsMultiThreaded);
				logEntry.AppendLine("Graphics Shader Level: " + SystemInfo.graphicsShaderLevel);
				logEntry.AppendLine("Max Compute Buffer Inputs: " + SystemInfo.maxComputeBufferInputsCompute);
				logEntry.AppendLine("Processor Count: " + SystemInfo.processorCount);
				logEntry.AppendLine("Supports Compute Shaders: " + SystemInfo.supportsComputeShaders);
				logEntry.AppendLine("Supports Instancing: " + SystemInfo.supportsInstancing);
				logEntry.AppendLine("Memory: " + SystemInfo.systemMemorySize);

				Debug.Log(logEntry);
			}
		}
		#endregion Debug Info
	}
}
