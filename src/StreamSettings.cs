/*
 * Serializable streaming options: a master switch, stream-in and stream-out radii around cameras,
 * and build settings.
 */
using System;

using UnityEngine;

namespace BrisaFen.Rendering.Nature {
    [Serializable]
    public struct StreamSettings {
        public bool Stream;
        public Vector2 ReferencePosition;
        public float StreamInDistance;
        public float StreamOutDistance;
        public float ProcessorLimit;
        public bool PrioritizeView;
    }
}
