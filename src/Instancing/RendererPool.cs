using System.Collections.Generic;
using UnityEngine;

namespace BrisaFen.Rendering.Instancing
{
	/// <summary>
	/// Holds every object that is drawn with instancing: its prototype, renderer, settings,
	/// streamers and the owners that use it.
	/// </summary>
	public static class RendererPool
	{
		#region Subtypes
		internal class PoolObject
		{
			public ObjectId Id;
			public GameObject GameObject;
			public IInstanceRenderSettings Settings;
			public InstancePrototype Prototype;
			public InstanceRenderer Renderer;
			public int ContentHash;
			public readonly HashSet<int> Owners = new HashSet<int>();
			public readonly List<InstanceStreamer> Streamers = new List<InstanceStreamer>();
		}
		#endregion Subtypes


		#region Static Fields
		private static readonly List<PoolObject> _objects = new List<PoolObject>();
		private static int _nextId = 1;
		#endregion Static Fields


		#region Properties
		/// <summary>
		/// The offset between the unshifted world and the shifted one that cameras render in.
		/// </summary>
		public static Vector3 FloatingOrigin { get; private set; }

		internal static IReadOnlyList<PoolObject> Objects => _objects;
		#endregion Properties


		#region Methods
		/// <summary>
		/// Returns the object's id. An object already held keeps its id, gains the owner and takes
		/// the new settings; a new one gets its prototype and renderer.
		/// </summary>
		public static ObjectId RegisterObject(GameObject gameObject, IInstanceRenderSettings settings, int owner)
		{
			var poolObject = _objects.Find(o => o.GameObject == gameObject);
			if (poolObject == null)
			{
				poolObject = new PoolObject
				{
					Id = new ObjectId(_nextId++),
					GameObject = gameObject,
					ContentHash = InstancePrototype.CalculateContentHash(gameObject)
				};
				poolObject.Prototype = new InstancePrototype(gameObject);
				poolObject.Renderer = new InstanceRenderer(poolObject.Prototype);
				_objects.Add(poolObject);
			}

			poolObject.Owners.Add(owner);
			poolObject.Settings = settings;
			return poolObject.Id;
		}

		public static InstancePrototype GetPrototype(ObjectId id) => Find(id)?.Prototype;

		/// <summary>
		/// The object behind the id; null once the object is gone.
		/// </summary>
		public static GameObject GetObject(ObjectId id)
		{
			var gameObject = Find(id)?.GameObject;
			return gameObject != null ? gameObject : null;
		}

		public static void RegisterStreamer(ObjectId id, InstanceStreamer streamer)
		{
			var poolObject = Find(id);
			if (poolObject != null && !poolObject.Streamers.Contains(streamer))
				poolObject.Streamers.Add(streamer);
		}

		public static void RemoveStreamer(ObjectId id, InstanceStreamer streamer)
		{
			Find(id)?.Streamers.Remove(streamer);
		}

		/// <summary>
		/// Drops the owner. An object with no owner left is disposed at once when immediate, else
		/// at the next DisposeUnused.
		/// </summary>
		public static void RemoveObject(ObjectId id, int owner, bool immediate)
		{
			var poolObject = Find(id);
			if (poolObject == null)
				return;

			poolObject.Owners.Remove(owner);
			if (immediate && poolObject.Owners.Count == 0)
				_objects.Remove(poolObject);
		}

		public static void SetObjectSettings(GameObject gameObject, IInstanceRenderSettings settings)
		{
			var poolObject = _objects.Find(o => o.GameObject == gameObject);
			if (poolObject != null)
				poolObject.Settings = settings;
		}

		public static void SetFloatingOrigin(ref Vector3 offset)
		{
			FloatingOrigin = offset;
		}

		internal static PoolObject Find(ObjectId id) => id.IsValid ? _objects.Find(o => o.Id == id) : null;

		internal static void DisposeUnused()
		{
			_objects.RemoveAll(o => o.Owners.Count == 0);
		}
		#endregion Methods
	}
}
