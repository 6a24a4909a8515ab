using UnityEngine;

namespace Shadow.RayRisk
{
    internal enum ForcePose { Pull, Push, PunchLeft, PunchRight, PunchBoth, Dash, Choke, Storm, Meditate, Lightning, Strike }

    // Rey's casting telegraphs. Each pose redirects humanoid bones in world space, composed around a yaw
    // taken from the body's facing plus the pitch of the aim direction.
    //
    // Every pose is a ramp up, optional hold, and a ramp down, so quitting early hands the arms back
    // without a snap. A channel and a cast may overlap, and a cast can be cut short by releasing it.
    internal sealed class ReyPoses
    {
        /// <summary>
        /// Channels use this both as their ramp-in time and as their fade after release, in
        /// seconds. 0.09 s into either ramp, that ramp alone gives SmoothStep(0.5) = 0.5.
        /// </summary>
        private const float ChannelRelease   = 0.18f;
        /// <summary>
        /// Seconds a released cast takes to fade to nothing. Apply drops the cast once this has
        /// passed.
        /// </summary>
        private const float CastRelease      = 0.08f;

        private struct Motion
        {
            public bool active;
            public ForcePose pose;
            public Vector3 aim;
            public float start;
            public float release;  // Time the early-out began; positive infinity while still held
            public float duration; // Full cast time
        }

        private Motion cast;
        private Motion channel;

        // Captured each Apply so Settle can ease hands and feet back toward their rest rotations.
        private static Quaternion[] rest;

        // Channels are held until released; everything else is a timed cast.
        private static bool IsChannel(ForcePose pose)
        {
            return pose == ForcePose.Choke || pose == ForcePose.Storm || pose == ForcePose.Meditate || pose == ForcePose.Lightning;
        }

        // Every pose keeps a 0.34 s beat except those whose motion needs its own timing.
        private static float DefaultDuration(ForcePose pose)
        {
            switch (pose)
            {
                case ForcePose.Pull: return 0.27f;
                case ForcePose.PunchRight:
                case ForcePose.PunchLeft: return 0.30f;
                case ForcePose.PunchBoth: return 0.42f;
                case ForcePose.Strike: return 0.6f;
                default: return 0.34f;
            }
        }

        // duration <= 0 keeps the pose's own timing; a dash passes a longer one so the burst can carry the whole charge time.
        public void Play(ForcePose pose, Vector3 aim, float time, float duration = 0f)
        {
            // Duration always ends up positive, which keeps the division by cast.duration in Apply
            // finite.
            Motion next = new Motion { active = true, pose = pose, aim = aim, start = time, release = float.PositiveInfinity, duration = duration > 0f ? duration : DefaultDuration(pose) };

            if (IsChannel(pose))
            {
                // A new channel replaces the old one outright, with no fade, and leaves any
                // running cast alone.
                channel = next;
                return;
            }

            // Re-casting the same gesture (or anything during a dash) while the old cast is still held
            // and unfinished keeps the old one running. Punches always start over, and a different
            // cast always takes over.
            if (pose != ForcePose.PunchRight && pose != ForcePose.PunchLeft && pose != ForcePose.PunchBoth
                && cast.active && float.IsPositiveInfinity(cast.release) && time - cast.start < cast.duration
                && (cast.pose == pose || cast.pose == ForcePose.Dash))
            {
                // A cast that has been released or has run past its duration is always replaced. A
                // dash's duration matters only here, because Apply caps its phase.
                return;
            }

            cast = next;
        }

        public void Release(ForcePose pose, float time)
        {
            // Only the first release of a held motion counts. Later calls, and poses that are not
            // playing, change nothing.
            if (channel.active && channel.pose == pose && float.IsPositiveInfinity(channel.release))
            {
                channel.release = time;
            }

            if (cast.active && cast.pose == pose && float.IsPositiveInfinity(cast.release))
            {
                cast.release = time;
            }
        }

        /// <summary>
        /// Drops both motions at once. Unlike Release, this gives no fade-out.
        /// </summary>
        public void Clear()
        {
            cast.active = false;
            channel.active = false;
        }

        /// <summary>
        /// Both motions turn bones from wherever they already are, so a cast lands on top of a
        /// channel applied earlier in the same call.
        /// </summary>
        public void Apply(Quaternion body, Transform[] bones, Quaternion[] restRotations, float time, float deltaTime)
        {
            // Set before any pose runs, so Settle reads this call's array. Because the field is
            // static, it holds whichever array the latest Apply passed.
            rest = restRotations;

            if (channel.active)
            {
                // Channel phase is in seconds, not a share of duration. It freezes at release, so
                // the pose holds its last shape while fading. While held, release is infinite and
                // the fade factor stays 1.
                float phase = Mathf.Max(0f, Mathf.Min(time, channel.release) - channel.start);
                float weight = Ramp(0f, ChannelRelease, phase) * (1f - Ramp(0f, ChannelRelease, time - channel.release));

                // The fade-out rides on channel.release rather than the clock, so letting go is always the same cost.
                if (weight > 0f)
                {
                    ApplyPose(channel, body, bones, phase, weight);
                }

                // A held channel stays active indefinitely and ends only 0.18 s after release.
                if (time >= channel.release + ChannelRelease)
                {
                    channel.active = false;
                }
            }

            if (!cast.active)
            {
                return;
            }

            // Casts use a 0..1 share of their duration. They ramp in over the first 16% and fade
            // over 62–100%. A 0.34 s Push is at 0.5 after 0.17 s and at half weight again at phase
            // 0.81, about 0.275 s.
            float castPhase = (time - cast.start) / cast.duration;
            if (cast.pose == ForcePose.Dash)
            {
                // A dash holds its windup at mid-phase, and ends once it has been held for two seconds.
                castPhase = time - cast.start > 2f ? 1f : Mathf.Min(castPhase, 0.5f);
            }
            // A dash held past two seconds gets phase 1 and stops here, so its only fade is the
            // one after release.
            if (castPhase >= 1f || time >= cast.release + CastRelease)
            {
                cast.active = false;
                return;
            }

            // Unlike a channel, a cast gets a proper rise and fall.
            float castWeight = Ramp(0f, 0.16f, castPhase) * (1f - Ramp(0.62f, 1f, castPhase));
            // Before release, time - release is negative infinity, so this factor stays 1.
            castWeight *= 1f - Ramp(0f, CastRelease, time - cast.release);

            // A dash ramps in over a fixed time rather than a share of its charge, and fades on release.
            if (cast.pose == ForcePose.Dash)
            {
                // This replaces the weight above, so a dash reaches full weight 0.1 s after it
                // starts, whatever its duration.
                castWeight = Ramp(0f, 0.1f, time - cast.start) * (1f - Ramp(0f, CastRelease, time - cast.release));
            }

            if (castWeight > 0f)
            {
                ApplyPose(cast, body, bones, castPhase, castWeight);
            }
        }

        /// <summary>
        /// Pose vectors are directions in the aim frame, with x right, y up and z forward. upper
        /// points from the upper limb toward the next joint; lower points from that joint toward
        /// the hand or foot. Their length does not matter. Adding pitch to y raises or lowers a
        /// reach with the aim. Channel phase is in seconds and cast phase is a 0..1 share, so each
        /// pose's Ramp bounds use that unit.
        /// </summary>
        private static void ApplyPose(Motion motion, Quaternion body, Transform[] bones, float phase, float weight)
        {
            Quaternion frame = AimFrame(body, motion.aim, out float pitch);

            switch (motion.pose)
            {
                case ForcePose.Pull:
                {
                    float reach = Ramp(0.26f, 0.63f, phase);
                    Arm(bones, true, frame, Vector3.Lerp(new Vector3(0.24f, -0.23f + pitch, 0.95f), new Vector3(0.5f, -0.65f, 0.35f), reach),
                                            Vector3.Lerp(new Vector3(-0.04f, 0.06f + pitch, 1f), new Vector3(-0.74f, 0.54f, 0.42f), reach), weight);
                    break;
                }
                case ForcePose.Push:
                {
                    float reach = Ramp(0.15f, 0.44f, phase);
                    TiltChest(bones, frame, 10f * reach, weight);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // side -1 is the left limb and +1 the right, and the x offsets mirror with
                        // it.
                        Arm(bones, side > 0, frame, Vector3.Lerp(new Vector3(side * 0.55f, -0.56f, 0.54f), new Vector3(side * 0.28f, -0.1f + pitch, 0.95f), reach),
                                                    Vector3.Lerp(new Vector3(-side * 0.63f, 0.66f, 0.5f), new Vector3(side * 0.04f, 0.13f + pitch, 0.99f), reach), weight);
                    }
                    break;
                }
                case ForcePose.PunchRight:
                case ForcePose.PunchLeft:
                {
                    float side = motion.pose == ForcePose.PunchRight ? 1f : -1f;
                    float throwIn = Ramp(0.05f, 0.3f, phase);

                    // The torso twists into the punch while the other arm guards.
                    TwistChest(bones, frame, -side * 18f * throwIn, weight);
                    Arm(bones, side > 0f, frame, Vector3.Lerp(new Vector3(side * 0.35f, -0.75f, -0.35f), new Vector3(side * 0.08f, -0.05f + pitch, 1f), throwIn),
                                                 Vector3.Lerp(new Vector3(-side * 0.1f, 0.15f, 1f), new Vector3(-side * 0.02f, pitch, 1f), throwIn), weight);
                    // The guarding arm is on the other side, at 85% of the weight.
                    Arm(bones, side < 0f, frame, new Vector3(-side * 0.45f, -0.8f, 0.3f), new Vector3(side * 0.35f, 0.75f, 0.55f), weight * 0.85f);
                    break;
                }
                case ForcePose.PunchBoth:
                {
                    // The fists hold where they landed.
                    float land = Ramp(0.08f, 0.34f, phase);
                    TiltChest(bones, frame, 14f * land, weight);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Arm(bones, side > 0, frame, Vector3.Lerp(new Vector3(side * 0.4f, -0.8f, -0.3f), new Vector3(side * 0.18f, -0.08f + pitch, 0.98f), land),
                                                    Vector3.Lerp(new Vector3(-side * 0.05f, 0.2f, 1f), new Vector3(side * 0.02f, 0.05f + pitch, 1f), land), weight);
                    }
                    break;
                }
                case ForcePose.Dash:
                {
                    // Crouched for the charge: arms back for balance, back leg loaded.
                    TiltChest(bones, frame, 29f - pitch * 38f, weight);
                    Arm(bones, false, frame, new Vector3(-0.3f, -0.31f, -0.91f), new Vector3(-0.08f, -0.63f, -0.68f), weight);
                    Arm(bones, true, frame, new Vector3(0.28f, -0.46f, -0.83f), new Vector3(0.08f, -0.57f, -0.72f), weight);
                    Leg(bones, false, frame, new Vector3(-0.14f, -0.88f, 0.45f), new Vector3(-0.05f, -0.72f, -0.65f), weight * 0.7f);
                    Leg(bones, true, frame, new Vector3(0.14f, -0.86f, -0.5f), new Vector3(0.05f, -0.9f, -0.35f), weight * 0.7f);
                    break;
                }
                case ForcePose.Choke:
                {
                    // The reach climbs over the first part of the channel rather than all at once, with a slight shake.
                    float reach = Ramp(0.04f, 0.42f, phase);
                    // The reach builds from 0.04 s to 0.42 s, and the shake cycles at 12 rad/s.
                    float shake = Mathf.Sin(phase * 12f) * 0.07f * reach;
                    Arm(bones, true, frame, new Vector3(0.32f, -0.35f + 0.5f * reach + pitch + shake, 0.9f), new Vector3(-0.18f, 0.45f + 0.27f * reach + pitch, 0.78f), weight);
                    Arm(bones, false, frame, new Vector3(-0.36f, -0.83f, 0.24f), new Vector3(0.29f, -0.22f, 0.87f), weight * 0.7f);
                    break;
                }
                case ForcePose.Storm:
                {
                    // Both arms up and waving while the storm builds
                    float sway = Mathf.Sin(phase * 6f) * 0.13f;
                    // sway is at most 0.13, which swings the chest ±1.95° around an 11° backward
                    // lean.
                    TiltChest(bones, frame, -11f + sway * 15f, weight);
                    Arm(bones, false, frame, new Vector3(-0.65f, 0.61f + sway, 0.35f), new Vector3(0.29f, 0.93f, 0.23f + sway), weight);
                    Arm(bones, true, frame, new Vector3(0.65f, 0.61f - sway, 0.35f), new Vector3(-0.29f, 0.93f, 0.23f - sway), weight);
                    break;
                }
                case ForcePose.Meditate:
                {
                    // Crossed legs, hands resting on them, a slow breath
                    float breath = Mathf.Sin(phase * 2.2f) * 0.03f;
                    // The breath moves the chest ±1.2° around a 4° backward lean.
                    TiltChest(bones, frame, -4f + breath * 40f, weight);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Leg(bones, side > 0, frame, new Vector3(side * 0.62f, -0.12f, 0.78f), new Vector3(-side * 0.86f, -0.3f, 0.4f), weight);
                        Arm(bones, side > 0, frame, new Vector3(side * 0.28f, -0.88f, 0.38f), new Vector3(side * 0.25f, -0.55f + breath, 0.8f), weight);
                    }
                    break;
                }
                case ForcePose.Lightning:
                {
                    // Hands spread apart, fingers trembling
                    float spread = Ramp(0f, 0.22f, phase);
                    // The spread completes 0.22 s into the channel. The tremor cycles at 47 rad/s,
                    // about 7.5 times a second.
                    float tremor = Mathf.Sin(phase * 47f) * 0.035f * spread;
                    TiltChest(bones, frame, 7f * spread, weight);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        Arm(bones, side > 0, frame, Vector3.Lerp(new Vector3(side * 0.45f, -0.8f, 0.3f), new Vector3(side * 0.32f, -0.2f + pitch + tremor * side, 0.92f), spread),
                                                    Vector3.Lerp(new Vector3(side * 0.1f, -0.4f, 0.9f), new Vector3(side * 0.14f, -0.02f + pitch - tremor, 1f), spread), weight);
                    }
                    break;
                }
                case ForcePose.Strike:
                {
                    // Draw the arm up, then throw it forward along the aim.
                    float draw = Ramp(0.0f, 0.3f, phase);
                    // With Strike's 0.6 s duration, the draw lasts 0.18 s and the throw runs from
                    // about 0.25 s to 0.37 s.
                    float throwIn = Ramp(0.42f, 0.62f, phase);
                    Vector3 armed = new Vector3(0.22f, 0.96f, 0.12f);   // upper arm raised
                    Vector3 flung = new Vector3(0.05f, 1f, 0.1f);       // forearm raised
                    Arm(bones, true, frame, Vector3.Lerp(Vector3.Lerp(new Vector3(0.3f, -0.9f, 0.2f), armed, draw), new Vector3(0.2f, -0.08f + pitch, 0.97f), throwIn),
                                            Vector3.Lerp(Vector3.Lerp(new Vector3(0.05f, -0.5f, 0.85f), flung, draw), new Vector3(0.04f, -0.12f + pitch, 1f), throwIn), weight);
                    // The chest leans back up to 8° while drawn, then forward up to 12° as the
                    // throw lands.
                    TiltChest(bones, frame, -8f * draw * (1f - throwIn) + 12f * throwIn, weight);
                    Arm(bones, false, frame, new Vector3(-0.42f, -0.82f, 0.3f), new Vector3(0.25f, -0.3f, 0.9f), weight * 0.7f);
                    break;
                }
            }
        }

        // The body's yaw with the aim's pitch laid over it. Yaw comes from the body, never from the camera,
        // so the pose is the same for every player in a netted match.
        private static Quaternion AimFrame(Quaternion body, Vector3 aim, out float pitch)
        {
            Vector3 flat = Vector3.ProjectOnPlane(aim, Vector3.up);
            Vector3 forward = body * Vector3.forward;

            // Clamped so an extreme aim tips the arms instead of spinning them around.
            float yaw = flat.sqrMagnitude < 0.001f ? 0f : Vector3.SignedAngle(forward, flat, Vector3.up);
            // pitch is the raw vertical component of aim, not an angle. It is added to pose
            // directions rather than built into the frame, which turns only about world up. An aim
            // almost straight up or down leaves yaw at 0.
            pitch = Mathf.Clamp(aim.y, -0.42f, 0.42f);
            return Quaternion.AngleAxis(Mathf.Clamp(yaw, -65f, 65f), Vector3.up) * body;
        }

        // The chest carries the lean. Rotating it takes the neck and the arm chains with it.
        private static void TiltChest(Transform[] bones, Quaternion frame, float angle, float weight)
        {
            // The Spine slot holds the chest (HumanBodyBones.Chest). A rig without one skips the lean.
            if (bones[(int)ReyPose.Spine] == null)
            {
                return;
            }

            // The axis follows the aim frame's right, and a positive angle pitches the chest
            // forward.
            bones[(int)ReyPose.Spine].rotation = Quaternion.AngleAxis(angle * weight, frame * Vector3.right) * bones[(int)ReyPose.Spine].rotation;
        }

        private static void TwistChest(Transform[] bones, Quaternion frame, float angle, float weight)
        {
            if (bones[(int)ReyPose.Spine] == null)
            {
                return;
            }

            // Turns about world up, where a positive angle turns right. A right punch's -18°
            // therefore brings the right shoulder forward.
            bones[(int)ReyPose.Spine].rotation = Quaternion.AngleAxis(angle * weight, Vector3.up) * bones[(int)ReyPose.Spine].rotation;
        }

        // Bone indices follow HumanBodyBones order. Upper arm -> forearm -> hand; each bone turns toward
        // the next joint, and the hand eases back toward its rest rotation.
        private static void Arm(Transform[] bones, bool right, Quaternion frame, Vector3 upper, Vector3 lower, float weight)
        {
            // bones needs at least ReyPose.Count entries. Null entries are skipped by AimBone and
            // Settle.
            Transform shoulder = bones[(int)(right ? ReyPose.ArmRight : ReyPose.ArmLeft)];
            Transform elbow = bones[(int)(right ? ReyPose.ForearmRight : ReyPose.ForearmLeft)];
            Transform hand = bones[(int)(right ? ReyPose.HandRight : ReyPose.HandLeft)];

            // The upper bone is aimed first because turning it moves the elbow and hand. The lower
            // bone's current direction is measured afterwards.
            AimBone(shoulder, elbow, frame * upper, weight);
            AimBone(elbow, hand, frame * lower, weight);
            Settle(hand, right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand, weight);
        }

        private static void Settle(Transform bone, HumanBodyBones slot, float weight)
        {
            // There is nothing to settle before the first Apply, or when the array lacks this
            // slot.
            if (bone == null || rest == null || (int)slot >= rest.Length)
            {
                return;
            }

            Quaternion target = rest[(int)slot];
            // An all-zero quaternion is not a rotation, so such an entry counts as no recorded
            // rest.
            if (target.x == 0f && target.y == 0f && target.z == 0f && target.w == 0f)
            {
                return;
            }

            // This is a local rotation, so at full weight the hand or foot takes its rest pose
            // relative to its parent, whatever the limb did above it.
            bone.localRotation = Quaternion.Slerp(bone.localRotation, target, weight);
        }

        // Upper leg -> lower leg -> foot.
        private static void Leg(Transform[] bones, bool right, Quaternion frame, Vector3 upper, Vector3 lower, float weight)
        {
            Transform hip = bones[(int)(right ? ReyPose.ThighRight : ReyPose.ThighLeft)];
            Transform knee = bones[(int)(right ? ReyPose.ShinRight : ReyPose.ShinLeft)];
            Transform foot = bones[(int)(right ? ReyPose.FootRight : ReyPose.FootLeft)];

            AimBone(hip, knee, frame * upper, weight);
            AimBone(knee, foot, frame * lower, weight);
            Settle(foot, right ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot, weight);
        }

        private static void AimBone(Transform bone, Transform nextJoint, Vector3 direction, float weight)
        {
            if (bone == null || nextJoint == null)
            {
                return;
            }

            Vector3 current = nextJoint.position - bone.position;
            // Coinciding joints give no direction to turn from.
            if (current.sqrMagnitude < 0.00001f)
            {
                return;
            }

            Quaternion turn = Quaternion.FromToRotation(current, direction);
            // Applied in world space on top of the current rotation and scaled by weight: 0 leaves
            // the bone as it is, and 1 points it along direction.
            bone.rotation = Quaternion.Slerp(Quaternion.identity, turn, weight) * bone.rotation;
        }

        private static float Ramp(float start, float end, float value)
        {
            // Clamped to 0..1 outside the range, so the infinite times of an unreleased motion
            // give 0. For example, Ramp(0, 0.16, 0.08) = 0.5.
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, value));
        }
    }
}
