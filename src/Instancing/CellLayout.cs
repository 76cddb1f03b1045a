using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Splits the terrain's area into cells, row-major (z * CountX + x). Cell rectangles are local
	/// to the terrain; each cell keeps its own height range.
	/// </summary>
	public class CellLayout
	{
		private readonly Bounds _worldBounds;
		private readonly float[] _minY;
		private readonly float[] _maxY;
		private float _horizontalExtends;
		private float _verticalExtends;

		public CellLayout(float cellSizeX, float cellSizeZ, Bounds worldBounds)
		{
			CellSizeX = cellSizeX;
			CellSizeZ = cellSizeZ;
			_worldBounds = worldBounds;
			CountX = Mathf.Max(1, Mathf.CeilToInt(worldBounds.size.x / cellSizeX));
			CountZ = Mathf.Max(1, Mathf.CeilToInt(worldBounds.size.z / cellSizeZ));
			_minY = new float[CellCount];
			_maxY = new float[CellCount];
			OverwriteCellHeightBounds();
		}

		public float CellSizeX { get; }
		public float CellSizeZ { get; }
		public int CountX { get; }
		public int CountZ { get; }
		public int CellCount => CountX * CountZ;

		public void SetCellHeightBounds(int index, float minY, float maxY)
		{
			_minY[index] = minY;
			_maxY[index] = maxY;
		}

		/// <summary>
		/// Puts every cell's height range back to the terrain's, from 0 to its height: local to the
		/// terrain, as the cells' x and z are.
		/// </summary>
		public void OverwriteCellHeightBounds()
		{
			for (int i = 0; i < CellCount; i++)
				SetCellHeightBounds(i, 0f, _worldBounds.size.y);
		}

		/// <summary>
		/// Widens each cell's culling bounds by horizontal on each side and raises its top by
		/// vertical, so instances near the edge of a cell are not culled.
		/// </summary>
		public void SetCullingExtends(float horizontal, float vertical)
		{
			_horizontalExtends = horizontal;
			_verticalExtends = vertical;
		}

		/// <summary>
		/// The cell that holds a local position; positions outside fall in the nearest edge cell.
		/// </summary>
		public int GetCellIndex(float x, float z)
		{
			int cellX = Mathf.Clamp(Mathf.FloorToInt(x / CellSizeX), 0, CountX - 1);
			int cellZ = Mathf.Clamp(Mathf.FloorToInt(z / CellSizeZ), 0, CountZ - 1);
			return cellZ * CountX + cellX;
		}

		public Bounds GetCullingBounds(int index)
		{
			int cellX = index % CountX;
			int cellZ = index / CountX;
			var bounds = new Bounds();
			bounds.SetMinMax(
				new Vector3(cellX * CellSizeX - _horizontalExtends, _minY[index], cellZ * CellSizeZ - _horizontalExtends),
				new Vector3((cellX + 1) * CellSizeX + _horizontalExtends, _maxY[index] + _verticalExtends, (cellZ + 1) * CellSizeZ + _horizontalExtends));
			return bounds;
		}
	}
}
