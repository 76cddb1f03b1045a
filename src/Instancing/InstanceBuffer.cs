using System;
using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	public enum InstanceBufferType
	{
		DrawProcedural
	}

	public enum InstanceBufferSpace
	{
		/// <summary>
		/// Instance positions are relative to the buffer's Origin.
		/// </summary>
		Local
	}

	/// <summary>
	/// Holds the instances of one cell for drawing.
	/// </summary>
	public class InstanceBuffer
	{
		private InstanceMatrix[] _data;

		public InstanceBuffer(int capacity, InstanceBufferType type, InstanceBufferSpace space)
		{
			_data = new InstanceMatrix[capacity];
			Type = type;
			Space = space;
		}

		public InstanceBufferType Type { get; }
		public InstanceBufferSpace Space { get; }
		public Vector3 Origin { get; set; }
		public int Count { get; private set; }
		public InstanceMatrix[] Data => _data;

		/// <summary>
		/// Copies the first count instances.
		/// </summary>
		public void SetData(InstanceMatrix[] instances, int count)
		{
			if (count > _data.Length)
				throw new ArgumentOutOfRangeException(nameof(count));

			Array.Copy(instances, _data, count);
			Count = count;
		}

		/// <summary>
		/// Releases the instances; calling it again does nothing.
		/// </summary>
		public void Dispose()
		{
			_data = Array.Empty<InstanceMatrix>();
			Count = 0;
		}
	}
}
