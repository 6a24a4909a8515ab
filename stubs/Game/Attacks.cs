// Stand-in for Risk of Rain 2's attacks and searches (the game is not available here): BlastAttack,
// OverlapAttack on HitBoxGroups, BullseyeSearch over the bodies' main hurtboxes, LayerIndex, the
// camera rig's aim (no camera here) and Commando's FirePistol2 muzzle effect. Hurtboxes are found
// through Physics as colliders on entityPrecise; line of sight is a ray against the world.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 15 };
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public class CameraRigController : MonoBehaviour
    {
        // No camera rig in the stand-in game: the aim ray stays as it is.
        public static Ray ModifyAimRayIfApplicable(Ray originalAimRay, GameObject target, out float extraRaycastDistance)
        {
            extraRaycastDistance = 0f;
            return originalAimRay;
        }
    }

    internal static class Hits
    {
        // Whether a hit from this team (and attacker) may land on the health component.
        internal static bool Enemy(HealthComponent health, TeamIndex team, GameObject attacker, AttackerFiltering filtering)
        {
            if (!health || !health.alive) return false;
            if (health.gameObject == attacker) return filtering == AttackerFiltering.AlwaysHit || filtering == AttackerFiltering.AlwaysHitSelf;
            var victimTeam = health.GetComponent<TeamComponent>();
            return !victimTeam || victimTeam.teamIndex != team;
        }

        // The enemy hurtboxes (colliders on entityPrecise) reaching within the radius of the point.
        internal static IEnumerable<(Collider collider, HurtBox hurtBox)> Overlap(Vector3 position, float radius, TeamIndex team, GameObject attacker, AttackerFiltering filtering)
        {
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                if (hurtBox && Enemy(hurtBox.healthComponent, team, attacker, filtering)) yield return (collider, hurtBox);
            }
        }

        internal static void Deal(HealthComponent health, DamageInfo info)
        {
            if (info.inflictedHurtbox) info.ModifyDamageInfo(info.inflictedHurtbox.damageModifier);
            health.TakeDamage(info);
            if (info.rejected) return;
            GlobalEventManager.instance.OnHitEnemy(info, health.gameObject);
            GlobalEventManager.instance.OnHitAll(info, health.gameObject);
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;

        // Each enemy body within the radius is hit once, by its nearest hurtbox.
        public Result Fire()
        {
            // The game's BlastAttack also has a losType setting that can skip hurtboxes behind
            // walls. This stub has no such setting, so every enemy hurtbox in the sphere is a
            // candidate, as with the game's default.
            var nearest = new Dictionary<HealthComponent, (HurtBox hurtBox, float distance)>();
            foreach (var (collider, hurtBox) in Hits.Overlap(position, radius, teamIndex, attacker, attackerFiltering))
            {
                float distance = (collider.Closest(position) - position).magnitude;
                if (!nearest.TryGetValue(hurtBox.healthComponent, out var found) || distance < found.distance)
                    nearest[hurtBox.healthComponent] = (hurtBox, distance);
            }
            foreach (var pair in nearest)
            {
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(pair.Value.distance / radius)
                    : falloffModel == FalloffModel.SweetSpot ? (pair.Value.distance > radius / 2f ? 0.25f : 1f) : 1f;
                Vector3 outward = pair.Value.hurtBox.transform.position - position;
                outward = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector3.up;
                Hits.Deal(pair.Key, new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * falloff,
                    crit = crit,
                    force = outward * baseForce * falloff + bonusForce,
                    position = pair.Value.hurtBox.transform.position,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    inflictedHurtbox = pair.Value.hurtBox,
                });
            }
            return new Result { hitCount = nearest.Count };
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, DistanceAndAngle }

        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public SortMode sortMode = SortMode.Distance;
        public bool filterByLoS = true;
        // One main hurtbox per body is searched, so entities are always distinct.
        public bool filterByDistinctEntity;
        List<(HurtBox hurtBox, float distance, float dot)> candidates = new List<(HurtBox, float, float)>();

        public void RefreshCandidates()
        {
            bool aimed = searchDirection.sqrMagnitude > 1e-6f && maxAngleFilter < 180f;
            float minDot = Mathf.Cos(Mathf.Clamp(maxAngleFilter, 0f, 180f) * Mathf.Deg2Rad);
            candidates = new List<(HurtBox, float, float)>();
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                HurtBox hurtBox = body ? body.mainHurtBox : null;
                if (!hurtBox || !hurtBox.healthComponent || !body.teamComponent || !teamMaskFilter.HasTeam(body.teamComponent.teamIndex)) continue;
                Vector3 delta = hurtBox.transform.position - searchOrigin;
                float distance = delta.magnitude;
                if (distance > maxDistanceFilter) continue;
                float dot = searchDirection.sqrMagnitude > 1e-6f && distance > 1e-6f ? Vector3.Dot(searchDirection.normalized, delta / distance) : 1f;
                if (aimed && dot < minDot) continue;
                candidates.Add((hurtBox, distance, dot));
            }
            // DistanceAndAngle: distance weighted by the angle off the aim (x1 on it, x2 at 90 degrees).
            if (sortMode == SortMode.Distance) candidates = candidates.OrderBy(c => c.distance).ToList();
            else if (sortMode == SortMode.DistanceAndAngle) candidates = candidates.OrderBy(c => c.distance * (2f - c.dot)).ToList();
        }

        public void FilterOutGameObject(GameObject gameObject)
        {
            candidates.RemoveAll(c => c.hurtBox.healthComponent.gameObject == gameObject);
        }

        public IEnumerable<HurtBox> GetResults()
        {
            foreach (var c in candidates)
            {
                if (!c.hurtBox) continue;
                Vector3 delta = c.hurtBox.transform.position - searchOrigin;
                if (filterByLoS && delta.sqrMagnitude > 1e-6f && Physics.Raycast(searchOrigin, delta, delta.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                yield return c.hurtBox;
            }
        }
    }

    // A box of its transform's lossy scale around its position, turned with it.
    public class HitBox : MonoBehaviour
    {
    }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public float damage = 1f;
        public float procCoefficient = 1f;
        public GameObject hitEffectPrefab;
        public Vector3 forceVector;
        public HitBoxGroup hitBoxGroup;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public Audio.NetworkSoundEventIndex impactSound = Audio.NetworkSoundEventIndex.Invalid;
        public AttackerFiltering attackerFiltering;
        // Each health component is hit once per OverlapAttack.
        readonly List<HealthComponent> ignoredHealthComponentList = new List<HealthComponent>();

        public bool Fire()
        {
            if (!hitBoxGroup) return false;
            bool hitAny = false;
            foreach (HitBox box in hitBoxGroup.hitBoxes)
            {
                if (!box || !box.gameObject.activeInHierarchy) continue;
                Transform t = box.transform;
                Vector3 scale = t.lossyScale, half = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) / 2f;
                foreach (var (collider, hurtBox) in Hits.Overlap(t.position, half.magnitude, teamIndex, attacker, attackerFiltering))
                {
                    if (ignoredHealthComponentList.Contains(hurtBox.healthComponent)) continue;
                    Vector3 local = Quaternion.Inverse(t.rotation) * (collider.Closest(t.position) - t.position);
                    if (Mathf.Abs(local.x) > half.x + 0.01f || Mathf.Abs(local.y) > half.y + 0.01f || Mathf.Abs(local.z) > half.z + 0.01f) continue;
                    HealthComponent health = hurtBox.healthComponent;
                    ignoredHealthComponentList.Add(health);
                    Vector3 position = hurtBox.transform.position;
                    Hits.Deal(health, new DamageInfo
                    {
                        attacker = attacker,
                        inflictor = inflictor,
                        damage = damage,
                        crit = isCrit,
                        force = forceVector,
                        position = position,
                        procCoefficient = procCoefficient,
                        damageType = damageType,
                        damageColorIndex = damageColorIndex,
                        inflictedHurtbox = hurtBox,
                    });
                    if (hitEffectPrefab) EffectManager.SpawnEffect(hitEffectPrefab, new EffectData { origin = position }, true);
                    if (impactSound != Audio.NetworkSoundEventIndex.Invalid) Audio.EntitySoundManager.EmitSoundServer(impactSound, health.gameObject);
                    hitAny = true;
                }
            }
            return hitAny;
        }
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FirePistol2 : BaseState
    {
        public static UnityEngine.GameObject muzzleEffectPrefab = RoR2.GameAssets.Find("Prefabs/Effects/MuzzleFlashes/Muzzleflash1") as UnityEngine.GameObject;
    }
}
