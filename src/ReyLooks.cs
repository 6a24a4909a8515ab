using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;
using RoR2;
using Shadow.RayRisk.Template;
using GameObject = UnityEngine.GameObject;
using CharacterModel = RoR2.CharacterModel;

namespace Shadow.RayRisk
{
    internal static class ReyLooks
    {
        static Texture2D darkTexture;
        static readonly string AssetDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets");

        // The dark skin: the body material with the darkened texture and a duller gloss, cached per base material.
        static readonly Dictionary<Material, Material> darkMaterials = new Dictionary<Material, Material>();
        internal static Material DarkBody(Material baseMaterial)
        {
            if (darkMaterials.TryGetValue(baseMaterial, out Material cached)) return cached;

            Material mat = new Material(baseMaterial) { name = "RayRiskDarkBody" };
            Texture2D dark = DarkTexture();
            // Without the dark texture the copy keeps the base texture but still gets the duller
            // gloss, and it is cached like that.
            if (dark) mat.mainTexture = dark;
            // Dulled gloss for the dark paint.
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.3f);
            darkMaterials[baseMaterial] = mat;
            return mat;
        }

        // Darkens Body.png once and caches it: low-saturation cells turn dark graphite and dark
        // saturated cells turn a burnt tone. A patch on the chest is left as it is, and the marker
        // region is kept out of both passes.
        static Texture2D DarkTexture()
        {
            if (darkTexture) return darkTexture;
            string baked = Path.Combine(AssetDir, "Body.png");
            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "RayRiskDarkBody" };
            // LoadImage resizes the 2x2 placeholder to the file's size. Passing false keeps the
            // pixels readable for GetPixels32.
            if (!File.Exists(baked) || !source.LoadImage(File.ReadAllBytes(baked), false))
            {
                Log.Warning("Could not read Body.png for the Dark Rey skin.");
                // A failed read is not cached, so the file is tried again on the next call.
                return null;
            }

            int w = source.width, h = source.height;
            Color32[] pixels = source.GetPixels32();
            for (int y = 0; y < h; y++)
            {
                // Rescaling to a 0..1024 grid keeps the region thresholds below valid for any
                // texture size; row 0 is the bottom row, so with h = 2048, row 1 maps to v = 0.5.
                float v = y * 1024f / h;     // texture row -> baked UV (v measured from the bottom)
                for (int x = 0; x < w; x++)
                {
                    // Same rescale across: with w = 2048, x = 1000 gives u = 500.
                    float u = x * 1024f / w;
                    // the patch on the chest that keeps its colours
                    bool chestPatch = u > 400 && u < 530 && v > 635 && v < 770;
                    // ... and the marker region, left out of both passes
                    bool marker = u > 485 && v > 640;
                    // The chest patch is skipped before any colour test, so nothing in it changes.
                    if (chestPatch) continue;
                    int i = y * w + x;
                    Color32 c = pixels[i];
                    Color.RGBToHSV(c, out float hue, out float sat, out float val);
                    bool neutral = sat < 0.28f && !marker;                           // visor, silver, graphite
                    bool warm = !marker && sat >= 0.28f && val < 0.45f;              // dark saturated panels
                    if (!neutral && !warm) continue;                                 // everything else stays
                    // graphite floor so every dark cell reads as one material;
                    // warm panels keep a trace of their hue
                    float lum = neutral ? 0.05f + val * 0.34f : val * 0.45f;
                    // Neutral cells map val 0..1 to lum 0.05..0.39, so val 0.5 gives lum 0.22 and
                    // colour (0.202, 0.202, 0.22). Warm cells have val < 0.45, so their lum stays
                    // below about 0.2.
                    Color dark = neutral ? new Color(lum * 0.92f, lum * 0.92f, lum) : new Color(lum, lum * 0.85f, lum * 0.8f);
                    // Every channel stays at or below 0.39, so the byte cast cannot overflow;
                    // alpha is carried over unchanged.
                    pixels[i] = new Color32((byte)(dark.r * 255), (byte)(dark.g * 255), (byte)(dark.b * 255), c.a);
                }
            }
            source.SetPixels32(pixels);
            source.filterMode = FilterMode.Trilinear;   // keep the dark plates sharp at oblique angles
            source.anisoLevel = 4;
            // After this the pixels can no longer be read back, so the cached texture is the only
            // processed copy.
            source.Apply(true, true);                   // rebuild mipmaps and drop the CPU copy
            darkTexture = source;
            return source;
        }

        // The Dark skin's icon — a blade with a hot core and red edge across a dark ground, made in code.
        internal static Sprite DarkIcon()
        {
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "RayRiskDarkIcon" };
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // This is a pixel's distance to the line x = y. The core (d < 7) spans about
                    // |x - y| < 9.9 px, and the halo reaches about |x - y| < 19.8 px.
                    float d = Mathf.Abs(x - y) / 1.414f;                              // distance off the diagonal
                    Color c = Color.Lerp(new Color(0.08f, 0.08f, 0.1f), new Color(0.2f, 0.2f, 0.23f), y / 127f);
                    if (d < 7f) c = Color.Lerp(new Color(1f, 0.9f, 0.85f), new Color(0.95f, 0.08f, 0.05f), Mathf.Clamp01(d / 7f));  // the blade: hot core, red edge
                    else if (d < 14f) c = Color.Lerp(new Color(0.6f, 0.04f, 0.03f), c, (d - 7f) / 7f);                               // faint halo against the ground
                    pixels[y * 128 + x] = c;
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // The pivot is at the centre, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }

        internal struct SwordShape
        {
            public Transform mount;     // where every saber part is parented
            public Vector3 axis;        // unit vector from the mount toward the tip, in the mount's local space
            public float unitsPerMeter; // mount-local units per world meter
            public float length;        // mount to tip, world meters
        }

        internal const float HiltLength = 0.26f, HiltRadius = 0.022f, BladeRadius = 0.02f;   // meters

        internal static readonly Color YellowGlow = new Color(1f, 0.9f, 0.25f);

        // Measures Henry's sword: the mount is the "SwordBase" transform (or the first renderer's parent),
        // and the sword's farthest point from it gives the blade direction, length and scale.
        internal static SwordShape Measure(GameObject root, IList<Renderer> swordRenderers)
        {
            // These defaults are returned unchanged when there is no mount.
            SwordShape shape = new SwordShape { axis = Vector3.up, unitsPerMeter = 1f, length = 0.9f };
            shape.mount = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "SwordBase")
                          ?? (swordRenderers.Count > 0 ? swordRenderers[0].transform.parent : null);
            // With no mount, BuildSaber builds nothing.
            if (!shape.mount) return shape;

            Vector3 farthest = Vector3.zero;
            foreach (Renderer renderer in swordRenderers)
            {
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh mesh = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
                if (!mesh) continue;

                bool readable = mesh.isReadable;
                Bounds bounds = mesh.bounds;
                // unreadable meshes fall back to the eight corners of their bounds
                Vector3[] points = readable ? mesh.vertices
                    : (from sx in new[] { -1f, 1f }
                       from sy in new[] { -1f, 1f }
                       from sz in new[] { -1f, 1f }
                       select bounds.center + Vector3.Scale(bounds.extents, new Vector3(sx, sy, sz))).ToArray();
                // Bone data is read only from readable meshes. Bounds corners are always placed by
                // the renderer's transform.
                BoneWeight[] weights = skinned && readable ? mesh.boneWeights : null;
                Matrix4x4[] binds = skinned && readable ? mesh.bindposes : null;

                for (int i = 0; i < points.Length; i++)
                {
                    Vector3 world;
                    // Only the first bone influence places a vertex. These checks guard against
                    // index range, a count mismatch and a destroyed bone, and any failure falls
                    // back to the renderer's own transform.
                    if (skinned && weights != null && binds != null && weights.Length == points.Length
                        && binds.Length > weights[i].boneIndex0 && skinned.bones.Length > weights[i].boneIndex0
                        && skinned.bones[weights[i].boneIndex0])
                    {
                        int bone = weights[i].boneIndex0;
                        // The bind pose takes the vertex into bone space, and the bone's current
                        // transform takes it to world space.
                        world = skinned.bones[bone].TransformPoint(binds[bone].MultiplyPoint3x4(points[i]));
                    }
                    else
                    {
                        world = renderer.transform.TransformPoint(points[i]);
                    }
                    Vector3 local = shape.mount.InverseTransformPoint(world);
                    // On a tie, the first point found stays.
                    if (local.sqrMagnitude > farthest.sqrMagnitude) farthest = local;
                }
                Log.Info("Measured Henry's sword from " + (readable ? "its mesh" : "its bounds") + ".");
            }

            // This is reached when there were no points, or when every point sat on the mount's
            // origin.
            if (farthest.sqrMagnitude < 1e-8f)
            {
                Log.Warning("Could not measure Henry's sword; the lightsaber uses a default direction.");
                // Only the x scale is used, so a non-uniform mount scale is not accounted for
                // here.
                shape.unitsPerMeter = 1f / Mathf.Max(0.0001f, shape.mount.lossyScale.x);
                return shape;
            }

            // A mount with lossy scale 0.01 and a farthest local point 90 units out gives length
            // 0.9 m and 100 units per meter.
            float length = Vector3.Distance(shape.mount.position, shape.mount.TransformPoint(farthest));
            shape.axis = farthest.normalized;
            shape.unitsPerMeter = farthest.magnitude / Mathf.Max(0.0001f, length);
            shape.length = length;
            return shape;
        }

        // red variants of the saber blade material, cached per yellow blade
        private static readonly Dictionary<Material, Material> redBlades = new Dictionary<Material, Material>();
        internal static readonly Color RedGlow = new Color(1f, 0.12f, 0.08f);

        // the yellow saber blade's cached red twin
        internal static Material RedBlade(Material yellow)
        {
            if (redBlades.TryGetValue(yellow, out Material cached)) return cached;
            Material mat = new Material(yellow) { name = "RayRiskSaberBladeRed" };
            mat.color = new Color(1f, 0.35f, 0.3f);
            if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", new Color(1f, 0.07f, 0.04f));
            if (mat.HasProperty("_EmPower")) mat.SetFloat("_EmPower", 6f);
            redBlades[yellow] = mat;
            return mat;
        }

        // One primitive mesh as a child renderer of the mount; glowing parts cast no shadow and ignore overlays.
        private static CharacterModel.RendererInfo Part(string name, PrimitiveType type, Transform parent, int layer, Material material,
                                         Quaternion rotation, Vector3 position, Vector3 scale, bool glowing)
        {
            GameObject shell = GameObject.CreatePrimitive(type);
            Mesh mesh = shell.GetComponent<MeshFilter>().sharedMesh;
            // The primitive is made only to borrow its built-in mesh. Destroying it at once also
            // removes its collider in the same frame.
            Object.DestroyImmediate(shell);

            GameObject part = new GameObject(name) { layer = layer };
            // Passing false to SetParent means the local values below are in mount space.
            part.transform.SetParent(parent, false);
            part.transform.localRotation = rotation;
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = part.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = glowing ? UnityEngine.Rendering.ShadowCastingMode.Off : UnityEngine.Rendering.ShadowCastingMode.On;
            return new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = renderer.shadowCastingMode, ignoreOverlays = glowing };
        }

        internal static List<CharacterModel.RendererInfo> BuildSaber(SwordShape shape, Material baseMaterial, int layer,
                                                                     out Light glow, out Transform bladeBase, out Transform bladeTip)
        {
            // The outs are set first so the early return leaves them null.
            glow = null; bladeBase = bladeTip = null;
            List<CharacterModel.RendererInfo> parts = new List<CharacterModel.RendererInfo>();
            if (!shape.mount) return parts;     // nothing to hang it from

            float u = shape.unitsPerMeter;      // mount-local units per meter
            // A sword length of 0.9 gives a blade of 0.77. Lengths of 0.5 and 2 clamp to 0.75 and
            // 1.05.
            float blade = Mathf.Clamp(shape.length - 0.13f, 0.75f, 1.05f);   // the emitter's 0.13 short of the old sword tip
            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, shape.axis);   // prefab space is +y

            // Each call makes its own hilt and blade materials. Only the red blade is cached.
            Material hilt = new Material(baseMaterial) { name = "RayRiskSaberHilt" };
            hilt.mainTexture = Texture2D.whiteTexture; hilt.color = new Color(0.32f, 0.32f, 0.35f);
            if (hilt.HasProperty("_EmPower")) hilt.SetFloat("_EmPower", 0f);
            if (hilt.HasProperty("_NormalTex")) hilt.SetTexture("_NormalTex", null);   // flat normals
            if (hilt.HasProperty("_Smoothness")) hilt.SetFloat("_Smoothness", 0.7f);   // satin so the hilt takes a flat readable highlight
            if (hilt.HasProperty("_SpecularStrength")) hilt.SetFloat("_SpecularStrength", 0.6f);
            // The built-in cylinder is 2 units tall and 1 across, so half-length and diameter
            // scales give the hilt's real size. Multiplying by u converts meters to mount units.
            parts.Add(Part("RayRiskSaberHilt", PrimitiveType.Cylinder, shape.mount, layer, hilt, rotation,
                          Vector3.zero, new Vector3(HiltRadius * 2, HiltLength / 2, HiltRadius * 2) * u, false));

            Material bladeMaterial = new Material(baseMaterial) { name = "RayRiskSaberBlade" };
            bladeMaterial.mainTexture = Texture2D.whiteTexture; bladeMaterial.color = new Color(1f, 1f, 0.7f);
            if (bladeMaterial.HasProperty("_NormalTex")) bladeMaterial.SetTexture("_NormalTex", null);
            if (bladeMaterial.HasProperty("_EmTex")) bladeMaterial.SetTexture("_EmTex", Texture2D.whiteTexture);
            if (bladeMaterial.HasProperty("_EmColor")) bladeMaterial.SetColor("_EmColor", new Color(1f, 0.88f, 0.12f));
            if (bladeMaterial.HasProperty("_EmPower")) bladeMaterial.SetFloat("_EmPower", 3.5f);
            float bladeCenter = HiltLength / 2 + blade / 2;                               // blade midpoint, from the hilt's centre
            // The capsule has the same 2-by-1 proportions, caps included. The hilt is centred on
            // the mount, so with a 0.77 m blade the blade centre sits 0.515 m out and the tip 0.9
            // m out.
            parts.Add(Part("RayRiskSaberBlade", PrimitiveType.Capsule, shape.mount, layer, bladeMaterial, rotation,
                          shape.axis * (bladeCenter * u), new Vector3(BladeRadius * 2, blade / 2, BladeRadius * 2) * u, true));

            bladeBase = new GameObject("RayRiskSaberBase").transform;                     // emitter end of the blade
            bladeBase.SetParent(shape.mount, false);
            bladeBase.localPosition = shape.axis * (HiltLength / 2 * u);
            bladeTip = new GameObject("RayRiskSaberTip").transform;
            bladeTip.SetParent(shape.mount, false);
            bladeTip.localPosition = shape.axis * ((HiltLength / 2 + blade) * u);
            GameObject lightObject = new GameObject("RayRiskSaberGlow") { layer = layer };
            lightObject.transform.SetParent(shape.mount, false);
            lightObject.transform.localPosition = shape.axis * (bladeCenter * u);
            glow = lightObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = YellowGlow;
            glow.range = 3f;
            glow.intensity = 2.5f;
            glow.shadows = LightShadows.None;
            return parts;
        }
    }

    // A fading ribbon between the blade's base and tip, sampled while emitting.
    internal sealed class SaberTrail
    {
        private const float TrailLife = 0.14f;
        /// <summary>
        /// At 60 fps a 0.14 s life holds about 9 samples. This cap only bites above roughly 285
        /// fps.
        /// </summary>
        private const int MaxSamples = 40;
        /// <summary>
        /// One material is shared by every trail and is never destroyed by Dispose.
        /// </summary>
        static Material material;
        readonly Transform bladeBase, bladeTip;
        readonly GameObject holder;
        readonly Mesh mesh;
        internal bool emitting, red;

        readonly List<Vector3> bases = new List<Vector3>(), tips = new List<Vector3>();
        readonly List<float> times = new List<float>();

        internal SaberTrail(Transform bladeBase, Transform bladeTip)
        {
            this.bladeBase = bladeBase;
            this.bladeTip = bladeTip;
            if (!material)
            {
                Shader shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Sprites/Default");
                // Returning here leaves holder and mesh null, so Update and Dispose do nothing for
                // this trail. Later trails try the shader lookup again.
                if (!shader) { Log.Warning("No shader for the lightsaber trail; swings will have no trail."); return; }
                material = new Material(shader) { name = "RayRiskSaberTrail" };
                if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }

            // The holder sits unparented at the origin, so the world-space samples can be used
            // directly as vertices.
            holder = new GameObject("RayRiskSaberTrail");
            mesh = new Mesh { name = "RayRiskSaberTrail" };
            mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        internal void Update(float time)
        {
            if (!holder) return;
            // A blade scaled to zero stops adding samples.
            if (emitting && bladeBase && bladeTip && bladeBase.lossyScale.sqrMagnitude > 1e-8f)   // scale dies with the blade
            {
                bases.Add(bladeBase.position); tips.Add(bladeTip.position); times.Add(time);
                // All three lists are trimmed together so index i always refers to the same
                // sample.
                if (times.Count > MaxSamples) { bases.RemoveAt(0); tips.RemoveAt(0); times.RemoveAt(0); }
            }
            // Expiry runs even while not emitting, so the trail fades out after a swing.
            while (times.Count > 0 && time - times[0] > TrailLife) { bases.RemoveAt(0); tips.RemoveAt(0); times.RemoveAt(0); }

            // The mesh is cleared before the n < 2 return so a stale ribbon never lingers.
            mesh.Clear();
            int n = times.Count;
            if (n < 2) return;
            Vector3[] v = new Vector3[n * 2];
            Color[] c = new Color[n * 2];
            Vector2[] uv = new Vector2[n * 2];
            // Each segment gets two triangles per face, with reversed winding for the back face:
            // 12 indices.
            int[] t = new int[(n - 1) * 12];    // double-sided quads
            for (int i = 0; i < n; i++)
            {
                // Fade is 1 for a sample taken this frame and 0 for one TrailLife old.
                float fade = 1f - Mathf.Clamp01((time - times[i]) / TrailLife);
                v[i * 2] = bases[i]; v[i * 2 + 1] = tips[i];
                c[i * 2] = red ? new Color(1f, 0.1f + 0.35f * fade, 0.06f + 0.25f * fade, 0.15f * fade)
                               : new Color(1f, 0.82f + 0.15f * fade, 0.1f + 0.4f * fade, 0.15f * fade);     // base: dim
                c[i * 2 + 1] = red ? new Color(1f, 0.12f + 0.4f * fade, 0.08f + 0.3f * fade, 0.85f * fade * fade)
                                   : new Color(1f, 0.85f + 0.15f * fade, 0.15f + 0.45f * fade, 0.85f * fade * fade);       // tip: brighter, fading with age
                // u runs from oldest (0) to newest (1) sample, and v runs from base (0) to tip
                // (1).
                uv[i * 2] = new Vector2(i / (float)(n - 1), 0f);
                uv[i * 2 + 1] = new Vector2(i / (float)(n - 1), 1f);
            }
            for (int i = 0; i < n - 1; i++)
            {
                int a = i * 2; int q = i * 12;
                t[q] = a; t[q + 1] = a + 1; t[q + 2] = a + 2; t[q + 3] = a + 1; t[q + 4] = a + 3; t[q + 5] = a + 2;
                t[q + 6] = a; t[q + 7] = a + 2; t[q + 8] = a + 1; t[q + 9] = a + 1; t[q + 10] = a + 2; t[q + 11] = a + 3;
            }
            mesh.vertices = v; mesh.colors = c; mesh.uv = uv; mesh.triangles = t;
            // The vertices move through world space every frame, so stale bounds would get the
            // ribbon culled.
            mesh.RecalculateBounds();
        }

        internal void Dispose()
        {
            if (holder) Object.Destroy(holder);
            if (mesh) Object.Destroy(mesh);
        }
    }
}
