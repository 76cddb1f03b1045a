/*
 * Keeps one streamer slot per terrain detail prototype and registers each mesh prototype that
 * supports procedural instancing with the shared renderer pool, pairing the returned id with its
 * streamer. Load rebuilds the _grass and _streamers lists in prototype order, so index i in both
 * lists refers to detail layer i. Sprite or unsupported layers hold ObjectId.Invalid and a null
 * streamer. OnTerrainChanged only records flags, and LateUpdate performs any reload, checks for
 * prototype edits in edit mode, then pushes the terrain position to the streamers and updates
 * them. Destroy disposes everything and lets the instancing system release renderers left without
 * objects.
 */
using System.Collections.Generic;
using BrisaFen.Rendering.Instancing;
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
	// Renders procedural terrain details using instancing.

	[ExecuteAlways]
	public class TerrainGrassRenderer
	{
		/// <summary>
		/// Render ids indexed by detail layer; ObjectId.Invalid marks layers that are not
		/// instanced.
		/// </summary>
		private List<ObjectId> _grass;
		/// <summary>
		/// Parallel to _grass by index; a null entry belongs to a dummy layer.
		/// </summary>
		private List<TerrainGrassStreamer> _streamers;
		
		private readonly Terrain _terrain;
		private readonly TerrainData _terrainData;
		/// <summary>
		/// Refreshed every LateUpdate and handed to each streamer as its origin.
		/// </summary>
		private Vector3 _terrainPosition;
		/// <summary>
		/// Terrain data bounds moved into world space by the terrain position at the last Load.
		/// </summary>
		private Bounds _worldBounds;
		private CellLayout _cellLayout;

		/// <summary>
		/// Set by OnTerrainChanged so the reload happens once, in the next LateUpdate, however many
		/// change events arrive.
		/// </summary>
		private bool _isDirty;
		/// <summary>
		/// Makes that pending reload dispose and recreate streamers instead of reusing them.
		/// </summary>
		private bool _flush;

		private static float CalculatePatchSizeX(TerrainData terrainData, int detailResolutionPerPatch)
		{
			// World width of one detail patch: the share of the detail map one patch covers, times
			// terrain width. The float cast prevents integer division to zero. Example: 32 / 1024
			// * 500 = 15.625 units.
			return (float)detailResolutionPerPatch / terrainData.detailResolution * terrainData.size.x;
		}

		private static float CalculatePatchSizeZ(TerrainData terrainData, int detailResolutionPerPatch)
		{
			return (float)detailResolutionPerPatch / terrainData.detailResolution * terrainData.size.z;
		}

		public TerrainGrassRenderer(Terrain terrain)
		{
			_terrain = terrain;
			_terrainData = terrain.terrainData;
		}
		
		/// <summary>
		/// Sums the queues of the non-null streamers; before the first Load there are none, so the
		/// result is 0.
		/// </summary>
		public int GetPendingLoadTasks()
		{
			if (_streamers == null) return 0;

			int pendingLoadTasks = 0;
			
			foreach (var streamer in _streamers)
			{
				if (streamer != null)
				{
					pendingLoadTasks += streamer.GetPendingLoadTasks();
				}
			}

			return pendingLoadTasks;
		}
		
		/// <summary>
		/// Forwards the request to every instanced layer; dummy slots are skipped by the null
		/// check.
		/// </summary>
		public void LoadCells(in TerrainRect rect, int keepInMemoryDuration, bool async)
		{
			if (_streamers != null)
			{
				foreach (var streamer in _streamers)
				{
					streamer?.LoadCells(rect, keepInMemoryDuration, async);
				}
			}
		}

		public void ClearLoadingQueue()
		{
			if (_streamers != null)
			{
				foreach (var streamer in _streamers)
				{
					streamer?.ClearQueue();
				}
			}
		}

		/// <summary>
		/// The branches are exclusive, so only the first matching flag is tested. Every listed flag
		/// marks the renderer dirty, and only FlushEverythingImmediately also forces a flush. Any
		/// other flag leaves state unchanged.
		/// </summary>
		public void OnTerrainChanged(TerrainChangedFlags flags)
		{
			if (flags.HasFlag(TerrainChangedFlags.FlushEverythingImmediately))
			{
				_isDirty = true;
				_flush = true;
			}
			else if (flags.HasFlag(TerrainChangedFlags.DelayedHeightmapUpdate))
				_isDirty = true;
			else if (flags.HasFlag(TerrainChangedFlags.Heightmap))
				_isDirty = true;
			else if (flags.HasFlag(TerrainChangedFlags.HeightmapResolution))
				_isDirty = true;
			else if (flags.HasFlag(TerrainChangedFlags.Holes))
				_isDirty = true;
			else if (flags.HasFlag(TerrainChangedFlags.DelayedHolesUpdate))
				_isDirty = true;
			else if (flags.HasFlag(TerrainChangedFlags.RemoveDirtyDetailsImmediately))
				_isDirty = true;
		}

		public void SetOrigin(in Vector3 origin)
		{
			if (_streamers != null)
			{
				foreach(var streamer in _streamers)
				{
					if (streamer != null)
						streamer.Origin = origin;
				}
			}
		}

		/// <summary>
		/// Recycle(true) disposes and clears the streamers before pool renderers that no longer
		/// have objects are released.
		/// </summary>
		public void Destroy()
		{
			Recycle(true);
			Instancing.Instancing.DisposeUnusedRenderers();
		}

		public void LateUpdate()
		{
			// The flag is cleared before loading, so each batch of change events triggers one
			// reload.
			if (_isDirty)
			{
				_isDirty = false;
				Load(false);
			}

			// Prototype edits are polled only in the editor outside play mode.
			if (Application.isEditor && !Application.isPlaying)
				RebuildChangedPrototypes();

			// Reading the position every frame keeps streamer origins correct when the terrain
			// moves.
			_terrainPosition = _terrain.GetPosition();
			SetOrigin(_terrainPosition);

			if (_streamers != null)
			{
				foreach (var streamer in _streamers)
				{
					streamer?.Update();
				}
			}
		}

		/// <summary>
		/// Even with flush false, a flush is forced on the first load, when the prototype count
		/// changed, or when OnTerrainChanged requested one. Otherwise existing streamers are
		/// recycled and reused at the same index.
		/// </summary>
		public void Load(bool flush)
		{
			var details = _terrainData.detailPrototypes;

			if (_streamers == null)
				flush = true;
			else if (_streamers.Count != details.Length)
				flush = true;
			
			// Consumes the pending flush request so it applies to this load only.
			if (_flush)
			{
				flush = true;
				_flush = false;
			}
			
			Recycle(flush);

			Vector3 terrainPosition = _terrain.GetPosition();

			_worldBounds = _terrainData.bounds;
			// TerrainData.bounds is in terrain-local space; shifting its center places it in the
			// world.
			_worldBounds.center += terrainPosition;

			if (_grass == null)
				_grass = new List<ObjectId>();
			
			if (_streamers == null)
				_streamers = new List<TerrainGrassStreamer>();

			float minPatchSizeX = CalculatePatchSizeX(_terrainData, _terrainData.detailResolutionPerPatch);
			float minPatchSizeZ = CalculatePatchSizeZ(_terrainData, _terrainData.detailResolutionPerPatch);
			
			// One layout built from the minimum patch size is shared by every streamer created or
			// reset in this load.
			_cellLayout = new CellLayout(minPatchSizeX, minPatchSizeZ, _worldBounds);

			for (var i = 0; i < details.Length; i++)
			{
				// Layers without a prototype mesh get a dummy slot so later indices still line up
				// with detail layers.
				if (!details[i].usePrototypeMesh || details[i].prototype == null)
				{
					// If the detail is a sprite.
					AddDummy(i);
				}
				else
				{
					var prototypeToRender = NatureRendererUtility.GetPrototypeToRender(details[i]);
					
					if (!NatureRendererUtility.SupportsProceduralInstancing(prototypeToRender))
					{
						AddDummy(i);
					}
					else
					{
						// The terrain hash code is the owner key, matched again by RemoveObject in
						// RebuildChangedPrototypes.
						var renderId = RendererPool.RegisterObject(prototypeToRender, GetSettingsOrDefault(prototypeToRender), _terrain.GetHashCode());
						var renderPrototype = RendererPool.GetPrototype(renderId);

						// Resize and reuse existing streamer
						if (i >= _streamers.Count)
						{
							_streamers.Add(new TerrainGrassStreamer(renderPrototype, _terrain, _terrainData, i, _worldBounds, minPatchSizeX, minPatchSizeZ, _cellLayout));
						}
						else if (_streamers[i] == null)
						{
							_streamers[i] = new TerrainGrassStreamer(renderPrototype, _terrain, _terrainData, i, _worldBounds, minPatchSizeX, minPatchSizeZ, _cellLayout);
						}
						else
						{
							// A reused streamer is reset against the new cell layout instead of
							// being reconstructed.
							_streamers[i].ClearStatus(_cellLayout);
						}

						_streamers[i].SetDetailSize(details[i].maxWidth, details[i].maxHeight);
						RendererPool.RegisterStreamer(renderId, _streamers[i]);
						_grass.Add(renderId);
					}
				}
			}

			// Remove unused streamers
			while (_streamers.Count > _grass.Count && _streamers.Count > 0)
			{
				// Drops trailing streamers beyond the detail count. Example: 5 streamers and 3
				// layers remove indices 4 then 3, disposing each.
				_streamers[_streamers.Count - 1]?.Dispose();
				_streamers.RemoveAt(_streamers.Count - 1);
			}

			Instancing.Instancing.DisposeUnusedRenderers();
		}

		/// <summary>
		/// Occupies slot i without a render object, disposing any streamer a previous load left
		/// there.
		/// </summary>
		private void AddDummy(int i)
		{
			if (i >= _streamers.Count)
			{
				_streamers.Add(null);
			}
			else
			{
				_streamers[i]?.Dispose();
				_streamers[i] = null;
			}

			_grass.Add(ObjectId.Invalid);
		}
		
		/// <summary>
		/// Destroys each valid render object and unregisters its streamer from the pool. The
		/// streamer is disposed when destroyStreamers is set and recycled otherwise. Without
		/// disposal the _streamers list is kept so Load can reuse entries by index. Both lists
		/// being null means nothing was loaded yet.
		/// </summary>
		private void Recycle(bool destroyStreamers)
		{
			if (_grass == null || _streamers == null)
				return;

			for (var i = 0; i < _grass.Count; i++)
			{
				if (_grass[i].IsValid)
				{
					Instancing.Instancing.Destroy(_grass[i], _terrain);

					if (_streamers[i] != null)
					{
						RendererPool.RemoveStreamer(_grass[i], _streamers[i]);

						if (destroyStreamers)
						{
							_streamers[i].Dispose();
						}
						else
						{
							_streamers[i].Recycle();
						}
					}
				}
			}
			
			_grass.Clear();
			if (destroyStreamers) _streamers.Clear();
		}

		/// <summary>
		/// Compares each layer's current prototype with the one registered in the pool and updates
		/// only what differs.
		/// </summary>
		private void RebuildChangedPrototypes()
		{
			var details = _terrainData.detailPrototypes;

			// Just rebuild all prototypes if the prototype count is not equal.
			if (details.Length != _grass.Count)
			{
				// A count change makes index alignment impossible, so everything is reloaded with
				// a flush.
				Load(true);
			}
			else
			{
				// Otherwise rebuild individual prototypes only.
				for (int i = 0; i < _grass.Count; i++)
				{
					// Slots without a render id are skipped.
					if (!_grass[i].IsValid)
						continue;
					
					var prototype = NatureRendererUtility.GetPrototypeToRender(details[i]);
					var current = RendererPool.GetObject(_grass[i]);

					// Remove & Recreate if current prototype doesn't match
					if (prototype != current)
					{
						// Only the render object is removed here; the streamer is moved or
						// disposed below.
						RendererPool.RemoveObject(_grass[i], _terrain.GetHashCode(), false);

						// A null prototype drops both the render object and its streamer, turning
						// the slot into a dummy. A new prototype takes the streamer over.
						if (prototype != null)
						{
							RendererPool.RemoveStreamer(_grass[i], _streamers[i]);
							// The layer gets a new render id, and the same streamer is
							// re-registered under it.
							_grass[i] = RendererPool.RegisterObject(prototype, GetSettingsOrDefault(prototype), _terrain.GetHashCode());
							RendererPool.RegisterStreamer(_grass[i], _streamers[i]);
						}
						else
						{
							if (_streamers[i] != null)
							{
								RendererPool.RemoveStreamer(_grass[i], _streamers[i]);
								_streamers[i].Dispose();
								_streamers[i] = null;
							}

							_grass[i] = ObjectId.Invalid;
						}
					}
					else
					{
						// If it's the same object check if any of the geometry changed (hash changed) then rebuild
						// renderers. Otherwise ONLY update render settings.
						if (Instancing.Instancing.ContentHashChanged(_grass[i], true))
						{
							// Geometry changed under the same prototype object, so its renderers
							// are rebuilt while the id is kept.
							Instancing.Instancing.RebuildRenderersForObject(_grass[i]);
						}
						else
						{
							if (prototype != null)
							{
								// A fresh settings object is passed, so settings edits in the
								// editor are picked up each poll.
								RendererPool.SetObjectSettings(prototype, GetSettingsOrDefault(prototype));	
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the settings component on the prototype when present, first filling its
		/// DefaultSettings if null. Otherwise it returns a new default settings object.
		/// </summary>
		private IInstanceRenderSettings GetSettingsOrDefault(GameObject gameObject)
		{
			if (gameObject.TryGetComponent<NatureRendererObjectSettings>(out var data))
			{
				if (data.DefaultSettings == null)
					data.DefaultSettings = new DefaultRenderSettings();

				return data;
			}
			else
			{
				// A new instance each time causes a GC allocation, so don't call this more often than needed
				return new DefaultRenderSettings();
			}
		}
		
		/// <summary>
		/// Builds a new InstanceRenderSettings on every read, from the project defaults asset when
		/// present and otherwise from built-in constants.
		/// </summary>
		private class DefaultRenderSettings : IInstanceRenderSettings
		{
			public InstanceRenderSettings Settings
			{
				get
				{
					if (NatureRendererDefaultSettings.Instance != null)
					{
						return new InstanceRenderSettings
						{
							Render = true,
							DensityInDistance = NatureRendererDefaultSettings.Instance.DetailDensityInDistance,
							DensityInDistanceFalloff = NatureRendererDefaultSettings.Instance.DetailDensityInDistanceFalloff,
							RenderDistance = NatureRendererDefaultSettings.Instance.DetailRenderDistance,
							ShadowDistance = NatureRendererDefaultSettings.Instance.DetailShadowDistance,
							Shadows = true,
							Supported = true,
							PerObjectMotionVectors = true,
							LodBias = 1.0f
						};
					}
					else
					{
						return new InstanceRenderSettings
						{
							Render = true,
							DensityInDistance = NatureRendererDefaultSettings.DefaultDetailDensityInDistance,
							DensityInDistanceFalloff = NatureRendererDefaultSettings.DefaultDetailDensityInDistanceFalloff,
							RenderDistance = NatureRendererDefaultSettings.DefaultDetailRenderDistance,
							ShadowDistance = NatureRendererDefaultSettings.DefaultDetailShadowDistance,
							Shadows = true,
							Supported = true,
							PerObjectMotionVectors = true,
							LodBias = NatureRendererDefaultSettings.DefaultLodBias
						};
					}
				}
			}
		}
	}
}
