/*
 * Stores the streaming budget and the force-load-nearby-cells flag, both starting from the
 * NatureRendererDefaultSettings constants. The static Instance exposes the component enabled most
 * recently.
 */
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    [HelpURL("https://docs.example/nature-renderer/docs/2021/global-settings?utm_source=unity-editor&utm_medium=referral&utm_campaign=nature-renderer-2021-doc-url")]
    [ExecuteAlways]
    public class NatureRendererGlobalSettings : MonoBehaviour
    {
        [Min(1)]
        [SerializeField]
        int _streamingBudget = NatureRendererDefaultSettings.DefaultStreamingBudget;

        [SerializeField]
        bool _forceLoadNearbyCells = NatureRendererDefaultSettings.DefaultForceLoadNearbyCells;

        /// <summary>
        /// Nothing in this class clears Instance, so it can keep pointing at a component that has
        /// since been disabled. When several components exist, the last one enabled wins.
        /// </summary>
        public static NatureRendererGlobalSettings Instance { get; private set; }

        public int StreamingBudget
        {
            get
            {
                return _streamingBudget;
            }
            set
            {
                _streamingBudget = value;
            }
        }

        public bool ForceLoadNearbyCells
        {
            get
            {
                return _forceLoadNearbyCells;
            }
            set
            {
                _forceLoadNearbyCells = value;
            }
        }

        void OnEnable()
        {
            Instance = this;
        }
    }
}
