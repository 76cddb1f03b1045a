namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Entry points for the owners of pool objects.
	/// </summary>
	public static class Instancing
	{
		/// <summary>
		/// Disposes the pool objects that no owner uses any more.
		/// </summary>
		public static void DisposeUnusedRenderers()
		{
			RendererPool.DisposeUnused();
		}

		/// <summary>
		/// Drops owner from the object; it is disposed at the next DisposeUnusedRenderers when no
		/// owner is left.
		/// </summary>
		public static void Destroy(ObjectId id, object owner)
		{
			RendererPool.RemoveObject(id, owner.GetHashCode(), false);
		}

		/// <summary>
		/// Whether the object's meshes, materials or LOD levels changed since it was registered or
		/// last updated. With update, the new hash is stored.
		/// </summary>
		public static bool ContentHashChanged(ObjectId id, bool update)
		{
			var poolObject = RendererPool.Find(id);
			if (poolObject == null || poolObject.GameObject == null)
				return false;

			int hash = InstancePrototype.CalculateContentHash(poolObject.GameObject);
			bool changed = hash != poolObject.ContentHash;
			if (update)
				poolObject.ContentHash = hash;
			return changed;
		}

		/// <summary>
		/// Gives the object a new prototype and renderer from its current content.
		/// </summary>
		public static void RebuildRenderersForObject(ObjectId id)
		{
			var poolObject = RendererPool.Find(id);
			if (poolObject == null || poolObject.GameObject == null)
				return;

			poolObject.Prototype = new InstancePrototype(poolObject.GameObject);
			poolObject.Renderer = new InstanceRenderer(poolObject.Prototype);
		}
	}
}
