namespace BrisaFen.Memory
{
	/// <summary>
	/// The memory shared by the renderers. No caller asks it for memory yet; touching it makes sure
	/// it exists before the renderers start.
	/// </summary>
	public class MemoryPool
	{
		public static MemoryPool Shared { get; } = new MemoryPool();

		public void Touch()
		{
		}
	}
}
