// Stand-in for Risk of Rain 2's projectiles (RoR2.Projectile; the game is not available here):
// ProjectileManager fires a prefab into the scene for its owner's team; projectiles fly by their
// Rigidbody, hit enemy hurtboxes (entityPrecise) and the ground (world) found through Physics, and
// deal their damage on impact.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
        public float force;
        public bool crit;
    }

    public class ProjectileManager
    {
        public static readonly ProjectileManager instance = new ProjectileManager();
        // Every projectile fired, for the host to show (destroyed ones compare equal to null).
        internal static readonly List<GameObject> fired = new List<GameObject>();

        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            GameObject projectile = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = projectile.GetComponent<ProjectileController>();
            controller.owner = info.owner;
            var team = info.owner ? info.owner.GetComponent<TeamComponent>() : null;
            var filter = projectile.GetComponent<TeamFilter>();
            if (filter) filter.teamIndex = team ? team.teamIndex : TeamIndex.Neutral;
            var damage = projectile.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
            }
            fired.Add(projectile);
        }
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    // Spawns the ghost and sweeps the path flown since the last step for enemy hurtboxes and the
    // ground, handing the first hit to the impact behaviours.
    public class ProjectileController : MonoBehaviour
    {
        public GameObject owner;
        public GameObject ghostPrefab;
        public string ghostPrefabAddress;
        public float procCoefficient = 1f;
        public TeamFilter teamFilter => GetComponent<TeamFilter>();
        Vector3 last;
        bool impacted;

        void Start()
        {
            // The address, when set, is loaded ahead of the prefab, as the game does.
            GameObject prefab = string.IsNullOrEmpty(ghostPrefabAddress) ? ghostPrefab : GameAssets.Find(ghostPrefabAddress) as GameObject;
            if (prefab) Instantiate(prefab, transform.position, transform.rotation, transform);
            last = transform.position;
        }

        /// <summary>
        /// Hits are found by sampling sphere overlaps along the path flown this step, one sample
        /// per 0.25 units (a 2-unit step gives 8 samples), and then a raycast against the world
        /// layer. The game's ProjectileController gets its impacts from Unity collision callbacks
        /// instead.
        /// </summary>
        void FixedUpdate()
        {
            if (impacted) return;
            Vector3 now = transform.position, path = now - last;
            var sphere = GetComponent<SphereCollider>();
            float radius = sphere ? sphere.radius : 0.5f;
            int samples = Mathf.Max(1, Mathf.CeilToInt(path.magnitude / 0.25f));
            for (int i = 1; i <= samples && !impacted; i++)
            {
                Vector3 p = last + path * (i / (float)samples);
                foreach (var (hit, _) in Hits.Overlap(p, radius, teamFilter ? teamFilter.teamIndex : TeamIndex.None, owner, AttackerFiltering.Default))
                {
                    Impact(hit, p);
                    break;
                }
            }
            if (!impacted && path.sqrMagnitude > 0f && Physics.Raycast(last, path, out RaycastHit ground, path.magnitude + radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                Impact(ground.collider, ground.point);
            last = now;
        }

        void Impact(Collider collider, Vector3 point)
        {
            impacted = true;
            var info = new ProjectileImpactInfo { collider = collider, estimatedPointOfImpact = point };
            foreach (var behaviour in GetComponents<IProjectileImpactBehavior>()) behaviour.OnProjectileImpact(info);
        }

        // The damage this projectile deals to the hurtbox, as its owner.
        internal void DealDamage(HurtBox hurtBox, Vector3 point)
        {
            if (!hurtBox || !hurtBox.healthComponent) return;
            var damage = GetComponent<ProjectileDamage>();
            var info = new DamageInfo
            {
                attacker = owner,
                inflictor = gameObject,
                damage = damage.damage,
                force = transform.forward * damage.force,
                crit = damage.crit,
                position = point,
                procCoefficient = procCoefficient,
                damageType = damage.damageType,
                damageColorIndex = damage.damageColorIndex,
                inflictedHurtbox = hurtBox,
            };
            Hits.Deal(hurtBox.healthComponent, info);
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public float force;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    // Flies forward at desiredForwardSpeed through its Rigidbody, and ends after lifetime with its
    // lifetimeExpiredEffect.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 80f;
        public float lifetime = 5f;
        public GameObject lifetimeExpiredEffect;
        float age;

        void FixedUpdate()
        {
            var body = GetComponent<Rigidbody>();
            if (body) body.velocity = transform.forward * desiredForwardSpeed;
            else transform.position += transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            age += Time.fixedDeltaTime;
            if (age < lifetime) return;
            if (lifetimeExpiredEffect) EffectManager.SpawnEffect(lifetimeExpiredEffect, new EffectData { origin = transform.position, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    // Damages the one enemy hurtbox touched (or stops at the ground) and is gone.
    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect;

        /// <summary>
        /// Always deals damage and destroys the projectile on its first impact, whether it hits the
        /// world or an enemy. The game's ProjectileSingleTargetImpact has destroyOnWorld and
        /// destroyWhenNotAlive switches, which this stub lacks.
        /// </summary>
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            GetComponent<ProjectileController>().DealDamage(impactInfo.collider ? impactInfo.collider.GetComponent<HurtBox>() : null, impactInfo.estimatedPointOfImpact);
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = impactInfo.estimatedPointOfImpact, rotation = transform.rotation }, true);
            Destroy(gameObject);
        }
    }

    // Explodes on impact: a BlastAttack of blastRadius for damage x blastDamageCoefficient, with the
    // explosion effect scaled to the radius.
    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public float blastRadius = 6f;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject explosionEffect;
        public GameObject impactEffect;

        /// <summary>
        /// Explodes on the first impact of any kind. The game's ProjectileImpactExplosion can also
        /// detonate when its lifetime runs out, or stay alive after enemy or world hits; this stub
        /// does neither.
        /// </summary>
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            var filter = GetComponent<TeamFilter>();
            Vector3 point = impactInfo.estimatedPointOfImpact;
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point, rotation = transform.rotation }, true);
            if (explosionEffect) EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = point, rotation = transform.rotation, scale = blastRadius }, true);
            new BlastAttack
            {
                attacker = controller.owner,
                inflictor = gameObject,
                teamIndex = filter ? filter.teamIndex : TeamIndex.Neutral,
                position = point,
                radius = blastRadius,
                baseDamage = damage.damage * blastDamageCoefficient,
                baseForce = damage.force,
                crit = damage.crit,
                procCoefficient = blastProcCoefficient * controller.procCoefficient,
                falloffModel = falloffModel,
                damageType = damage.damageType,
                damageColorIndex = damage.damageColorIndex,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
            Destroy(gameObject);
        }
    }
}
