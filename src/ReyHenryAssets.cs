/*
 * Loads Rey's meshes and textures from an Assets folder next to the assembly and skins them onto
 * Henry's existing rig at runtime, then keeps that reshaped rig and Henry's weapons in place every
 * frame. Attach reads the rig fit tables and checks Henry's bind joints against them. It hides
 * Henry's body and sword renderers and builds a skinned mesh per part from fitted bind matrices.
 * It adds a saber and hands the bone map and fitted binds to a ReyHenryModel. ReyHenryModel.Setup
 * moves fitted bones and the weapons beside the hands, then records grips and pose bones. Its
 * LateUpdate reapplies those positions after animation, then pose rotations, then snaps the
 * weapons to the hands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using Shadow.RayRisk.Template;
using UnityEngine;

namespace Shadow.RayRisk
{
    internal static class ReyHenryAssets
    {
        /// <summary>
        /// Resolved from the executing assembly's location, so every texture, mesh and RigFit.txt
        /// must sit in an "Assets" folder beside the DLL.
        /// </summary>
        private static readonly string AssetDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets");

        /// <summary>
        /// Parsed parts keyed by file name, shared by every Attach call; a part is added only after
        /// it loads without throwing.
        /// </summary>
        private static readonly Dictionary<string, Part> Parts = new Dictionary<string, Part>();

        /// <summary>PNG bytes straight into a Texture2D; no asset bundles.</summary>
        internal static Texture2D LoadTexture(string name)
        {
            // A missing PNG gives null rather than an exception; LoadIcon then returns null and
            // Attach falls back to a white texture.
            string file = Path.Combine(AssetDir, name + ".png");
            if (!File.Exists(file)) return null;
            // The 2x2 size is only a placeholder: LoadImage resizes the texture to the PNG's own
            // dimensions, and the true flag asks for mipmaps.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "RayRisk" + name };
            // Passing true marks the texture non-readable after upload, so its pixels cannot be
            // read back on the CPU.
            if (!texture.LoadImage(File.ReadAllBytes(file), true))
            {
                Log.Warning("Unreadable texture " + file);
                return null;
            }

            // Trilinear filtering and anisotropy level 4 rely on the mipmaps requested in the
            // constructor.
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 4;
            return texture;
        }

        internal static Sprite LoadIcon(string name)
        {
            var texture = LoadTexture(name);
            // A null texture converts to false, so a missing icon gives a null sprite; the sprite
            // spans the whole image, pivots at its centre and uses 100 pixels per unit.
            return texture ? Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f) : null;
        }

        /// <summary>
        /// fit holds the replacement joint position for each named bone; henry holds reference bind
        /// joints used only to check Henry's rig. Both stay null until LoadFit finishes.
        /// </summary>
        private static Dictionary<string, Vector3> fit, henry;

        /// <summary>
        /// Each non-blank line not starting with '#' reads "kind bone x y z"; kind "fit" goes to
        /// fit and any other kind to henry, and a repeated bone name keeps its last value.
        /// </summary>
        private static void LoadFit()
        {
            if (fit != null) return;
            var fitRead = new Dictionary<string, Vector3>();
            var henryRead = new Dictionary<string, Vector3>();
            foreach (string raw in File.ReadAllLines(Path.Combine(AssetDir, "RigFit.txt")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Fields must be separated by single spaces, since Split(' ') yields empty tokens
                // for repeated spaces.
                string[] tokens = line.Split(' ');
                // Invariant culture keeps "0.5" parsing the same under any system locale.
                var v = new Vector3(
                    float.Parse(tokens[2], CultureInfo.InvariantCulture),
                    float.Parse(tokens[3], CultureInfo.InvariantCulture),
                    float.Parse(tokens[4], CultureInfo.InvariantCulture));
                (tokens[0] == "fit" ? fitRead : henryRead)[tokens[1]] = v;
            }
            // Set only once the whole file is read, so a failed read is tried again.
            fit = fitRead;
            henry = henryRead;
        }

        /// <summary>One mesh file: baked pose, weights and UVs, fixed bone list.</summary>
        private sealed class Part
        {
            /// <summary>
            /// Positions, Normals, Uv and Weights are parallel per-vertex arrays; Bones lists the
            /// names that each BoneWeight index refers to by position.
            /// </summary>
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Vector2[] Uv;
            public BoneWeight[] Weights;
            /// <summary>
            /// Flat index list, three entries per triangle.
            /// </summary>
            public int[] Triangles;
            public string[] Bones;
            /// <summary>
            /// Null when the part has no PNG of the same name.
            /// </summary>
            public Texture2D Texture;
        }

        /// <summary>
        /// Reads a little-endian .mesh file. After the header come the bones, each an ASCII name
        /// prefixed by its length byte. Each vertex then has 52 bytes: 3 position floats, 3 normal
        /// floats, 2 UV floats, 4 bone index bytes and 4 weight floats. Then come the int32
        /// indices.
        /// </summary>
        private static Part Load(string name)
        {
            if (Parts.TryGetValue(name, out Part cached)) return cached;
            Part part = new Part();
            using (var r = new BinaryReader(File.OpenRead(Path.Combine(AssetDir, name + ".mesh"))))
            {
                // Any other first four bytes are refused before any count is trusted.
                if (r.ReadUInt32() != 0x31485952u) throw new InvalidDataException("Bad mesh header in " + name);
                int vertices = r.ReadInt32();
                int triangles = r.ReadInt32();
                int bones = r.ReadByte();
                // Vertex count is capped at 65535, the limit of Unity's default 16-bit index
                // format. The index count must be a multiple of 3 and at most 600000, which bounds
                // the arrays allocated below.
                if (vertices < 1 || vertices > 65535 || triangles < 3 || triangles % 3 != 0
                    || triangles > 600000 || bones < 1) throw new InvalidDataException("Invalid mesh dimensions for " + name);
                part.Bones = new string[bones];
                // Name lengths are one byte, so a bone name is at most 255 characters, and the
                // bone count itself is at most 255.
                for (int i = 0; i < bones; i++) part.Bones[i] = System.Text.Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
                part.Positions = new Vector3[vertices];
                part.Normals = new Vector3[vertices];
                part.Uv = new Vector2[vertices];
                part.Weights = new BoneWeight[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    part.Positions[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    part.Normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    part.Uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    part.Weights[i] = new BoneWeight { boneIndex0 = r.ReadByte(), boneIndex1 = r.ReadByte(), boneIndex2 = r.ReadByte(), boneIndex3 = r.ReadByte(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                }
                part.Triangles = new int[triangles];
                for (int i = 0; i < triangles; i++)
                {
                    part.Triangles[i] = r.ReadInt32();
                    // Every index is checked against the vertex count before the mesh is built.
                    if (part.Triangles[i] < 0 || part.Triangles[i] >= vertices) throw new InvalidDataException("Bad index in " + name);
                }
                // The stream must end exactly after the last index, so a file whose counts don't
                // match its size is refused.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Trailing bytes in " + name);
            }
            part.Texture = LoadTexture(name);
            Parts.Add(name, part);
            return part;
        }

        /// <summary>
        /// Column 3 of a transform matrix holds the translation; replacing it keeps the rotation
        /// and scale while moving the joint.
        /// </summary>
        private static Matrix4x4 WithTranslation(Matrix4x4 m, Vector3 t)
        {
            m.SetColumn(3, new Vector4(t.x, t.y, t.z, 1));
            return m;
        }

        /// <summary>
        /// Rey's meshes skinned onto Henry's rig, with Henry's own body and sword hidden and a saber added.
        /// </summary>
        internal static void Attach(GameObject root)
        {
            LoadFit();
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            // First throws if no skinned renderer uses a mesh named "meshHenry"; nothing has been
            // hidden at that point.
            var source = renderers.OfType<SkinnedMeshRenderer>().First(
                r => r.sharedMesh && r.sharedMesh.name == "meshHenry");
            // Any other renderer whose name contains "sword", in any case, counts as a weapon; it
            // is measured for the saber before it is hidden.
            var weapons = renderers.Where(r => r != source && r.name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            ReyLooks.SwordShape shape = ReyLooks.Measure(root, weapons);
            var hidden = new List<Renderer> { source };
            hidden.AddRange(weapons);

            // Maps each bone name to its first slot in Henry's bone array; null entries and later
            // duplicate names are skipped.
            var boneSlots = new Dictionary<string, int>();
            for (int i = 0; i < source.bones.Length; i++)
                if (source.bones[i] && !boneSlots.ContainsKey(source.bones[i].name)) boneSlots.Add(source.bones[i].name, i);
            var bindposes = source.sharedMesh.bindposes;
            var bind = new Dictionary<string, Matrix4x4>();
            // A bindpose maps mesh space into bone space, so its inverse is the joint's matrix in
            // mesh space, with the joint position in column 3.
            foreach (var pair in boneSlots) bind[pair.Key] = bindposes[pair.Value].inverse;

            // Every reference joint must exist in Henry's rig or Attach throws before hiding
            // anything. Drift only warns: a joint at (0,1,0) against a reference of (0,1.02,0)
            // gives 0.02, which is over 0.01.
            foreach (var pair in henry)
            {
                if (!bind.TryGetValue(pair.Key, out Matrix4x4 transform))
                    throw new InvalidDataException("Henry rig is missing " + pair.Key);
                float drift = Vector3.Distance(transform.GetColumn(3), pair.Value);
                if (drift > 0.01f) Log.Warning("Henry bind joint " + pair.Key + " is " + drift.ToString("0.000") + " from the converter's reference.");
            }
            // Fitted joints keep Henry's bind rotation but take Rey's position; a fit name absent
            // from the rig throws here, still before hiding.
            foreach (var pair in fit) bind[pair.Key] = WithTranslation(bind[pair.Key], pair.Value);

            var model = root.GetComponentInChildren<CharacterModel>(true);
            // Hidden renderers are dropped from the model's list; with no CharacterModel the list
            // is still built but never assigned.
            var infos = model ? model.baseRendererInfos.Where(i => !hidden.Contains(i.renderer)).ToList() : new List<CharacterModel.RendererInfo>();
            // Both parts are loaded (and cached) before anything is hidden, so a bad or missing
            // mesh file is refused with Henry's model left whole.
            foreach (string name in new[] { "Body", "Teeth" }) Load(name);
            // Rendering is forced off and the meshes cleared, so the hidden renderers draw nothing
            // even if re-enabled elsewhere.
            foreach (var r in hidden)
            {
                r.forceRenderingOff = true;
                if (r is SkinnedMeshRenderer smr) smr.sharedMesh = null;
                else if (r.GetComponent<MeshFilter>()) r.GetComponent<MeshFilter>().sharedMesh = null;
            }

            foreach (string name in new[] { "Body", "Teeth" })
            {
                // Returns the part cached by the load above.
                Part part = Load(name);
                var mesh = new Mesh { name = "RayRisk" + name };
                mesh.vertices = part.Positions;
                mesh.normals = part.Normals;
                mesh.uv = part.Uv;
                mesh.boneWeights = part.Weights;
                // Each part bone's bindpose is the inverse of its fitted joint matrix, so every
                // bone name a part lists must exist in Henry's rig.
                mesh.bindposes = part.Bones.Select(b => bind[b].inverse).ToArray();
                // Triangles are set after the vertices because Unity checks the indices against
                // the current vertex count.
                mesh.triangles = part.Triangles;
                mesh.RecalculateBounds();
                // Tangents are computed from the normals and UVs set above.
                mesh.RecalculateTangents();

                // A copy of Henry's material keeps his shader. Emission and the normal map are
                // switched off, and specular and smoothness are lowered, each only if the shader
                // has that property.
                var material = new Material(source.sharedMaterial) { name = "RayRisk" + name };
                material.mainTexture = part.Texture ? part.Texture : Texture2D.whiteTexture;
                material.color = Color.white;
                if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
                if (material.HasProperty("_EmTex")) material.SetTexture("_EmTex", null);
                if (material.HasProperty("_NormalTex")) material.SetTexture("_NormalTex", null);
                if (material.HasProperty("_SpecularStrength")) material.SetFloat("_SpecularStrength", 0.08f);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.15f);

                var holder = new GameObject("RayRisk" + name) { layer = source.gameObject.layer };
                // Parented under Henry's renderer and given its layer, so the new mesh follows the
                // same object and is drawn by the same cameras.
                holder.transform.SetParent(source.transform, false);
                var renderer = holder.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                // Bone order matches part.Bones, so each vertex's bone index resolves to the
                // matching Henry transform.
                renderer.bones = part.Bones.Select(b => source.bones[boneSlots[b]]).ToArray();
                renderer.rootBone = source.rootBone;
                // A fixed 4-unit box, offset one unit along z in local space. Because
                // updateWhenOffscreen is set, Unity recomputes the bounds each frame anyway.
                renderer.localBounds = new Bounds(new Vector3(0, 0, 1), new Vector3(4, 4, 4));
                renderer.sharedMaterial = material;
                renderer.quality = SkinQuality.Bone4;
                renderer.updateWhenOffscreen = true;
                if (model && name == "Body")
                    typeof(CharacterModel).GetField("mainSkinnedMeshRenderer", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(model, renderer);
                infos.Add(new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On });
            }

            // Saber renderers are added to the same list; the glow light and the two blade ends
            // come back through the out parameters.
            infos.AddRange(ReyLooks.BuildSaber(shape, source.sharedMaterial, source.gameObject.layer,
                out Light glow, out Transform bladeBase, out Transform bladeTip));

            // Replacing baseRendererInfos lets CharacterModel manage materials for the new
            // renderers and no longer for the hidden ones.
            if (model) model.baseRendererInfos = infos.ToArray();
            var reyModel = root.AddComponent<ReyHenryModel>();
            // Setup runs before SetSaber because SetSaber applies weapon visibility, which needs
            // the sword and gun found in Setup.
            reyModel.Setup(source, boneSlots, bind, fit.Keys);
            reyModel.SetSaber(glow, bladeBase, bladeTip);
            // The rig must contain bones named "hand.l" and "hand.r", or the dictionary lookup
            // throws.
            AddHandMarkers(root, source, boneSlots);
            Log.Info("Attached Rey's model to " + root.name);
        }

        /// <summary>Named points that ride Rey's hands.</summary>
        private static void AddHandMarkers(GameObject root, SkinnedMeshRenderer source, Dictionary<string, int> slots)
        {
            var locator = root.GetComponentInChildren<ChildLocator>(true);
            // Without a ChildLocator no markers are added.
            if (!locator) return;
            locator.AddChild("ReyHandL", source.bones[slots["hand.l"]]);
            locator.AddChild("ReyHandR", source.bones[slots["hand.r"]]);
        }
    }

    // Pose slots, numbered as Unity's HumanBodyBones because ReyPoses reads the arrays by those numbers.
    internal enum ReyPose { Pelvis = 0, ThighLeft = 1, ThighRight = 2, ShinLeft = 3, ShinRight = 4, FootLeft = 5, FootRight = 6, Spine = 8, Head = 10, ArmLeft = 13, ArmRight = 14, ForearmLeft = 15, ForearmRight = 16, HandLeft = 17, HandRight = 18, Count = 19 }

    /// <summary>
    /// Sits on Henry's root and, after animation each frame, restores the fitted bone positions,
    /// layers pose rotations, keeps the weapons in the hands and applies weapon visibility. Its
    /// fields are serialized, so a clone made with Instantiate keeps them.
    /// </summary>
    public sealed class ReyHenryModel : MonoBehaviour
    {
        [SerializeField] private Transform[] fitBones;
        [SerializeField] private Vector3[] fitPositions;
        [SerializeField] private Transform[] poseBones;
        [SerializeField] private Quaternion[] restRotations;
        [SerializeField] private Transform leftThigh, rightThigh;
        [SerializeField] private Animator animator;
        [SerializeField] private Transform sword, gun;
        [SerializeField] private Vector3 swordScale, gunScale;
        [SerializeField] private Light saberGlow;
        [SerializeField] private Transform saberBase, saberTip;
        [SerializeField] private Transform swordHand, gunHand;
        [SerializeField] private Vector3 swordGripPosition, gunGripPosition;
        [SerializeField] private Quaternion swordGripRotation, gunGripRotation;
        private readonly ReyPoses poses = new ReyPoses();
        private SaberTrail trail;
        private CharacterModel characterModel;
        /// <summary>
        /// Both flags start false, so both weapons stay hidden until ShowWeapons turns them on.
        /// </summary>
        private bool showSword, showGun;

        internal void SetSaber(Light glow, Transform bladeBase, Transform bladeTip) { saberGlow = glow; saberBase = bladeBase; saberTip = bladeTip; ApplyWeaponVisibility(); }
        internal void SetSaberTrail(bool emitting)
        {
            // The trail is created on the first call made after both blade ends exist. It emits
            // only while the sword is shown and turns red on the dark skin.
            if (trail == null && saberBase && saberTip) trail = new SaberTrail(saberBase, saberTip);
            if (trail != null) { trail.emitting = emitting && showSword; trail.red = Dark; }
        }
        private void OnDestroy()
        {
            if (trail != null) trail.Dispose();
        }
        /// <summary>
        /// Clearing on disable means no pose resumes when the component is enabled again.
        /// </summary>
        private void OnDisable() { poses.Clear(); }

        /// <summary>
        /// Captures the weapon's pose in the hand's local space. A weapon 0.1 units along the
        /// hand's forward axis is stored as (0,0,0.1) for a unit-scale hand, and Hold reapplies
        /// that each frame.
        /// </summary>
        private static void Grip(Transform hand, Transform weapon, out Vector3 position, out Quaternion rotation)
        {
            position = hand.InverseTransformPoint(weapon.position);
            rotation = Quaternion.Inverse(hand.rotation) * weapon.rotation;
        }

        private static void Hold(Transform hand, Transform weapon, Vector3 position, Quaternion rotation)
        {
            if (!hand || !weapon) return;
            weapon.position = hand.TransformPoint(position);
            weapon.rotation = hand.rotation * rotation;
        }

        internal bool Dark
        {
            get
            {
                if (!characterModel) characterModel = GetComponent<CharacterModel>() ?? GetComponentInChildren<CharacterModel>();
                // True only when the body's skin index is 1; the CharacterModel found is cached
                // for later calls.
                return characterModel && characterModel.body && characterModel.body.skinIndex == 1u;
            }
        }

        /// <summary>
        /// Only stores the flags; they take effect at the next ApplyWeaponVisibility, which
        /// LateUpdate calls every frame.
        /// </summary>
        internal void ShowWeapons(bool swordShown, bool gunShown)
        {
            showSword = swordShown;
            showGun = gunShown;
        }

        private void ApplyWeaponVisibility()
        {
            // Hiding is done by zero scale, and the scale saved in Setup restores the weapon.
            if (sword) sword.localScale = showSword ? swordScale : Vector3.zero;
            if (gun) gun.localScale = showGun ? gunScale : Vector3.zero;
            if (saberGlow && saberGlow.enabled != showSword) saberGlow.enabled = showSword;
            if (saberGlow && showSword)
                saberGlow.color = Dark ? ReyLooks.RedGlow : ReyLooks.YellowGlow;
        }

        /// <summary>
        /// For each fitted bone, the target local position is the fitted joint's mesh-space
        /// position expressed in the parent's bind frame. With the parent joint at the origin and
        /// no rotation, a fitted joint at (0,1.2,0) gives a local target of (0,1.2,0).
        /// </summary>
        internal void Setup(SkinnedMeshRenderer source, Dictionary<string, int> slots,
            Dictionary<string, Matrix4x4> bind, IEnumerable<string> fitted)
        {
            animator = GetComponentInChildren<Animator>(true);
            // Move Henry's weapons into Rey's hands by editing their local positions alongside the fitted bones.
            var fitBones = new List<Transform>();
            var fitTargets = new List<Vector3>();
            var fittedNames = new HashSet<string>(fitted);
            var siblings = new List<KeyValuePair<Transform, Vector3>>();
            foreach (string name in fitted)
            {
                Transform bone = source.bones[slots[name]];
                Transform parent = bone.parent;
                // Bones without a parent, or whose parent has no bind matrix, are skipped with a
                // warning and are not held in place later.
                if (!parent || !bind.TryGetValue(parent.name, out Matrix4x4 parentBind))
                {
                    Log.Warning("Cannot fit " + name + ": its parent is not a skinned bone.");
                    continue;
                }
                Matrix4x4 parentSpace = parentBind.inverse;
                Matrix4x4 fittedBind = bind[name];
                Vector3 target = parentSpace.MultiplyPoint3x4(fittedBind.GetColumn(3));
                if (name.StartsWith("hand.", StringComparison.Ordinal))
                {
                    // Other unfitted children of a hand's parent are shifted by the same offset as
                    // the hand. A hand moved from (0,0.3,0) to (0,0.25,0.02) adds (0,-0.05,0.02)
                    // to each of them. This is read before the next lines overwrite the hand's
                    // position.
                    Vector3 relocation = target - bone.localPosition;
                    foreach (Transform sibling in parent)
                        if (sibling != bone && !fittedNames.Contains(sibling.name))
                            siblings.Add(new KeyValuePair<Transform, Vector3>(sibling, sibling.localPosition + relocation));
                }
                fitBones.Add(bone);
                fitTargets.Add(target);
                bone.localPosition = target;
                Joint joint = bone.GetComponent<Joint>();
                // A joint connected to the parent gets its anchor set explicitly, so physics pulls
                // the bone toward the fitted position instead of the old one.
                if (joint && joint.connectedBody && joint.connectedBody.transform == parent)
                {
                    joint.autoConfigureConnectedAnchor = false;
                    joint.connectedAnchor = target;
                }
            }
            // Siblings move only after every fitted bone has been placed.
            foreach (var moved in siblings)
            {
                moved.Key.localPosition = moved.Value;
                Log.Info("Moved " + moved.Key.name + " into Rey's hand.");
                // A name containing "sword" goes to the right hand and one containing "gun" to the
                // left. The grip is taken after the move, so it records the new offset.
                if (moved.Key.name.IndexOf("sword", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    sword = moved.Key;
                    swordScale = sword.localScale;
                    swordHand = source.bones[slots["hand.r"]];
                    Grip(swordHand, sword, out swordGripPosition, out swordGripRotation);
                }
                else if (moved.Key.name.IndexOf("gun", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    gun = moved.Key;
                    gunScale = gun.localScale;
                    gunHand = source.bones[slots["hand.l"]];
                    Grip(gunHand, gun, out gunGripPosition, out gunGripRotation);
                }
            }
            // When both weapons are missing, only the sword is named.
            if (!sword || !gun) Log.Warning("Could not find Henry's " + (!sword ? "sword" : "gun") + " to hide when it is not equipped.");
            ApplyWeaponVisibility();
            // LateUpdate does nothing until fitBones is set here.
            this.fitBones = fitBones.ToArray();
            fitPositions = fitTargets.ToArray();

            Func<string, Transform> find = n => source.bones[slots[n]];
            // Only the hand and foot slots get rest rotations, taken from the fitted binds
            // relative to the forearm and calf.
            restRotations = new Quaternion[(int)ReyPose.Count];
            foreach (string side in new[] { "l", "r" })
            {
                bool left = side == "l";
                restRotations[(int)(left ? ReyPose.HandLeft : ReyPose.HandRight)] = (bind["lower_arm." + side].inverse * bind["hand." + side]).rotation;
                restRotations[(int)(left ? ReyPose.FootLeft : ReyPose.FootRight)] = (bind["calf." + side].inverse * bind["foot." + side]).rotation;
            }

            // The slots the enum skips (7, 9, 11 and 12) stay null.
            poseBones = new Transform[(int)ReyPose.Count];
            poseBones[(int)ReyPose.Pelvis] = find("stomach");
            poseBones[(int)ReyPose.Spine] = find("chest");
            poseBones[(int)ReyPose.Head] = find("head");
            foreach (string side in new[] { "l", "r" })
            {
                bool left = side == "l";
                poseBones[(int)(left ? ReyPose.ArmLeft : ReyPose.ArmRight)] = find("upper_arm." + side);
                poseBones[(int)(left ? ReyPose.ForearmLeft : ReyPose.ForearmRight)] = find("lower_arm." + side);
                poseBones[(int)(left ? ReyPose.HandLeft : ReyPose.HandRight)] = find("hand." + side);
                poseBones[(int)(left ? ReyPose.ThighLeft : ReyPose.ThighRight)] = find("thigh." + side);
                poseBones[(int)(left ? ReyPose.ShinLeft : ReyPose.ShinRight)] = find("calf." + side);
                poseBones[(int)(left ? ReyPose.FootLeft : ReyPose.FootRight)] = find("foot." + side);
            }
            leftThigh = find("thigh.l");
            rightThigh = find("thigh.r");
        }

        internal void PlayPose(ForcePose pose, Vector3 aim, float duration = 0f)
        {
            poses.Play(pose, aim, Time.time, duration);
        }

        internal void ReleasePose(ForcePose pose) { poses.Release(pose, Time.time); }

        /// <summary>
        /// This runs after the Animator has written the frame's pose, so these writes override
        /// animation. Visibility is applied even while the animator is disabled.
        /// </summary>
        private void LateUpdate()
        {
            ApplyWeaponVisibility();
            if (fitBones == null || (animator && !animator.enabled)) return;
            // Bind positions first, then pose rotations: a rotation applied onto a moved parent would spin about the wrong point.
            for (int i = 0; i < fitBones.Length; i++)
                if (fitBones[i]) fitBones[i].localPosition = fitPositions[i];
            if (poseBones != null && leftThigh && rightThigh)
            {
                // The thigh-to-thigh vector is flattened to horizontal and crossed with up to get
                // forward. Right at +x from left gives (1,0,0), and its cross with up is (0,0,1).
                // Frames where the thighs nearly coincide horizontally are skipped, so a zero
                // vector is never normalized.
                Vector3 between = Vector3.ProjectOnPlane(rightThigh.position - leftThigh.position, Vector3.up);
                if (between.sqrMagnitude >= 1e-6f)
                {
                    Quaternion facing = Quaternion.LookRotation(Vector3.Cross(between.normalized, Vector3.up), Vector3.up);
                    poses.Apply(facing, poseBones, restRotations, Time.time, Time.deltaTime);
                }
            }
            // Weapons snap to the hands after the poses, so they follow the posed hands; missing
            // hands or weapons are left alone.
            Hold(swordHand, sword, swordGripPosition, swordGripRotation);
            Hold(gunHand, gun, gunGripPosition, gunGripRotation);
            // The trail updates last, so it samples the blade's final position for the frame.
            if (trail != null) trail.Update(Time.time);
        }
    }
}
