using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace Shadow.RayRisk
{
    // Force Storm: a long channel that lifts and batters everything within
    // the storm's range.
    public sealed class ForceStorm : ForceChannel
    {
        internal override ForcePose Pose => ForcePose.Storm;
        protected override float Duration => 5f;
        /// <summary>
        /// Twenty pulses over the 5-second channel average one every 0.25 s.
        /// </summary>
        protected override int PulseCount => 20;
        protected override float Damage => 1.25f;
        protected override float LiftSpeed => 8f;
        protected override float ForceRange => Plugin.StormRange.Value;
    }
}
