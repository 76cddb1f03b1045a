// Stand-in for the Unity engine (a host these machines lack): cameras, meshes, materials and a
// device that records each instanced draw instead of drawing it.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off, On, TwoSided, ShadowsOnly
    }
}

namespace UnityEngine
{
    public enum CameraType
    {
        Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16
    }

    public enum MotionVectorGenerationMode
    {
        Camera, Object, ForceNoMotion
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>
        /// Raised before each camera renders.
        /// </summary>
        public static CameraCallback onPreCull;

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraType cameraType { get; set; } = CameraType.Game;

        public void Render() => onPreCull?.Invoke(this);
    }

    public class ReflectionProbe : Behaviour
    {
        /// <summary>
        /// Renders the probe through a reflection camera at its position.
        /// </summary>
        public int RenderProbe()
        {
            var cameraObject = new GameObject(name + " Camera");
            cameraObject.transform.position = transform.position;
            var camera = cameraObject.AddComponent<Camera>();
            camera.cameraType = CameraType.Reflection;
            camera.fieldOfView = 90f;
            camera.aspect = 1f;
            foreach (var direction in new[] { 0f, 90f, 180f, 270f })
            {
                cameraObject.transform.rotation = Quaternion.Euler(0, direction, 0);
                camera.Render();
            }
            DestroyImmediate(cameraObject);
            return 0;
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
        public int subMeshCount { get; set; } = 1;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer
    {
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];

        public float size { get; set; } = 1f;

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> _globalVectors = new Dictionary<int, Vector4>();

        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out var id))
                _ids[name] = id = _ids.Count + 1;
            return id;
        }

        public static void SetGlobalVector(int nameID, Vector4 value) => _globalVectors[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static Vector4 GetGlobalVector(string name) => _globalVectors.TryGetValue(PropertyToID(name), out var v) ? v : default;
    }

    /// <summary>
    /// A material has the properties that were set on it.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var v) ? v : "";

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => _properties.ContainsKey(nameID);

        public void SetFloat(string name, float value) => _properties[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _properties.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        public void SetVector(string name, Vector4 value) => _properties[Shader.PropertyToID(name)] = value;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID) => _properties.TryGetValue(nameID, out var v) && v is Vector4 f ? f : default;

        public void SetTexture(string name, Texture value) => _properties[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => _properties.TryGetValue(Shader.PropertyToID(name), out var v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Vector4> _vectors = new Dictionary<int, Vector4>();

        public void SetVector(int nameID, Vector4 value) => _vectors[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => _vectors.TryGetValue(nameID, out var v) ? v : default;
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
    }

    public class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps { get; set; } = new LightmapData[0];
    }

    public struct RenderParams
    {
        public Material material;
        public MaterialPropertyBlock matProps;
        public Camera camera;
        public Bounds worldBounds;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
        public MotionVectorGenerationMode motionVectorMode;

        public RenderParams(Material mat)
        {
            material = mat;
            matProps = null;
            camera = null;
            worldBounds = new Bounds();
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            motionVectorMode = MotionVectorGenerationMode.Camera;
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// One instanced draw as the device received it.
        /// </summary>
        public struct Draw
        {
            public Camera Camera;
            public Mesh Mesh;
            public int SubmeshIndex;
            public Material Material;
            public int InstanceCount;
            public ShadowCastingMode ShadowCastingMode;
            public MotionVectorGenerationMode MotionVectorMode;
            public Bounds WorldBounds;
            public MaterialPropertyBlock Properties;
        }

        /// <summary>
        /// Every draw made since the host last cleared it.
        /// </summary>
        public static readonly List<Draw> RecordedDraws = new List<Draw>();

        public static void RenderMeshPrimitives(in RenderParams rparams, Mesh mesh, int submeshIndex, int instanceCount, int startInstance = 0)
        {
            RecordedDraws.Add(new Draw
            {
                Camera = rparams.camera,
                Mesh = mesh,
                SubmeshIndex = submeshIndex,
                Material = rparams.material,
                InstanceCount = instanceCount,
                ShadowCastingMode = rparams.shadowCastingMode,
                MotionVectorMode = rparams.motionVectorMode,
                WorldBounds = rparams.worldBounds,
                Properties = rparams.matProps
            });
        }
    }
}
