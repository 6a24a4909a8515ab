/*
 * Loads an optional custom model, either by parsing a binary rig file with ReyRig or from an asset
 * bundle prefab, checks it, and clones it under the native Animator of both the in-game body model
 * and the survivor display. TryInstall owns every loaded resource and, in its finally block, keeps
 * or destroys them depending on whether both clones installed. Prepare and ValidateAndBind pair 18
 * native bones by name with model bones and record a rest-pose rotation offset for each pair.
 * Install then moves the muzzle to the model's right hand and shows the visual. Each LateUpdate
 * copies native motion onto the model, layers ReyPoses on top and relaxes the display's arms,
 * while native renderers stay forced off and the model's renderers are registered in
 * CharacterModel.baseRendererInfos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace Shadow.RayRisk
{
    /// <summary>
    /// Holds the inactive template root and every texture, material and mesh it creates so Release
    /// can destroy them; the private constructor means instances come only from Load.
    /// </summary>
    sealed class ReyRig
    {
        public GameObject Root { get; private set; }
        readonly List<UnityEngine.Object> resources = new List<UnityEngine.Object>();

        ReyRig() { }

        /// <summary>
        /// Reads the magic value, the bone and part counts, the bones in parent-before-child order,
        /// then each part; any failure releases everything created so far and rethrows.
        /// </summary>
        public static ReyRig Load(string path)
        {
            var rig = new ReyRig();
            try
            {
                using (var file = File.OpenRead(path))
                using (var reader = new BinaryReader(file))
                {
                    // Rejects files above 24 MiB before reading, then compares the first
                    // little-endian uint with the expected magic value.
                    if (file.Length > 24L * 1024L * 1024L || reader.ReadUInt32() != 0x314D5252u)
                        throw new InvalidDataException("Invalid Rey rig header.");
                    var boneCount = reader.ReadUInt16();
                    var partCount = reader.ReadUInt16();
                    // Allows up to 256 bones and 8 parts; a bone count of zero would leave no
                    // bones[0] for AddPart to use as rootBone.
                    if (boneCount == 0 || boneCount > 256 || partCount == 0 || partCount > 8)
                        throw new InvalidDataException("Invalid Rey rig dimensions.");

                    // Prefers the game's deferred standard shader and falls back to Unity's
                    // Standard; Shader.Find gives null for an unknown name, which the boolean
                    // check catches.
                    var shader = Shader.Find("Hopoo Games/Deferred/Standard");
                    if (!shader || !shader.isSupported) shader = Shader.Find("Standard");
                    if (!shader || !shader.isSupported) throw new InvalidDataException("No supported character shader was found.");
                    rig.Root = new GameObject("RayRiskVisual");
                    // The template stays inactive, so clones instantiated from it also start
                    // inactive until Install shows them.
                    rig.Root.SetActive(false);

                    var bones = new Transform[boneCount];
                    var bindPoses = new Matrix4x4[boneCount];
                    for (int i = 0; i < boneCount; i++)
                    {
                        var name = ReadName(reader);
                        var parent = reader.ReadInt16();
                        // The parent must be -1 for the root or an earlier bone, so bones[parent]
                        // already exists and cycles cannot form; bone 3 may name only -1, 0, 1 or
                        // 2.
                        if (parent < -1 || parent >= i) throw new InvalidDataException("Invalid Rey bone parent index.");
                        var position = ReadVector(reader);
                        var bone = new GameObject(name).transform;
                        bone.SetParent(parent < 0 ? rig.Root.transform : bones[parent], false);
                        // The root sits at the origin with no rotation, so this world position is
                        // also the bone's rest position relative to the root.
                        bone.position = position;
                        bones[i] = bone;
                        // Taken right after placement, the bind pose maps root space into this
                        // bone's rest frame, which the skinned vertices depend on.
                        bindPoses[i] = bone.worldToLocalMatrix;
                    }
                    for (int part = 0; part < partCount; part++) rig.AddPart(reader, bones, bindPoses, shader);
                    // The declared part count must consume the stream exactly; leftover bytes
                    // count as a malformed file.
                    if (file.Position != file.Length) throw new InvalidDataException("Unexpected bytes after Rey rig.");
                }
                return rig;
            }
            catch
            {
                // Destroys the partial root and every asset created so far before rethrowing, so a
                // failed load leaves nothing behind.
                rig.Release(false);
                throw;
            }
        }

        /// <summary>
        /// Reads one skinned part: name, counts, per-vertex position, normal, UV and four bone
        /// influences, then triangle indices and an embedded PNG. It builds a texture, material,
        /// mesh and a SkinnedMeshRenderer under Root that uses the shared bones.
        /// </summary>
        void AddPart(BinaryReader reader, Transform[] bones, Matrix4x4[] bindPoses, Shader shader)
        {
            var name = ReadName(reader);
            // Up to 65535 vertices fits Unity's default 16-bit mesh index format; the index count
            // must be a multiple of 3, so 300 indices make 100 triangles.
            var vertexCount = ReadCount(reader, 1, 65535);
            var indexCount = ReadCount(reader, 3, 250000);
            if (indexCount % 3 != 0) throw new InvalidDataException("Invalid Rey triangle count.");
            var vertices = new Vector3[vertexCount];
            var normals = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount];
            var weights = new BoneWeight[vertexCount];
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = ReadVector(reader);
                normals[i] = ReadVector(reader);
                uv[i] = new Vector2(ReadFloat(reader), ReadFloat(reader));
                BoneWeight w = default;
                int bone; float weight;
                // Each influence needs a bone index below bones.Length and a weight from 0 to 1.
                ReadWeight(reader, bones.Length, out bone, out weight); w.boneIndex0 = bone; w.weight0 = weight;
                ReadWeight(reader, bones.Length, out bone, out weight); w.boneIndex1 = bone; w.weight1 = weight;
                ReadWeight(reader, bones.Length, out bone, out weight); w.boneIndex2 = bone; w.weight2 = weight;
                ReadWeight(reader, bones.Length, out bone, out weight); w.boneIndex3 = bone; w.weight3 = weight;
                var total = w.weight0 + w.weight1 + w.weight2 + w.weight3;
                // The four weights must sum to 1 within 0.001: 0.5+0.3+0.2+0 passes, while
                // 0.5+0.4+0.2+0 fails.
                if (Mathf.Abs(total - 1f) > .001f) throw new InvalidDataException("Invalid Rey skin weight total.");
                weights[i] = w;
            }
            var triangles = new int[indexCount];
            // Every index is range-checked against this part's vertices, so no triangle can
            // reference a missing vertex.
            for (int i = 0; i < triangles.Length; i++) triangles[i] = ReadCount(reader, 0, vertexCount - 1);
            // Bounds the PNG to between 24 bytes and 8 MiB; ReadBytes returns fewer bytes at end
            // of stream, which the next check turns into an error.
            var pngLength = ReadCount(reader, 24, 8 * 1024 * 1024);
            var png = reader.ReadBytes(pngLength);
            if (png.Length != pngLength) throw new EndOfStreamException("Incomplete Rey texture.");

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name + " Diffuse" };
            // Each asset joins resources right after it is created, before anything can throw, so
            // Release can still destroy it if decoding fails.
            resources.Add(texture);
            // LoadImage resizes the 2x2 placeholder to the PNG's size, and true marks the texture
            // non-readable, dropping its CPU copy after upload.
            if (!texture.LoadImage(png, true)) throw new InvalidDataException("Could not decode " + name + " texture.");
            texture.anisoLevel = 4;
            var material = new Material(shader) { name = "Rey " + name, mainTexture = texture };
            resources.Add(material);
            if (material.HasProperty("_Color")) material.color = Color.white;
            // Check the property so deferred and forward materials both stay intentionally matte.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .12f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .12f);
            // Triangles come last in the initializer, after vertices, so Unity checks their
            // indices against the new vertex array.
            var mesh = new Mesh { name = "Rey " + name, vertices = vertices, normals = normals, uv = uv,
                                  bindposes = bindPoses, boneWeights = weights, triangles = triangles };
            resources.Add(mesh);
            mesh.RecalculateBounds();
            // Tangents are derived from the normals and UVs assigned just above, so these must be
            // set first.
            mesh.RecalculateTangents();

            var renderer = new GameObject(name).AddComponent<SkinnedMeshRenderer>();
            renderer.transform.SetParent(Root.transform, false);
            renderer.sharedMesh = mesh;
            // All parts share the same bone transforms and bind poses, so they deform together.
            renderer.bones = bones;
            renderer.rootBone = bones[0];
            renderer.sharedMaterial = material;
            renderer.quality = SkinQuality.Bone4;
            // Recomputing bounds from the animated pose keeps the part from being culled when its
            // pose moves it outside the static mesh bounds.
            renderer.updateWhenOffscreen = true;
        }

        /// <summary>
        /// Always destroys the template root; keepResources true leaves mesh, material and texture
        /// alive for clones that still reference them.
        /// </summary>
        public void Release(bool keepResources)
        {
            if (Root) UnityEngine.Object.Destroy(Root);
            if (!keepResources) foreach (var resource in resources) UnityEngine.Object.Destroy(resource);
        }

        static string ReadName(BinaryReader reader)
        {
            // Names are UTF-8 with a 16-bit length prefix and must be 1 to 256 bytes long.
            int length = reader.ReadUInt16();
            if (length == 0 || length > 256) throw new InvalidDataException("Invalid Rey rig name.");
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes);
        }
        static Vector3 ReadVector(BinaryReader reader) => new Vector3(ReadFloat(reader), ReadFloat(reader), ReadFloat(reader));
        /// <summary>
        /// Rejects NaN and infinity so no invalid float reaches transforms or mesh data.
        /// </summary>
        static float ReadFloat(BinaryReader reader) { var v = reader.ReadSingle(); if (float.IsNaN(v) || float.IsInfinity(v)) throw new InvalidDataException("Invalid Rey rig vector."); return v; }
        /// <summary>
        /// Reads a signed 32-bit value and enforces an inclusive min–max range, serving both counts
        /// and indices.
        /// </summary>
        static int ReadCount(BinaryReader reader, int min, int max) { var v = reader.ReadInt32(); if (v < min || v > max) throw new InvalidDataException("Invalid Rey rig count or index."); return v; }
        static void ReadWeight(BinaryReader reader, int boneCount, out int bone, out float weight)
        {
            bone = reader.ReadUInt16(); weight = ReadFloat(reader);
            if (bone >= boneCount || weight < 0f || weight > 1f) throw new InvalidDataException("Invalid Rey skin influence.");
        }
    }

    /// <summary>
    /// Order 1000 makes Unity call this component's methods after scripts at the default order, so
    /// their LateUpdate changes to the native bones come first.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class ReyModel : MonoBehaviour
    {
        const string BundleName = "rayrisk-rey.bundle", RigName = "rayrisk-rey.rig", PrefabAddress = "rayrisk_rey_model";
        /// <summary>
        /// HumanBones and NativeBones are parallel arrays: index i pairs a humanoid slot with a
        /// native bone name, so both must keep the same order and length, with the hips at index 0.
        /// </summary>
        static readonly HumanBodyBones[] HumanBones =
        {
            HumanBodyBones.Hips,      HumanBodyBones.Spine,   HumanBodyBones.Chest,    HumanBodyBones.Head,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg,  HumanBodyBones.LeftFoot,   HumanBodyBones.LeftToes,
            HumanBodyBones.RightUpperLeg,HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,  HumanBodyBones.RightToes,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,  HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm,HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        };
        static readonly string[] NativeBones =
        {
            "pelvis", "stomach", "chest", "head",
            "thigh.l", "calf.l", "foot.l", "toe.l", "thigh.r", "calf.r", "foot.r", "toe.r",
            "upper_arm.l", "lower_arm.l", "hand.l", "upper_arm.r", "lower_arm.r", "hand.r"
        };
        [SerializeField] Transform visualRoot;
        [SerializeField] Transform[] sourceBones;
        [SerializeField] Transform[] targetBones;
        /// <summary>
        /// Indexed by (int)HumanBodyBones and passed to ReyPoses; slots for unmapped bones stay
        /// null.
        /// </summary>
        [SerializeField] Transform[] poseBones;
        [SerializeField] Quaternion[] rotationOffsets;
        [SerializeField] Transform nativeHip, modelHip;
        /// <summary>
        /// Rest hip positions in this object's local space; LateUpdate adds the native hip's
        /// displacement from its rest onto the model's rest hip.
        /// </summary>
        [SerializeField] Vector3 nativeHipAtRest, modelHipAtRest;
        /// <summary>
        /// Set only for the survivor display, which is what turns on arm relaxing in LateUpdate.
        /// </summary>
        [SerializeField] Transform leftUpperArm, leftForearm, rightUpperArm, rightForearm;
        readonly ReyPoses poses = new ReyPoses();
        CharacterModel characterModel;
        ModelSkinController skinController;
        Transform rightHand;
        /// <summary>
        /// Last body position, used to estimate velocity without motor authority; hasBodyPosition
        /// is cleared whenever that sample goes stale.
        /// </summary>
        Vector3 previousBodyPosition;
        bool hasBodyPosition;

        struct BoneBinding { public Transform source, target; public Quaternion offset; }
        /// <summary>
        /// Forwards to ReyPoses with the current time; the pose takes effect through poses.Apply in
        /// the next LateUpdate.
        /// </summary>
        internal void PlayPose(ForcePose pose, Vector3 aim) { poses.Play(pose, aim, Time.time); }
        internal void ReleasePose(ForcePose pose) { poses.Release(pose, Time.time); }

        /// <summary>
        /// A bad model never throws out of here: failures are logged as a warning and the native
        /// model stays. The rig file takes priority when both files exist.
        /// </summary>
        internal static void TryInstall(string pluginPath, Transform bodyModel, Transform display, ManualLogSource log)
        {
            var folder = Path.Combine(Path.GetDirectoryName(pluginPath), "assets");
            var rigPath = Path.Combine(folder, RigName);
            var bundlePath = Path.Combine(folder, BundleName);
            bool useRig = File.Exists(rigPath);
            if (!useRig && !File.Exists(bundlePath))
            {
                log.LogInfo("Rey model missing. Using the fallback model. Optional model path: " + rigPath);
                return;
            }
            // Keep rendering off the server.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;

            var source = useRig ? rigPath : bundlePath;
            ReyRig rig = null;
            AssetBundle bundle = null;
            ReyModel bodyVisual = null, displayVisual = null;
            // Becomes true only after both Install calls succeed, and the finally block uses it to
            // decide what to destroy.
            bool installed = false;
            try
            {
                GameObject prefabObject;
                if (useRig)
                {
                    rig = ReyRig.Load(source);
                    prefabObject = rig.Root;
                }
                else
                {
                    bundle = AssetBundle.LoadFromFile(source);
                    if (!bundle) throw new InvalidDataException("Unity could not open the asset bundle.");
                    prefabObject = bundle.LoadAsset<GameObject>(PrefabAddress);
                    if (!prefabObject) throw new InvalidDataException("Bundle is missing the " + PrefabAddress + " prefab.");
                }
                bodyVisual = Prepare(bodyModel, prefabObject, useRig, false);
                // Both clones come from the same prefab, so for the rig they share its mesh,
                // material and texture assets.
                displayVisual = Prepare(display, prefabObject, useRig, true);
                bodyVisual.Install(); displayVisual.Install(); installed = true;
                log.LogInfo("Loaded local Rey model for the body and survivor display from " + source);
            }
            catch (Exception e)
            {
                log.LogWarning("Using the fallback model. " + source + ": " + e.Message);
            }
            finally
            {
                // On failure both partial components and their clones are destroyed, including a
                // component that was added but never bound.
                if (!installed) { if (bodyVisual) bodyVisual.Discard(); if (displayVisual) displayVisual.Discard(); }
                // On success only the template root is destroyed while its assets stay referenced
                // by the clones; on failure the assets go too.
                if (rig != null) rig.Release(installed);
                // Unload(false) after success frees the bundle but keeps the loaded assets the
                // clones use; Unload(true) after failure drops everything.
                if (bundle) bundle.Unload(!installed);
            }
        }

        /// <summary>
        /// Uses the first Animator under the model root that has the CommandoArmature/ROOT/base
        /// skeleton, adds a ReyModel beside it and clones the prefab under it, kept inactive until
        /// Install.
        /// </summary>
        static ReyModel Prepare(Transform modelRoot, GameObject prefab, bool useRig, bool isDisplay)
        {
            if (!modelRoot) throw new InvalidDataException("The game model root is missing.");
            Animator source = null; Transform sourceSkeleton = null;
            foreach (var animator in modelRoot.GetComponentsInChildren<Animator>(true))
            {
                sourceSkeleton = animator.transform.Find("CommandoArmature/ROOT/base");
                if (!sourceSkeleton) continue;
                source = animator;
                break;
            }
            if (!source) throw new InvalidDataException("The native animation skeleton was not found on " + modelRoot.name + ".");
            var component = source.gameObject.AddComponent<ReyModel>();
            try
            {
                component.visualRoot = UnityEngine.Object.Instantiate(prefab, source.transform, false).transform;
                component.visualRoot.gameObject.SetActive(false);
                component.visualRoot.gameObject.name = "RayRiskVisual";
                component.ValidateAndBind(source, sourceSkeleton, useRig, isDisplay);
                return component;
            }
            catch { component.Discard(); throw; }
        }

        /// <summary>
        /// Returns model bones in NativeBones order, by exact transform name for the rig or through
        /// the single humanoid Avatar for a bundle; missing bones come back null for
        /// ValidateAndBind to judge.
        /// </summary>
        Transform[] GetModelBones(bool useRig)
        {
            var result = new Transform[NativeBones.Length];
            if (useRig)
            {
                var transforms = visualRoot.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < result.Length; i++)
                    result[i] = Array.Find(transforms, child => child.name == NativeBones[i]);
            }
            else
            {
                var animators = visualRoot.GetComponentsInChildren<Animator>(true);
                if (animators.Length != 1 || !animators[0].avatar || !animators[0].avatar.isValid || !animators[0].avatar.isHuman)
                    throw new InvalidDataException("The model needs one Animator with a valid Humanoid Avatar.");
                var animator = animators[0];
                // The model's own Animator is disabled, so only the bindings applied in LateUpdate
                // move its bones.
                animator.enabled = false;
                for (int i = 0; i < result.Length; i++) result[i] = animator.GetBoneTransform(HumanBones[i]);
            }
            return result;
        }

        /// <summary>
        /// Rejects models with no skinned mesh, with physics components, or with missing or
        /// unsupported materials, then builds bone bindings sorted parent-first and records the hip
        /// rest positions.
        /// </summary>
        void ValidateAndBind(Animator source, Transform sourceSkeleton, bool useRig, bool isDisplay)
        {
            var modelBones = GetModelBones(useRig);
            poseBones = new Transform[55];
            var renderers = visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (renderers.Length == 0) throw new InvalidDataException("The model has no skinned mesh.");
            if (visualRoot.GetComponentInChildren<Collider>(true) || visualRoot.GetComponentInChildren<Rigidbody>(true))
                throw new InvalidDataException("The visual prefab must not contain colliders or rigidbodies.");
            foreach (var renderer in renderers)
                if (!renderer.sharedMesh || renderer.bones.Length == 0)
                    throw new InvalidDataException("A skinned mesh is missing its mesh or bones: " + renderer.name);
            foreach (var renderer in visualRoot.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer.sharedMaterials.Length == 0) throw new InvalidDataException("No material assigned to " + renderer.name + ".");
                foreach (var material in renderer.sharedMaterials)
                    if (!material || !material.shader || !material.shader.isSupported || material.shader.name == "Hidden/InternalErrorShader")
                        throw new InvalidDataException("Missing or unsupported material on " + renderer.name + ".");
            }
            var sourceTransforms = new Dictionary<string, Transform>();
            // Indexed by name; if names repeat, the last transform found wins.
            foreach (var transform in sourceSkeleton.GetComponentsInChildren<Transform>(true)) sourceTransforms[transform.name] = transform;
            var bindings = new List<BoneBinding>();
            // Each exposed model bone follows its native bone, keeping the rest-pose rotation difference.
            var sourceModelInverse = Quaternion.Inverse(source.transform.rotation);
            for (int i = 0; i < HumanBones.Length; i++)
            {
                Transform sourceBone, modelBone = modelBones[i];
                if (!sourceTransforms.TryGetValue(NativeBones[i], out sourceBone) || !modelBone)
                {
                    // Toes are optional on either side; any other missing bone rejects the model.
                    if (HumanBones[i] == HumanBodyBones.LeftToes || HumanBones[i] == HumanBodyBones.RightToes) continue;
                    throw new InvalidDataException("Missing exposed rig bone " + HumanBones[i] + ".");
                }
                // Both rotations are taken relative to the animator root, so the offset does not
                // depend on which way the character faces.
                var sourceRotation = sourceModelInverse * sourceBone.rotation;
                var modelRotation = sourceModelInverse * modelBone.rotation;
                bindings.Add(new BoneBinding { source = sourceBone, target = modelBone, offset = Quaternion.Inverse(sourceRotation) * modelRotation });
                // Only bound bones reach poseBones, so skipped toes stay null for ReyPoses.
                poseBones[(int)HumanBones[i]] = modelBone;
                if (HumanBones[i] == HumanBodyBones.RightHand) rightHand = modelBone;
                if (isDisplay) switch (HumanBones[i])
                {
                    case HumanBodyBones.LeftUpperArm: leftUpperArm = modelBone; break;
                    case HumanBodyBones.LeftLowerArm: leftForearm = modelBone; break;
                    case HumanBodyBones.RightUpperArm: rightUpperArm = modelBone; break;
                    case HumanBodyBones.RightLowerArm: rightForearm = modelBone; break;
                }
            }
            // Sorting by hierarchy depth writes parents before children; a child set first would
            // be carried away when its parent later rotates.
            bindings.Sort((a, b) => Depth(a.target).CompareTo(Depth(b.target)));
            sourceBones = new Transform[bindings.Count]; targetBones = new Transform[bindings.Count]; rotationOffsets = new Quaternion[bindings.Count];
            for (int i = 0; i < bindings.Count; i++)
            {
                sourceBones[i] = bindings[i].source; targetBones[i] = bindings[i].target; rotationOffsets[i] = bindings[i].offset;
            }
            // modelBones[0] is the hips, which the loop above guarantees exists because only toes
            // may be skipped.
            nativeHip = sourceTransforms[Pelvis]; modelHip = modelBones[0];
            // Rest positions are captured here, before Install shows the visual or any LateUpdate
            // moves the model hip.
            nativeHipAtRest = transform.InverseTransformPoint(nativeHip.position);
            modelHipAtRest = transform.InverseTransformPoint(modelHip.position);
        }

        /// <summary>
        /// Counts the bone and all its ancestors; only the relative order matters for the sort.
        /// </summary>
        static int Depth(Transform bone) { int r = 0; for (; bone; bone = bone.parent) r++; return r; }
        const string Pelvis = "pelvis";

        /// <summary>
        /// Runs only after both clones validate. The Animator is forced to animate regardless of
        /// renderer visibility so the native skeleton keeps moving while its renderers are hidden.
        /// </summary>
        void Install()
        {
            GetComponent<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Attach the native muzzle point to the model's right hand.
            foreach (var candidate in GetComponentsInChildren<Transform>(true))
            {
                // Skips any MuzzleRight inside the visual and moves only the first native one,
                // zeroing its local pose so it sits exactly on the model's right hand.
                if (candidate.name != "MuzzleRight" || candidate.IsChildOf(visualRoot)) continue;
                candidate.SetParent(rightHand, false);
                candidate.localPosition = Vector3.zero;
                candidate.localRotation = Quaternion.identity;
                break;
            }
            visualRoot.gameObject.SetActive(true);
            RefreshRenderers(0);
            // Snaps the model into the current native pose right away instead of waiting for the
            // next frame.
            LateUpdate();
        }
        /// <summary>
        /// Destroys the clone and this component; Unity defers both destructions to the end of the
        /// frame.
        /// </summary>
        void Discard()
        {
            if (visualRoot) Destroy(visualRoot.gameObject);
            Destroy(this);
        }
        void OnEnable()
        {
            // Returns early until Install has shown the visual; after that, each enable subscribes
            // to skin changes and registers the renderers again.
            if (!visualRoot || !visualRoot.gameObject.activeSelf) return;
            skinController = GetComponentInParent<ModelSkinController>();
            if (skinController) skinController.onSkinApplied += RefreshRenderers;
            RefreshRenderers(0);
        }
        void OnDisable()
        {
            if (skinController) skinController.onSkinApplied -= RefreshRenderers;
            // Clears active poses and the position sample so no velocity is computed across the
            // disabled gap.
            poses.Clear(); hasBodyPosition = false;
        }

        /// <summary>
        /// Matches the onSkinApplied signature but ignores the index. Each call drops destroyed and
        /// earlier visual entries before appending every visual renderer, so repeated calls never
        /// duplicate them.
        /// </summary>
        void RefreshRenderers(int skinIndex)
        {
            var rendererList = visualRoot.GetComponentsInChildren<Renderer>(true);
            // Hide native renderers while retaining every game effect and combat reference.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                if (!renderer.transform.IsChildOf(visualRoot)) renderer.forceRenderingOff = true;
            if (!characterModel) characterModel = GetComponentInParent<CharacterModel>();
            if (!characterModel) return;
            // Starts from an empty list when baseRendererInfos is null.
            var infos = new List<CharacterModel.RendererInfo>(characterModel.baseRendererInfos ?? Array.Empty<CharacterModel.RendererInfo>());
            infos.RemoveAll(info => !info.renderer || info.renderer.transform.IsChildOf(visualRoot));
            foreach (var renderer in rendererList)
                infos.Add(new CharacterModel.RendererInfo {
                    renderer = renderer, defaultMaterial = renderer.sharedMaterial,
                    defaultShadowCastingMode = renderer.shadowCastingMode,
                    ignoresMaterialOverrides = renderer.sharedMaterials.Length > 1
                });
            characterModel.baseRendererInfos = infos.ToArray();
        }

        /// <summary>
        /// Runs after the Animator poses the native skeleton: first hip translation, then rotations
        /// parent-first, then ReyPoses, then arm relaxing for the display.
        /// </summary>
        void LateUpdate()
        {
            // Hip example: if the native hip rests at (0,1,0) local and is now at (0,0.9,0.2), a
            // model hip resting at (0,1.1,0) moves to (0,1.0,0.2), copying the motion but keeping
            // the model's height.
            if (sourceBones == null || !visualRoot) return;
            // Keep Ray's proportions but let the native run/idle motion supply world movement.
            modelHip.position = transform.TransformPoint(modelHipAtRest + transform.InverseTransformPoint(nativeHip.position) - nativeHipAtRest);
            // With the native bone at rest, source rotation times offset gives back the model's
            // rest rotation, so only the native motion away from rest is copied.
            for (int i = 0; i < sourceBones.Length; i++)
                targetBones[i].rotation = sourceBones[i].rotation * rotationOffsets[i];
            if (poseBones != null)
            {
                float deltaTime = Time.deltaTime;
                // ReyPoses gets horizontal ground speed, which is zero while airborne or without a
                // motor.
                poses.Apply(transform, poseBones, Time.time, deltaTime, GroundSpeed(deltaTime));
            }
            // Relax display arms that stay stretched out sideways.
            if (leftUpperArm)
            {
                // All four arm bones are required, so a non-null leftUpperArm means the other
                // three are set as well.
                RelaxExtendedArm(leftUpperArm, leftForearm, -1f);
                RelaxExtendedArm(rightUpperArm, rightForearm, 1f);
            }
        }

        /// <summary>
        /// Returns horizontal speed in units per second. With authority it uses the motor velocity;
        /// otherwise it divides the frame's displacement by deltaTime and discards steps of 5 units
        /// or more, so a 0.2-unit step over 0.02 s gives 10.
        /// </summary>
        float GroundSpeed(float deltaTime)
        {
            var body = characterModel ? characterModel.body : null;
            var motor = body ? body.characterMotor : null;
            if (!motor) { hasBodyPosition = false; return 0f; }
            var current = body.transform.position;
            // Without authority, derive velocity from position changes and ignore large jumps.
            var computed = hasBodyPosition ? current - previousBodyPosition : Vector3.zero;
            // The sample is stored before the grounded check, so airborne frames still keep it
            // current.
            previousBodyPosition = current; hasBodyPosition = true;
            if (!motor.isGrounded) return 0f;
            var velocity = motor.hasEffectiveAuthority ? motor.velocity : deltaTime > 0f && computed.sqrMagnitude < 25f ? computed / deltaTime : Vector3.zero;
            return new Vector2(velocity.x, velocity.z).magnitude;
        }

        void RelaxExtendedArm(Transform upperArm, Transform forearm, float side)
        {
            var upper = (forearm.position - upperArm.position).normalized;
            // The cosine between the upper arm and the body's right axis; side flips it so both
            // arms measure outward.
            float extension = Vector3.Dot(upper, transform.right) * side;
            // Between cosines 0.93 and 0.99 the correction eases from 0 to 66 degrees: an arm
            // straight out (1.0) gets the full 66, and one at 0.96 gets 33.
            float relax = Mathf.SmoothStep(0f, 66f, Mathf.InverseLerp(.93f, .99f, extension));
            // Rotate the upper arm about the body's forward axis.
            upperArm.rotation = Quaternion.AngleAxis(-side * relax, transform.forward) * upperArm.rotation;
        }
    }
}
