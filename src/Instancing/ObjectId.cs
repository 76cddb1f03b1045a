namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Identifies an object held by the RendererPool. The default value is Invalid.
	/// </summary>
	public readonly struct ObjectId
	{
		public static readonly ObjectId Invalid = default;

		public readonly int Value;

		public ObjectId(int value)
		{
			Value = value;
		}

		public bool IsValid => Value > 0;

		public static bool operator ==(ObjectId a, ObjectId b) => a.Value == b.Value;
		public static bool operator !=(ObjectId a, ObjectId b) => a.Value != b.Value;
		public override bool Equals(object obj) => obj is ObjectId other && other.Value == Value;
		public override int GetHashCode() => Value;
	}
}
