/*
 * Extension methods that change a TerrainData's detail resolution or delete detail and tree layers
 * while keeping the remaining layer data in step with the prototype arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    public static class TerrainUtility
    {
        public static void SetDetailResolutionPerPatch(this TerrainData terrainData, int resolutionPerPatch)
        {
            if (terrainData == null)
                throw new ArgumentNullException(nameof(terrainData));

            int oldResolution = terrainData.detailResolution;
            // Nothing happens unless the per-patch value is below the current detail resolution.
            if (oldResolution <= resolutionPerPatch)
                return;

            List<int[,]> layers = new List<int[,]>();
            var prototypes = terrainData.detailPrototypes;
            for (int i = 0; i < prototypes.Length; i++)
            {
                // Each detail layer is copied out before the resolution call and written back
                // afterwards at the same resolution.
                layers.Add(terrainData.GetDetailLayer(0, 0, oldResolution, oldResolution, i));
            }

            terrainData.SetDetailResolution(oldResolution, resolutionPerPatch);
            for (int i = 0; i < layers.Count; i++)
                terrainData.SetDetailLayer(0, 0, i, layers[i]);
        }

        public static void DeleteDetailLayer(this TerrainData terrainData, int layer)
        {
            var prototypes = terrainData.detailPrototypes;
            if (layer < 0 || layer >= prototypes.Length)
                throw new ArgumentOutOfRangeException(nameof(layer));

            int numLayers = prototypes.Length;
            int resolution = terrainData.detailResolution;
            // Later layers are shifted down by one. For example, deleting layer 1 of 4 copies
            // layer 2 into 1 and layer 3 into 2 before the last prototype slot is dropped.
            for (int i = layer; i < numLayers - 1; i++) {
                terrainData.SetDetailLayer(0, 0, i, terrainData.GetDetailLayer(0, 0, resolution, resolution, i + 1));
            }
            RemoveAt(ref prototypes, layer);
            terrainData.detailPrototypes = prototypes;
        }

        public static void DeleteTreeLayer(this TerrainData terrainData, int layer)
        {
            var prototypes = terrainData.treePrototypes;
            if (layer < 0 || layer >= prototypes.Length)
                throw new ArgumentOutOfRangeException(nameof(layer));

            var treeInstances = terrainData.treeInstances;
            int numTrees = treeInstances.Length;
            for (int i = 0; i < numTrees; i++)
            {
                // Higher indices move down by one, so an index of 3 becomes 2 when layer 1 is
                // deleted. Trees of the deleted layer are marked -1 and are then filtered out.
                if (treeInstances[i].prototypeIndex > layer)
                    treeInstances[i].prototypeIndex--;
                else if (treeInstances[i].prototypeIndex == layer)
                    treeInstances[i].prototypeIndex = -1;
            }

            treeInstances = treeInstances.Where(t => t.prototypeIndex > -1).ToArray();
            terrainData.treeInstances = treeInstances;

            RemoveAt(ref prototypes, layer);
            terrainData.treePrototypes = prototypes;
        }

        /// <summary>
        /// Builds a copy that is one element shorter. Elements after index move down by one, so
        /// removing index 1 from [a,b,c] gives [a,c].
        /// </summary>
        private static void RemoveAt<T>(ref T[] array, int index)
        {
            int n = array.Length;
            T[] newArray = new T[n - 1];
            for (int i = 0; i < newArray.Length; i++)
            {
                if (i < index)
                    newArray[i] = array[i];
                else
                    newArray[i] = array[i + 1];
            }
            array = newArray;
        }
    }
}
