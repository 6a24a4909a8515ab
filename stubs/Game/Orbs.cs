// Stand-in for Risk of Rain 2's orbs (RoR2.Orbs; the game is not available here): the orb manager
// flies each orb to its target in distance / speed and calls OnArrival; the lightning orb damages
// its target as the attacker and bounces on to the nearest enemy not yet struck.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public float duration;
        internal float arrivalTime;

        public virtual void Begin() { }
        public virtual void OnArrival() { }
    }

    public class OrbManager : MonoBehaviour
    {
        static OrbManager current;
        // Every orb sent, for the host to show (origin, target, and a LightningOrb's attacker).
        internal static readonly List<Orb> sent = new List<Orb>();
        readonly List<Orb> flying = new List<Orb>();

        // Made in the scene on first use (and again after the scene was cleared).
        public static OrbManager instance
        {
            get
            {
                if (!current) current = new GameObject("OrbManager").AddComponent<OrbManager>();
                return current;
            }
        }

        public void AddOrb(Orb orb)
        {
            orb.Begin();
            orb.arrivalTime = Time.fixedTime + orb.duration;
            flying.Add(orb);
            sent.Add(orb);
        }

        void FixedUpdate()
        {
            foreach (Orb orb in flying.ToArray())
            {
                if (Time.fixedTime < orb.arrivalTime) continue;
                flying.Remove(orb);
                orb.OnArrival();
            }
        }
    }

    public class LightningOrb : Orb
    {
        public enum LightningType { Ukulele, Tesla }

        public GameObject attacker;
        public GameObject inflictor;
        public float damageValue;
        public bool isCrit;
        public int bouncesRemaining;
        public float range = 20f;
        public float speed = 100f;
        public TeamIndex teamIndex;
        public float procCoefficient = 1f;
        public LightningType lightningType;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
        public List<HealthComponent> bouncedObjects;

        public override void Begin()
        {
            // Begin here only sets the flight time, distance over speed. The game's
            // LightningOrb.Begin also spawns the orb's visual effect, which this stub never does.
            duration = target ? Vector3.Distance(origin, target.transform.position) / speed : 0f;
        }

        public override void OnArrival()
        {
            if (!target || !target.healthComponent) return;
            HealthComponent health = target.healthComponent;
            var info = new DamageInfo
            {
                attacker = attacker,
                inflictor = inflictor,
                damage = damageValue,
                crit = isCrit,
                force = Vector3.zero,
                position = target.transform.position,
                procCoefficient = procCoefficient,
                damageColorIndex = damageColorIndex,
                damageType = damageType,
                inflictedHurtbox = target,
            };
            Hits.Deal(health, info);
            if (bouncesRemaining <= 0) return;

            if (bouncedObjects == null) bouncedObjects = new List<HealthComponent>();
            bouncedObjects.Add(health);
            HurtBox next = null;
            var search = new BullseyeSearch
            {
                searchOrigin = target.transform.position,
                maxDistanceFilter = range,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamIndex),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false,
            };
            search.RefreshCandidates();
            foreach (HurtBox candidate in search.GetResults())
                if (candidate.healthComponent && candidate.healthComponent.alive && !bouncedObjects.Contains(candidate.healthComponent)) { next = candidate; break; }
            if (!next) return;
            var bounce = (LightningOrb)MemberwiseClone();
            bounce.origin = target.transform.position;
            bounce.target = next;
            bounce.bouncesRemaining = bouncesRemaining - 1;
            OrbManager.instance.AddOrb(bounce);
        }
    }
}
