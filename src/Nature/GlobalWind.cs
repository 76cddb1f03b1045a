using UnityEngine;

namespace BrisaFen.Nature
{
	/// <summary>
	/// The scene's wind. The enabled component is Instance.
	/// </summary>
	[ExecuteAlways]
	public class GlobalWind : MonoBehaviour
	{
		private static readonly int _floatingOrigin = Shader.PropertyToID("_WindFloatingOrigin");

		/// <summary>
		/// The enabled wind; null when none is.
		/// </summary>
		public static GlobalWind Instance { get; private set; }

		/// <summary>
		/// Publishes the floating origin offset (x and z) to the wind shaders.
		/// </summary>
		public void SetFloatingOrigin(double x, double z)
		{
			Shader.SetGlobalVector(_floatingOrigin, new Vector4((float)x, 0f, (float)z, 0f));
		}

		private void OnEnable()
		{
			Instance = this;
		}

		private void OnDisable()
		{
			if (Instance == this)
				Instance = null;
		}
	}
}
