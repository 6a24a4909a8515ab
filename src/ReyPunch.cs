using System;
using System.Collections;
using System.Collections.Generic;
using Shadow.RayRisk.Template.Modules;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Shadow.RayRisk
{
    // The stock Seeker spirit punch projectiles, standing in for Rey's punch and finisher.
    //
    // The clones, ghosts and effects are recoloured white rather than left as Seeker's colours.
    // The originals stay untouched.
    internal static class ReyPunch
    {
        /// <summary>
        /// Set only at the end of Load and null until it finishes.
        /// </summary>
        internal static GameObject Shot;
        internal static GameObject Finisher;
        internal static GameObject Muzzle;
        internal static Sprite Icon;

        internal static IEnumerator Load()
        {
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Seeker/SeekerBody.prefab");
            yield return handle;

            // The skill icon comes from Seeker's default primary.
            GenericSkill primary = handle.Result ? handle.Result.GetComponent<SkillLocator>().primary : null;
            // Icon stays null if Seeker's body or its primary skill family is not available.
            if (primary && primary.skillFamily)
            {
                // defaultVariantIndex is unsigned, hence the cast.
                Icon = primary.skillFamily.variants[(int)primary.skillFamily.defaultVariantIndex].skillDef.icon;
            }

            // Keyed by Seeker's own prefab names, not the clone names. A clone's fields still
            // point at Seeker's originals, so they can be looked up by reference.name.
            Dictionary<string, GameObject> copies = new Dictionary<string, GameObject>();
            // Shared across every clone, so each source material and texture is whitened once and
            // reused.
            Dictionary<Material, Material> materials = new Dictionary<Material, Material>();
            Dictionary<Texture, Texture2D> textures = new Dictionary<Texture, Texture2D>();

            // Ghosts and effects go first so the projectiles' own references can be swapped onto the
            // clones instead of Seeker's originals.
            string[] suffixes =
            {
                "Ghost", "FinisherGhost",
                "OmniImpactVFX", "DissipateVFX", "FinisherDissipateVFX",
                "MuzzleFlashVFX",
                "Projectile", "FinisherProjectile",
            };

            foreach (string suffix in suffixes)
            {
                string name = "SpiritPunch" + suffix;
                AsyncOperationHandle<GameObject> seekerHandle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC2/Seeker/" + name + ".prefab");
                yield return seekerHandle;

                bool projectile = suffix.EndsWith("Projectile");
                // Only projectiles are registered for networking; ghosts and effects are not.
                GameObject copy = PrefabAPI.InstantiateClone(seekerHandle.Result, "RayRiskWhite" + name, projectile);
                // Each name appears once in suffixes, because a repeat would throw here.
                copies.Add(name, copy);

                // Without a graphics device (a dedicated server) there is nothing to recolour with.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                {
                    // Whitening blits textures through the GPU, hence the check above.
                    Whiten(copy, materials, textures);
                }

                if (projectile)
                {
                    ProjectileController controller = copy.GetComponent<ProjectileController>();
                    // The address would be loaded ahead of the prefab, so clear it to use the whitened ghost.
                    controller.ghostPrefabAddress = null;
                    // "SpiritPunchProjectile" maps to "SpiritPunchGhost" and the finisher to
                    // "SpiritPunchFinisherGhost". The suffix order guarantees both are already in
                    // copies.
                    controller.ghostPrefab = copies[name.Replace("Projectile", "Ghost")];

                    // Every GameObject field on every behaviour of the projectile is pointed at its
                    // whitened clone where one exists.
                    foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        if (!behaviour)
                        {
                            continue;
                        }

                        // GetFields() with no flags returns public fields only, so non-public
                        // GameObject fields keep their values.
                        foreach (System.Reflection.FieldInfo field in behaviour.GetType().GetFields())
                        {
                            if (field.IsStatic || field.FieldType != typeof(GameObject))
                            {
                                continue;
                            }

                            GameObject reference = (GameObject)field.GetValue(behaviour);
                            if (!reference)
                            {
                                continue;
                            }

                            GameObject vfxCopy;
                            // References not cloned so far keep pointing at Seeker's originals,
                            // except the finisher explosion below.
                            if (!copies.TryGetValue(reference.name, out vfxCopy))
                            {
                                // The finisher's explosion is only referenced from the finisher
                                // projectile, so it is cloned here rather than ahead of time.
                                if (suffix == "FinisherProjectile" && reference.name == "SoulSearchExplosionVFX")
                                {
                                    vfxCopy = PrefabAPI.InstantiateClone(reference, "RayRiskWhiteSoulSearchExplosionVFX", false);
                                    vfxCopy.transform.localScale *= FinisherExplosionScale.Multiplier;
                                    EffectComponent effectComponent = vfxCopy.GetComponent<EffectComponent>();
                                    if (effectComponent.applyScale && !effectComponent.noEffectData)
                                    {
                                        // The effect data's scale would override the root scale, so it is reduced on spawn too.
                                        vfxCopy.AddComponent<FinisherExplosionScale>();
                                    }
                                    foreach (ParticleSystem ps in vfxCopy.GetComponentsInChildren<ParticleSystem>(true))
                                    {
                                        ParticleSystem.MainModule main = ps.main;
                                        main.scalingMode = ParticleSystemScalingMode.Hierarchy; // child particles follow the reduced root
                                    }
                                    if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
                                    {
                                        // An opacity of 0.75 leaves the explosion's tint alpha and
                                        // light intensity at three quarters.
                                        Whiten(vfxCopy, materials, textures, 0.75f);
                                    }
                                    Content.CreateAndAddEffectDef(vfxCopy); // a clone needs its own effect def to be played
                                    // Added under the original name, so another field referencing
                                    // the explosion reuses this clone.
                                    copies.Add(reference.name, vfxCopy);
                                }
                                else
                                {
                                    continue;
                                }
                            }

                            field.SetValue(behaviour, vfxCopy);
                        }
                    }

                    Content.AddProjectilePrefab(copy);
                }
                else if (copy.GetComponent<EffectComponent>())
                {
                    // Effect clones need their own effect defs to be played.
                    Content.CreateAndAddEffectDef(copy);
                }
            }

            // Looked up by Seeker's names, because copies is keyed that way.
            Shot = copies["SpiritPunchProjectile"];
            Finisher = copies["SpiritPunchFinisherProjectile"];
            Muzzle = copies["SpiritPunchMuzzleFlashVFX"];
        }

        // Recolours lights, particles, trails, lines and materials under root to white, with the given
        // opacity on the tint and the light intensity.
        private static void Whiten(GameObject root, Dictionary<Material, Material> materials, Dictionary<Texture, Texture2D> textures, float opacity = 1f)
        {
            Color tint = new Color(1f, 1f, 1f, opacity);

            foreach (Light light in root.GetComponentsInChildren<Light>(true))
            {
                light.color = Color.white;
                light.intensity *= opacity;
            }

            foreach (ParticleSystem particles in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                // Replaces any gradient or random start colour with one constant white tint.
                main.startColor = tint;

                // Colour over lifetime and by speed would bring the original hue back, so they are switched off.
                ParticleSystem.ColorOverLifetimeModule overLifetime = particles.colorOverLifetime;
                overLifetime.enabled = false;
                ParticleSystem.ColorBySpeedModule bySpeed = particles.colorBySpeed;
                bySpeed.enabled = false;

                ParticleSystem.TrailModule trails = particles.trails;
                trails.colorOverLifetime = Color.white;
                trails.colorOverTrail = Color.white;
            }

            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials hands back a copy of the array, so the edits take effect only
                // once it is assigned back below.
                Material[] shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    shared[i] = WhiteMaterial(shared[i], materials, textures);
                }

                renderer.sharedMaterials = shared;

                ParticleSystemRenderer particleRenderer = renderer as ParticleSystemRenderer;
                if (particleRenderer && particleRenderer.trailMaterial)
                {
                    // Particle trails use a separate material that sharedMaterials does not
                    // include.
                    particleRenderer.trailMaterial = WhiteMaterial(particleRenderer.trailMaterial, materials, textures);
                }

                // Trail and line renderers carry their own colours on top of the material.
                TrailRenderer trail = renderer as TrailRenderer;
                if (trail)
                {
                    trail.startColor = trail.endColor = tint;
                }

                LineRenderer line = renderer as LineRenderer;
                if (line)
                {
                    line.startColor = line.endColor = tint;
                }
            }

            // OmniEffect elements hold override materials of their own.
            foreach (OmniEffect omniEffect in root.GetComponentsInChildren<OmniEffect>(true))
            {
                foreach (OmniEffect.OmniEffectGroup group in omniEffect.omniEffectGroups)
                {
                    for (int i = 0; i < group.omniEffectElements.Length; i++)
                    {
                        OmniEffect.OmniEffectElement element = group.omniEffectElements[i];
                        element.particleSystemOverrideMaterial = WhiteMaterial(element.particleSystemOverrideMaterial, materials, textures);
                        // The element was read into a local, so it is stored back for the new
                        // material to stick.
                        group.omniEffectElements[i] = element;
                    }
                }
            }
        }

        // A copy of the material with every colour turned grey by its brightest channel and every
        // texture turned grey the same way. Normal, bump, cloud and distortion maps are left alone.
        private static Material WhiteMaterial(Material source, Dictionary<Material, Material> materials, Dictionary<Texture, Texture2D> textures)
        {
            if (!source)
            {
                // A missing material stays missing, so empty override slots are left as they are.
                return null;
            }

            Material white;
            if (materials.TryGetValue(source, out white))
            {
                return white;
            }

            // The copy takes the source's properties, and the source itself is never modified.
            white = new Material(source);
            Shader shader = white.shader;

            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                int id = shader.GetPropertyNameId(i);

                if (shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    Color c = white.GetColor(id);
                    float maxComponent = c.maxColorComponent;
                    // Each colour becomes grey at its brightest channel, keeping alpha: (0.2, 0.6,
                    // 0.9, a) becomes (0.9, 0.9, 0.9, a).
                    white.SetColor(id, new Color(maxComponent, maxComponent, maxComponent, c.a));
                }
                else if (shader.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    string propertyName = shader.GetPropertyName(i);
                    Texture2D texture = white.GetTexture(id) as Texture2D;
                    if (!texture || propertyName.IndexOf("Normal", StringComparison.OrdinalIgnoreCase) >= 0 || propertyName == "_BumpMap" || propertyName.Contains("Cloud") || propertyName.Contains("Distort"))
                    {
                        // Textures that are not Texture2D are left as they are. The "Normal" test
                        // ignores case, but the Cloud and Distort tests do not.
                        continue;
                    }

                    Texture2D neutralized; // shared across materials
                    if (!textures.TryGetValue(texture, out neutralized))
                    {
                        textures.Add(texture, neutralized = NeutralTexture(texture));
                    }

                    white.SetTexture(id, neutralized);
                }
            }

            // Cached under the source, so every renderer sharing a material gets the same white
            // copy.
            materials.Add(source, white);
            return white;
        }

        private static Texture2D NeutralTexture(Texture2D source)
        {
            RenderTexture previous = RenderTexture.active;
            // Copied through a render texture so the pixels can be read even when the source
            // texture is not CPU-readable.
            RenderTexture blit = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            try
            {
                Graphics.Blit(source, blit);
                RenderTexture.active = blit;

                Texture2D result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, source.mipmapCount > 1);
                result.wrapMode = source.wrapMode;
                result.filterMode = source.filterMode;
                // ReadPixels reads from RenderTexture.active, which is why the blit target was
                // made active first.
                result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);

                Color32[] pixels = result.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // The brightest channel fills all three: (40, 200, 120, a) becomes (200, 200,
                    // 200, a).
                    byte gray = Math.Max(pixels[i].r, Math.Max(pixels[i].g, pixels[i].b));
                    pixels[i] = new Color32(gray, gray, gray, pixels[i].a);
                }

                result.SetPixels32(pixels);
                // Rebuilds mipmaps and drops the CPU copy, so the result cannot be read back
                // later.
                result.Apply(true, true);
                return result;
            }
            finally
            {
                // Restores the caller's active render texture and returns the temporary one even
                // when reading fails.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(blit);
            }
        }

    }

    /// <summary>
    /// Keeps the finisher explosion at 70% of the scale its effect data asks for, each time the
    /// effect is reset.
    /// </summary>
    internal sealed class FinisherExplosionScale : MonoBehaviour
    {
        /// <summary>
        /// Also applied to the clone's root in ReyPunch.Load.
        /// </summary>
        internal const float Multiplier = 0.7f;

        private EffectComponent effect;

        private void Awake()
        {
            effect = GetComponent<EffectComponent>();
            // Removed again in OnDestroy, so the event never calls into a destroyed component.
            effect.OnEffectComponentReset += ApplySpawnScale;
        }

        private void ApplySpawnScale(bool ready)
        {
            // Scale the spawned blast down from the scale its effect data asks for.
            if (ready && effect.effectData != null)
            {
                // An effect data scale of 2 gives a local scale of 1.4 on every axis.
                transform.localScale = Vector3.one * (effect.effectData.scale * Multiplier);
            }
        }

        private void OnDestroy()
        {
            if (effect)
            {
                effect.OnEffectComponentReset -= ApplySpawnScale;
            }
        }
    }
}
