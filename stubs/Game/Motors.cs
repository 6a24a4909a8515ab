// Stand-in for the game's character movement and input (Risk of Rain 2 and the Kinematic Character
// Controller are not available here): forces, gravity, the ground at height 0 (the only level
// geometry) with friction, facing, and the input bank a player (here the host) fills.
using UnityEngine;

namespace RoR2
{
    public interface IPhysMotor
    {
        Vector3 velocity { get; set; }
        float mass { get; }
    }

    // The body's root is its capsule's centre; its feet are half the capsule height below.
    public class CharacterMotor : MonoBehaviour, IPhysMotor
    {
        public float mass = 100f;
        public Vector3 velocity;
        public float airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public Vector3 moveDirection { get; set; }
        public bool isGrounded { get; internal set; }
        [System.NonSerialized] Vector3 displacement;

        Vector3 IPhysMotor.velocity { get => velocity; set => velocity = value; }
        float IPhysMotor.mass => mass;
        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass == 0f) return;
            Vector3 change = force / mass;
            // A weak upward push does not lift a grounded body unless it must apply.
            if (change.y < 6f && isGrounded && !alwaysApply) change.y = 0f;
            if (change.y > 0f && Motor) Motor.ForceUnground();
            velocity += change;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        public void AddDisplacement(Vector3 displacement) => this.displacement += displacement;

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var body = GetComponent<CharacterBody>();
            var kcc = Motor;
            float speed = body ? body.moveSpeed * (body.isSprinting ? body.sprintingSpeedMultiplier : 1f) : 7f;
            float accel = body ? body.acceleration : 80f;
            // Walking steers the flat velocity toward the wanted one; on the ground with no input that
            // is friction bringing a thrown body to a stop.
            float control = isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl;
            Vector3 wanted = Vector3.ProjectOnPlane(moveDirection, Vector3.up) * speed;
            Vector3 flat = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), wanted, accel * control * dt);
            velocity = new Vector3(flat.x, velocity.y, flat.z);
            if (!isGrounded) velocity += Physics.gravity * dt;

            Vector3 position = transform.position + velocity * dt + displacement;
            displacement = Vector3.zero;
            float half = kcc ? kcc.CapsuleHeight / 2f : 0f;
            bool ungrounding = false;
            if (kcc && kcc.ungroundTime > 0f) { kcc.ungroundTime -= dt; ungrounding = true; }
            if (position.y - half <= 0f || (isGrounded && !ungrounding && velocity.y <= 0f && position.y - half < 0.05f))
            {
                position.y = half;
                if (velocity.y < 0f) velocity.y = 0f;
                if (!ungrounding) { isGrounded = true; disableAirControlUntilCollision = false; }
            }
            else isGrounded = false;
            transform.position = position;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Vector3 moveVector;

        Transform Turned => targetTransform ? targetTransform : transform;
        public Vector3 forward
        {
            get => Turned.forward;
            set
            {
                Vector3 flat = Vector3.ProjectOnPlane(value, Vector3.up);
                if (flat.sqrMagnitude > 1e-6f) Turned.rotation = Quaternion.LookRotation(flat.normalized, Vector3.up);
            }
        }

        void Update() { if (moveVector.sqrMagnitude > 1e-6f) forward = moveVector; }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown;
            public bool justPressed => down && !wasDown;
        }

        public ButtonState skill1, skill2, skill3, skill4;
        public Vector3 moveVector { get; set; }
        Vector3 direction = Vector3.forward;
        public Vector3 aimDirection { get => direction; set => direction = value.sqrMagnitude > 0f ? value.normalized : direction; }
        public Vector3 aimOrigin
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                return body ? body.aimOrigin : transform.position;
            }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);

        // What a player's controller does each frame: a press is "just pressed" for one fixed step.
        void Update()
        {
            skill1.wasDown = skill1.down;
            skill2.wasDown = skill2.down;
            skill3.wasDown = skill3.down;
            skill4.wasDown = skill4.down;
        }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : UnityEngine.MonoBehaviour
    {
        public float CapsuleHeight = 1.82f;
        [System.NonSerialized] internal float ungroundTime;

        public UnityEngine.Vector3 TransientPosition => transform.position;
        public void ForceUnground(float time = 0.1f) => ungroundTime = UnityEngine.Mathf.Max(ungroundTime, time);
    }
}
