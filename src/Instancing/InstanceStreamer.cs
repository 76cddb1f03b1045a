using System.Collections.Generic;
using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Holds one prototype's instances in cells and hands the RendererPool the buffers of the
	/// cells that a camera reaches.
	/// </summary>
	public class InstanceStreamer
	{
		#region Subtypes
		public struct Cell
		{
			/// <summary>
			/// Centre of the cell, local to the terrain.
			/// </summary>
			public double CenterX;
			public double CenterZ;
			/// <summary>
			/// Set while the last camera pass reached the cell.
			/// </summary>
			public bool InRange;
			public uint InstanceCount;
		}
		#endregion Subtypes


		#region Fields
		private Vector3 _origin;
		/// <summary>
		/// Instances added since the last Build, with the index of the cell that holds each.
		/// </summary>
		private List<(int cell, InstanceMatrix instance)> _added;
		#endregion Fields


		public InstanceStreamer(InstancePrototype prototype, float cellSizeX, float cellSizeZ, Bounds worldBounds, CellLayout layout)
		{
			Prototype = prototype;
			CellSizeX = cellSizeX;
			CellSizeZ = cellSizeZ;
			CellLayout = layout;
			Cells = new Cell[layout.CellCount];
			Buffers = new InstanceBuffer[layout.CellCount];

			for (int i = 0; i < Cells.Length; i++)
			{
				Cells[i].CenterX = (i % layout.CountX + 0.5) * cellSizeX;
				Cells[i].CenterZ = (i / layout.CountX + 0.5) * cellSizeZ;
			}
		}


		#region Properties
		public InstancePrototype Prototype { get; }
		public Cell[] Cells { get; }
		public InstanceBuffer[] Buffers { get; }
		public float CellSizeX { get; }
		public float CellSizeZ { get; }
		public CellLayout CellLayout { get; set; }

		/// <summary>
		/// World position of the terrain; every buffer is placed relative to it.
		/// </summary>
		public Vector3 Origin
		{
			get => _origin;
			set
			{
				_origin = value;
				foreach (var buffer in Buffers)
					if (buffer != null)
						buffer.Origin = value;
			}
		}
		#endregion Properties


		#region Methods
		/// <summary>
		/// Files an instance under the cell that holds its x and z. Capacity is the number of
		/// instances that are expected before the next Build.
		/// </summary>
		public void AddInstance(ref InstanceMatrix instance, int capacity)
		{
			if (_added == null)
				_added = new List<(int, InstanceMatrix)>(capacity);

			_added.Add((CellLayout.GetCellIndex(instance.PositionX, instance.PositionZ), instance));
		}

		/// <summary>
		/// Makes each cell's buffer from the instances added since the last Build.
		/// </summary>
		public virtual void Build()
		{
			var perCell = new List<InstanceMatrix>[Cells.Length];
			if (_added != null)
				foreach (var (cell, instance) in _added)
					(perCell[cell] ??= new List<InstanceMatrix>()).Add(instance);

			for (int i = 0; i < Cells.Length; i++)
			{
				Buffers[i]?.Dispose();
				Buffers[i] = null;
				Cells[i].InstanceCount = 0;

				if (perCell[i] == null)
					continue;

				Buffers[i] = new InstanceBuffer(perCell[i].Count, InstanceBufferType.DrawProcedural, InstanceBufferSpace.Local);
				Buffers[i].SetData(perCell[i].ToArray(), perCell[i].Count);
				Buffers[i].Origin = Origin;
				Cells[i].InstanceCount = (uint)perCell[i].Count;
			}

			_added = null;
		}

		public virtual void Dispose()
		{
			for (int i = 0; i < Buffers.Length; i++)
			{
				Buffers[i]?.Dispose();
				Buffers[i] = null;
			}
		}

		/// <summary>
		/// Marks the cells within range of the camera and inside its view, and adds the buffers of
		/// those that hold instances. Cells are tested in the camera's (shifted) space; the
		/// reference point handed to the cells is in unshifted world space.
		/// </summary>
		public virtual void GetBuffersForCellsInRange(Camera camera, int frameId, double range, CullingSettings cullingSettings, List<InstanceBuffer> buffers)
		{
			var floatingOrigin = RendererPool.FloatingOrigin;
			var cameraPosition = camera.transform.position;
			var referencePoint = cameraPosition + floatingOrigin;
			var offset = Origin - floatingOrigin;

			for (int i = 0; i < Cells.Length; i++)
			{
				var bounds = CellLayout.GetCullingBounds(i);
				bounds.center += offset;

				if (bounds.SqrDistance(cameraPosition) <= range * range && GeometryUtility.TestPlanesAABB(cullingSettings.FrustumPlanes, bounds))
				{
					Cells[i].InRange = true;
					OnCellInRange(ref Cells[i], i, referencePoint);

					if (Buffers[i] != null && Cells[i].InstanceCount > 0)
						buffers.Add(Buffers[i]);
				}
				else
				{
					Cells[i].InRange = false;
					OnCellOutOfRange(ref Cells[i], i, referencePoint);
				}
			}
		}

		protected virtual void OnCellInRange(ref Cell cell, int i, in Vector3 referencePoint)
		{
		}

		protected virtual void OnCellOutOfRange(ref Cell cell, int i, in Vector3 referencePoint)
		{
		}
		#endregion Methods
	}
}
