// Stand-in for small Unity engine components (engine not available here): Light, Animator (a
// tiny state store whose one clip is a still idle pose) and Joint (its anchor settings).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
    }

    public class Animator : Behaviour
    {
        readonly List<string> layers = new List<string> { "Base Layer" };
        // The state last asked for on each layer, for anyone who wants to look.
        internal readonly Dictionary<int, string> states = new Dictionary<int, string>();

        public int GetLayerIndex(string layerName)
        {
            int i = layers.IndexOf(layerName);
            if (i < 0) { layers.Add(layerName); i = layers.Count - 1; }
            return i;
        }

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => states[layer < 0 ? 0 : layer] = stateName;

        // The still idle: each frame, before LateUpdate, the skeleton's bones get back the rotations
        // they had when the animator first ran, as a playing clip rewrites them in Unity.
        [System.NonSerialized] internal Transform[] bones;
        [System.NonSerialized] internal Quaternion[] idle;
        void Update()
        {
            if (bones == null)
            {
                bones = GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.bones).Where(b => b).Distinct().ToArray();
                idle = bones.Select(b => b.localRotation).ToArray();
            }
            for (int i = 0; i < bones.Length; i++) if (bones[i]) bones[i].localRotation = idle[i];
        }
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 connectedAnchor { get; set; }
    }
}
