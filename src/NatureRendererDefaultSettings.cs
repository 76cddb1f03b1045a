/*
 * Holds scene-wide fallback values for detail and tree render distance, shadow distance and
 * density falloff. It also declares the public constants that the other settings components use as
 * their starting values. Each enabled component adds itself to a shared static list, and Instance
 * returns the most recently enabled one still in that list, or null when the list is empty.
 * ExecuteAlways makes OnEnable and OnDisable run in edit mode as well. The properties store values
 * as given; the Min and Range attributes only limit what can be entered in the Inspector.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    [HelpURL("https://docs.example/nature-renderer/docs/2021/default-settings?utm_source=unity-editor&utm_medium=referral&utm_campaign=nature-renderer-2021-doc-url")]
    [ExecuteAlways]
    public class NatureRendererDefaultSettings : MonoBehaviour
    {
        #region Default Settings Values

        public const int DefaultStreamingBudget = 1024;

        public const float DefaultTreeCellSize = 256;

        public const bool DefaultForceLoadNearbyCells = true;

        /// <summary>
        /// Both components are zero, unlike the detail default below; NatureRendererObjectSettings
        /// also uses this as its tree falloff when it has no DefaultSettings to fall back on.
        /// </summary>
        public static readonly Vector2 DefaultTreeDensityInDistanceFalloff = Vector2.zero;

        /// <summary>
        /// NatureRendererObjectSettings uses this as the starting value of its own falloff
        /// override.
        /// </summary>
        public static readonly Vector2 DefaultDetailDensityInDistanceFalloff = new Vector2(0.08f, 0.0075f);

        public const bool DefaultRenderShadows = true;

        public const bool DefaultRender = true;

        public const bool DefaultSupported = true;

        public const float DefaultLodBias = 1;

        public const bool DefaultPerObjectMotionVectors = true;

        /// <summary>
        /// The zero tree distances are the starting values of the object-level distance fields,
        /// while the object-level built-in fallback uses -1 for both instead.
        /// </summary>
        public const float DefaultTreeShadowDistance = 0;

        public const float DefaultTreeRenderDistance = 0;

        public const float DefaultTreeDensityInDistance = 1;

        /// <summary>
        /// Also the starting value of the object-level density override, whose Inspector range is
        /// 0.01 to 1 rather than 0 to 1.
        /// </summary>
        public const float DefaultDetailDensityInDistance = 0.125f;

        public const float DefaultDetailRenderDistance = 150;

        public const float DefaultDetailShadowDistance = 50;

        #endregion

        /// <summary>
        /// Declared here but backs DetailShadowDistance further down; the field/property pairs in
        /// this class are interleaved out of name order.
        /// </summary>
        [Min(1)]
        [SerializeField]
        float _detailShadowDistance = DefaultDetailShadowDistance;

        /// <summary>
        /// The setter does not clamp, so code can store values below the Inspector's Min(1).
        /// </summary>
        public float DetailRenderDistance
        {
            get
            {
                return _detailRenderDistance;
            }
            set
            {
                _detailRenderDistance = value;
            }
        }

        [Min(1)]
        [SerializeField]
        float _detailRenderDistance = DefaultDetailRenderDistance;

        public float DetailShadowDistance
        {
            get
            {
                return _detailShadowDistance;
            }
            set
            {
                _detailShadowDistance = value;
            }
        }

        [Range(0, 1)]
        [SerializeField]
        float _detailDensityInDistance = DefaultDetailDensityInDistance;

        public float DetailDensityInDistance
        {
            get
            {
                return _detailDensityInDistance;
            }
            set
            {
                _detailDensityInDistance = value;
            }
        }

        [SerializeField]
        Vector2 _detailDensityInDistanceFalloff = DefaultDetailDensityInDistanceFalloff;

        /// <summary>
        ///     X: Near distance.
        ///     Y: Falloff within near distance.
        /// </summary>
        public Vector2 DetailDensityInDistanceFalloff
        {
            get
            {
                return _detailDensityInDistanceFalloff;
            }
            set
            {
                _detailDensityInDistanceFalloff = value;
            }
        }

        /// <summary>
        /// Backs TreeShadowDistance below, while the next property wraps _treeRenderDistance.
        /// </summary>
        [Min(0)]
        [SerializeField]
        float _treeShadowDistance = DefaultTreeShadowDistance;

        public float TreeRenderDistance
        {
            get
            {
                return _treeRenderDistance;
            }
            set
            {
                _treeRenderDistance = value;
            }
        }

        [Min(0)]
        [SerializeField]
        float _treeRenderDistance = DefaultTreeRenderDistance;

        public float TreeShadowDistance
        {
            get
            {
                return _treeShadowDistance;
            }
            set
            {
                _treeShadowDistance = value;
            }
        }

        [Range(0, 1)]
        [SerializeField]
        float _treeDensityInDistance = DefaultTreeDensityInDistance;

        public float TreeDensityInDistance
        {
            get
            {
                return _treeDensityInDistance;
            }
            set
            {
                _treeDensityInDistance = value;
            }
        }

        [SerializeField]
        Vector2 _treeDensityInDistanceFalloff = DefaultTreeDensityInDistanceFalloff;

        /// <summary>
        ///     X: Near distance.
        ///     Y: Falloff within near distance.
        /// </summary>
        public Vector2 TreeDensityInDistanceFalloff
        {
            get
            {
                return _treeDensityInDistanceFalloff;
            }
            set
            {
                _treeDensityInDistanceFalloff = value;
            }
        }

        /// <summary>
        /// Shared by every instance and ordered by enable time, so the last element is the one
        /// enabled most recently.
        /// </summary>
        static List<NatureRendererDefaultSettings> _instances = new List<NatureRendererDefaultSettings>();

        public static NatureRendererDefaultSettings Instance
        {
            get
            {
                // For example, if A and then B are enabled, this returns B; after B is disabled it
                // returns A; with none enabled it returns null.
                return _instances.LastOrDefault();
            }
        }

        void OnEnable()
        {
            // The Contains check keeps a component from being listed twice if OnEnable runs again
            // without an OnDisable in between.
            if (!_instances.Contains(this))
                _instances.Add(this);
        }

        void OnDisable()
        {
            // Removing a component that is not in the list does nothing.
            _instances.Remove(this);
        }
    }
}
