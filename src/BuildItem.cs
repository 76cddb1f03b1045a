using UnityEngine;

namespace BrisaFen.Rendering.Nature {
    /// <summary>
    /// Bundles the data for building a single cell and can be combined with another to adjust the flags.
    /// </summary>
    public struct BuildItem {
        /// <summary>
        /// Indicates that the heightmap was changed.
        /// </summary>
        public bool HeightmapChanged => (Flags & TerrainChangedFlags.Heightmap) != 0;
        /// <summary>
        /// Any combined item keeps this flag once either side had it, because Combine ORs the flags
        /// together.
        /// </summary>
        public bool FlushEverything => (Flags & TerrainChangedFlags.FlushEverythingImmediately) != 0;
        public Grid Owner;
        public TerrainData TerrainData;
        public Cell Cell;
        public Bounds CellLocalBounds;
        public bool[] DirtyLayers;
        public TerrainChangedFlags Flags;
        public BuildItem(Grid owner, TerrainData terrainData, Cell cell, bool[] dirtyLayers, TerrainChangedFlags flags) {
            Owner = owner;
            TerrainData = terrainData;
            Cell = cell;
            CellLocalBounds = cell.LocalBounds;
            DirtyLayers = dirtyLayers;
            Flags = flags;
        }

        /// <summary>
        /// Combines <paramref name="other"/> into <c>this</c> and returns a new <see cref="BuildItem"/> of the combination.
        /// </summary>
        public BuildItem Combine(BuildItem other) {
            // The dirty layers must be updated when a new build item is combined or else it can cause problems where painting states are out of sync
            if (other.DirtyLayers == null) {
                // A null list on the incoming item wins, so the combined item carries no per-layer
                // dirty set at all.
                DirtyLayers = null;
            } else if (DirtyLayers != null) {
                // Since this can be called often, and Linq is currently very slow it must be done manually
                for (int i = 0; i < other.DirtyLayers.Length; i++) {
                    // Only sets entries and never clears them, so a layer dirty on either side
                    // stays dirty; assumes this array is at least as long as other's.
                    if (other.DirtyLayers[i]) DirtyLayers[i] = true;
                }
            }
            // Flags only accumulate; no combination ever removes a flag.
            Flags |= other.Flags;
            // Returns a copy of this after the update, since BuildItem is a struct and the
            // caller's stored value is not changed through a copy.
            return this;
        }
    }
}
