using System;
using System.Linq;
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
	/// <summary>
	/// Controller for rendering terrain trees and terrain grass using hardware instancing.
	/// </summary>
	public partial class NatureRenderer : MonoBehaviour
	{
		#region Subtypes

		[Obsolete("Use TerrainChangedFlags with Refresh(TerrainChangedFlags)")]

		[Flags]

		public enum RefreshFlags

		{

			/// <summary>
			/// Each flag is one bit so values can be combined; All at 255 sets all eight defined
			/// bits.
			/// </summary>
			None =				0

			, Materials =		1 << 0

			, Prototypes =		1 << 1

			, DetailLayers =	1 << 2

			, Renderers =		1 << 3

			, HeightMap =		1 << 4

			, Alphamaps =		1 << 5

			, Bounds =			1 << 6

			, Settings =		1 << 7



			, All = 255

		}

		#endregion Subtypes



		#region Deprecated
		[Obsolete("Add a NatureRendererSettings component to the camera and edit the 'Supported' field.")]
		public static event EventHandler<CameraSupportedEventArgs> CameraSupported;



		[Obsolete("Add a NatureRendererSettings component to the tree/grass prefab or the camera and edit the Render field.")]
		public bool Draw { get; set; }



		[Obsolete("Add a NatureRendererSettings component to the tree/grass prefab or the camera and edit the RenderDistance field.")]
		public float DetailDistance { get; set; }

		

		[Obsolete("2D grass textures are no longer supported. Create a prefab from the Nature Renderer inspector or use an existing prefab.")]
		public UnityEngine.Rendering.ShadowCastingMode GrassShadowCastingMode { get; set; }



		[Obsolete("2D grass textures are no longer supported. Create a prefab from the Nature Renderer inspector or use an existing prefab.")]
		public Material DefaultGrassMaterial { get; set; }



		[Obsolete("Use DefaultGrassMaterial instead.")]
		public Material BillboardGrassMaterial
		{
			get => DefaultGrassMaterial;
			set => DefaultGrassMaterial = value;
		}



		[Obsolete("Add a NatureRendererSettings component to the tree/grass prefab or the camera and edit the DensityInDistanceFalloff field.")]
		public Vector2 ReduceDensityDistance { get; set; }



		[Obsolete("Add a NatureRendererSettings component to the tree/grass prefab or the camera and edit the DensityInDistance field.")]
		public float ReduceDensityAmount { get; set; }



		[Obsolete("Add a NatureRendererSettings component to the tree/grass prefab or the camera and edit the ShadowDistance field.")]
		public float ShadowDistance { get; set; }

		

		[Obsolete]
		public float StreamProcessorLimit { get; set; }

		

		[Obsolete]
		public float StreamInDistance { get; set; }

		

		[Obsolete]
		public float StreamOutDistance { get; set; }

		

		[Obsolete]
		public bool StreamPrioritizeView { get; set; }

		

		[Obsolete("Floating Origin is always enabled")]
		public bool FloatingOrigin { get; set; }

		

		[Obsolete("Set the render queue of materials manually in the material")]
		public bool OverrideRenderQueue { get; set; }


		/// <summary>
		/// Does nothing; refreshing now happens through terrain change notifications or
		/// Refresh(TerrainChangedFlags).
		/// </summary>
		[Obsolete("Changes are refreshed automatically when the terrain changed. Use Refresh(TerrainChangedFlags) to force a refresh.")]
		public void RefreshDelayed( RefreshFlags flags, int frameDelay )
		{}


		[Obsolete( "Changes are refreshed automatically when the terrain changed. Use Refresh(TerrainChangedFlags) to force a refresh.")]
		public void Refresh( RefreshFlags flags )
		{}



		[Obsolete("Changes are refreshed automatically when the terrain changed. Use Refresh(TerrainChangedFlags) to force a refresh.")]
		public void Refresh( RefreshFlags flags, TerrainRect bounds )
		{}

		

		/// <summary>
		/// Always returns false because cameras are no longer registered here.
		/// </summary>
		[Obsolete("Add a NatureRendererSettings component to the camera and edit the 'Supported' field")]
		public bool AddCamera(Camera camera)
		{
			return false;
		}



		[Obsolete("Add a NatureRendererSettings component to the camera and edit the 'Supported' field")]
		public bool RemoveCamera(Camera camera)
		{
			return false;
		}


		[Obsolete("Streaming is now handled automatically")]
		public void Stream()
		{}

		
		[Obsolete("Use Refresh( RefreshFlags.Materials ) instead.")]
		public void FlushMaterials()
		{
			// Calls the obsolete Refresh(RefreshFlags) overload, which is empty, so this has no
			// effect.
			Refresh(RefreshFlags.Materials);
		}

		

		[Obsolete("Use RefreshDelayed( RefreshFlags.All ) instead.")]
		public void RebuildBuffersDelayed()
		{
		}

		

		[Obsolete("Use Refresh( RefreshFlags.All ) instead.")]
		public void RebuildBuffers(TerrainChangedFlags flags)
		{
			// The flags argument is ignored and the call lands in the empty obsolete overload.
			Refresh(RefreshFlags.All);
		}



		[Obsolete("Use 'GetPendingBuildTaskCount()'")]
		public float GetVisibleCellBuildProgress()
		{
			// Always 0; GetPendingBuildTaskCount gives the real queue size.
			return 0f;
		}



		[Obsolete("Use Load(TerrainRect) instead")]
		public void PreloadTerrainData(TerrainRect[] rects = null)
		{
			// Each rect is loaded; with no rects the whole terrain from origin to size.x by size.z.
			var rectsToLoad = rects ?? new[] { new TerrainRect(0f, 0f, TerrainData.size.x, TerrainData.size.z) };
			// Loads synchronously and keeps the cells for at least 300 frames. Load throws if the
			// renderer is not initialized.
			foreach( var rect in rectsToLoad) Load(rect, 300, false);
		}
		#endregion Deprecated
	}
}
