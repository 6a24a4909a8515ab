using System.Collections.Generic;
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace Shadow.RayRisk
{
    internal static partial class ReyLightning
    {
        // The game's lightning orb from origin to the target, as the attacker's and on its team.
        // It jumps on to up to `bounces` more enemies within bounceRange of the last one hit.
        internal static void Arc(CharacterBody attacker, Vector3 origin, HurtBox target, float damage, bool crit, int bounces, float bounceRange, LightningOrb.LightningType type, float procCoefficient, DamageColorIndex color)
        {
            OrbManager.instance.AddOrb(new LightningOrb
            {
                origin = origin,
                target = target,
                attacker = attacker.gameObject,
                inflictor = attacker.gameObject,
                // A body without a team component counts as Player team, as elsewhere.
                teamIndex = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player,
                damageValue = damage,
                isCrit = crit,
                bouncesRemaining = bounces,
                range = bounceRange,
                bouncedObjects = new List<HealthComponent>(),
                lightningType = type,
                procCoefficient = procCoefficient,
                damageColorIndex = color
            });
        }
    }
}
