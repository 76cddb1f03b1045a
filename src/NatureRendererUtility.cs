/*
 * Static checks decide whether the current platform, a material or a whole object can use the
 * renderer's procedural instancing, and whether threaded APIs are available. Other helpers choose
 * a GameObject to stand in for detail prototypes that Unity's own detail system rejects. The
 * editor's active build target is read by reflection, and the value is cached and reused on later
 * calls.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    public static class NatureRendererUtility
    {
        /// <summary>
        ///     Determines whether the system supports api's that use threads.
        /// </summary>
        public static bool SystemSupportsThreads()
        {
            // In the editor the active build target is checked as well. If reflection cannot find
            // it, the lookup returns -1 and this check passes.
            if (Application.isEditor)
            {
                // BuildTarget.WebGL
                if (GetActiveEditorBuildTarget() == 20)
                    return false;
            }

            if (Application.platform == RuntimePlatform.WebGLPlayer)
                return false;

            return true;
        }

        /// <summary>
        ///     Determines whether the system supports api's that use compute buffers and procedural instancing.
        /// </summary>
        public static bool SystemSupportsProceduralInstancing()
        {
            // Each hardware requirement fails fast. A device needs compute shaders, GPU
            // instancing, and at least one compute buffer in both the compute and vertex stages.
            if (!SystemInfo.supportsComputeShaders)
                return false;

            if (!SystemInfo.supportsInstancing)
                return false;

            if (SystemInfo.maxComputeBufferInputsCompute <= 0)
                return false;

            if (SystemInfo.maxComputeBufferInputsVertex < 1)
                return false;

            if (Application.isEditor)
            {
                // BuildTarget.WebGL
                if (GetActiveEditorBuildTarget() == 20)
                    return false;
            }

            return true;
        }

        public static bool SupportsProceduralInstancing(GameObject gameObject)
        {
            // The default overload skips inactive children. Null materials and materials without a
            // shader are ignored. One unsupported material fails the whole object, and an object
            // with no MeshRenderers returns true.
            MeshRenderer[] renderers = gameObject.GetComponentsInChildren<MeshRenderer>();
            foreach (MeshRenderer renderer in renderers)
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && material.shader != null)
                        if (!SupportsProceduralInstancing(material))
                            return false;

            return true;
        }

        public static bool SupportsProceduralInstancing(Material material)
        {
            if (material == null)
                throw new ArgumentNullException(nameof(material));

            if (material.shader == null)
                throw new ArgumentNullException("material.shader");

            // The checks run in order: any non-empty tag value counts as support, including a
            // shader's fallbacks; then _NatureRendererInstancing, then NatureRendererInstancing,
            // where a value above 0 counts. For example, 0.5 gives true and 0 gives false, and a
            // material with none of the three gives false.
            if (!string.IsNullOrEmpty(material.GetTag("NatureRendererInstancing", searchFallbacks: true)))
                return true;

            if (material.HasProperty("_NatureRendererInstancing"))
                return material.GetFloat("_NatureRendererInstancing") > 0;

            if (material.HasProperty("NatureRendererInstancing"))
                return material.GetFloat("NatureRendererInstancing") > 0;

            return false;
        }

        public static bool IsSupportedByUnity(DetailPrototype prototype)
        {
            // A prototype is rejected only when it uses a mesh prototype whose root object has an
            // LODGroup. Texture prototypes and a null prototype object pass.
            if (prototype.usePrototypeMesh && prototype.prototype != null)
                if (prototype.prototype.GetComponent<LODGroup>() != null)
                    return false;

            return true;
        }

        /// <summary>
        /// A supported prototype is returned as its own prototype object, which may be null.
        /// </summary>
        public static GameObject GetSupportedPlaceholder(DetailPrototype prototype)
        {
            if (IsSupportedByUnity(prototype))
                return prototype.prototype;

            return GetSupportedPlaceholder(prototype.prototype);
        }

        public static GameObject GetSupportedPlaceholder(GameObject prototype)
        {
            if (prototype == null)
                return prototype;

            LODGroup lodGroup = prototype.GetComponent<LODGroup>();
            if (lodGroup == null)
                return prototype;

            LOD[] lods = lodGroup.GetLODs();

            // With more than two LOD levels, the first non-null renderer in LOD1 is preferred. For
            // example, LOD0/LOD1/LOD2 gives LOD1's object. With one or two levels, or an empty
            // LOD1, the loop below returns the first non-null renderer starting from LOD0, or null
            // if there is none.
            if (lods.Length > 2)
            {
                foreach (Renderer renderer in lods[1].renderers)
                    if (renderer != null)
                        return renderer.gameObject;
            }

            foreach (LOD lod in lods)
            {
                foreach (Renderer renderer in lod.renderers)
                    if (renderer != null)
                        return renderer.gameObject;
            }

            return null;
        }

        public static GameObject GetPrototypeToRender(DetailPrototype prototype)
        {
            if (prototype.prototype == null)
                return null;

            // This returns the root of the prototype's transform hierarchy, so a child object
            // resolves to its topmost parent.
            return prototype.prototype.transform.root.gameObject;
        }

        #region Editor reflection wrappers

        // We don't want to add a dependency on the Unity editor assemblies at runtime.
        // In case the internal Unity APIs change then this is the worst that can happen (editor assertion?), rather than breaking the game entirely.

        static PropertyInfo _activeBuildTargetProperty;
        static int? _activeBuildTargetPropertyValue;

        /// <summary>
        /// All loaded assemblies are scanned, and the first match is returned. Any exception during
        /// the scan gives null.
        /// </summary>
        static Type FindType(string fullname)
        {
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = a.GetType(fullname, throwOnError: false);
                    if (t != null)
                        return t;
                }
            }
            catch
            {
                return null;
            }

            return null;
        }

        static int GetActiveEditorBuildTarget()
        {
            // The property lookup is retried on every call for as long as it stays null.
            if (_activeBuildTargetProperty == null)
                _activeBuildTargetProperty = FindType("UnityEditor.EditorUserBuildSettings")?.GetProperty("activeBuildTarget", BindingFlags.Public | BindingFlags.Static);
            if (_activeBuildTargetProperty != null)
            {
                // The value is read once and then reused, so a later change of build target in the
                // same domain is not picked up.
                if (_activeBuildTargetPropertyValue == null)
                    _activeBuildTargetPropertyValue = (int)_activeBuildTargetProperty.GetValue(null);
            }

            return _activeBuildTargetPropertyValue ?? -1;
        }

        #endregion
    }
}
