// Stand-in for Risk of Rain 2's own effect, projectile and UI prefabs that the code loads (the game
// is not available here): Seeker's spirit punch set, the lightning effects, a tracer, Commando's
// muzzle flash, the survivor pod and the standard crosshair. Each holds only what the code reads:
// coloured particles, lights, trails, lines and Cloud Remap materials with coloured textures, so
// the plug-in's whitening and reddening have colours to change.
using System.Collections.Generic;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.UI;
using static RoR2.GameAssets;

namespace RoR2
{
    internal static class GameEffects
    {
        const string Seeker = "RoR2/DLC2/Seeker/";
        static readonly Color Spirit = new Color(0.3f, 0.9f, 0.8f), Soul = new Color(0.55f, 0.3f, 1f);
        static readonly Color Lightning = new Color(0.45f, 0.65f, 1f), Gold = new Color(1f, 0.75f, 0.2f);
        static readonly Dictionary<Color, Material> materials = new Dictionary<Color, Material>();

        internal static void Register()
        {
            GameAssets.Register(Seeker + "SpiritPunchGhost.prefab", () => Ghost("SpiritPunchGhost", Spirit));
            GameAssets.Register(Seeker + "SpiritPunchFinisherGhost.prefab", () => Ghost("SpiritPunchFinisherGhost", Soul));
            GameAssets.Register(Seeker + "SpiritPunchOmniImpactVFX.prefab", () => Effect("SpiritPunchOmniImpactVFX", Spirit, omni: true));
            GameAssets.Register(Seeker + "SpiritPunchDissipateVFX.prefab", () => Effect("SpiritPunchDissipateVFX", Spirit));
            GameAssets.Register(Seeker + "SpiritPunchFinisherDissipateVFX.prefab", () => Effect("SpiritPunchFinisherDissipateVFX", Soul));
            GameAssets.Register(Seeker + "SpiritPunchMuzzleFlashVFX.prefab", () => Effect("SpiritPunchMuzzleFlashVFX", Spirit, parent: true));
            GameAssets.Register(Seeker + "SoulSearchExplosionVFX.prefab", () => Effect("SoulSearchExplosionVFX", Soul, applyScale: true));
            GameAssets.Register(Seeker + "SpiritPunchProjectile.prefab", () => Projectile("SpiritPunch", false));
            GameAssets.Register(Seeker + "SpiritPunchFinisherProjectile.prefab", () => Projectile("SpiritPunchFinisher", true));

            GameAssets.Register("Prefabs/Effects/ImpactEffects/LightningStrikeImpact", () => Effect("LightningStrikeImpact", Lightning, applyScale: true, line: true));
            GameAssets.Register("Prefabs/Effects/MuzzleFlashes/MuzzleflashMageLightning", () => Effect("MuzzleflashMageLightning", Lightning, parent: true));
            GameAssets.Register("Prefabs/Effects/MuzzleFlashes/Muzzleflash1", () => Effect("Muzzleflash1", Gold, parent: true));
            GameAssets.Register("Prefabs/Effects/Tracers/TracerGoldGat", () =>
            {
                GameObject tracer = Effect("TracerGoldGat", Gold, line: true);
                tracer.AddComponent<Tracer>();
                return tracer;
            });
            // The pod built here is a bare named object, unlike the game's survivor pod, which
            // carries its vehicle seat and pod controller.
            GameAssets.Register("Prefabs/NetworkedObjects/SurvivorPod", () => Prefab("SurvivorPod"));
            GameAssets.Register("Prefabs/Crosshair/StandardCrosshair", () =>
            {
                // This crosshair holds only an Image, unlike the game's crosshairs, which also
                // carry a CrosshairController.
                GameObject crosshair = Prefab("StandardCrosshair");
                crosshair.AddComponent<Image>();
                return crosshair;
            });
        }

        // A Cloud Remap material of this colour, shared as the game shares its materials.
        static Material CloudRemap(Color color)
        {
            if (materials.TryGetValue(color, out Material material)) return material;
            material = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { name = "matCloudRemap" + materials.Count };
            material.SetColor("_TintColor", color);
            material.SetTexture("_MainTex", Texture(color, "texGlow"));
            material.SetTexture("_RemapTex", Texture(color, "texRamp"));
            material.SetTexture("_Cloud1Tex", Texture(Color.grey, "texCloud"));
            return materials[color] = material;
        }

        // A small texture fading from the colour to black.
        static Texture2D Texture(Color color, string name)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.Lerp(color, Color.black, i / 16f);
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        // Coloured particles (two systems), a light, and a line or trail when asked.
        static void Dress(GameObject root, Color color, bool line, bool trail)
        {
            foreach (string name in new[] { "Particles", "Sparks" })
            {
                var particles = Child(root, name).AddComponent<ParticleSystem>();
                var main = particles.main;
                main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
                var gradient = new Gradient();
                gradient.SetKeys(new[] { new GradientColorKey(color, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
                var overLifetime = particles.colorOverLifetime;
                overLifetime.enabled = true;
                overLifetime.color = gradient;
                var renderer = particles.gameObject.AddComponent<ParticleSystemRenderer>();
                renderer.sharedMaterial = CloudRemap(color);
                renderer.trailMaterial = CloudRemap(color);
            }
            var light = Child(root, "Light").AddComponent<Light>();
            light.color = color;
            light.intensity = 2f;
            if (line)
            {
                var lineRenderer = Child(root, "Line").AddComponent<LineRenderer>();
                lineRenderer.startColor = lineRenderer.endColor = color;
                lineRenderer.sharedMaterial = CloudRemap(color);
            }
            if (trail)
            {
                var trailRenderer = Child(root, "Trail").AddComponent<TrailRenderer>();
                trailRenderer.startColor = trailRenderer.endColor = color;
                trailRenderer.sharedMaterial = CloudRemap(color);
            }
        }

        static GameObject Effect(string name, Color color, bool applyScale = false, bool parent = false, bool line = false, bool omni = false)
        {
            GameObject effect = Prefab(name);
            var component = effect.AddComponent<EffectComponent>();
            component.applyScale = applyScale;
            component.parentToReferencedTransform = parent;
            component.positionAtReferencedTransform = parent;
            effect.AddComponent<DestroyOnTimer>().duration = 1f;
            Dress(effect, color, line, false);
            if (omni)
                effect.AddComponent<OmniEffect>().omniEffectGroups = new[]
                {
                    new OmniEffect.OmniEffectGroup
                    {
                        omniEffectElements = new[] { new OmniEffect.OmniEffectElement { particleSystemOverrideMaterial = CloudRemap(color) } },
                    },
                };
            return effect;
        }

        /// <summary>
        /// These ghosts carry no ProjectileGhostController, unlike the game's projectile ghosts,
        /// which have one to follow their projectile.
        /// </summary>
        static GameObject Ghost(string name, Color color)
        {
            GameObject ghost = Prefab(name);
            Dress(ghost, color, false, true);
            GameObject mesh = Child(ghost, "Mesh");
            mesh.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(PrimitiveType.Sphere);
            mesh.AddComponent<MeshRenderer>().sharedMaterial = CloudRemap(color);
            return ghost;
        }

        // Flies at its speed for its lifetime on the projectile layer; the shot hits one enemy, the
        // finisher explodes. Its effect fields point at Seeker's own effects.
        static GameObject Projectile(string prefix, bool finisher)
        {
            GameObject projectile = Prefab(prefix + "Projectile");
            projectile.layer = LayerIndex.projectile.intVal;
            string ghost = Seeker + prefix + "Ghost.prefab";
            var controller = projectile.AddComponent<ProjectileController>();
            controller.ghostPrefab = (GameObject)GameAssets.Find(ghost);
            controller.ghostPrefabAddress = ghost;
            projectile.AddComponent<ProjectileDamage>();
            projectile.AddComponent<TeamFilter>();
            projectile.AddComponent<Rigidbody>().useGravity = false;
            var collider = projectile.AddComponent<SphereCollider>();
            collider.radius = finisher ? 1f : 0.6f;
            collider.isTrigger = true;
            var simple = projectile.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = finisher ? 60f : 80f;
            simple.lifetime = 0.75f;
            simple.lifetimeExpiredEffect = (GameObject)GameAssets.Find(Seeker + prefix + "DissipateVFX.prefab");
            var impact = (GameObject)GameAssets.Find(Seeker + "SpiritPunchOmniImpactVFX.prefab");
            if (finisher)
            {
                var explosion = projectile.AddComponent<ProjectileImpactExplosion>();
                explosion.blastRadius = 6f;
                explosion.blastDamageCoefficient = 1f;
                explosion.explosionEffect = (GameObject)GameAssets.Find(Seeker + "SoulSearchExplosionVFX.prefab");
                explosion.impactEffect = impact;
            }
            else projectile.AddComponent<ProjectileSingleTargetImpact>().impactEffect = impact;
            return projectile;
        }
    }
}
