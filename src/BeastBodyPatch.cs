/*
 * Harmony postfix on SpeciesController.UpdateStates that swaps a humanoid's human body for a
 * species body prefab from an embedded asset bundle or, when no prefab fits, swaps the human
 * lower-leg mesh for one from a second embedded bundle. Init loads both bundles once, sorts every
 * body prefab into a pool keyed "{species}_{sex}", builds an empty mesh and a transparent pixel,
 * and hooks Camera.onPreRender. Each Postfix call stores the humanoid's rig in _currentRig, and
 * the private accessor properties forward to it, so setup, bone sync and texture work act on that
 * rig only. SetupBundleSkeleton instantiates the prefab, moves its materials onto the game's body
 * shader, pairs its bones with the game skeleton by name and records Hips bind positions;
 * SyncBones copies rotations and the Hips offset each frame. Armor textures are composited into
 * cloned human materials or bound, pre-masked per zone, into the bundle material's overlay slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Harmony runs Postfix after every SpeciesController.UpdateStates call, so all the
    /// per-humanoid work below repeats on each state update rather than once.
    /// </summary>
    [HarmonyPatch(typeof(SpeciesController), "UpdateStates")]
    internal static class BeastBodyPatch
    {
        /// <summary>
        /// Rig of the humanoid being handled. Postfix sets it before touching any accessor
        /// property, and it keeps that value after Postfix returns, so SyncBones and the accessors
        /// act on whichever rig it holds when they run.
        /// </summary>
        internal static BeastBodyRig _currentRig;
        /// <summary>
        /// Lower-leg mesh from legsfix.bundle. Postfix returns at once while this is null, so a
        /// failed legsfix load switches off the bundle bodies as well as the leg swap.
        /// </summary>
        private static Mesh _lowerLegMesh;
        /// <summary>
        /// Bone names of the legsfix renderer, in the same order as the mesh's bone indices. Null
        /// on the mesh-only fallback, which makes Postfix skip SwapMesh.
        /// </summary>
        private static string[] _sourceBoneNames;
        /// <summary>
        /// Prefab of the most recent variant set up; shared by all rigs and overwritten by each
        /// SetupBundleSkeleton call.
        /// </summary>
        private static GameObject _bundlePrefab;
        /// <summary>
        /// Species skin of the variant being handled. Postfix copies the chosen variant's Skin here
        /// before the overlay code runs, and SwapBundleShaders reads it during setup, so it always
        /// reflects the last humanoid processed.
        /// </summary>
        private static Texture2D _bundleSkinTexture;
        /// <summary>
        /// Normal map counterpart of _bundleSkinTexture, set by the same two places.
        /// </summary>
        private static Texture2D _bundleNormalTexture;
        /// <summary>
        /// True only when LoadBeastsBundlePool registered at least one variant; SelectVariant
        /// returns null while it is false.
        /// </summary>
        private static bool _bundleAvailable;
        /// <summary>
        /// Humanoid that Postfix always processes, skipping the network-identity test applied to
        /// every other humanoid.
        /// </summary>
        public static Humanoid ForeignPreviewTarget;
        /// <summary>
        /// Empty sentinel mesh swapped onto the body model to hide it. Every "is the body hidden"
        /// test in this class is a reference comparison against this mesh.
        /// </summary>
        private static Mesh _emptyMesh;
        /// <summary>
        /// 1x1 fully transparent texture bound into overlay slots that have no armor texture.
        /// </summary>
        private static Texture2D _transparentPixel;
        /// <summary>
        /// Property block reused by EnforceNeutralSkinTint; created on first use.
        /// </summary>
        private static MaterialPropertyBlock _bundleSkinColorMpb;
        /// <summary>
        /// Instance IDs of the six overlay textures last logged; with _lastBoundOverlayLogged it
        /// limits the binding log to changes.
        /// </summary>
        private static System.ValueTuple<int,int,int,int,int,int> _lastBoundOverlayIds;

        // Bundle asset pool, keyed "{Species}_{sex}".  Populated once in Init().
        private static readonly Dictionary<string, BundleVariant> _bundleVariants =
            new Dictionary<string, BundleVariant>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Static, so the Visual-children dump happens once per process, not once per rig.
        /// </summary>
        private static bool _hierarchyLogged     = false; // one-time visual dump
        /// <summary>
        /// Gates the Hips lossy-scale compensation block inside SetupBundleSkeleton.
        /// </summary>
        private static bool _diagBundleHipsScaleCompensation = false;

        // The baked texture is the source of truth: this tint is forced to white so
        // the shader adds zero modulation on top of it.
        private static readonly int _skinColorPropId = Shader.PropertyToID("_SkinColor");
        // Snapshot of each SkinnedMeshRenderer's mesh before we swap it out
        private static readonly Dictionary<int, Mesh> _humanBodyMeshCache = new Dictionary<int, Mesh>();

        /// <summary>
        /// Rigs that OnCameraPreRender visits before each camera renders.
        /// </summary>
        internal static readonly HashSet<BeastBodyRig> _activeRigs = new HashSet<BeastBodyRig>();

        /// <summary>
        /// Per-renderer copy of the legsfix mesh with remapped bind poses, keyed by renderer
        /// instance ID, so SwapMesh instantiates the source mesh once per renderer.
        /// </summary>
        private static readonly Dictionary<int, Mesh>        _legMeshCache    = new Dictionary<int, Mesh>();
        /// <summary>
        /// Remapped bone arrays matching _legMeshCache entry for entry; SwapMesh needs both entries
        /// to take its cached path.
        /// </summary>
        private static readonly Dictionary<int, Transform[]> _legBonesCache   = new Dictionary<int, Transform[]>();
        /// <summary>
        /// Per-renderer material clones made by ApplyArmorTextures and ApplySkinTexture, keyed by
        /// renderer instance ID.
        /// </summary>
        private static readonly Dictionary<int, Material>    _legMatCache     = new Dictionary<int, Material>();
        /// <summary>
        /// Material each renderer held before it was cloned. RestoreTextures puts it back and
        /// removes the entry here and in _legMatCache, so the next texture call clones afresh.
        /// </summary>
        private static readonly Dictionary<int, Material>    _legOrigMatCache = new Dictionary<int, Material>();

        // Species whose normal map is shared with another species' texture set.
        private static readonly Dictionary<string, string> _normalSpeciesOverride =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "BTleopard01", "BTlynx01" },
                { "BTleopard02", "BTlynx01" },
                { "BTleopard03", "BTlynx01" },
                { "BTfox01", "fox01" },
                { "BTfox02", "fox01" },
            };

        /// <summary>
        /// One pool entry per "{species}_{sex}" key. When two prefabs classify to the same key,
        /// Priority decides which stays registered.
        /// </summary>
        private sealed class BundleVariant
        {
            /// <summary>
            /// Prefab instantiated by SetupBundleSkeleton; its renderers' shared materials are the
            /// ones rebuilt there.
            /// </summary>
            public GameObject Prefab;
            /// <summary>
            /// Albedo chosen by FindVariantTexture; null when none was found, which makes the
            /// overlay methods do nothing.
            /// </summary>
            public Texture2D  Skin;
            public Texture2D  Normal;
            /// <summary>
            /// 3 for a name ending in _F or _M, 2 for a bare vixen/fox name, 1 for a sex word or
            /// texture-name match, 0 for the lynx default.
            /// </summary>
            public int        Priority;
            /// <summary>Composite key: "{Species}_{sex}".</summary>
            public string Key => Species + "_" + Sex;
            /// <summary>
            /// For suffix matches this is the name before the suffix, except "BTdragon01", which
            /// becomes "dragon".
            /// </summary>
            public string Species = "";
            /// <summary>
            /// Always upper-case 'F' or 'M' after ClassifyVariant.
            /// </summary>
            public char   Sex     = 'F';
            /// <summary>
            /// Which classification rule fired; used only in log lines.
            /// </summary>
            public string Classify = "";

            public BundleVariant() { }
        }

        /// <summary>
        /// Links one game bone to one bundle bone. SyncBones sets the bundle rotation to game
        /// rotation × inverse game rest × bundle rest, so the bundle bone turns by the same
        /// world-space amount the game bone has turned from its rest.
        /// </summary>
        internal struct BonePair
        {
            public Transform  Game;
            public Transform  Bundle;
            /// <summary>
            /// Stored already inverted so the per-frame product in SyncBones needs no
            /// Quaternion.Inverse call.
            /// </summary>
            public Quaternion GameRestWorldInv;
            /// <summary>
            /// World rotation of the bundle bone at bind, from its bind pose or, when the bone has
            /// none, its transform rotation at setup.
            /// </summary>
            public Quaternion BundleRestWorld;
        }

        /// <summary>
        /// Placement-mask channel that limits an overlay: R for legs (pants), G for chest.
        /// </summary>
        private enum MaskChannel : int { R = 0, G = 1 }

        // ── Human body mesh ──────────────────────────────────────────────────

        internal static Mesh GetHumanBodySourceMesh(VisEquipment vis)
        {
            // Finds the real body mesh even while the renderer shows _emptyMesh: first the
            // renderer's current mesh, then the mesh of the model at the current model index, then
            // the snapshot Postfix took before hiding it. Returns null when all three fail.
            SkinnedMeshRenderer body = vis.m_bodyModel;
            if (body == null) return null;
            // The current mesh is used unless it is the hidden sentinel.
            if (body.sharedMesh != null && body.sharedMesh != _emptyMesh) return body.sharedMesh;

            // Index into m_models; only used when it is within the array.
            int modelIndex = vis.GetModelIndex();
            if (vis.m_models != null && modelIndex >= 0 && modelIndex < vis.m_models.Length)
            {
                VisEquipment.PlayerModel model = vis.m_models[modelIndex];
                if (model != null && model.m_mesh != null) return model.m_mesh;
            }

            Mesh cached;
            // Last resort: the snapshot keyed by renderer instance ID. The stale-bundle reset in
            // Postfix clears this cache for all renderers.
            if (!_humanBodyMeshCache.TryGetValue(body.GetInstanceID(), out cached)) return null;
            return cached;
        }

        /// <summary>
        /// Acts only while the renderer holds _emptyMesh, so a mesh that something else put on the
        /// body is never overwritten.
        /// </summary>
        private static void RestoreHumanBodyMesh(VisEquipment vis)
        {
            SkinnedMeshRenderer body = vis.m_bodyModel;
            if (body != null && body.sharedMesh == _emptyMesh)
            {
                Mesh source = GetHumanBodySourceMesh(vis);
                if (source != null) body.sharedMesh = source;
            }
        }

        /// <summary>
        /// Pool-side prefab lookup for callers that need the un-instantiated prefab.
        /// Returns the same skin/normal Texture2D references the prefab was shipped
        /// with.
        /// </summary>
        internal static bool TryGetVariantAssets(string key,
            out GameObject prefab, out Texture2D skin, out Texture2D normal)
        {
            // Outputs are nulled first so a false return always leaves all three null.
            prefab = null; skin = null; normal = null;
            // Keys compare case-insensitively, so "dragon_f" finds "dragon_F".
            if (string.IsNullOrEmpty(key)) return false;
            BundleVariant v;
            if (!_bundleVariants.TryGetValue(key, out v)) return false;
            prefab = v.Prefab;
            skin   = v.Skin;
            normal = v.Normal;
            return true;
        }

        // ── Init ─────────────────────────────────────────────────────────────

        /// <summary>
        /// One-shot initialiser.  Loads the leg mesh from legsfix.bundle, the
        /// species variants from beasts.bundle, and registers the pre-render hook.
        /// </summary>
        internal static void Init()
        {
            // legsfix.bundle
            Stream legsStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BeastTribesFixesMod.assets.bundles.legsfix.bundle");
            // Without the legsfix resource Init returns here, before beasts.bundle, the empty
            // mesh, the transparent pixel and the pre-render hook are set up; _lowerLegMesh stays
            // null and Postfix does nothing.
            if (legsStream == null)
            {
                Plugin.Log.LogWarning("[BeastBodyPatch] legsfix.bundle not found as embedded resource — legs fix disabled.");
                return;
            }

            // Loads the bundle from the embedded resource stream; a null result also disables
            // everything, as above.
            AssetBundle legsBundle = AssetBundle.LoadFromStream(legsStream);
            if (legsBundle == null)
            {
                Plugin.Log.LogWarning("[BeastBodyPatch] Failed to load legsfix.bundle — legs fix disabled.");
                return;
            }

            // Logs every asset name and type for diagnostics; nothing is kept from this pass.
            foreach (UnityEngine.Object asset in legsBundle.LoadAllAssets())
                Plugin.Log.LogInfo($"[BeastBodyPatch] Bundle asset: '{asset.name}' ({asset.GetType().Name})");

            // Preferred path: load the SkinnedMeshRenderer so we can capture the
            // source bone names and remap to the game skeleton.
            SkinnedMeshRenderer sourceSmr = null;
            // The first GameObject whose children hold a SkinnedMeshRenderer is used; later ones
            // are ignored.
            foreach (GameObject go in legsBundle.LoadAllAssets<GameObject>())
            {
                Plugin.Log.LogInfo($"[BeastBodyPatch] Checking GameObject '{go.name}' for SkinnedMeshRenderer...");
                sourceSmr = go.GetComponentInChildren<SkinnedMeshRenderer>();
                if (sourceSmr != null) break;
            }

            // Bone names are copied by index so SwapMesh can look each one up in the target
            // skeleton and keep the mesh's bone indices valid.
            if (sourceSmr != null)
            {
                _lowerLegMesh    = sourceSmr.sharedMesh;
                _sourceBoneNames = new string[sourceSmr.bones.Length];
                for (int i = 0; i < sourceSmr.bones.Length; i++)
                    _sourceBoneNames[i] = sourceSmr.bones[i].name;
                Plugin.Log.LogInfo($"[BeastBodyPatch] Loaded mesh '{_lowerLegMesh.name}' " +
                    $"with {_sourceBoneNames.Length} bones.");
            }
            else
            {
                // Fall back to plain mesh — can only swap mesh, no bone remap.
                Mesh[] meshes = legsBundle.LoadAllAssets<Mesh>();
                // Mesh-only fallback takes the first mesh, or null when there is none (which then
                // disables Postfix). _sourceBoneNames stays null, so Postfix never calls SwapMesh.
                _lowerLegMesh = meshes.Length > 0 ? meshes[0] : null;
                Plugin.Log.LogWarning("[BeastBodyPatch] No SkinnedMeshRenderer in bundle — " +
                    "falling back to mesh-only swap, deformation may look wrong.");
            }

            // Unload(false) frees the bundle itself while the mesh already loaded from it stays
            // usable.
            legsBundle.Unload(false);

            // beasts.bundle
            Stream beastsStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("BeastTribesFixesMod.assets.bundles.beasts.bundle");
            // beasts.bundle is optional: without it no variants exist, _bundleAvailable stays
            // false and Postfix takes the non-bundle branch for every humanoid.
            if (beastsStream == null)
            {
                Plugin.Log.LogInfo("[BeastBodyPatch] beasts.bundle not found as embedded resource — using legsfix + BT originals for all species.");
            }
            else
            {
                AssetBundle beastsBundle = AssetBundle.LoadFromStream(beastsStream);
                if (beastsBundle == null)
                {
                    Plugin.Log.LogWarning("[BeastBodyPatch] Failed to load beasts.bundle.");
                }
                else
                {
                    // Kept loaded and exposed through BeastsBundle; the pool holds prefab and
                    // texture references from it.
                    BeastsBundle = beastsBundle;
                    LoadBeastsBundlePool(beastsBundle);
                }
            }

            // Sentinel that hides the body model; its bounds are a 100-unit cube around the
            // origin.
            _emptyMesh = new Mesh();
            _emptyMesh.name = "btfix_empty";
            _emptyMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100f);

            // 1x1 RGBA32 texture with no mipmaps and linear colour space.
            _transparentPixel = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
            _transparentPixel.name = "btfix_transparent_1x1";
            // Zero in every channel, including alpha.
            _transparentPixel.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
            // Uploads the pixel and drops the CPU copy (makeNoLongerReadable), so it can't be read
            // back later.
            _transparentPixel.Apply(false, true);
            _transparentPixel.wrapMode = TextureWrapMode.Clamp;
            _transparentPixel.filterMode = FilterMode.Point;

            // From here on OnCameraPreRender runs before every camera render for the whole
            // session.
            Camera.onPreRender += OnCameraPreRender;
            Plugin.Log.LogInfo("[BeastBodyPatch] Camera.onPreRender callback registered.");
        }

        // ── Bundle asset pool ────────────────────────────────────────────────
        // Logs the bundle's contents and fills _bundleVariants with a
        // {species}_{sex} prefab map.
        private static void LoadBeastsBundlePool(AssetBundle beastsBundle)
        {
            // Path listing is diagnostic only; a failure is logged and loading goes on.
            try
            {
                string[] allNames = beastsBundle.GetAllAssetNames();
                Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle GetAllAssetNames() returned {allNames.Length} paths:");
                foreach (string n in allNames) Plugin.Log.LogInfo($"  path: '{n}'");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[BeastBodyPatch] GetAllAssetNames() failed: {ex.Message}");
            }

            // Dump every leaf asset so we can see what's inside.
            foreach (UnityEngine.Object asset in beastsBundle.LoadAllAssets())
                Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle asset: '{asset.name}' ({asset.GetType().Name})");

            try
            {
                Texture2D[] textures = beastsBundle.LoadAllAssets<Texture2D>();
                Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle LoadAllAssets<Texture2D>() returned {textures.Length} textures:");
                foreach (Texture2D tex in textures)
                    Plugin.Log.LogInfo($"  Texture2D: '{tex.name}' {tex.width}x{tex.height} format={tex.format}");

                // First pass: a name containing "normal" or "bump" marks a normal map; the first
                // of each kind fills the shared slot.
                foreach (Texture2D tex in textures)
                {
                    if (tex.name.IndexOf("normal", StringComparison.OrdinalIgnoreCase) >= 0
                        || tex.name.IndexOf("bump", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (_bundleNormalTexture == null)
                        {
                            _bundleNormalTexture = tex;
                            Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle normal texture: '{tex.name}'.");
                        }
                    }
                    else if (_bundleSkinTexture == null)
                    {
                        _bundleSkinTexture = tex;
                        Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle skin texture (from Texture2D scan): '{tex.name}'.");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[BeastBodyPatch] LoadAllAssets<Texture2D>() failed: {ex.Message}");
            }

            try
            {
                foreach (Material mat in beastsBundle.LoadAllAssets<Material>())
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append("[BeastBodyPatch] beasts.bundle Material '" + mat.name + "' shader='" +
                        (mat.shader != null ? mat.shader.name : "<null>") + "'");
                    if (mat.shader != null)
                    {
                        int propCount = mat.shader.GetPropertyCount();
                        for (int p = 0; p < propCount; p++)
                        {
                            if (mat.shader.GetPropertyType(p) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
                            string propName = mat.shader.GetPropertyName(p);
                            Texture propTex = mat.GetTexture(propName);
                            sb.Append(" | " + propName + "='" + (propTex != null ? propTex.name : "<null>") + "'");
                        }
                    }
                    sb.Append(" | mainTexture='" + (mat.mainTexture != null ? mat.mainTexture.name : "<null>") + "'");
                    Plugin.Log.LogInfo(sb.ToString());

                    // A material's main texture fills the skin slot only if the Texture2D scan
                    // found none.
                    if (_bundleSkinTexture == null)
                    {
                        Texture2D mainTex2D = mat.mainTexture as Texture2D;
                        if (mainTex2D != null)
                        {
                            _bundleSkinTexture = mainTex2D;
                            Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle skin texture (from material.mainTexture): '{mainTex2D.name}'.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[BeastBodyPatch] Material dump failed: {ex.Message}");
            }

            // The shared slots are reset after the diagnostic passes; the per-variant Skin and
            // Normal found below are what Postfix and setup copy into them later.
            _bundleSkinTexture   = null;
            _bundleNormalTexture = null;

            // Per-variant registry reset — populated below, drives
            // SelectVariant at every setup call.
            _bundleVariants.Clear();

            // Pre-scan texture names once so FindVariantTexture is a hash
            // lookup per variant.
            Dictionary<string, Texture2D> texByName = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
            // Name-to-texture map built once so each variant's lookups are dictionary hits; names
            // compare case-insensitively.
            try
            {
                foreach (Texture2D tex in beastsBundle.LoadAllAssets<Texture2D>())
                {
                    if (tex == null) continue;
                    // On duplicate names the first texture returned by LoadAllAssets wins.
                    if (!texByName.ContainsKey(tex.name)) texByName[tex.name] = tex;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[BeastBodyPatch] Texture2D enumeration failed during variant discovery: {ex.Message}");
            }

            // Every GameObject asset with at least one SkinnedMeshRenderer, inactive children
            // included, becomes a variant candidate.
            foreach (GameObject go in beastsBundle.LoadAllAssets<GameObject>())
            {
                SkinnedMeshRenderer[] smrs =
                    go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // A GameObject with no skinned renderer is not a body prefab and is skipped.
                if (smrs.Length == 0) continue;

                Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle GO '{go.name}', {smrs.Length} SMRs:");
                foreach (SkinnedMeshRenderer s in smrs)
                {
                    Plugin.Log.LogInfo(
                        $"  SMR '{s.name}' mesh={s.sharedMesh?.name ?? "null"} bones={s.bones.Length} " +
                        $"mat='{s.sharedMaterial?.name ?? "null"}' mainTex='{(s.sharedMaterial?.mainTexture != null ? s.sharedMaterial.mainTexture.name : "null")}'");
                }

                // ── Variant classification: pick species + sex ────────────────────
                string species;
                char   sex;
                string reason;
                int    priority;
                // Yields species, sex, a reason string and a priority; the key is species + "_" +
                // sex.
                ClassifyVariant(go, smrs, texByName, out species, out sex, out reason, out priority);

                // Albedo and normal are looked up separately; either may be null.
                Texture2D varSkin   = FindVariantTexture(texByName, species, sex, smrs, isNormal: false);
                Texture2D varNormal = FindVariantTexture(texByName, species, sex, smrs, isNormal: true);
                BundleVariant v = new BundleVariant { Prefab = go, Skin = varSkin, Normal = varNormal,
                                                      Species = species, Sex = sex,
                                                      Priority = priority, Classify = reason };
                BundleVariant existing;
                // On a key collision a lower priority loses and is skipped; an equal or higher one
                // replaces the entry, so among equals the last in LoadAllAssets order wins.
                // Example: "BTfox01_M" (priority 3) beats a prefab named "fox" (priority 2, same
                // key) whatever their order.
                if (_bundleVariants.TryGetValue(v.Key, out existing))
                {
                    // Higher priority replaces; ties also replace so the
                    // LoadAllAssets order decides.
                    if (priority < existing.Priority)
                    {
                        Plugin.Log.LogInfo($"[BeastBodyPatch] Variant skipped: key='{v.Key}' " +
                            $"prefab='{go.name}' prio={priority}({reason}) — " +
                            $"loses to existing prefab='{existing.Prefab.name}' prio={existing.Priority}({existing.Classify}).");
                        continue;
                    }
                    Plugin.Log.LogWarning($"[BeastBodyPatch] Duplicate variant key '{v.Key}' — replacing " +
                        $"GO '{existing.Prefab.name}' prio={existing.Priority}({existing.Classify}) → " +
                        $"'{go.name}' prio={priority}({reason}).");
                }
                // Registers or replaces the entry for this key.
                _bundleVariants[v.Key] = v;

                Plugin.Log.LogInfo($"[BeastBodyPatch] Variant registered: key='{v.Key}' " +
                    $"prefab='{go.name}' skin='{varSkin?.name ?? "<null>"}' " +
                    $"normal='{varNormal?.name ?? "<null>"}' prio={priority} [{reason}]");
            }

            // The pool is usable only when at least one variant was registered.
            _bundleAvailable = _bundleVariants.Count > 0;
            if (_bundleAvailable)
                Plugin.Log.LogInfo($"[BeastBodyPatch] beasts.bundle loaded: {_bundleVariants.Count} variant(s) — keys=[{string.Join(", ", _bundleVariants.Keys)}]");
            else
                Plugin.Log.LogInfo("[BeastBodyPatch] beasts.bundle loaded but no suitable GO found.");
        }

        // SelectVariant: picks the right bundle prefab for the player's current
        // species + model index.  Returns null → caller falls back to the BT
        // original body.
        private static BundleVariant SelectVariant(SpeciesController controller, int modelIdx)
        {
            // No pool means null, and Postfix falls back to the human body path.
            if (!_bundleAvailable) return null;
            // The "_skin" suffix is removed so species keys match the pool.
            string species = GetCleanSpecies(controller);   // strips _skin
            if (string.IsNullOrEmpty(species)) return null;
            // Model index 1 selects female; every other index selects male.
            char wantedSex = (modelIdx == 1) ? 'F' : 'M';

            BundleVariant hit;
            // Exact sex first. Example: species "BTlynx01", index 0 → "BTlynx01_M"; if only
            // "BTlynx01_F" exists, the fallback below returns it with a warning.
            if (_bundleVariants.TryGetValue(species + "_" + wantedSex, out hit)) return hit;
            char fallbackSex = (wantedSex == 'F') ? 'M' : 'F';
            BundleVariant alt;
            // Opposite sex as fallback, logged each time it is used.
            if (_bundleVariants.TryGetValue(species + "_" + fallbackSex, out alt))
            {
                Plugin.Log.LogWarning(
                    $"[BeastBodyPatch] SelectVariant: no '{species}_{wantedSex}' in bundle — " +
                    $"falling back to '{alt.Key}'.  Character may look off if male/female proportions differ.");
                return alt;
            }
            // Null when neither sex exists for the species.
            return null;
        }

        // Derive a prefab's species + sex from its name, falling back to its
        // material texture names and finally to the lynx default.
        private static void ClassifyVariant(
            GameObject go, SkinnedMeshRenderer[] smrs,
            Dictionary<string, Texture2D> texByName,
            out string species, out char sex, out string reason, out int priority)
        {
            // A null name is treated as empty so the regex and IndexOf calls below never see null.
            string goName = go.name ?? "";

            // ── Tier 1: _M / _F suffix on the GO name.
            Match m = System.Text.RegularExpressions.Regex.Match(
                goName, @"^(?<sp>.+)_(?<sex>[FMfm])$");
            // The greedy species group means the last "_" before a single F/M letter splits the
            // name. Example: "BTwolf01_f" → species "BTwolf01", sex 'F'; "BTdragon01_M" → species
            // "dragon".
            if (m.Success) {
                string sp = m.Groups["sp"].Value;
                species = sp.Equals("BTdragon01", StringComparison.OrdinalIgnoreCase) ? "dragon" : sp;
                sex     = char.ToUpperInvariant(m.Groups["sex"].Value[0]);
                reason  = "GO-suffix-match";
                priority = 3; // highest; explicit (species_F/M) prefab wins all
                return;
            }

            // ── Tier 1b: "female" / "male" anywhere in the GO name.
            if (goName.IndexOf("female", StringComparison.OrdinalIgnoreCase) >= 0) {
                // "female" is tested before "male" because every name containing "female" also
                // contains "male".
                species  = GuessSpeciesFromName(goName);
                sex      = 'F';
                reason   = "GO-name-female";
                priority = 1;
                // An empty guessed species falls through to the later tiers, which assign every
                // out value again.
                if (species.Length > 0) return;
            } else if (goName.IndexOf("male", StringComparison.OrdinalIgnoreCase) >= 0) {
                species  = GuessSpeciesFromName(goName);
                sex      = 'M';
                reason   = "GO-name-male";
                priority = 1;
                if (species.Length > 0) return;
            }

            // ── Tier 1c: unsuffixed dimorphic canids ("vixen" / "fox") ────────
            {
                // Lower-casing makes the token test case-insensitive.
                string goLower = goName.ToLowerInvariant();
                // "vixen" is tested before "fox"; each token maps to a fixed species and sex.
                foreach (var (token, tokenSpecies, tokenSex) in new[] {
                    ("vixen", "BTfox01", 'F'), ("fox", "BTfox01", 'M'),
                })
                {
                    // Matches the whole name or the token followed by a non-letter. Example:
                    // "fox_rig" → BTfox01 male; "foxy" fails because 'y' is a letter; "Vixen" →
                    // BTfox01 female.
                    if (goLower == token ||
                        (goLower.Length > token.Length
                         && goLower.StartsWith(token, StringComparison.Ordinal)
                         && !char.IsLetter(goLower[token.Length])))  // word boundary
                    {
                        species = tokenSpecies;
                        sex     = tokenSex;
                        reason  = "GO-name-dimorphic('" + token + "')";
                        priority = 2;
                        return;
                    }
                }
            }

            // ── Tier 2: material texture name on an SMR ────────
            foreach (SkinnedMeshRenderer smr in smrs) {
                // Renderers without a material or main texture are skipped.
                if (smr == null || smr.sharedMaterial == null) continue;
                Texture tex = smr.sharedMaterial.mainTexture;
                if (tex == null) continue;
                Match n = System.Text.RegularExpressions.Regex.Match(
                    tex.name, @"^(?<sp>.+)_(?<sex>[FMfm])$");
                // Same split rule as tier 1 applied to the texture name. Example: texture
                // "BTdeer01_M" → species "BTdeer01", male. No dragon renaming happens on this
                // tier.
                if (n.Success) {
                    species = n.Groups["sp"].Value;
                    sex     = char.ToUpperInvariant(n.Groups["sex"].Value[0]);
                    reason  = "tex-match '" + tex.name + "'";
                    priority = 1;
                    return;
                }
            }

            // Priority 0, so any classified prefab with the same key replaces this default.
            species = "BTlynx01";
            sex     = 'F';
            reason  = "legacy-default";
            priority = 0;
        }

        // For a GO name carrying a sex word, try to extract a species key.
        private static string GuessSpeciesFromName(string name)
        {
            // Lower-cased once for the substring tests.
            string low = name.ToLowerInvariant();
            // "vixen" anywhere means BTfox01 regardless of other words.
            if (low.IndexOf("vixen", StringComparison.Ordinal) >= 0) return "BTfox01";
            // Known-good colloquial names.
            foreach (string known in new[] { "lynx", "wolf", "fox", "lizard", "dragon", "deer", "cat" })
                if (low.IndexOf(known, StringComparison.Ordinal) >= 0) return "BT" + known + "01";
            // Unknown naming — strip sex markers and use what remains.
            string stripped = System.Text.RegularExpressions.Regex.Replace(name,
                @"(?i)(_female|_male|female|male|_M$|_F$)", "").Trim('_');
            // Example: "Bear_Female" → "Bear"; "otter_male" → "otter". An empty result makes
            // ClassifyVariant move to its later tiers.
            return stripped;
        }

        // Select the albedo or normal texture for a (species, sex, renderers)
        // tuple.  Null when nothing plausible exists.
        private static Texture2D FindVariantTexture(Dictionary<string, Texture2D> texByName,
            string species, char sex, SkinnedMeshRenderer[] smrs, bool isNormal)
        {
            // Key in the same "{species}_{sex}" form as the pool, e.g. "BTwolf01_F".
            string key = species + "_" + sex;

            // Lizard and dragon read their textures straight from the material.
            if (species == "BTlizard01" || species == "dragon")
            {
                // Lizard and dragon look at material properties first; for dragon only materials
                // whose name contains "FoxUV_Baked" count. When nothing is found here, the
                // name-based search below still runs.
                foreach (SkinnedMeshRenderer smr in smrs)
                {
                    Material mat = smr != null ? smr.sharedMaterial : null;
                    if (mat == null) continue;
                    if (species == "dragon" && mat.name.IndexOf("FoxUV_Baked", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    // Normals come from _BumpMap, albedo from _BaseMap, and albedo also falls back
                    // to the material's main texture.
                    string prop = isNormal ? "_BumpMap" : "_BaseMap";
                    if (mat.HasProperty(prop))
                    {
                        Texture2D propTex = mat.GetTexture(prop) as Texture2D;
                        if (propTex != null) return propTex;
                    }
                    if (!isNormal)
                    {
                        Texture2D mainTex = mat.mainTexture as Texture2D;
                        if (mainTex != null) return mainTex;
                    }
                }
            }

            // Albedo order: "{key}_baked", then "{key}", then the first renderer's main texture.
            // Example for BTwolf01 female: "BTwolf01_F_baked", then "BTwolf01_F".
            if (!isNormal)
            {
                Texture2D baked;
                if (texByName.TryGetValue(key + "_baked", out baked))
                {
                    Plugin.Log.LogInfo($"[BeastBodyPatch] FindVariantTexture: preferring '{baked.name}' over bare '{key}' (if any) because an authored '_baked' sibling is present.");
                    return baked;
                }
                Texture2D exact;
                if (texByName.TryGetValue(key, out exact)) return exact;
                foreach (SkinnedMeshRenderer smr in smrs)
                {
                    if (smr == null || smr.sharedMaterial == null) continue;
                    Texture2D mainTex = smr.sharedMaterial.mainTexture as Texture2D;
                    if (mainTex != null) return mainTex;
                }
                return null;
            }

            // Normal search may borrow another species' set. Example: BTleopard02 male searches
            // for names containing "btlynx01" or "btlynx01_m".
            string normalSpecies = species;
            string normalKey = key;
            string overrideSpecies;
            if (_normalSpeciesOverride.TryGetValue(species, out overrideSpecies) && !string.IsNullOrEmpty(overrideSpecies))
            {
                normalSpecies = overrideSpecies;
                normalKey = overrideSpecies + "_" + sex;
            }

            // First texture in dictionary order whose name has "normal" or "bump" and contains the
            // species or key wins.
            foreach (KeyValuePair<string, Texture2D> kv in texByName)
            {
                string lower = kv.Key.ToLowerInvariant();
                if (lower.IndexOf("normal", StringComparison.Ordinal) < 0 && lower.IndexOf("bump", StringComparison.Ordinal) < 0) continue;
                if (lower.IndexOf(normalSpecies.ToLowerInvariant(), StringComparison.Ordinal) >= 0
                    || lower.IndexOf(normalKey.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                    return kv.Value;
            }
            // Last resort: any normal or bump texture in the bundle, so a species with no normal
            // of its own still gets one when any exists.
            foreach (KeyValuePair<string, Texture2D> kv in texByName)
            {
                string lower = kv.Key.ToLowerInvariant();
                if (lower.IndexOf("normal", StringComparison.Ordinal) >= 0 || lower.IndexOf("bump", StringComparison.Ordinal) >= 0)
                    return kv.Value;
            }
            // Null only when the bundle has no normal or bump texture at all.
            return null;
        }

        // ── Rig access ───────────────────────────────────────────────────────

        private static BeastBodyRig GetOrAddRig(Humanoid host)
        {
            // Reuses the rig component on the host or adds one; Host is refreshed on every call.
            BeastBodyRig rig = host.GetComponent<BeastBodyRig>();
            if (rig == null) rig = host.gameObject.AddComponent<BeastBodyRig>();
            rig.Host = host;
            return rig;
        }

        /// <summary>
        /// True only after setup completed for this host and its instance still exists.
        /// </summary>
        internal static bool IsBundleReadyFor(Humanoid host)
        {
            if (host == null) return false;
            BeastBodyRig rig = host.GetComponent<BeastBodyRig>();
            return rig != null && rig.SkeletonReady && rig.BundleInstance != null;
        }

        /// <summary>
        /// Only answers for rigs that currently hide the human body; a linear scan over the bone
        /// pairs.
        /// </summary>
        internal static Transform TryGetBundleBone(Humanoid host, Transform gameBone)
        {
            if (host == null || gameBone == null) return null;
            BeastBodyRig rig = host.GetComponent<BeastBodyRig>();
            if (rig == null || !rig.HideHumanBodyBundle || !rig.SkeletonReady || rig.BonePairs == null) return null;
            BonePair[] pairs = rig.BonePairs;
            for (int i = 0; i < pairs.Length; i++)
                if (pairs[i].Game == gameBone) return pairs[i].Bundle;
            return null;
        }

        /// <summary>
        /// Compares the bundle bone's full name, numeric suffix included.
        /// </summary>
        internal static Transform TryFindBundleBoneByName(Humanoid host, string name)
        {
            if (host == null || string.IsNullOrEmpty(name)) return null;
            BeastBodyRig rig = host.GetComponent<BeastBodyRig>();
            if (rig == null || !rig.SkeletonReady || rig.BonePairs == null) return null;
            BonePair[] pairs = rig.BonePairs;
            for (int i = 0; i < pairs.Length; i++)
            {
                Transform bundle = pairs[i].Bundle;
                if (bundle != null && bundle.name == name) return bundle;
            }
            return null;
        }

        /// <summary>
        /// IsChildOf counts the instance root itself as a match.
        /// </summary>
        internal static bool IsBundleBone(Humanoid host, Transform bone)
        {
            if (host == null || bone == null) return false;
            BeastBodyRig rig = host.GetComponent<BeastBodyRig>();
            if (rig == null || rig.BundleInstance == null) return false;
            return bone.IsChildOf(rig.BundleInstance.transform);
        }

        // Per-instance state lives on _currentRig; these accessors forward to it.
        private static string _activeBundleVariantKey  { get { return _currentRig?.ActiveBundleVariantKey; } set { if (_currentRig != null) _currentRig.ActiveBundleVariantKey = value; } }
        /// <summary>
        /// All accessors below forward to _currentRig. With no rig set, getters return false, null,
        /// -1 or zero and setters do nothing, so every write made during Postfix lands on the rig
        /// chosen at its start.
        /// </summary>
        private static bool _verboseSetupLogged      { get { return _currentRig != null && _currentRig.VerboseSetupLogged; }     set { if (_currentRig != null) _currentRig.VerboseSetupLogged = value; } }

        // Shared prefab-bundle asset pool.  Null if the bundle isn't embedded in
        // the DLL or failed to load.
        internal static AssetBundle BeastsBundle { get; private set; }

        /// <summary>
        /// The instantiated prefab for this rig; null before setup and after a reset or failure.
        /// </summary>
        private static GameObject  _bundleInstance { get { return _currentRig?.BundleInstance; }     set { if (_currentRig != null) _currentRig.BundleInstance = value; } }
        /// <summary>
        /// Game/bundle bone pairs built by SetupBundleSkeleton; SyncBones returns at once while
        /// this is null.
        /// </summary>
        private static BonePair[]  _bonePairs      { get { return _currentRig?.BonePairs; }          set { if (_currentRig != null) _currentRig.BonePairs      = value; } }
        /// <summary>
        /// True only after SetupBundleSkeleton completed; Postfix retries setup on each call while
        /// it is false.
        /// </summary>
        private static bool _skeletonReady           { get { return _currentRig != null && _currentRig.SkeletonReady; }         set { if (_currentRig != null) _currentRig.SkeletonReady = value; } }
        /// <summary>
        /// Index of the first pair whose game bone is named "Hips"; -1 disables the Hips position
        /// sync.
        /// </summary>
        private static int _hipsPairIndex {
            get { return _currentRig != null ? _currentRig.HipsPairIndex : -1; }
            set { if (_currentRig != null) _currentRig.HipsPairIndex = value; }
        }
        /// <summary>
        /// Game Hips bind position in player-local space, taken from the game bind poses.
        /// </summary>
        private static Vector3 _gameHipsBindPlayerLocal { get { return _currentRig != null ? _currentRig.GameHipsBindPlayerLocal   : Vector3.zero; } set { if (_currentRig != null) _currentRig.GameHipsBindPlayerLocal   = value; } }
        /// <summary>
        /// Bundle Hips position in player-local space at setup; SyncBones adds the game Hips offset
        /// to it.
        /// </summary>
        private static Vector3 _bundleHipsBindPlayerLocal { get { return _currentRig != null ? _currentRig.BundleHipsBindPlayerLocal : Vector3.zero; } set { if (_currentRig != null) _currentRig.BundleHipsBindPlayerLocal = value; } }
        /// <summary>
        /// SyncBones moves the Hips only while this is true.
        /// </summary>
        private static bool _hipsBindCaptured        { get { return _currentRig != null && _currentRig.HipsBindCaptured; }      set { if (_currentRig != null) _currentRig.HipsBindCaptured = value; } }
        /// <summary>
        /// When false SyncBones keeps the vertical Hips offset at zero; setup sets it true whenever
        /// a Hips pair exists.
        /// </summary>
        private static bool _useFullXyzHipsSync      { get { return _currentRig != null && _currentRig.UseFullXyzHipsSync; }    set { if (_currentRig != null) _currentRig.UseFullXyzHipsSync = value; } }
        private static bool _postSyncLogged          { get { return _currentRig != null && _currentRig.PostSyncLogged; }        set { if (_currentRig != null) _currentRig.PostSyncLogged = value; } }
        private static bool _visibleRenderersLogged  { get { return _currentRig != null && _currentRig.VisibleRenderersLogged; }  set { if (_currentRig != null) _currentRig.VisibleRenderersLogged = value; } }
        /// <summary>
        /// Per-rig clone of the bundle material with overlay slots silenced; the overlay and
        /// restore methods write into it.
        /// </summary>
        private static Material    _bundleCleanMat { get { return _currentRig?.BundleCleanMat; }   set { if (_currentRig != null) _currentRig.BundleCleanMat = value; } }

        /// <summary>
        /// Same material, exposed read-only for other classes.
        /// </summary>
        internal static Material BundleCleanMaterial { get { return _bundleCleanMat; } }
        /// <summary>
        /// Set each Postfix from the hidden-mask result; OnCameraPreRender re-hides the body while
        /// it is true.
        /// </summary>
        private static bool _isDigitigradeActive     { get { return _currentRig != null && _currentRig.IsDigitigradeActive; }  set { if (_currentRig != null) _currentRig.IsDigitigradeActive = value; } }
        /// <summary>
        /// True while a bundle body replaces the human parts for this rig; also makes
        /// OnCameraPreRender re-hide the body.
        /// </summary>
        private static bool _hideHumanBody           { get { return _currentRig != null && _currentRig.HideHumanBodyBundle; }  set { if (_currentRig != null) _currentRig.HideHumanBodyBundle = value; } }

        /// <summary>
        /// The legsfix mesh and bone names, exposed read-only for other classes.
        /// </summary>
        internal static Mesh SourceLegMesh { get { return _lowerLegMesh; } }
        internal static string[] SourceLegBoneNames { get { return _sourceBoneNames; } }

        // ── Postfix ───────────────────────────────────────────────────────────

        [HarmonyPostfix]
        public static void Postfix(SpeciesController __instance)
        {
            // A null instance or a missing legsfix mesh ends the call, bundle bodies included.
            if (__instance == null) return;
            if (_lowerLegMesh == null) return;

            // Any exception below is logged and swallowed, so UpdateStates' caller never sees it.
            try
            {
                Humanoid btPlayer = __instance.BTPlayer;
                if (btPlayer == null) return;

                // The preview target always renders; other humanoids only pass
                // when they carry a network ZDOID or no local player exists yet.
                if (btPlayer != ForeignPreviewTarget) {
                    // A ZDOID that prints as "0:0" counts as having no network identity; an
                    // exception also counts as none.
                    bool btPlayerIsNetworkRemote = false;
                    try {
                        btPlayerIsNetworkRemote = btPlayer.GetZDOID().ToString() != "0:0";
                    } catch { }
                    // Once a local player exists, only humanoids with a non-zero ZDOID (or the
                    // preview target) go on; before that every humanoid passes.
                    if (!btPlayerIsNetworkRemote && Player.m_localPlayer != null) return;
                }

                // Both the VisEquipment and its body model are needed: the body's parent is the
                // Visual root searched below.
                if (btPlayer.m_visEquipment == null || btPlayer.m_visEquipment.m_bodyModel == null) return;

                // From here every accessor property reads and writes this humanoid's rig.
                _currentRig = GetOrAddRig(btPlayer);
                // Visual root whose children hold the per-gender part renderers.
                Transform parent = btPlayer.m_visEquipment.m_bodyModel.transform.parent;

                List<SkinnedMeshRenderer> lowerLegSMRs = new List<SkinnedMeshRenderer>();
                List<SkinnedMeshRenderer> legSMRs      = new List<SkinnedMeshRenderer>();
                List<SkinnedMeshRenderer> chestSMRs    = new List<SkinnedMeshRenderer>();
                List<SkinnedMeshRenderer> upperArmSMRs = new List<SkinnedMeshRenderer>();
                List<SkinnedMeshRenderer> lowerArmSMRs = new List<SkinnedMeshRenderer>();
                List<SkinnedMeshRenderer> handsSMRs    = new List<SkinnedMeshRenderer>();
                List<SkinnedMeshRenderer> otherBodySMRs = new List<SkinnedMeshRenderer>();
                // Parts collected into their own lists; every other direct child with a skinned
                // renderer goes into otherBodySMRs.
                HashSet<string> trackedBodyParts = new HashSet<string>(StringComparer.Ordinal)
                    { "Chest", "Hands", "Leg", "LowerLeg", "LowerArm", "UpperArm" };
                // 1 selects the "female" sub-transform below; every other value selects "male".
                int genderIndex = btPlayer.m_visEquipment.GetModelIndex();

                // Each child of the Visual root is searched for the gender sub-transform; children
                // without one are skipped.
                for (int g = 0; g < parent.childCount; g++)
                {
                    Transform genderChild = parent.GetChild(g);
                    Transform body = (genderIndex == 1) ? genderChild.Find("female") : genderChild.Find("male");
                    if (body == null) continue;

                    Transform chestTr = body.Find("Chest");
                    if (chestTr != null)
                    {
                        SkinnedMeshRenderer smr = chestTr.GetComponent<SkinnedMeshRenderer>();
                        if (smr != null) chestSMRs.Add(smr);
                    }

                    Transform legTr = body.Find("Leg");
                    if (legTr != null)
                    {
                        SkinnedMeshRenderer smr = legTr.GetComponent<SkinnedMeshRenderer>();
                        if (smr != null) legSMRs.Add(smr);
                    }

                    Transform upperArmTr = body.Find("UpperArm");
                    if (upperArmTr != null)
                    {
                        SkinnedMeshRenderer smr = upperArmTr.GetComponent<SkinnedMeshRenderer>();
                        if (smr != null) upperArmSMRs.Add(smr);
                    }

                    Transform lowerArmTr = body.Find("LowerArm");
                    if (lowerArmTr != null)
                    {
                        SkinnedMeshRenderer smr = lowerArmTr.GetComponent<SkinnedMeshRenderer>();
                        if (smr != null) lowerArmSMRs.Add(smr);
                    }

                    Transform handsTr = body.Find("Hands");
                    if (handsTr != null)
                    {
                        SkinnedMeshRenderer smr = handsTr.GetComponent<SkinnedMeshRenderer>();
                        if (smr != null) handsSMRs.Add(smr);
                    }

                    // Any SkinnedMeshRenderer under this gender child that isn't
                    // one of the tracked body parts.
                    for (int bc = 0; bc < body.childCount; bc++)
                    {
                        Transform bodyPart = body.GetChild(bc);
                        if (trackedBodyParts.Contains(bodyPart.name)) continue;
                        SkinnedMeshRenderer smr = bodyPart.GetComponent<SkinnedMeshRenderer>();
                        if (smr != null) otherBodySMRs.Add(smr);
                    }

                    // Lower legs are collected apart because the non-bundle path swaps their mesh
                    // and toggles them separately.
                    Transform lowerLegTr = body.Find("LowerLeg");
                    if (lowerLegTr != null)
                    {
                        SkinnedMeshRenderer smr = lowerLegTr.GetComponent<SkinnedMeshRenderer>();
                        if (smr != null) lowerLegSMRs.Add(smr);
                    }
                }

                // Null means no pool entry for this species, and the human-body path below runs
                // instead.
                BundleVariant chosenVariant = SelectVariant(__instance, genderIndex);
                bool variantAvailable = (chosenVariant != null);

                if (variantAvailable)
                {
                    // ── Stale bundle reset ────────────────────────────────────
                    // Covers: instance destroyed externally, instance parented to
                    // another humanoid, or the player switched to another variant.
                    bool instanceGone  = (_bundleInstance == null);
                    // The instance is stale if it now hangs under a different transform than this
                    // humanoid.
                    bool parentMismatch = (!instanceGone
                        && _bundleInstance.transform.parent != btPlayer.transform);
                    // A different key means the player changed species or sex since setup.
                    bool keyMismatch   = _activeBundleVariantKey != chosenVariant.Key;

                    // The reset only runs after a completed setup; a rig still waiting for setup
                    // goes straight to SetupBundleSkeleton.
                    if (_skeletonReady && (instanceGone || parentMismatch || keyMismatch))
                    {
                        // Values gathered only for the log line below.
                        string _staleBtName = btPlayer != null && btPlayer.transform != null ? btPlayer.transform.name : "null";
                        string _staleBndParentName = _bundleInstance != null && _bundleInstance.transform.parent != null ? _bundleInstance.transform.parent.name : "null";
                        int _staleBtId = btPlayer != null && btPlayer.transform != null ? btPlayer.transform.GetInstanceID() : 0;
                        int _staleBndParentId = _bundleInstance != null && _bundleInstance.transform.parent != null ? _bundleInstance.transform.parent.GetInstanceID() : 0;
                        int _staleCtrlId = (object)__instance != null ? __instance.GetInstanceID() : 0;
                        Plugin.Log.LogInfo($"[BeastBodyPatch] Stale bundle skeleton detected — resetting state for re-setup. " +
                            $"[instance={instanceGone}, parent={parentMismatch}, key={keyMismatch}] " +
                            $"activeKey='{_activeBundleVariantKey}' newKey='{chosenVariant?.Key}' " +
                            $"btTransform='{_staleBtName}'#{_staleBtId} " +
                            $"bundleParent='{_staleBndParentName}'#{_staleBndParentId} " +
                            $"ctrl#{_staleCtrlId}.");

                        // Tail physics is detached before the instance goes away.
                        TailPhysics.Clear(_bundleInstance);
                        // Object.Destroy is deferred to the end of the frame, so the fields are
                        // nulled at once and setup below builds a fresh instance in this same
                        // call.
                        if (_bundleInstance != null) { try { UnityEngine.Object.Destroy(_bundleInstance); } catch {} }
                        _bundleInstance       = null;
                        _bonePairs            = null;
                        _skeletonReady        = false;
                        _hipsPairIndex        = -1;
                        _hipsBindCaptured     = false;
                        _useFullXyzHipsSync   = false;
                        // Setup logs re-arm only on a variant change; a rebuild of the same
                        // variant keeps its verbose diagnostics quiet.
                        if (keyMismatch)
                        {
                            // Variant change — let the new variant's setup logs fire.
                            _verboseSetupLogged      = false;
                            _postSyncLogged          = false;
                            _visibleRenderersLogged  = false;
                        }
                        _activeBundleVariantKey        = null;
                        // Drop the cloned overlay-silenced material so the next
                        // SetupBundleSkeleton clones the new variant's material.
                        if (_bundleCleanMat != null)
                        {
                            // The clean material is a per-rig clone, so it is destroyed here and
                            // re-cloned by the next setup.
                            try { UnityEngine.Object.Destroy(_bundleCleanMat); } catch {}
                            _bundleCleanMat = null;
                        }
                        // Clear the one-shot guards so summary logs re-emit
                        // against the new bundle instance.
                        _bundleMatProbeLogged          = false;
                        // These one-shot flags are static and shared by all rigs, so a reset on
                        // one humanoid re-arms them for every humanoid.
                        _lastBoundOverlayLogged        = false;
                        _placementMaskWarned           = false;
                        // Cached entries whose value is the source texture itself (no mask was
                        // present) belong to their asset bundles and stay alive.
                        foreach (var kv in _preMaskedCache) {
                            // Only destroy the runtime-generated textures; the
                            // bundle's original textures are owned by the AssetBundle.
                            if (kv.Value != null) {
                                // Only GetPreMasked names its textures with this prefix.
                                string tag = kv.Value.name ?? "";
                                if (tag.StartsWith("btfix_masked_", StringComparison.Ordinal)) {
                                    try { UnityEngine.Object.Destroy(kv.Value); } catch {}
                                }
                            }
                        }
                        // These caches are static: clearing them drops every renderer's entries,
                        // not just this humanoid's.
                        _preMaskedCache.Clear();
                        // Without the snapshot, GetHumanBodySourceMesh relies on the renderer's
                        // mesh or the model entry.
                        _humanBodyMeshCache.Clear();
                        _legMeshCache.Clear();
                        _legBonesCache.Clear();
                        _legMatCache.Clear();
                        _legOrigMatCache.Clear();
                        _compositeCache.Clear();
                    }

                    // ── Setup new skeleton (one time) ─────────────────────────
                    if (!_skeletonReady && chosenVariant != null)
                    {
                        // Runs each call until it succeeds; a failure leaves _skeletonReady false.
                        SetupBundleSkeleton(btPlayer, chosenVariant);
                    }

                    // If setup failed, fall back to BT original — show human body.
                    if (!_skeletonReady)
                    {
                        // Failed setup shows the human body again; the next Postfix call retries
                        // setup.
                        _hideHumanBody = false;
                        _isDigitigradeActive  = false;
                        RestoreHumanBodyMesh(btPlayer.m_visEquipment);
                        SetHumanBodyOverlaysHidden(btPlayer.m_visEquipment, _currentRig, false);
                        return;
                    }
                    // The overlay below paints this player's own skin, not that of the last player set up.
                    _bundleSkinTexture   = chosenVariant.Skin;
                    // Normal counterpart of the skin assignment above, for the same reason.
                    _bundleNormalTexture = chosenVariant.Normal;

                    GameObject bundleInst = _bundleInstance;
                    // The instance is reactivated unless the humanoid is dead; the non-bundle
                    // branch deactivates it.
                    if (bundleInst != null && !bundleInst.activeSelf && !btPlayer.IsDead())
                        bundleInst.SetActive(true);
                    // Every human part renderer is switched off, lower legs included, while the
                    // bundle body draws.
                    foreach (SkinnedMeshRenderer smr in chestSMRs)    if (smr != null) smr.enabled = false;
                    foreach (SkinnedMeshRenderer smr in legSMRs)      if (smr != null) smr.enabled = false;
                    foreach (SkinnedMeshRenderer smr in lowerLegSMRs) if (smr != null) smr.enabled = false;
                    foreach (SkinnedMeshRenderer smr in upperArmSMRs) if (smr != null) smr.enabled = false;
                    foreach (SkinnedMeshRenderer smr in lowerArmSMRs) if (smr != null) smr.enabled = false;
                    foreach (SkinnedMeshRenderer smr in handsSMRs)    if (smr != null) smr.enabled = false;
                    foreach (SkinnedMeshRenderer smr in otherBodySMRs) if (smr != null) smr.enabled = false;
                    // Read by OnCameraPreRender and by the body-mesh block below.
                    _hideHumanBody = true;

                    // Also hide the Visual body mesh by swapping in the empty mesh.
                    if (_emptyMesh != null)
                    {
                        // The real mesh is snapshotted before the swap so GetHumanBodySourceMesh
                        // and RestoreHumanBodyMesh can bring it back.
                        SkinnedMeshRenderer visualSmr = btPlayer.m_visEquipment?.m_bodyModel;
                        if (visualSmr != null)
                        {
                            int id = visualSmr.GetInstanceID();
                            // Only a real mesh is cached, so repeated calls never overwrite the
                            // snapshot with the sentinel.
                            if (visualSmr.sharedMesh != null && visualSmr.sharedMesh != _emptyMesh)
                                _humanBodyMeshCache[id] = visualSmr.sharedMesh;
                            if (visualSmr.sharedMesh != _emptyMesh) visualSmr.sharedMesh = _emptyMesh;
                        }
                    }
                }
                else
                {
                    // No variant: the bundle is hidden and every human part except lower legs is
                    // re-enabled; lower legs are handled further down.
                    if (_bundleInstance != null) _bundleInstance.SetActive(false);
                    foreach (SkinnedMeshRenderer smr in chestSMRs)    if (smr != null) smr.enabled = true;
                    foreach (SkinnedMeshRenderer smr in legSMRs)      if (smr != null) smr.enabled = true;
                    foreach (SkinnedMeshRenderer smr in upperArmSMRs) if (smr != null) smr.enabled = true;
                    foreach (SkinnedMeshRenderer smr in lowerArmSMRs) if (smr != null) smr.enabled = true;
                    foreach (SkinnedMeshRenderer smr in handsSMRs)    if (smr != null) smr.enabled = true;
                    foreach (SkinnedMeshRenderer smr in otherBodySMRs) if (smr != null) smr.enabled = true;
                    _hideHumanBody = false;

                    // Restore Visual body mesh when no bundle variant is driving this Humanoid.
                    if (_emptyMesh != null)
                    {
                        // Body mesh comes back only if it currently holds the sentinel.
                        if (btPlayer.m_visEquipment?.m_bodyModel != null)
                            RestoreHumanBodyMesh(btPlayer.m_visEquipment);
                    }

                    // Mesh + bone swap for BT original lower legs (non-beast fallback).
                    if (_sourceBoneNames != null && !IsLizardSpecies(__instance))
                    {
                        // Lower legs get the legsfix mesh unless the species is lizard or dragon
                        // or only the mesh-only fallback loaded.
                        foreach (SkinnedMeshRenderer lowerLegSMR in lowerLegSMRs)
                        {
                            if (lowerLegSMR == null) continue;
                            SwapMesh(lowerLegSMR, _lowerLegMesh, _sourceBoneNames,
                                 _legMeshCache, _legBonesCache, "LowerLeg (legsfix)");
                        }
                    }
                }

                // Armor fix for any species other than none/BTnone; otherwise vanilla armor is
                // restored.
                if (!string.IsNullOrEmpty(GetSpeciesName(__instance)))
                    ArmorFixPatch.ApplyArmorFix(btPlayer);
                else
                    ArmorFixPatch.RestoreToVanilla(btPlayer);
                // Runs on both branches, after the armor fix.
                ArmorHider.Apply(btPlayer);

                // ── Bundle armor overlay ──
                if (variantAvailable)
                {
                    // Bundle path: armor textures for this gender go into the clean material's
                    // overlay slots.
                    VisEquipment vis = btPlayer.m_visEquipment;
                    ArmorFixPatch.TryGetHiddenMask(vis, out _);
                    // Each getter may leave its texture null; the six results are combined below.
                    ArmorFixPatch.TryGetLegTexture(vis, genderIndex, out Texture2D legTex);
                    ArmorFixPatch.TryGetChestTexture(vis, genderIndex, out Texture2D chestTex);
                    ArmorFixPatch.TryGetLegNormal  (vis, genderIndex, out Texture2D legNormal);
                    ArmorFixPatch.TryGetChestNormal(vis, genderIndex, out Texture2D chestNormal);
                    ArmorFixPatch.TryGetLegMetallic(vis, genderIndex, out Texture2D legMetal);
                    ArmorFixPatch.TryGetChestMetallic(vis, genderIndex, out Texture2D chestMetal);
                    // Logs once per distinct combination of items and textures.
                    LogSlotStateOnce(vis, legTex, chestTex);

                    // Hide-armor for the local player clears all six, so RestoreBundleSkin runs
                    // instead of the overlay.
                    if (ShouldHideArmorForPlayer(btPlayer)) {
                        legTex = chestTex = null;
                        legNormal = chestNormal = null;
                        legMetal = chestMetal = null;
                    }

                    // Any non-null texture binds the overlay, with null ones silenced by the
                    // transparent pixel; all null restores the plain skin.
                    if (legTex != null || chestTex != null
                        || legNormal != null || chestNormal != null
                        || legMetal  != null || chestMetal  != null)
                        ApplyBundleArmorOverlay(legTex, chestTex,
                                                legNormal, chestNormal,
                                                legMetal,  chestMetal);
                    else
                        RestoreBundleSkin();
                }

                {
                    VisEquipment vis = btPlayer.m_visEquipment;
                    // The digitigrade overlay counts as on when a species is set and a hidden mask
                    // exists.
                    bool overlayOn = !string.IsNullOrEmpty(GetSpeciesName(__instance))
                                     && ArmorFixPatch.TryGetHiddenMask(vis, out _);
                    // Feeds OnCameraPreRender, which re-hides the body while it is true.
                    _isDigitigradeActive = overlayOn;

                    // Static flag: this dump happens once per process, for the first humanoid
                    // reaching here.
                    if (!_hierarchyLogged)
                    {
                        // One-time dump of body model's immediate siblings.
                        SkinnedMeshRenderer bmodel = btPlayer.m_visEquipment?.m_bodyModel;
                        Transform visualRoot = (bmodel != null) ? bmodel.transform.parent : null;
                        if (visualRoot != null)
                        {
                            _hierarchyLogged = true;
                            Plugin.Log.LogInfo($"[BeastBodyPatch] Visual children ({visualRoot.childCount}):");
                            for (int i = 0; i < visualRoot.childCount; i++)
                            {
                                Transform child = visualRoot.GetChild(i);
                                Plugin.Log.LogInfo(
                                    $"  [{i}] '{child.name}'  SMR={child.GetComponent<SkinnedMeshRenderer>() != null}");
                            }
                            Plugin.Log.LogInfo($"[BeastBodyPatch] m_bodyModel SMR name = '{bmodel.name}'");
                        }
                    }

                    // Body model: empty mesh when hidden.
                    if (_emptyMesh != null)
                    {
                        SkinnedMeshRenderer visualSmr = btPlayer.m_visEquipment?.m_bodyModel;
                        if (visualSmr != null) {
                            int id = visualSmr.GetInstanceID();
                            // Body stays hidden while the overlay or the bundle body is active;
                            // otherwise the real mesh comes back.
                            if (overlayOn || _hideHumanBody) {
                                if (visualSmr.sharedMesh != null && visualSmr.sharedMesh != _emptyMesh)
                                    _humanBodyMeshCache[id] = visualSmr.sharedMesh;
                                if (visualSmr.sharedMesh != _emptyMesh) visualSmr.sharedMesh = _emptyMesh;
                            } else {
                                RestoreHumanBodyMesh(vis);
                            }
                        }
                    }
                    // Other renderers drawing the human body mesh follow the same hidden state as
                    // the body model.
                    if (_currentRig != null && vis != null)
                        SetHumanBodyOverlaysHidden(vis, _currentRig,
                            overlayOn || _hideHumanBody);

                    // Non-bundle path only: lower-leg visibility and armor on the human parts.
                    if (!variantAvailable) {
                        bool digitigradeBootOn = ArmorFixPatch.TryGetHiddenMask(vis, out _);
                        bool showLL;
                        // A digitigrade boot always shows the (swapped) lower legs.
                        if (digitigradeBootOn) {
                            showLL = true;
                        } else {
                            // Fall back to the replicated ZDO key when the overlay
                            // hasn't bound a slot yet.
                            int hideParts = 0;
                            try {
                                ZNetView zNet = __instance.m_nview;
                                if (zNet != null && zNet.IsValid()) {
                                    // Replicated bit field; bit value 32 hides the lower legs.
                                    // Example: 33 & 32 = 32 → showLL false; 1 & 32 = 0 → shown.
                                    hideParts = zNet.GetZDO().GetInt("TribeHiddenBeastParts", 0);
                                }
                            } catch {}
                            showLL = (hideParts & 32) == 0;
                        }
                        bool wantHidden = !showLL;
                        // Static, shared by all humanoids: logs whenever the state differs from
                        // the last humanoid processed.
                        if (wantHidden != _lastHideLL) {
                            Plugin.Log.LogInfo($"[BeastBodyPatch] LowerLeg visibility changed: show={showLL} hasDiigradeBoot={digitigradeBootOn}");
                            _lastHideLL = wantHidden;
                        }
                        // Applies the visibility decided above to every collected lower-leg
                        // renderer.
                        foreach (SkinnedMeshRenderer lowerLegSMR in lowerLegSMRs)
                            lowerLegSMR.enabled = showLL;

                        // With the boot on, the tracked human parts are switched back on (the
                        // renderers in otherBodySMRs are left as they are).
                        if (digitigradeBootOn) {
                            foreach (SkinnedMeshRenderer smr in chestSMRs)    smr.enabled = true;
                            foreach (SkinnedMeshRenderer smr in legSMRs)      smr.enabled = true;
                            foreach (SkinnedMeshRenderer smr in upperArmSMRs) smr.enabled = true;
                            foreach (SkinnedMeshRenderer smr in lowerArmSMRs) smr.enabled = true;
                            foreach (SkinnedMeshRenderer smr in handsSMRs)    smr.enabled = true;
                        }

                        ArmorFixPatch.TryGetLegTexture(vis, genderIndex, out Texture2D legTex);
                        ArmorFixPatch.TryGetChestTexture(vis, genderIndex, out Texture2D chestTex);
                        ArmorFixPatch.TryGetLegMetallic(vis, genderIndex, out Texture2D legMetal);
                        ArmorFixPatch.TryGetChestMetallic(vis, genderIndex, out Texture2D chestMetal);
                        // Same hide-armor rule as on the bundle path.
                        if (ShouldHideArmorForPlayer(btPlayer)) {
                            legTex = chestTex = null;
                            legMetal = chestMetal = null;
                        }
                        // Boot on: the chest composite takes both leg and chest armor, while legs
                        // and lower legs take only leg armor.
                        if (digitigradeBootOn && legTex != null) {
                            ApplyArmorTextures(chestSMRs, legTex, chestTex, legMetal, chestMetal);
                            ApplyArmorTextures(legSMRs, legTex, null, legMetal, null);
                            ApplyArmorTextures(lowerLegSMRs, legTex, null, legMetal, null);
                        } else {
                            // Otherwise every cloned material goes back to the renderer's
                            // original.
                            RestoreTextures(chestSMRs);
                            RestoreTextures(legSMRs);
                            RestoreTextures(lowerLegSMRs);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed; see the try above.
                Plugin.Log.LogError($"[BeastBodyPatch] Error during mesh swap: {e}");
            }
        }

        private static string GetSpeciesName(SpeciesController controller)
        {
            // Null controller and "BTnone" (any case) both mean no species.
            if (controller == null) return "";
            string raw = controller.CurrentSpecies ?? "";
            if (string.Equals(raw, "BTnone", StringComparison.OrdinalIgnoreCase)) return "";
            return raw;
        }

        private static bool IsLizardSpecies(SpeciesController controller)
        {
            // Compares the raw name, so a name with the "_skin" suffix does not count as lizard or
            // dragon here.
            string sp = GetSpeciesName(controller);
            return sp.Equals("BTlizard01", StringComparison.OrdinalIgnoreCase)
                || sp.Equals("dragon", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsLynx(SpeciesController controller)
        {
            // Strips "_skin" before comparing, unlike IsLizardSpecies.
            return GetSpeciesName(controller).Replace("_skin", "")
                       .Equals("BTlynx01", StringComparison.OrdinalIgnoreCase);
        }

        // Same as GetSpeciesName but strips the "_skin" suffix.  Use this for any
        // Dictionary-keyed lookups by exact species key.
        private static string GetCleanSpecies(SpeciesController controller)
        {
            // Replace removes every "_skin" occurrence. Example: "BTwolf01_skin" → "BTwolf01".
            string sp = GetSpeciesName(controller);
            if (string.IsNullOrEmpty(sp)) return "";
            return sp.Replace("_skin", "");
        }

        private static void DumpTransformTree(Transform t, int depth, int maxDepth)
        {
            if (t == null) return;
            // Two spaces of indent per level; children are visited while depth < maxDepth, so
            // maxDepth 3 logs four levels.
            string indent = new string(' ', depth * 2);
            Plugin.Log.LogInfo($"[BeastBodyPatch]   {indent}{t.name}  lp={t.localPosition}  lr={t.localRotation.eulerAngles}  ls={t.localScale}  lossyS={t.lossyScale}");
            if (depth >= maxDepth) return;
            for (int i = 0; i < t.childCount; i++)
                DumpTransformTree(t.GetChild(i), depth + 1, maxDepth);
        }

        private static string Mat4ToLog(Matrix4x4 m)
        {
            // Row-major, invariant culture, six decimals per cell.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "\n      | {0,10:F6} {1,10:F6} {2,10:F6} {3,10:F6} |" +
                "\n      | {4,10:F6} {5,10:F6} {6,10:F6} {7,10:F6} |" +
                "\n      | {8,10:F6} {9,10:F6} {10,10:F6} {11,10:F6} |" +
                "\n      | {12,10:F6} {13,10:F6} {14,10:F6} {15,10:F6} |",
                m.m00, m.m01, m.m02, m.m03,
                m.m10, m.m11, m.m12, m.m13,
                m.m20, m.m21, m.m22, m.m23,
                m.m30, m.m31, m.m32, m.m33);
        }

        // Dump the full bind-pose picture for one leg chain on one rig.  Match is
        // by name with the numeric suffix stripped.
        private static void DumpLegChainBindposes(string sideLabel, Transform visualRoot,
            System.Text.RegularExpressions.Regex suffix, string[] targetBones)
        {
            // Logs and returns when there is no root to search.
            if (visualRoot == null)
            {
                Plugin.Log.LogWarning($"[BeastBodyPatch] LEGDUMP {sideLabel}: visualRoot null");
                return;
            }

            SkinnedMeshRenderer[] smrs = visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Plugin.Log.LogInfo($"[BeastBodyPatch] ─── LEG-CHAIN BINDPOSE DUMP [{sideLabel}] ── rootFrame='{visualRoot.name}' smrs={smrs.Length} ───");

            // For each target, the first renderer whose bone list holds a bone with that name
            // (suffix stripped) is dumped.
            foreach (string target in targetBones)
            {
                bool found = false;
                foreach (SkinnedMeshRenderer smr in smrs)
                {
                    if (smr == null || smr.sharedMesh == null || smr.bones == null) continue;
                    Matrix4x4[] bindposes = smr.sharedMesh.bindposes;
                    // Bind poses are only read when their count matches the bone count.
                    if (bindposes == null || bindposes.Length != smr.bones.Length) continue;

                    for (int i = 0; i < smr.bones.Length; i++)
                    {
                        Transform bone = smr.bones[i];
                        if (bone == null) continue;
                        if (suffix.Replace(bone.name, "") != target) continue;

                        Matrix4x4 smrLwm = smr.localToWorldMatrix;
                        Matrix4x4 bp = bindposes[i];
                        // A bind pose is the inverse of the bone's transform relative to the
                        // renderer at bind, so this product gives the bone's world matrix at bind.
                        Matrix4x4 boneLwm = smrLwm * bp.inverse;

                        Vector3 boneWorldPosFromBindpose = boneLwm.GetColumn(3);
                        Vector3 boneEulerFromBindpose = boneLwm.rotation.eulerAngles;
                        Vector3 smrOrigin = smrLwm.GetColumn(3);

                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch] [{sideLabel}] bone='{target}' via SMR='{smr.name}' (boneName='{bone.name}')");
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   SMR.localToWorldMatrix:" + Mat4ToLog(smrLwm));
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   bindpose[{i}]:" + Mat4ToLog(bp));
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   bone lwm@bind = SMR.lwm * bindpose.inverse:" + Mat4ToLog(boneLwm));
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   bindpose-derived worldPos=({boneWorldPosFromBindpose.x:F6}, {boneWorldPosFromBindpose.y:F6}, {boneWorldPosFromBindpose.z:F6}) " +
                            $"worldEuler=({boneEulerFromBindpose.x:F3}, {boneEulerFromBindpose.y:F3}, {boneEulerFromBindpose.z:F3})");
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   Transform@setup: localPos=({bone.localPosition.x:F6}, {bone.localPosition.y:F6}, {bone.localPosition.z:F6}) " +
                            $"localEuler=({bone.localRotation.eulerAngles.x:F3}, {bone.localRotation.eulerAngles.y:F3}, {bone.localRotation.eulerAngles.z:F3}) " +
                            $"localScale=({bone.localScale.x:F6}, {bone.localScale.y:F6}, {bone.localScale.z:F6})");
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   Transform@setup world: worldPos=({bone.position.x:F6}, {bone.position.y:F6}, {bone.position.z:F6}) " +
                            $"worldEuler=({bone.rotation.eulerAngles.x:F3}, {bone.rotation.eulerAngles.y:F3}, {bone.rotation.eulerAngles.z:F3}) " +
                            $"lossyScale=({bone.lossyScale.x:F6}, {bone.lossyScale.y:F6}, {bone.lossyScale.z:F6})");
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   SMR frame origin worldPos=({smrOrigin.x:F6}, {smrOrigin.y:F6}, {smrOrigin.z:F6}) " +
                            $"SMR.transform.lossyScale=({smr.transform.lossyScale.x:F6}, {smr.transform.lossyScale.y:F6}, {smr.transform.lossyScale.z:F6})");

                        float deltaPos = Vector3.Distance(boneWorldPosFromBindpose, bone.position);
                        float deltaRot = Quaternion.Angle(boneLwm.rotation, bone.rotation);
                        // More than 0.001 units or 0.1 degrees apart counts as diverged.
                        string divergence = (deltaPos > 0.001f || deltaRot > 0.1f) ? "DIVERGED" : "matches";
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch]   bindpose-vs-Transform: posΔ={deltaPos:F6} rotΔ={deltaRot:F3}° [{divergence}]");

                        found = true;
                        break;
                    }
                    if (found) break;
                }
                if (!found)
                    Plugin.Log.LogInfo($"[BeastBodyPatch] [{sideLabel}] bone='{target}' NOT FOUND in any SMR.bones[]");
            }

            Plugin.Log.LogInfo($"[BeastBodyPatch] ─── END LEG-CHAIN DUMP [{sideLabel}] ───");
        }

        // ── Seam diagnostic ──────────────────────────────────────────────────
        // Finds vertices of different bundle SMRs that sit at the same rest
        // position and reports those whose dominant bone differs.
        private static void DiagnoseSeamVerts(SkinnedMeshRenderer[] bundleSmrs, Regex suffix)
        {
            // Fewer than two renderers leaves nothing to compare across.
            if (bundleSmrs == null || bundleSmrs.Length < 2) return;

            int smrCount = bundleSmrs.Length;
            Vector3[][]    worldVerts = new Vector3[smrCount][];
            BoneWeight[][] weights    = new BoneWeight[smrCount][];
            string[][]     boneNames  = new string[smrCount][];
            string[]       smrNames   = new string[smrCount];
            int totalVerts = 0;

            for (int s = 0; s < smrCount; s++)
            {
                SkinnedMeshRenderer smr = bundleSmrs[s];
                smrNames[s] = smr != null ? smr.name : "<null>";
                if (smr == null || smr.sharedMesh == null || smr.bones == null)
                {
                    worldVerts[s] = new Vector3[0];
                    weights[s]    = new BoneWeight[0];
                    boneNames[s]  = new string[0];
                    continue;
                }

                // BakeMesh yields the current posed vertices in the renderer's local space; they
                // are turned into world positions below.
                Mesh baked = new Mesh();
                Vector3[] localVerts;
                try
                {
                    smr.BakeMesh(baked);
                    localVerts = baked.vertices;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[BeastBodyPatch] SEAM-VERT BakeMesh failed on SMR '{smr.name}': {ex.Message}");
                    worldVerts[s] = new Vector3[0];
                    weights[s]    = new BoneWeight[0];
                    boneNames[s]  = new string[0];
                    // The temporary mesh is destroyed on both paths.
                    UnityEngine.Object.Destroy(baked);
                    continue;
                }
                UnityEngine.Object.Destroy(baked);

                Transform smrTr = smr.transform;
                Vector3[] world = new Vector3[localVerts.Length];
                for (int v = 0; v < localVerts.Length; v++)
                    world[v] = smrTr.TransformPoint(localVerts[v]);
                worldVerts[s] = world;
                // Bone weights follow the shared mesh's vertex order, which the baked mesh keeps.
                weights[s] = smr.sharedMesh.boneWeights;

                Transform[] bones = smr.bones;
                string[] names = new string[bones.Length];
                for (int b = 0; b < bones.Length; b++)
                    names[b] = bones[b] != null ? suffix.Replace(bones[b].name, "") : "<null>";
                boneNames[s] = names;
                totalVerts += world.Length;
            }

            // Spatial hash with 1 mm cells. A match must be within 0.5 mm, so it always sits in
            // the same or a neighbouring cell and the 27-cell search finds it. Example: x = 0.0009
            // lies in cell 0 and x = 0.0013 in cell 1, which the neighbour search covers.
            const float cellSize = 0.001f;
            const float maxDistSq = 0.0005f * 0.0005f; // (0.5 mm)^2
            var grid = new Dictionary<(int, int, int), List<(int, int)>>();
            for (int s = 0; s < smrCount; s++)
            {
                Vector3[] verts = worldVerts[s];
                for (int v = 0; v < verts.Length; v++)
                {
                    Vector3 p = verts[v];
                    var cellKey = (Mathf.FloorToInt(p.x / cellSize), Mathf.FloorToInt(p.y / cellSize), Mathf.FloorToInt(p.z / cellSize));
                    List<(int, int)> bucket;
                    if (!grid.TryGetValue(cellKey, out bucket))
                        grid[cellKey] = bucket = new List<(int, int)>();
                    bucket.Add((s, v));
                }
            }

            int coLocated = 0;
            int mismatched = 0;
            int nearTie = 0;
            int genuine = 0;
            var pairCounts = new Dictionary<string, int>();
            var samples = new List<string>();
            var samplesPerPair = new Dictionary<string, int>();

            for (int s = 0; s < smrCount; s++)
            {
                Vector3[] verts = worldVerts[s];
                BoneWeight[] ws = weights[s];
                string[] names = boneNames[s];
                for (int v = 0; v < verts.Length; v++)
                {
                    Vector3 p = verts[v];
                    int cx = Mathf.FloorToInt(p.x / cellSize);
                    int cy = Mathf.FloorToInt(p.y / cellSize);
                    int cz = Mathf.FloorToInt(p.z / cellSize);
                    for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        List<(int, int)> bucket;
                        if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out bucket)) continue;
                        for (int k = 0; k < bucket.Count; k++)
                        {
                            int os = bucket[k].Item1;
                            int ov = bucket[k].Item2;
                            // Only partners in later renderers count, so each cross-renderer pair
                            // is seen once and same-renderer pairs are ignored.
                            if (os <= s) continue;

                            Vector3 q = worldVerts[os][ov];
                            float ex = q.x - p.x;
                            float ey = q.y - p.y;
                            float ez = q.z - p.z;
                            float distSq = ex * ex + ey * ey + ez * ez;
                            if (distSq > maxDistSq) continue;

                            coLocated++;
                            BoneWeight wA = ws[v];
                            BoneWeight wB = weights[os][ov];
                            string[] namesB = boneNames[os];
                            string domA = DominantBoneName(wA, names);
                            string domB = DominantBoneName(wB, namesB);
                            // Same dominant bone on both sides is not a mismatch.
                            if (domA == domB) continue;

                            mismatched++;
                            // Names are ordered so "A vs B" and "B vs A" share one counter.
                            string pairKey = string.CompareOrdinal(domA, domB) < 0 ? domA + " vs " + domB : domB + " vs " + domA;
                            int prev;
                            pairCounts.TryGetValue(pairKey, out prev);
                            pairCounts[pairKey] = prev + 1;

                            float crossA = WeightOfBone(wA, names, domB);
                            float crossB = WeightOfBone(wB, namesB, domA);
                            // Near tie when either vertex gives more than 0.15 to the other's
                            // dominant bone. Example: A has Spine 0.55 and Spine1 0.45 while B's
                            // dominant is Spine1 → crossA 0.45 → near tie.
                            bool isNearTie = Mathf.Max(crossA, crossB) > 0.15f;
                            if (isNearTie) nearTie++; else genuine++;

                            int sampled;
                            samplesPerPair.TryGetValue(pairKey, out sampled);
                            // At most three samples are kept per bone pair; counting continues
                            // beyond that.
                            if (sampled >= 3) continue;
                            samplesPerPair[pairKey] = sampled + 1;

                            float distMm = Mathf.Sqrt(distSq) * 1000f;
                            string tag = isNearTie ? "NEAR-TIE" : "GENUINE ";
                            string fmtA = FormatWeights(wA, names);
                            string fmtB = FormatWeights(wB, namesB);
                            samples.Add(
                                $"[{tag}] {pairKey}  '{smrNames[s]}'[v{v}] {{{fmtA}}} ↔ " +
                                $"'{smrNames[os]}'[v{ov}] {{{fmtB}}}  " +
                                $"cross(A→{domB})={crossA:F3} cross(B→{domA})={crossB:F3}  " +
                                $"world=({p.x:F3},{p.y:F3},{p.z:F3}) dist={distMm:F2}mm");
                        }
                    }
                }
            }

            Plugin.Log.LogInfo($"[BeastBodyPatch] SEAM-VERT summary: {smrCount} SMRs, {totalVerts} verts total, " +
                $"{coLocated} cross-SMR co-located pairs (<0.5mm), {mismatched} with dominant-bone mismatch.");
            if (mismatched > 0)
            {
                Plugin.Log.LogInfo($"[BeastBodyPatch]   mismatch split: {nearTie} near-tie (one side has " +
                    $"crossWeight>0.15 — superficial rank flip), {genuine} genuine " +
                    "(both crossWeights ≤0.15 — real skinning divergence).");
                var sorted = new List<KeyValuePair<string, int>>(pairCounts);
                sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
                foreach (KeyValuePair<string, int> kv in sorted)
                    Plugin.Log.LogInfo($"[BeastBodyPatch]   bone-pair {{{kv.Key}}}: {kv.Value} mismatch(es)");
                foreach (string sample in samples)
                    Plugin.Log.LogInfo("[BeastBodyPatch]   sample: " + sample);
            }
            else if (coLocated == 0)
            {
                // No co-located vertices at all gets a separate summary line.
                Plugin.Log.LogInfo("[BeastBodyPatch] SEAM-VERT: zero co-located verts across SMR pairs — seams don't share position at rest (hypothesis B: topology gap).  Seam strip verts may live only in one SMR while the neighbour SMR ends in free-edge boundary verts elsewhere.");
            }
        }

        private static float WeightOfBone(BoneWeight w, string[] boneNames, string targetBone)
        {
            // Returns the first slot naming the target; out-of-range indices are ignored and a
            // missing bone gives 0.
            if (w.boneIndex0 >= 0 && w.boneIndex0 < boneNames.Length && boneNames[w.boneIndex0] == targetBone) return w.weight0;
            if (w.boneIndex1 >= 0 && w.boneIndex1 < boneNames.Length && boneNames[w.boneIndex1] == targetBone) return w.weight1;
            if (w.boneIndex2 >= 0 && w.boneIndex2 < boneNames.Length && boneNames[w.boneIndex2] == targetBone) return w.weight2;
            if (w.boneIndex3 >= 0 && w.boneIndex3 < boneNames.Length && boneNames[w.boneIndex3] == targetBone) return w.weight3;
            return 0f;
        }

        private static string FormatWeights(BoneWeight w, string[] boneNames)
        {
            // Four slots, each appended only when its weight exceeds 0.0001.
            StringBuilder sb = new StringBuilder(48);
            AppendWeightSlot(sb, w.boneIndex0, w.weight0, boneNames);
            AppendWeightSlot(sb, w.boneIndex1, w.weight1, boneNames);
            AppendWeightSlot(sb, w.boneIndex2, w.weight2, boneNames);
            AppendWeightSlot(sb, w.boneIndex3, w.weight3, boneNames);
            // "<empty>" when every slot was skipped.
            return sb.Length != 0 ? sb.ToString() : "<empty>";
        }

        private static void AppendWeightSlot(StringBuilder sb, int idx, float weight, string[] boneNames)
        {
            if (weight <= 0.0001f) return;
            if (sb.Length > 0) sb.Append(' ');
            // Out-of-range indices print as "<idxN>" instead of throwing.
            string name = (idx < 0 || idx >= boneNames.Length)
                ? string.Format("<idx{0}>", idx)
                : (boneNames[idx] ?? "<null>");
            sb.Append(name).Append('=').Append(weight.ToString("F3"));
        }

        private static string DominantBoneName(BoneWeight w, string[] boneNames)
        {
            // Highest weight wins; on equal weights the earlier slot stays.
            int idx = w.boneIndex0;
            float best = w.weight0;
            if (w.weight1 > best) { best = w.weight1; idx = w.boneIndex1; }
            if (w.weight2 > best) { best = w.weight2; idx = w.boneIndex2; }
            if (w.weight3 > best) { best = w.weight3; idx = w.boneIndex3; }
            // An out-of-range dominant index yields a marker string, which then never equals a
            // real bone name.
            if (idx < 0 || idx >= boneNames.Length) return string.Format("<idx {0}>", idx);
            return boneNames[idx] ?? "<null>";
        }

        private static void LogParentChain(Transform bone)
        {
            Transform t = bone;
            int depth = 0;
            while (t != null)
            {
                Plugin.Log.LogInfo($"[BeastBodyPatch]   [{depth}] '{t.name}' localScale={t.localScale} lossyScale={t.lossyScale} localRot={t.localRotation.eulerAngles}");
                t = t.parent;
                depth++;
                // Stops after 21 levels.
                if (depth > 20) break;
            }
        }

        // ── Post-sync diagnostic ──────────────────────────────────────────────
        // Game-side and bundle-side positional data per chain bone, plus every
        // bundle SMR's bounds.
        private static void DiagPostSync()
        {
            // Runs only after bone pairs exist.
            if (_bonePairs == null) return;

            // Exact game-bone names; the first matching pair per name is logged.
            string[] targets = new[] {
                "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head",
                "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase",
                "LeftShoulder", "LeftArm", "LeftForeArm", "LeftHand",
                "Foot.L", "Foot_L" // skeleton-naming variants
            };
            foreach (string target in targets)
            {
                for (int i = 0; i < _bonePairs.Length; i++)
                {
                    BonePair p = _bonePairs[i];
                    if (p.Game == null || p.Bundle == null) continue;
                    if (p.Game.name != target) continue;

                    Vector3 gLocRot = p.Game.localRotation.eulerAngles;
                    Vector3 bLocRot = p.Bundle.localRotation.eulerAngles;
                    Vector3 gWorldRot = p.Game.rotation.eulerAngles;
                    Vector3 bWorldRot = p.Bundle.rotation.eulerAngles;
                    Plugin.Log.LogInfo($"[BeastBodyPatch] POSTSYNC {target}:");
                    Plugin.Log.LogInfo($"[BeastBodyPatch]   game  : worldPos={p.Game.position} lossyScale={p.Game.lossyScale} localRot=({gLocRot.x:F1}, {gLocRot.y:F1}, {gLocRot.z:F1}) worldRot=({gWorldRot.x:F1}, {gWorldRot.y:F1}, {gWorldRot.z:F1})");
                    Plugin.Log.LogInfo($"[BeastBodyPatch]   bundle: worldPos={p.Bundle.position} lossyScale={p.Bundle.lossyScale} localRot=({bLocRot.x:F1}, {bLocRot.y:F1}, {bLocRot.z:F1}) worldRot=({bWorldRot.x:F1}, {bWorldRot.y:F1}, {bWorldRot.z:F1})");
                    Plugin.Log.LogInfo($"[BeastBodyPatch]   deltaPos={p.Game.position - p.Bundle.position}");
                    break;
                }
            }

            // Bounds of every bundle renderer, inactive ones included.
            if (_bundleInstance != null)
            {
                foreach (SkinnedMeshRenderer smr in _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Plugin.Log.LogInfo($"[BeastBodyPatch] POSTSYNC SMR '{smr.name}' bounds={smr.bounds} localBounds={smr.localBounds}");
                }
            }
        }

        // ── One-shot renderer/material census for runtime diagnostics ────────
        // Walks the tree under VisEquipment.m_bodyModel.transform.parent and the
        // bundle instance, logging every renderer with material + shader names.
        private static void DiagVisibleRenderers()
        {
            try {
                // Walks the local player's visuals, not necessarily the humanoid whose rig is
                // current.
                VisEquipment vis = Player.m_localPlayer?.m_visEquipment;
                if (vis == null || vis.m_bodyModel == null) {
                    Plugin.Log.LogInfo($"[BeastBodyPatch] DIAG-RENDERERS: no local player VisEquipment yet — skipping.");
                    return;
                }
                Transform visualRoot = vis.m_bodyModel.transform.parent;
                if (visualRoot == null) {
                    Plugin.Log.LogInfo($"[BeastBodyPatch] DIAG-RENDERERS: no Visual root — skipping.");
                    return;
                }

                Plugin.Log.LogInfo($"[BeastBodyPatch] ═══ DIAG-RENDERERS: walking '{visualRoot.name}' subtree ═══");

                SkinnedMeshRenderer[] smrs = visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                Plugin.Log.LogInfo($"[BeastBodyPatch] DIAG-RENDERERS: {smrs.Length} SkinnedMeshRenderer(s) under '{visualRoot.name}':");
                for (int i = 0; i < smrs.Length; i++) {
                    SkinnedMeshRenderer smr = smrs[i];
                    if (smr == null) continue;
                    string path = GetRelativePath(visualRoot, smr.transform);
                    bool active = smr.gameObject.activeInHierarchy;
                    bool enabled = smr.enabled;
                    bool forceOff = smr.forceRenderingOff;
                    // Counted visible only when active in the hierarchy, enabled and not forced
                    // off.
                    bool visible = active && enabled && !forceOff;
                    string meshInfo = smr.sharedMesh != null
                        ? $"mesh='{smr.sharedMesh.name}' verts={smr.sharedMesh.vertexCount}"
                        : "mesh=null";
                    Bounds b = smr.bounds;
                    string boundsStr = $"bounds=C({b.center.x:F2}, {b.center.y:F2}, {b.center.z:F2}) E({b.extents.x:F3}, {b.extents.y:F3}, {b.extents.z:F3})";
                    Plugin.Log.LogInfo($"[BeastBodyPatch]   SMR[{i}] {(visible ? "VISIBLE" : "hidden ")} " +
                        $"active={active} enabled={enabled} forceOff={forceOff} | " +
                        $"{path} | {meshInfo} | {boundsStr}");

                    Material[] mats = smr.sharedMaterials;
                    if (mats == null || mats.Length == 0) {
                        Plugin.Log.LogInfo($"[BeastBodyPatch]     mats: (none)");
                    } else {
                        for (int m = 0; m < mats.Length; m++) {
                            Material mat = mats[m];
                            if (mat == null) {
                                Plugin.Log.LogInfo($"[BeastBodyPatch]     mat[{m}] = NULL");
                                continue;
                            }
                            string shader = mat.shader != null ? mat.shader.name : "<no shader>";
                            string mainTex = "-";
                            try {
                                // Main texture name, falling back to _BaseMap; lookup errors are
                                // ignored.
                                if (mat.HasProperty("_MainTex") && mat.mainTexture != null)
                                    mainTex = mat.mainTexture.name;
                                else if (mat.HasProperty("_BaseMap")) {
                                    Texture t = mat.GetTexture("_BaseMap");
                                    if (t != null) mainTex = t.name;
                                }
                            } catch {}
                            Plugin.Log.LogInfo($"[BeastBodyPatch]     mat[{m}] name='{mat.name}' shader='{shader}' mainTex='{mainTex}'");
                            DumpOverlaySlots(mat);
                        }
                    }
                }

                MeshRenderer[] mrs = visualRoot.GetComponentsInChildren<MeshRenderer>(true);
                Plugin.Log.LogInfo($"[BeastBodyPatch] DIAG-RENDERERS: {mrs.Length} MeshRenderer(s) under '{visualRoot.name}':");
                for (int i = 0; i < mrs.Length; i++) {
                    MeshRenderer mr = mrs[i];
                    if (mr == null) continue;
                    string path = GetRelativePath(visualRoot, mr.transform);
                    bool active = mr.gameObject.activeInHierarchy;
                    bool enabled = mr.enabled;
                    bool forceOff = mr.forceRenderingOff;
                    bool visible = active && enabled && !forceOff;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    string meshInfo = mf != null && mf.sharedMesh != null
                        ? $"mesh='{mf.sharedMesh.name}' verts={mf.sharedMesh.vertexCount}"
                        : "mesh=<none>";
                    Bounds b = mr.bounds;
                    string boundsStr = $"bounds=C({b.center.x:F2}, {b.center.y:F2}, {b.center.z:F2}) E({b.extents.x:F3}, {b.extents.y:F3}, {b.extents.z:F3})";
                    Plugin.Log.LogInfo($"[BeastBodyPatch]   MR[{i}]  {(visible ? "VISIBLE" : "hidden ")} " +
                        $"active={active} enabled={enabled} forceOff={forceOff} | " +
                        $"{path} | {meshInfo} | {boundsStr}");

                    Material[] mats = mr.sharedMaterials;
                    if (mats != null) {
                        for (int m = 0; m < mats.Length; m++) {
                            Material mat = mats[m];
                            if (mat == null) {
                                Plugin.Log.LogInfo($"[BeastBodyPatch]     mat[{m}] = NULL");
                                continue;
                            }
                            string shader = mat.shader != null ? mat.shader.name : "<no shader>";
                            string mainTex = "-";
                            try {
                                if (mat.HasProperty("_MainTex") && mat.mainTexture != null)
                                    mainTex = mat.mainTexture.name;
                                else if (mat.HasProperty("_BaseMap")) {
                                    Texture t = mat.GetTexture("_BaseMap");
                                    if (t != null) mainTex = t.name;
                                }
                            } catch {}
                            Plugin.Log.LogInfo($"[BeastBodyPatch]     mat[{m}] name='{mat.name}' shader='{shader}' mainTex='{mainTex}'");
                            DumpOverlaySlots(mat);
                        }
                    }
                }

                // Same kind of dump for the cloned bundle skeleton tree.
                if (_bundleInstance != null) {
                    Plugin.Log.LogInfo($"[BeastBodyPatch] ─── DIAG-RENDERERS: walking bundle '{_bundleInstance.name}' subtree ───");
                    // Bundle renderers include inactive ones and also report submesh counts.
                    SkinnedMeshRenderer[] bSmrs = _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    Plugin.Log.LogInfo($"[BeastBodyPatch] DIAG-RENDERERS: {bSmrs.Length} SMR(s) under bundle:");
                    for (int i = 0; i < bSmrs.Length; i++) {
                        SkinnedMeshRenderer smr = bSmrs[i];
                        if (smr == null) continue;
                        bool active = smr.gameObject.activeInHierarchy;
                        bool enabled = smr.enabled;
                        bool forceOff = smr.forceRenderingOff;
                        bool visible = active && enabled && !forceOff;
                        string meshInfo = smr.sharedMesh != null
                            ? $"mesh='{smr.sharedMesh.name}' verts={smr.sharedMesh.vertexCount} subMeshes={smr.sharedMesh.subMeshCount}"
                            : "mesh=null";
                        Bounds bb = smr.bounds;
                        Plugin.Log.LogInfo($"[BeastBodyPatch]   BUNDLE-SMR[{i}] {(visible ? "VISIBLE" : "hidden ")} " +
                            $"active={active} enabled={enabled} forceOff={forceOff} | name='{smr.name}' | {meshInfo} | " +
                            $"bounds=C({bb.center.x:F2},{bb.center.y:F2},{bb.center.z:F2}) E({bb.extents.x:F3},{bb.extents.y:F3},{bb.extents.z:F3})");
                        Material[] mats = smr.sharedMaterials;
                        if (mats != null) {
                            for (int m = 0; m < mats.Length; m++) {
                                Material mat = mats[m];
                                if (mat == null) {
                                    Plugin.Log.LogInfo($"[BeastBodyPatch]     mat[{m}] = NULL");
                                    continue;
                                }
                                string shader = mat.shader != null ? mat.shader.name : "<no shader>";
                                string mainTex = mat.mainTexture != null ? mat.mainTexture.name : "-";
                                Plugin.Log.LogInfo($"[BeastBodyPatch]     mat[{m}] name='{mat.name}' shader='{shader}' mainTex='{mainTex}'");
                                DumpOverlaySlots(mat);
                            }
                        }
                    }
                }
                Plugin.Log.LogInfo($"[BeastBodyPatch] ═══ DIAG-RENDERERS: end of dump ═══");
            } catch (Exception ex) {
                // The whole census is diagnostic; any exception is only logged.
                Plugin.Log.LogWarning($"[BeastBodyPatch] DiagVisibleRenderers failed: {ex}");
            }
        }

        // Per-material dump of known overlay-slot names.
        private static void DumpOverlaySlots(Material mat) {
            // Lists only the slots this material has and that hold a texture.
            if (mat == null) return;
            string[] texSlots = {
                "_ChestTex", "_ChestBumpMap", "_ChestMetal",
                "_LegsTex",  "_LegsBumpMap",  "_LegsMetal",
                "_ShoulderTex", "_ShoulderBumpMap", "_ShoulderMetal",
                "_UtilityTex",  "_UtilityBumpMap",  "_UtilityMetal",
                "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap"
            };
            foreach (string slot in texSlots) {
                try {
                    if (!mat.HasProperty(slot)) continue;
                    Texture t = mat.GetTexture(slot);
                    if (t != null)
                        Plugin.Log.LogInfo($"[BeastBodyPatch]       {slot} = '{t.name}' ({t.GetType().Name})");
                } catch {}
            }
            string[] colorSlots = {
                "_Color", "_ChestColor", "_LegsColor", "_ShoulderColor",
                "_UtilityColor", "_EmissionColor"
            };
            foreach (string slot in colorSlots) {
                try {
                    if (!mat.HasProperty(slot)) continue;
                    Color c = mat.GetColor(slot);
                    // Colours are logged when alpha is below 0.99, or when all of RGB are below
                    // 0.99 and at least one is above 0.01. Example: (1,1,1,1) and (0,0,0,1) are
                    // skipped; (0.5,0.2,0.2,1) is logged.
                    if (c.a < 0.99f
                        || (c.r < 0.99f && c.g < 0.99f && c.b < 0.99f
                            && (c.r > 0.01f || c.g > 0.01f || c.b > 0.01f)))
                        Plugin.Log.LogInfo($"[BeastBodyPatch]       {slot} = ({c.r:F2}, {c.g:F2}, {c.b:F2}, {c.a:F2})");
                } catch {}
            }
        }

        // ── Shader diagnostic ─────────────────────────────────────────────────
        // Logs every texture slot on a body material, once per renderer.
        private static readonly HashSet<int>    _loggedBeastBodyShaders = new HashSet<int>();
        /// <summary>
        /// Set after the first overlay bind logs the clean material's slots; the stale reset clears
        /// it.
        /// </summary>
        private static bool _bundleMatProbeLogged = false;
        /// <summary>
        /// Makes the overlay binding log fire only when the bound textures change;
        /// RestoreBundleSkin clears it.
        /// </summary>
        private static bool _lastBoundOverlayLogged = false;
        /// <summary>
        /// The missing-placement-mask warning fires once until a stale reset.
        /// </summary>
        private static bool _placementMaskWarned = false;

        private static void LogBeastBodyShaderSlotsOnce(SkinnedMeshRenderer smr, Material origMat)
        {
            try {
                // The renderer is marked as probed before the material checks, so a renderer that
                // failed them is not probed again.
                int key = smr.GetInstanceID();
                if (!_loggedBeastBodyShaders.Add(key)) return;
                if (origMat == null || origMat.shader == null) return;
                string[] slots = origMat.GetTexturePropertyNames();
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < slots.Length; i++) {
                    if (i > 0) sb.Append(", ");
                    string prop = slots[i];
                    Texture t = origMat.GetTexture(prop);
                    sb.Append(prop);
                    sb.Append('=');
                    // '·' marks an empty slot, "✓'name'" a filled one.
                    if (t == null) sb.Append('·');
                    else sb.Append("✓'").Append(t.name).Append('\'');
                }
                Plugin.Log.LogInfo($"[BeastBodyPatch] BodyShaderProbe '{smr.name}' shader='{origMat.shader.name}' slots=[{sb}]");
            } catch (Exception ex) {
                Plugin.Log.LogWarning($"[BeastBodyPatch] BodyShaderProbe failed on '{smr.name}': {ex.Message}");
            }
        }

        // ── Slot diagnostic ─────────────────────────────────────────────────
        // Emits a single log line whenever the armor-slot texture state changes.
        private static readonly HashSet<int> _loggedSlotStates = new HashSet<int>();
        /// <summary>
        /// Static and shared by all humanoids; holds the last logged lower-leg hidden state.
        /// </summary>
        private static bool _lastHideLL = false;

        private static void LogSlotStateOnce(VisEquipment vis, Texture2D legTex, Texture2D chestTex) {
            if (vis == null) return;
            string legN  = VisItem.Name(vis.m_legItem);
            string chestN = VisItem.Name(vis.m_chestItem);
            // Only used in the log line.
            int legHash    = ArmorFixPatch.GetLegHash   (vis);
            int legId      = legTex  != null ? legTex.GetInstanceID()   : 0;
            int chestId    = chestTex != null ? chestTex.GetInstanceID() : 0;
            // Combination of item names and texture IDs; the set grows by one entry per new
            // combination.
            int key        = (legN, chestN, legId, chestId).GetHashCode();
            if (!_loggedSlotStates.Add(key)) return;
            Plugin.Log.LogInfo($"[BeastBodyPatch] Slot state: legItem='{legN}' legHash={legHash} " +
                $"chestItem='{chestN}' " +
                $"→ legTex='{(legTex != null ? legTex.name : "<null>")}'(id={legId}) " +
                $"chestTex='{(chestTex != null ? chestTex.name : "<null>")}'(id={chestId}).");
        }

        // ── Shader compatibility ──────────────────────────────────────────────
        // Rebuilds every bundle material on the game's body shader (copied from
        // a non-URP reference material) and assigns the variant's textures.
        private static void SwapBundleShaders(Humanoid btPlayer)
        {
            // Needs an instance from SetupBundleSkeleton.
            if (_bundleInstance == null) return;

            Material refMaterial = null;
            string refSource = "<none>";

            // 1) Prefer BT's main body-model material.
            try
            {
                // The body model's material is the reference unless its shader name contains
                // "Universal Render Pipeline".
                SkinnedMeshRenderer visBody = btPlayer.m_visEquipment.m_bodyModel;
                if (visBody != null && visBody.sharedMaterial != null &&
                    visBody.sharedMaterial.shader != null &&
                    visBody.sharedMaterial.shader.name.IndexOf("Universal Render Pipeline", StringComparison.Ordinal) < 0)
                {
                    refMaterial = visBody.sharedMaterial;
                    refSource   = $"m_bodyModel.sharedMaterial (shader '{refMaterial.shader.name}')";
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[BeastBodyPatch] Error probing m_bodyModel material: {ex.Message}");
            }

            // 2) Fallback: any non-URP SkinnedMeshRenderer under the Visual root.
            if (refMaterial == null)
            {
                try
                {
                    Transform visual = btPlayer.m_visEquipment.m_bodyModel.transform.parent;
                    // Otherwise the first non-URP skinned renderer found, child by child, under
                    // the Visual root.
                    for (int i = 0; i < visual.childCount && refMaterial == null; i++)
                    {
                        Transform g = visual.GetChild(i);
                        foreach (var smr in g.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        {
                            if (smr.sharedMaterial == null) continue;
                            Shader sh = smr.sharedMaterial.shader;
                            if (sh == null) continue;
                            if (sh.name.IndexOf("Universal Render Pipeline", StringComparison.Ordinal) >= 0) continue;
                            refMaterial = smr.sharedMaterial;
                            refSource   = $"'{smr.name}' under '{g.name}' (shader '{sh.name}')";
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[BeastBodyPatch] Error probing Visual/ SMRs for reference material: {ex.Message}");
                }
            }

            // With no reference the bundle materials keep their own shaders.
            if (refMaterial == null)
            {
                Plugin.Log.LogError("[BeastBodyPatch] No reference game material found — bundle materials will stay pink.");
                return;
            }

            Plugin.Log.LogInfo($"[BeastBodyPatch] Reference game material: {refSource}.");
            Plugin.Log.LogInfo($"[BeastBodyPatch] _bundleSkinTexture='{(_bundleSkinTexture != null ? _bundleSkinTexture.name : "<null>")}' _bundleNormalTexture='{(_bundleNormalTexture != null ? _bundleNormalTexture.name : "<null>")}'.");

            int mainTexId   = Shader.PropertyToID("_MainTex");
            int skinBumpId  = Shader.PropertyToID("_SkinBumpMap");
            int standardBump = Shader.PropertyToID("_BumpMap");

            // Materials shared by several renderers are rebuilt once.
            var handled = new HashSet<int>();
            // Instantiate keeps the prefab's material assets, so these edits change the bundle's
            // shared materials for every instance.
            foreach (SkinnedMeshRenderer smr in _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                foreach (Material mat in smr.sharedMaterials)
                {
                    if (mat == null) continue;
                    int id = mat.GetInstanceID();
                    if (!handled.Add(id)) continue;

                    Texture2D varSkin   = _bundleSkinTexture;
                    Texture2D varNormal = _bundleNormalTexture;
                    // May replace the skin and normal for a particular renderer and material.
                    DragonWingMesh.Textures(smr, mat, ref varSkin, ref varNormal);

                    string origShaderName = mat.shader != null ? mat.shader.name : "<null>";
                    // Shader first, then every property from the reference; the copy overwrites
                    // textures, so the variant textures must be set after it.
                    if (refMaterial.shader != null) mat.shader = refMaterial.shader;
                    try { mat.CopyPropertiesFromMaterial(refMaterial); }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogError($"[BeastBodyPatch] CopyPropertiesFromMaterial failed on '{mat.name}': {ex.Message}");
                        // A failed copy leaves this material without the variant textures.
                        continue;
                    }
                    // Report post-copy _SkinColor; it is overridden to white via MPB.
                    if (mat.HasProperty(_skinColorPropId)) {
                        Color sk = mat.GetColor(_skinColorPropId);
                        Plugin.Log.LogInfo(
                            $"[BeastBodyPatch] post-copy _SkinColor on '{mat.name}' = {sk} (will be MPB-overridden to white).");
                    }

                    if (varSkin != null)
                    {
                        if (mat.HasProperty(mainTexId)) mat.SetTexture(mainTexId, varSkin);
                        // Also sets mainTexture, which maps to the shader's main texture property.
                        mat.mainTexture = varSkin;
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[BeastBodyPatch] No _bundleSkinTexture — '{mat.name}' will render with the reference material's skin texture.");
                    }

                    if (varNormal != null)
                    {
                        // The normal goes into whichever of the two bump slots the shader has.
                        if (mat.HasProperty(skinBumpId)) mat.SetTexture(skinBumpId, varNormal);
                        if (mat.HasProperty(standardBump)) mat.SetTexture(standardBump, varNormal);
                    }

                    Plugin.Log.LogInfo(
                        $"[BeastBodyPatch] Rebuilt material '{mat.name}' (was '{origShaderName}') → '{mat.shader?.name ?? "<null-shader>"}' " +
                        $"renderQueue={mat.renderQueue} _MainTex='{mat.GetTexture(mainTexId)?.name ?? "<null>"}' " +
                        $"_SkinBumpMap='{(mat.HasProperty(skinBumpId) ? (mat.GetTexture(skinBumpId)?.name ?? "<null>") : "<no-prop>")}'.");
                }
            }
        }

        // Push _SkinColor = white onto every bundle SMR via a MaterialPropertyBlock
        // so the shader tint doesn't modulate the baked texture.
        private static void EnforceNeutralSkinTint()
        {
            if (_bundleInstance == null) return;
            if (_bundleSkinColorMpb == null) _bundleSkinColorMpb = new MaterialPropertyBlock();
            int count = 0;
            foreach (SkinnedMeshRenderer smr in _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null) continue;
                // The existing block is read first so other values already in it survive; then
                // only _SkinColor is set to white.
                smr.GetPropertyBlock(_bundleSkinColorMpb);
                _bundleSkinColorMpb.SetColor(_skinColorPropId, Color.white);
                smr.SetPropertyBlock(_bundleSkinColorMpb);
                count++;
            }
            Plugin.Log.LogInfo($"[BeastBodyPatch] EnforceNeutralSkinTint pushed _SkinColor=white via MPB on {count} bundle SMR(s).");
        }

        private static void ApplyArmorTextures(List<SkinnedMeshRenderer> smrs, Texture2D legsTex, Texture2D chestTex,
                                                 Texture2D legsMetal = null, Texture2D chestMetal = null,
                                                 Texture2D skinOverride = null) {
            foreach (SkinnedMeshRenderer smr in smrs) {
                if (smr == null || smr.sharedMaterial == null) continue;
                int id = smr.GetInstanceID();
                // First call per renderer records the original material and clones it; later calls
                // reuse the clone.
                if (!_legMatCache.TryGetValue(id, out Material newMat)) {
                    _legOrigMatCache[id] = smr.sharedMaterial;
                    newMat = new Material(smr.sharedMaterial);
                    _legMatCache[id] = newMat;
                    LogBeastBodyShaderSlotsOnce(smr, smr.sharedMaterial);
                }
                // The clone is assigned only when not already in place.
                if (smr.sharedMaterial != newMat) smr.sharedMaterial = newMat;

                // When skinOverride is provided, use it as the base color
                // instead of the original material's _MainTex.
                Texture baseSrc = skinOverride;
                if (baseSrc == null)
                {
                    // The base is always the original material's _MainTex, so repeated calls never
                    // composite over an earlier composite.
                    if (!_legOrigMatCache.TryGetValue(id, out Material orig)) orig = newMat;
                    baseSrc = orig.GetTexture("_MainTex");
                }
                // Cached by the three texture IDs, so the same combination reuses one texture.
                Texture2D composite = GetComposite(baseSrc, legsTex, chestTex);
                if (composite != null && newMat.mainTexture != composite) newMat.mainTexture = composite;

                // Metallic maps are composited only when at least one is supplied.
                if (legsMetal != null || chestMetal != null)
                    ApplyMetallicComposite(newMat, smr.GetInstanceID(), legsMetal, chestMetal);
            }
        }

        // Composite the original metallic map with the armor metallic maps,
        // using _MetallicGlossMap or, failing that, _SpecGlossMap.
        private static void ApplyMetallicComposite(Material mat, int smrId,
                                                    Texture2D legsMetal, Texture2D chestMetal) {
            if (mat == null) return;
            if (legsMetal == null && chestMetal == null) return;

            string name = null;
            // _MetallicGlossMap is preferred; _SpecGlossMap is used only when the first is absent,
            // and nothing happens when neither exists.
            if (mat.HasProperty("_MetallicGlossMap")) name = "_MetallicGlossMap";
            else if (mat.HasProperty("_SpecGlossMap")) name = "_SpecGlossMap";
            if (name == null) return;

            Texture baseTex = null;
            // Base is the original material's map; with no original recorded it stays null and the
            // composite starts transparent.
            if (_legOrigMatCache.TryGetValue(smrId, out Material orig) && orig != null) {
                baseTex = orig.GetTexture(name);
            }
            Texture2D composite = GetComposite(baseTex, legsMetal, chestMetal);
            if (composite == null) return;

            // The matching keyword is switched on whenever a new composite is set.
            if (mat.GetTexture(name) != composite) {
                mat.SetTexture(name, composite);
                if (name == "_MetallicGlossMap") mat.EnableKeyword("_METALLICGLOSSMAP");
                else                             mat.EnableKeyword("_SPECGLOSSMAP");
            }
        }

        // Composite skin + pants + chest onto a fresh RGBA32 texture.  The
        // placement mask's R channel limits pants, its G channel limits chest.
        private static readonly Dictionary<ValueTuple<int, int, int>, Texture2D> _compositeCache
            = new Dictionary<ValueTuple<int, int, int>, Texture2D>();

        // Keyed by (src.id, channel).
        private static readonly Dictionary<ValueTuple<int, MaskChannel>, Texture2D> _preMaskedCache
            = new Dictionary<ValueTuple<int, MaskChannel>, Texture2D>();

        private static Texture2D GetComposite(Texture skin, Texture2D pants, Texture2D chest)
        {
            // A null input uses ID 0 in the cache key.
            int skinId  = skin  != null ? skin.GetInstanceID()  : 0;
            int pantsId = pants != null ? pants.GetInstanceID() : 0;
            int chestId = chest != null ? chest.GetInstanceID() : 0;
            var key = (skinId, pantsId, chestId);
            Texture2D cached;
            // Cache hits return before any pixel work.
            if (_compositeCache.TryGetValue(key, out cached)) return cached;
            // Nothing to composite when all three inputs are null.
            if (skin == null && pants == null && chest == null) return null;

            try
            {
                // Size comes from the first non-null of skin, pants, chest; every input is
                // resampled to it. Example: 1024² skin with 512² pants → the pants are bilinearly
                // scaled to 1024².
                int w = skin != null ? skin.width : pants != null ? pants.width : chest != null ? chest.width : 512;
                int h = skin != null ? skin.height : pants != null ? pants.height : chest != null ? chest.height : 512;
                // The readable snapshots are ours: each goes once its pixels are read.
                Color32[] Pixels(Texture src)
                {
                    // Each readable snapshot is destroyed as soon as its pixels are read.
                    Texture2D snap = MakeReadable(src, w, h);
                    Color32[] read = snap.GetPixels32();
                    UnityEngine.Object.Destroy(snap);
                    return read;
                }
                // Without a skin the canvas starts as fully transparent black.
                Color32[] pixels = skin != null ? Pixels(skin) : new Color32[w * h];
                Color32[] maskPixels = null;
                Texture2D mask = ArmorFixPatch.PlacementMask;
                // The mask is resampled to the composite size like the other inputs.
                if (mask != null) maskPixels = Pixels(mask);
                // Pants pass through the mask's R channel, chest through G; chest is painted last,
                // over the pants.
                if (pants != null) AlphaOverMasked(pixels, Pixels(pants), maskPixels, MaskChannel.R);
                if (chest != null) AlphaOverMasked(pixels, Pixels(chest), maskPixels, MaskChannel.G);

                // Mipmapped RGBA32; Apply(true) builds the mips and leaves the texture readable.
                Texture2D result = new Texture2D(w, h, TextureFormat.RGBA32, true);
                result.SetPixels32(pixels);
                result.Apply(true);
                result.name = $"btfix_composite_{skinId}_{pantsId}_{chestId}";
                // Kept until the stale reset in Postfix clears the cache.
                _compositeCache[key] = result;
                Plugin.Log.LogInfo($"[BeastBodyPatch] Composited texture: skin={skinId} pants={pantsId} chest={chestId} " +
                    "mask=" + (maskPixels != null ? "on" : "off") + ".");
                return result;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[BeastBodyPatch] Composite failed: " + ex.Message);
                // Failures are not cached, so the next call tries again.
                return null;
            }
        }

        private static void AlphaOver(Color32[] dst, Color32[] over)
        {
            // Blends only up to the shorter array.
            int count = Math.Min(dst.Length, over.Length);
            for (int i = 0; i < count; i++)
            {
                // Standard "over": out = over × a + dst × (1 − a); alpha values add, clamped to
                // 255. Example: dst red 100 with alpha 255, over red 200 with alpha 128 → a ≈
                // 0.502 → red ≈ 150, alpha stays 255.
                float a = over[i].a / 255f;
                if (a <= 0f) continue;
                float inv = 1f - a;
                dst[i].r = (byte)(over[i].r * a + dst[i].r * inv);
                dst[i].g = (byte)(over[i].g * a + dst[i].g * inv);
                dst[i].b = (byte)(over[i].b * a + dst[i].b * inv);
                dst[i].a = (byte)Math.Min(255, dst[i].a + over[i].a);
            }
        }

        private static void AlphaOverMasked(Color32[] dst, Color32[] over, Color32[] mask, MaskChannel channel)
        {
            // Without a mask the overlay applies everywhere.
            if (mask == null)
            {
                AlphaOver(dst, over);
                return;
            }
            // Stops at the shortest of the three arrays.
            int count = Math.Min(Math.Min(dst.Length, over.Length), mask.Length);
            for (int i = 0; i < count; i++)
            {
                // The chosen mask channel scales the overlay's alpha. Example: over alpha 255 and
                // mask 128 → a ≈ 0.502 and addA = 255 × 128 / 255 = 128.
                byte m = channel == MaskChannel.R ? mask[i].r : mask[i].g;
                // A zero mask value leaves the pixel untouched.
                if (m == 0) continue;
                float a = over[i].a / 255f * (m / 255f);
                if (a <= 0f) continue;
                float inv = 1f - a;
                dst[i].r = (byte)(over[i].r * a + dst[i].r * inv);
                dst[i].g = (byte)(over[i].g * a + dst[i].g * inv);
                dst[i].b = (byte)(over[i].b * a + dst[i].b * inv);
                int addA = over[i].a * m / 255;
                dst[i].a = (byte)Math.Min(255, dst[i].a + addA);
            }
        }

        // Multiplies the source alpha by one placement-mask channel.  Without a
        // mask the source is returned as-is.
        private static Texture2D GetPreMasked(Texture2D src, MaskChannel ch)
        {
            // Cached per source texture and channel.
            int srcId = src.GetInstanceID();
            Texture2D cached;
            if (_preMaskedCache.TryGetValue((srcId, ch), out cached)) return cached;

            Texture2D mask = ArmorFixPatch.PlacementMask;
            if (mask == null)
            {
                // Without a mask the source itself is cached, so a mask that appears later is not
                // applied until the stale reset clears the cache.
                _preMaskedCache[(srcId, ch)] = src;
                return src;
            }

            int w = src.width;
            int h = src.height;
            // Source and mask are snapshotted at the source's size, resampling the mask when sizes
            // differ.
            Texture2D srcReadable  = MakeReadable(src, w, h);
            Texture2D maskReadable = MakeReadable(mask, w, h);
            Color32[] pixels     = srcReadable.GetPixels32();
            Color32[] maskPixels = maskReadable.GetPixels32();
            int count = Math.Min(pixels.Length, maskPixels.Length);
            for (int i = 0; i < count; i++)
            {
                byte m = ch == MaskChannel.R ? maskPixels[i].r : maskPixels[i].g;
                // Integer scaling of alpha. Example: alpha 200, mask 128 → 200 × 128 / 255 = 100.
                pixels[i].a = (byte)(pixels[i].a * m / 255);
            }

            Texture2D result = new Texture2D(w, h, TextureFormat.RGBA32, true);
            result.SetPixels32(pixels);
            result.Apply(true);
            string chName = ch == MaskChannel.R ? "R" : "G";
            // The "btfix_masked_" prefix is what the stale reset in Postfix uses to decide what to
            // destroy.
            result.name = "btfix_masked_" + src.name + "_" + chName;
            // The readable snapshots are temporaries and go once the result exists.
            try { UnityEngine.Object.Destroy(srcReadable); } catch {}
            try { UnityEngine.Object.Destroy(maskReadable); } catch {}
            _preMaskedCache[(srcId, ch)] = result;
            Plugin.Log.LogInfo($"[BeastBodyPatch] Pre-masked '{src.name}' by mask.{chName} → '{result.name}' ({w}x{h}).");
            return result;
        }

        // Shared readable snapshot helper — caller owns the result.
        private static Texture2D MakeReadable(Texture src, int targetW = 0, int targetH = 0) {
            // A size of zero or less means the source's own size.
            int tw = targetW > 0 ? targetW : src.width;
            int th = targetH > 0 ? targetH : src.height;
            RenderTexture rt  = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32);
            // Bilinear filtering only when resizing; point sampling keeps a same-size copy exact.
            rt.filterMode = (tw != src.width || th != src.height)
                ? FilterMode.Bilinear : FilterMode.Point;
            // Blit draws the source into the temporary render texture, which works for textures
            // that are not CPU-readable.
            Graphics.Blit(src, rt);
            // ReadPixels reads from the active render texture, so it is swapped in and the
            // previous one restored afterwards.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            // New readable RGBA32 texture without mipmaps; the caller must destroy it.
            var snap = new Texture2D(tw, th, TextureFormat.RGBA32, false);
            snap.ReadPixels(new Rect(0, 0, tw, th), 0, 0);
            snap.Apply();
            RenderTexture.active = prev;
            // The temporary is returned to the pool after the read.
            RenderTexture.ReleaseTemporary(rt);
            return snap;
        }

        // Replaces diffuse only on a per-renderer material clone.
        private static void ApplySkinTexture(List<SkinnedMeshRenderer> smrs, Texture2D tex) {
            // Shares the clone caches with ApplyArmorTextures, so RestoreTextures undoes both.
            foreach (SkinnedMeshRenderer smr in smrs) {
                if (smr == null || smr.sharedMaterial == null) continue;
                int id = smr.GetInstanceID();
                if (!_legMatCache.TryGetValue(id, out Material newMat)) {
                    _legOrigMatCache[id] = smr.sharedMaterial;
                    newMat = new Material(smr.sharedMaterial);
                    _legMatCache[id] = newMat;
                }
                if (smr.sharedMaterial != newMat) smr.sharedMaterial = newMat;
                // Assigns the texture directly, with no compositing.
                if (newMat.mainTexture != tex) newMat.mainTexture = tex;
            }
        }

        // ── Bundle overlay ───────────────────────────────────────────────────
        // Binds the armor textures, pre-masked per zone, into the clean bundle
        // material's overlay slots and keeps the species skin on _MainTex.
        private static void ApplyBundleArmorOverlay(Texture2D legsTex, Texture2D chestTex,
                                                    Texture2D legsNormal, Texture2D chestNormal,
                                                    Texture2D legsMetal, Texture2D chestMetal)
        {
            // Needs a set-up instance and its clean material.
            if (_bundleInstance == null || _bundleCleanMat == null) return;
            // Without a species skin the overlay is skipped entirely.
            if (_bundleSkinTexture == null) return;
            // All six null is handled by RestoreBundleSkin instead.
            if (legsTex == null && chestTex == null && legsNormal == null
                && chestNormal == null && legsMetal == null && chestMetal == null) return;

            // Slot dump logged once until the stale reset.
            if (!_bundleMatProbeLogged)
            {
                _bundleMatProbeLogged = true;
                try
                {
                    string[] slots = _bundleCleanMat.GetTexturePropertyNames();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < slots.Length; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        string prop = slots[i];
                        Texture t = _bundleCleanMat.GetTexture(prop);
                        sb.Append(prop).Append('=');
                        if (t == null) sb.Append('·');
                        else sb.Append("✓'").Append(t.name).Append('\'');
                    }
                    Plugin.Log.LogInfo($"[BeastBodyPatch] BundleMatProbe shader='{_bundleCleanMat.shader?.name ?? "<null>"}' slots=[{sb}]");
                }
                catch {}
            }

            // Warns once; without a mask GetPreMasked returns the textures unmasked.
            if (ArmorFixPatch.PlacementMask == null && !_placementMaskWarned)
            {
                _placementMaskWarned = true;
                Plugin.Log.LogWarning("[BeastBodyPatch] Route B1: PlacementMask missing — char-skin overlays will paint into both pants and chest slots at once.  Ship ArmorPlacementMask in armor.bundle or switch to per-zone atlases (alpha-zero outside each slot's UV region).");
            }

            int mainTexId = Shader.PropertyToID("_MainTex");
            // The species skin stays on _MainTex; armor goes only into overlay slots.
            if (_bundleCleanMat.mainTexture != _bundleSkinTexture)
            {
                if (_bundleCleanMat.HasProperty(mainTexId)) _bundleCleanMat.SetTexture(mainTexId, _bundleSkinTexture);
                _bundleCleanMat.mainTexture = _bundleSkinTexture;
            }

            // Each slot gets the texture pre-masked by its zone's channel, or the transparent
            // pixel when null; slots the shader lacks are skipped.
            BindOverlaySlot("_LegsTex",      legsTex,     MaskChannel.R);
            BindOverlaySlot("_LegsBumpMap",  legsNormal,  MaskChannel.R);
            BindOverlaySlot("_LegsMetal",    legsMetal,   MaskChannel.R);
            BindOverlaySlot("_ChestTex",     chestTex,    MaskChannel.G);
            BindOverlaySlot("_ChestBumpMap", chestNormal, MaskChannel.G);
            BindOverlaySlot("_ChestMetal",   chestMetal,  MaskChannel.G);
            // Overlay tints are set to white here; RestoreBundleSkin sets them to zero.
            RestoreOverlayTintToWhite("_LegsColor");
            RestoreOverlayTintToWhite("_ChestColor");

            // The keyword is switched on when any normal is bound and is not switched off here.
            if (legsNormal != null || chestNormal != null)
                _bundleCleanMat.EnableKeyword("_NORMALMAP");

            // IDs of the six inputs, 0 for null, compared with the last logged set.
            var ids = (legsTex     != null ? legsTex.GetInstanceID()     : 0,
                       chestTex    != null ? chestTex.GetInstanceID()    : 0,
                       legsNormal  != null ? legsNormal.GetInstanceID()  : 0,
                       chestNormal != null ? chestNormal.GetInstanceID() : 0,
                       legsMetal   != null ? legsMetal.GetInstanceID()   : 0,
                       chestMetal  != null ? chestMetal.GetInstanceID()  : 0);
            // Logs on the first bind and whenever any bound texture changes.
            if (!_lastBoundOverlayLogged || !ids.Equals(_lastBoundOverlayIds))
            {
                _lastBoundOverlayIds = ids;
                _lastBoundOverlayLogged = true;
                Plugin.Log.LogInfo("[BeastBodyPatch] Bundle overlay slots bound (Route B1) — " +
                    "LegsTex='" + (legsTex != null ? legsTex.name : "<transparent>") +
                    "' LegsBump='" + (legsNormal != null ? legsNormal.name : "<transparent>") +
                    "' LegsMetal='" + (legsMetal != null ? legsMetal.name : "<transparent>") +
                    "' ChestTex='" + (chestTex != null ? chestTex.name : "<transparent>") +
                    "' ChestBump='" + (chestNormal != null ? chestNormal.name : "<transparent>") +
                    "' ChestMetal='" + (chestMetal != null ? chestMetal.name : "<transparent>") + "'.");
            }
        }

        private static void BindOverlaySlot(string propName, Texture2D src, MaskChannel ch)
        {
            // Missing material or slot is skipped silently.
            if (_bundleCleanMat == null) return;
            if (!_bundleCleanMat.HasProperty(propName)) return;
            Texture tex = src != null ? GetPreMasked(src, ch) : _transparentPixel;
            // Writes only when the slot holds a different texture.
            if (_bundleCleanMat.GetTexture(propName) != tex)
                _bundleCleanMat.SetTexture(propName, tex);
        }

        private static void RestoreOverlayTintToWhite(string propName)
        {
            if (_bundleCleanMat == null) return;
            if (!_bundleCleanMat.HasProperty(propName)) return;
            Color white = Color.white;
            // Writes only when the tint is not already white.
            if (_bundleCleanMat.GetColor(propName) != white)
                _bundleCleanMat.SetColor(propName, white);
        }

        // ── Restore ──────────────────────────────────────────────────────────
        // Puts the species skin back on the clean material and silences every
        // overlay slot with the transparent pixel and a zero tint.
        private static void RestoreBundleSkin()
        {
            // Needs the clean material and a species skin.
            if (_bundleCleanMat == null || _bundleSkinTexture == null) return;

            bool changed = false;
            // Skin goes back onto _MainTex if something replaced it.
            if (_bundleCleanMat.mainTexture != _bundleSkinTexture)
            {
                int mainTexId = Shader.PropertyToID("_MainTex");
                if (_bundleCleanMat.HasProperty(mainTexId)) _bundleCleanMat.SetTexture(mainTexId, _bundleSkinTexture);
                _bundleCleanMat.mainTexture = _bundleSkinTexture;
                changed = true;
            }

            string[] texSlots = {
                "_ChestTex", "_ChestBumpMap", "_ChestMetal",
                "_LegsTex", "_LegsBumpMap", "_LegsMetal",
                "_ShoulderTex", "_ShoulderBumpMap", "_ShoulderMetal",
                "_UtilityTex", "_UtilityBumpMap", "_UtilityMetal"
            };
            foreach (string slot in texSlots)
            {
                try
                {
                    if (!_bundleCleanMat.HasProperty(slot)) continue;
                    // Reference comparison; any other texture in the slot is replaced by the
                    // transparent pixel.
                    if ((object)_bundleCleanMat.GetTexture(slot) != (object)_transparentPixel)
                    {
                        _bundleCleanMat.SetTexture(slot, _transparentPixel);
                        changed = true;
                    }
                }
                catch {}
            }

            string[] colorSlots = { "_ChestColor", "_LegsColor", "_ShoulderColor", "_UtilityColor" };
            // Tint is zero in all four channels, alpha included.
            Color zero = new Color(0f, 0f, 0f, 0f);
            foreach (string slot in colorSlots)
            {
                try
                {
                    if (!_bundleCleanMat.HasProperty(slot)) continue;
                    if (_bundleCleanMat.GetColor(slot) != zero)
                    {
                        _bundleCleanMat.SetColor(slot, zero);
                        changed = true;
                    }
                }
                catch {}
            }

            if (changed)
            {
                // A change re-arms the overlay binding log, so the next bind logs again.
                _lastBoundOverlayLogged = false;
                Plugin.Log.LogInfo($"[BeastBodyPatch] Bundle overlay cleared (Route B1) — restored skin '{_bundleSkinTexture.name}' + silenced all overlay slots.");
            }
        }

        private static void RestoreTextures(List<SkinnedMeshRenderer> smrs)
        {
            foreach (SkinnedMeshRenderer smr in smrs)
            {
                if (smr == null) continue;
                int id = smr.GetInstanceID();
                Material orig;
                // Only renderers that were cloned are touched; both cache entries go, so the next
                // texture call clones afresh.
                if (_legOrigMatCache.TryGetValue(id, out orig))
                {
                    if (smr.sharedMaterial != orig) smr.sharedMaterial = orig;
                    _legMatCache.Remove(id);
                    _legOrigMatCache.Remove(id);
                }
            }
        }

        // Swap a renderer's mesh for the source mesh, remapping the source bone
        // names onto the game skeleton.  Results are cached per renderer.
        private static void SwapMesh(SkinnedMeshRenderer smr, Mesh sourceMesh, string[] sourceBoneNames,
            Dictionary<int, Mesh> meshCache, Dictionary<int, Transform[]> bonesCache, string label)
        {
            // Cached per renderer instance ID.
            int id = smr.GetInstanceID();
            Mesh cachedMesh;
            Transform[] cachedBones;
            // Both caches must hit; then the stored mesh and bones are reapplied, in case
            // something reset the renderer.
            if (meshCache.TryGetValue(id, out cachedMesh) && bonesCache.TryGetValue(id, out cachedBones))
            {
                smr.sharedMesh = cachedMesh;
                smr.bones = cachedBones;
                return;
            }

            // Current bone name → index in the renderer's old bone list.
            Dictionary<string, int> oldBoneIndex = new Dictionary<string, int>();
            for (int i = 0; i < smr.bones.Length; i++)
            {
                if (smr.bones[i] != null) oldBoneIndex[smr.bones[i].name] = i;
            }

            // Bones are searched from the renderer's scene root, so the whole character hierarchy
            // is covered.
            Transform root = smr.transform.root;
            Transform[] newBones = new Transform[sourceBoneNames.Length];
            Matrix4x4[] bindposes = new Matrix4x4[sourceBoneNames.Length];
            for (int i = 0; i < sourceBoneNames.Length; i++)
            {
                string boneName = sourceBoneNames[i];
                // Also tries the dotted form. Example: "Foot_L" → "Foot.L".
                string dotted = boneName.Replace('_', '.');
                newBones[i] = FindInHierarchy(root, boneName) ?? FindInHierarchy(root, dotted);
                if (newBones[i] == null)
                {
                    // A source bone with no match gets a null bone and an identity bind pose.
                    bindposes[i] = Matrix4x4.identity;
                    continue;
                }
                // Each bind pose comes from the renderer's current mesh at the same bone's old
                // index, so the new mesh binds like the game mesh. Example: source "LeftLeg" at
                // index 3, old LeftLeg at index 7 → bindposes[3] = old bindposes[7].
                string key = oldBoneIndex.ContainsKey(boneName) ? boneName : oldBoneIndex.ContainsKey(dotted) ? dotted : "";
                int oldIndex;
                bindposes[i] = key != "" && oldBoneIndex.TryGetValue(key, out oldIndex) && smr.sharedMesh != null
                    ? smr.sharedMesh.bindposes[oldIndex]
                    : Matrix4x4.identity;
            }

            // A copy is edited, so the legsfix mesh itself keeps its bind poses.
            Mesh swapped = UnityEngine.Object.Instantiate(sourceMesh);
            swapped.bindposes = bindposes;
            meshCache[id] = swapped;
            bonesCache[id] = newBones;
            smr.sharedMesh = swapped;
            smr.bones = newBones;
            Plugin.Log.LogInfo($"[BeastBodyPatch] {label} mesh swapped: '{sourceMesh.name}' {sourceMesh.vertexCount} verts (first time).");
        }

        internal static Transform FindInHierarchy(Transform root, string name)
        {
            // Exact name first, then the dotted variant.
            return FindExact(root, name) ?? FindExact(root, name.Replace('_', '.'));
        }

        internal static Transform FindExact(Transform root, string name)
        {
            // Depth-first from root, root included; the first match in that order wins.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindExact(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        private static string GetRelativePath(Transform root, Transform target)
        {
            // Path of target under root, joined with "/".
            if (target == root) return target.name;
            List<string> parts = new List<string>();
            Transform cur = target;
            for (; cur != null && cur != root; cur = cur.parent)
                parts.Add(cur.name);
            // A target outside the root's subtree returns just its name.
            if (cur != root) return target.name;
            parts.Reverse();
            return string.Join("/", parts);
        }

        // ── Bundle skeleton setup ────────────────────────────────────────────
        // Instantiates the variant prefab under the player, rebuilds its
        // materials, pairs its bones with the game skeleton and captures the
        // Hips bind positions used by SyncBones.
        private static void SetupBundleSkeleton(Humanoid btPlayer, BundleVariant variant)
        {
            try
            {
                // These shared statics are overwritten with this variant's assets for the setup
                // below.
                _bundlePrefab        = variant.Prefab;
                _bundleSkinTexture   = variant.Skin;
                _bundleNormalTexture = variant.Normal;
                _activeBundleVariantKey = variant.Key;
                Plugin.Log.LogInfo($"[BeastBodyPatch] SetupBundleSkeleton activating variant '{variant.Key}' " +
                    $"(prefab='{variant.Prefab.name}', skin='{variant.Skin?.name ?? "<null>"}', normal='{variant.Normal?.name ?? "<null>"}').");
                _postSyncLogged = false;
                _visibleRenderersLogged = false;

                Transform playerTr = btPlayer.transform;
                // Instantiated as a child of the player so its local transform can be reset to
                // identity.
                _bundleInstance = UnityEngine.Object.Instantiate(_bundlePrefab, playerTr);
                _bundleInstance.name = "btfix_bundle_skeleton";
                if (!_verboseSetupLogged)
                {
                    Plugin.Log.LogInfo("[BeastBodyPatch] DIAG bundle prefab tree (pre-reset):");
                    DumpTransformTree(_bundleInstance.transform, 0, 3);
                }
                // Reset after the verbose dump so the log shows the prefab's own transform first.
                _bundleInstance.transform.localPosition = Vector3.zero;
                _bundleInstance.transform.localRotation = Quaternion.identity;
                _bundleInstance.transform.localScale = Vector3.one;

                // Optional: scales the instance so its Hips lossy scale matches the game Hips.
                if (_diagBundleHipsScaleCompensation)
                {
                    try
                    {
                        // Strips a trailing "_<digits>" and/or ".<digits>". Example: "Hips_1" →
                        // "Hips", "Spine.001" → "Spine", "LeftArm_2.003" → "LeftArm".
                        Regex hipsSuffix = new Regex(@"(_\d+)?(\.\d+)?$");
                        Transform bundleHips = null;
                        foreach (Transform tr in _bundleInstance.GetComponentsInChildren<Transform>(true))
                        {
                            if (hipsSuffix.Replace(tr.name, "") == "Hips") { bundleHips = tr; break; }
                        }
                        Transform gameHips = FindExact(btPlayer.m_visEquipment.m_bodyModel.transform.root, "Hips");
                        if (bundleHips != null && gameHips != null)
                        {
                            float bundleScale = bundleHips.lossyScale.x;
                            float gameScale = gameHips.lossyScale.x;
                            // Ratio of game scale to bundle scale; a near-zero bundle scale gives
                            // 1.
                            float ratio = Mathf.Abs(bundleScale) > 1e-06f ? gameScale / bundleScale : 1f;
                            Plugin.Log.LogInfo($"[BeastBodyPatch] DIAG Hips lossyScale bundle={bundleScale:F3} game={gameScale:F3} ratio={ratio:F4}.");
                            // Applied only when the ratio differs from 1 by more than 1%.
                            if (Mathf.Abs(ratio - 1f) > 0.01f)
                            {
                                Vector3 before = _bundleInstance.transform.localScale;
                                _bundleInstance.transform.localScale = before * ratio;
                                Plugin.Log.LogInfo("[BeastBodyPatch] DIAG applying scale compensation: " +
                                    $"instance localScale {before} → {_bundleInstance.transform.localScale} (×{ratio:F4}). " +
                                    "Testing whether male-only seam gaps close under matched Hips lossyScale.");
                            }
                            else
                            {
                                Plugin.Log.LogInfo("[BeastBodyPatch] DIAG bundle/game Hips lossyScale already within 1% — no compensation applied.");
                            }
                        }
                        else
                        {
                            Plugin.Log.LogWarning("[BeastBodyPatch] DIAG scale-compensation aborted (bundleHips=" +
                                (bundleHips != null ? bundleHips.name : "null") + ", gameHips=" +
                                (gameHips != null ? "found" : "null") + ").");
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[BeastBodyPatch] DIAG scale-compensation threw: " + ex.Message);
                    }
                }

                if (!_verboseSetupLogged)
                {
                    Plugin.Log.LogInfo("[BeastBodyPatch] DIAG game skeleton tree:");
                    DumpTransformTree(btPlayer.m_visEquipment.m_bodyModel.transform.parent, 0, 3);
                }
                Plugin.Log.LogInfo($"[BeastBodyPatch] Bundle skeleton instantiated under '{playerTr.name}'.");

                // Dragons get wings attached; a male borrows them from the "dragon_F" prefab.
                if (variant.Species == "dragon")
                {
                    GameObject wingSource = null;
                    if (variant.Sex == 'M')
                        TryGetVariantAssets("dragon_F", out wingSource, out _, out _);
                    DragonWingMesh.AttachIfMissing(_bundleInstance, wingSource);
                }

                // With the Animators off, SyncBones alone drives the bundle bones.
                foreach (Animator anim in _bundleInstance.GetComponentsInChildren<Animator>(true))
                {
                    anim.enabled = false;
                    Plugin.Log.LogInfo("[BeastBodyPatch] Disabled Animator on bundle skeleton.");
                }

                // Materials are rebuilt before the tint override is pushed.
                SwapBundleShaders(btPlayer);
                EnforceNeutralSkinTint();

                // Same suffix rule as the Hips search above, used for bone pairing.
                Regex suffix = new Regex(@"(_\d+)?(\.\d+)?$");
                List<BonePair> pairs = new List<BonePair>();
                // Includes the instance root and every bone, inactive ones too.
                Transform[] bundleTransforms = _bundleInstance.GetComponentsInChildren<Transform>(true);
                Transform gameRoot = btPlayer.m_visEquipment.m_bodyModel.transform.parent;
                Dictionary<string, Quaternion> gameBindRot = new Dictionary<string, Quaternion>();
                Dictionary<string, Vector3> gameBindPos = new Dictionary<string, Vector3>();

                // Game bind poses: body model first, then every other SMR.
                try
                {
                    // Game bind poses come from the body model first, then every other skinned
                    // renderer under the Visual root.
                    Transform visualRoot = btPlayer.m_visEquipment.m_bodyModel.transform.parent;
                    SkinnedMeshRenderer bodySmr = btPlayer.m_visEquipment.m_bodyModel;
                    // The body model comes first so its bind poses win for shared bones.
                    List<SkinnedMeshRenderer> gameSmrs = new List<SkinnedMeshRenderer> { bodySmr };
                    foreach (SkinnedMeshRenderer smr in visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        if (smr != bodySmr) gameSmrs.Add(smr);

                    int uniqueBones = 0;
                    foreach (SkinnedMeshRenderer smr in gameSmrs)
                    {
                        if (smr == null || smr.bones == null) continue;
                        // The body uses GetHumanBodySourceMesh because its renderer may currently
                        // hold the empty sentinel.
                        Mesh mesh = smr == bodySmr ? GetHumanBodySourceMesh(btPlayer.m_visEquipment) : smr.sharedMesh;
                        if (mesh == null) continue;
                        Matrix4x4[] bindposes = mesh.bindposes;
                        // Renderers whose bind-pose count differs from their bone count are
                        // skipped.
                        if (bindposes == null || bindposes.Length != smr.bones.Length) continue;
                        Matrix4x4 smrLwm = smr.localToWorldMatrix;
                        for (int bi = 0; bi < smr.bones.Length; bi++)
                        {
                            Transform bone = smr.bones[bi];
                            // The first renderer to bind a given bone name wins.
                            if (bone == null || gameBindRot.ContainsKey(bone.name)) continue;
                            // Bone world matrix at bind; its rotation and translation fill the two
                            // maps.
                            Matrix4x4 boneLwm = smrLwm * bindposes[bi].inverse;
                            gameBindRot[bone.name] = boneLwm.rotation;
                            gameBindPos[bone.name] = boneLwm.GetColumn(3);
                            uniqueBones++;
                        }
                    }
                    Plugin.Log.LogInfo($"[BeastBodyPatch] Game bind-pose rotations + positions collected from {gameSmrs.Count} SMRs: {uniqueBones} unique bones.");
                }
                catch (Exception ex)
                {
                    // Wrapped and rethrown, so the outer catch tears the instance down.
                    throw new InvalidOperationException("Could not build the source skeleton's bind-pose map.", ex);
                }
                // Missing Hips or Head throws; the outer catch destroys the instance, and Postfix
                // shows the human body and retries setup next call.
                if (!gameBindRot.ContainsKey("Hips") || !gameBindRot.ContainsKey("Head"))
                    throw new InvalidOperationException("Source body bind poses are not ready (Hips/Head missing); retrying preview setup.");

                Dictionary<Transform, Vector3> bundleBindPos = new Dictionary<Transform, Vector3>();
                Dictionary<Transform, Quaternion> bundleBindRot = new Dictionary<Transform, Quaternion>();
                // Rebuilt from scratch on every setup.
                if (_currentRig != null) _currentRig.BindPosesPlayerLocal.Clear();
                try
                {
                    SkinnedMeshRenderer[] bundleSmrs = _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                    // Each entry is a bundle bone and its bind matrix, used here as world space:
                    // column 3 is the position and .rotation the orientation.
                    foreach (KeyValuePair<Transform, Matrix4x4> kv in BundleBindPoseMap.Collect(_bundleInstance))
                    {
                        Matrix4x4 bind = kv.Value;
                        bundleBindPos[kv.Key] = bind.GetColumn(3);
                        bundleBindRot[kv.Key] = bind.rotation;
                        if (_currentRig != null)
                            _currentRig.BindPosesPlayerLocal[kv.Key] = playerTr.worldToLocalMatrix * kv.Value;
                    }
                    Plugin.Log.LogInfo($"[BeastBodyPatch] Bundle bind-pose positions + rotations collected from {bundleSmrs.Length} SMRs: {bundleBindPos.Count} distinct bone transforms.");

                    // Bind-pose keys and the seam checks below run only on a rig's first setup or
                    // after a variant change.
                    if (!_verboseSetupLogged)
                    {
                        List<string> keyNames = new List<string>();
                        foreach (Transform t in bundleBindPos.Keys) keyNames.Add(t.name);
                        keyNames.Sort();
                        Plugin.Log.LogInfo($"[BeastBodyPatch] Bundle bindpose keys ({keyNames.Count}): {string.Join(", ", keyNames)}");

                        // Seam check: the same bone bound differently by several SMRs.
                        string[] seamBones = { "Neck", "Head", "Jaw", "Spine", "Spine1", "Spine2",
                            "LeftShoulder", "RightShoulder", "LeftArm", "RightArm",
                            "LeftForeArm", "RightForeArm", "LeftUpLeg", "RightUpLeg", "Hips" };
                        // Each listed bone is checked across every renderer that weights it.
                        foreach (string seamBone in seamBones)
                        {
                            var hits = new List<(Transform bone, string smrName, Vector3 pos, Vector3 euler)>();
                            foreach (SkinnedMeshRenderer smr in bundleSmrs)
                            {
                                if (smr == null || smr.sharedMesh == null || smr.bones == null) continue;
                                Matrix4x4[] bindposes = smr.sharedMesh.bindposes;
                                if (bindposes == null || bindposes.Length != smr.bones.Length) continue;
                                // Only bones that carry vertex weights in this mesh are
                                // considered.
                                bool[] weighted = BundleBindPoseMap.WeightedBones(smr.sharedMesh, smr.bones.Length);
                                Matrix4x4 smrLwm = smr.localToWorldMatrix;
                                for (int bi = 0; bi < smr.bones.Length; bi++)
                                {
                                    Transform bone = smr.bones[bi];
                                    if (bone == null || !weighted[bi]) continue;
                                    if (suffix.Replace(bone.name, "") != seamBone) continue;
                                    Matrix4x4 boneLwm = smrLwm * bindposes[bi].inverse;
                                    Vector3 bindPos = boneLwm.GetColumn(3);
                                    Vector3 bindEuler = boneLwm.rotation.eulerAngles;
                                    hits.Add((bone, smr.name, bindPos, bindEuler));
                                }
                            }
                            // A bone bound by only one renderer has nothing to compare.
                            if (hits.Count < 2) continue;

                            float posSpread = 0f;
                            float rotSpread = 0f;
                            for (int a = 0; a < hits.Count; a++)
                            {
                                for (int b = a + 1; b < hits.Count; b++)
                                {
                                    // Spread is measured only between hits for the same Transform.
                                    if (hits[a].bone != hits[b].bone) continue;
                                    float dPos = Vector3.Distance(hits[a].pos, hits[b].pos);
                                    Vector3 dEuler = hits[a].euler - hits[b].euler;
                                    for (int k = 0; k < 3; k++)
                                    {
                                        // Euler differences wrap into [-180, 180]. Example: 359 −
                                        // 1 = 358 → −2 → 2.
                                        float d = dEuler[k];
                                        while (d > 180f) d -= 360f;
                                        while (d < -180f) d += 360f;
                                        dEuler[k] = Mathf.Abs(d);
                                    }
                                    float dRot = Mathf.Max(dEuler.x, Mathf.Max(dEuler.y, dEuler.z));
                                    if (dPos > posSpread) posSpread = dPos;
                                    if (dRot > rotSpread) rotSpread = dRot;
                                }
                            }
                            // More than 0.001 units or 0.1 degrees apart counts as inconsistent.
                            bool inconsistent = posSpread > 0.001f || rotSpread > 0.1f;
                            Plugin.Log.LogInfo($"[BeastBodyPatch] SEAM-BIND '{seamBone}' across {hits.Count} SMRs: posSpread={posSpread:F5} rotSpread={rotSpread:F3}° [{(inconsistent ? "INCONSISTENT" : "consistent")}]");
                            if (inconsistent)
                            {
                                foreach (var hit in hits)
                                    Plugin.Log.LogInfo($"[BeastBodyPatch]   SMR='{hit.smrName}' bindPos=({hit.pos.x:F5}, {hit.pos.y:F5}, {hit.pos.z:F5}) bindEuler=({hit.euler.x:F2}, {hit.euler.y:F2}, {hit.euler.z:F2})");
                            }
                        }

                        try { DiagnoseSeamVerts(bundleSmrs, suffix); }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("[BeastBodyPatch] SEAM-VERT diagnostic threw: " + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure leaves the bundle maps empty; pairing then falls back to transform
                    // rotations and the Hips bind to the transform position.
                    Plugin.Log.LogWarning("[BeastBodyPatch] Failed to build bundle bind-pose map: " + ex.Message + ".  Will fall back to bundle Transform position for Hips bind.");
                }

                if (!_verboseSetupLogged)
                {
                    try
                    {
                        // Leg chain dumped on both skeletons for a side-by-side comparison.
                        string[] legChain = { "Hips", "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase",
                            "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase" };
                        Transform visualRoot = btPlayer.m_visEquipment.m_bodyModel.transform.parent;
                        DumpLegChainBindposes("GAME", visualRoot, suffix, legChain);
                        DumpLegChainBindposes("BUNDLE", _bundleInstance.transform, suffix, legChain);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("[BeastBodyPatch] LEG-CHAIN bindpose dump threw: " + ex.Message);
                    }
                }

                // ── Bone pairing by name ──
                int matched = 0;
                int bundleOnly = 0;
                // Every bundle transform is matched by its suffix-stripped name against the game
                // skeleton; several bundle bones can share one game bone.
                foreach (Transform bundleBone in bundleTransforms)
                {
                    string baseName = suffix.Replace(bundleBone.name, "");
                    string dotted = baseName.Replace('_', '.');
                    // Dotted form tried second, as in SwapMesh.
                    Transform gameBone = FindExact(gameRoot, baseName) ?? FindExact(gameRoot, dotted);
                    // Unmatched bundle bones (tail, ears and the like) stay unposed by SyncBones.
                    if (gameBone == null)
                    {
                        bundleOnly++;
                        continue;
                    }

                    Quaternion gameRest;
                    // Bind-pose rest rotations are used when known; otherwise the transforms'
                    // current rotations stand in.
                    if (!gameBindRot.TryGetValue(gameBone.name, out gameRest)) gameRest = gameBone.rotation;
                    Quaternion bundleRest;
                    if (!bundleBindRot.TryGetValue(bundleBone, out bundleRest)) bundleRest = bundleBone.rotation;

                    if (!_verboseSetupLogged)
                    {
                        string gn = gameBone.name;
                        if (gn == "Hips" || gn == "Spine" || gn == "Spine1" || gn == "Spine2" || gn == "Neck" || gn == "Head"
                            || gn == "LeftUpLeg" || gn == "LeftLeg" || gn == "LeftFoot" || gn == "LeftToeBase"
                            || gn == "LeftShoulder" || gn == "LeftArm" || gn == "LeftForeArm" || gn == "LeftHand")
                        {
                            Vector3 ge = gameRest.eulerAngles;
                            Vector3 be = bundleRest.eulerAngles;
                            Plugin.Log.LogInfo($"[BeastBodyPatch] REST(world) '{gn}' game=({ge.x:F1}, {ge.y:F1}, {ge.z:F1}) " +
                                $"bundle=({be.x:F1}, {be.y:F1}, {be.z:F1})");
                        }
                    }

                    // Rest rotations are stored already combined the way SyncBones uses them.
                    pairs.Add(new BonePair
                    {
                        Game = gameBone,
                        Bundle = bundleBone,
                        GameRestWorldInv = Quaternion.Inverse(gameRest),
                        BundleRestWorld = bundleRest,
                    });
                    matched++;
                }

                // Pairs follow GetComponentsInChildren order, which lists parents before children.
                _bonePairs = pairs.ToArray();
                _skeletonReady = true;
                // Hips state is reset and recomputed below.
                _hipsPairIndex = -1;
                _hipsBindCaptured = false;
                _useFullXyzHipsSync = false;
                // Extra Hips bones are collected again below.
                if (_currentRig != null) _currentRig.AdditionalHips.Clear();

                // The first pair whose game bone is "Hips" drives the root-position sync.
                for (int p = 0; p < _bonePairs.Length; p++)
                {
                    if (_bonePairs[p].Game != null && _bonePairs[p].Game.name == "Hips")
                    {
                        _hipsPairIndex = p;
                        Plugin.Log.LogInfo($"[BeastBodyPatch] Hips pair cached at index {p} for root-position sync.");
                        break;
                    }
                }

                if (_hipsPairIndex < 0)
                {
                    Plugin.Log.LogWarning("[BeastBodyPatch] No 'Hips' bone in pairs — root position sync disabled (orbital drift + crouch float will return).");
                }
                else
                {
                    BonePair hips = _bonePairs[_hipsPairIndex];
                    if (hips.Game != null && hips.Bundle != null)
                    {
                        // Current bundle Hips position in player-local space, taken right after
                        // instantiation.
                        Vector3 bundleHipsTransformLocal = playerTr.InverseTransformPoint(hips.Bundle.position);
                        Vector3 bundleHipsBindLocal = bundleHipsTransformLocal;
                        bool bindFound = false;
                        string bindSource = "";
                        Vector3 hipsBindWorld;
                        // Bind position straight from the Hips bind pose, when it has one.
                        if (bundleBindPos.TryGetValue(hips.Bundle, out hipsBindWorld))
                        {
                            bundleHipsBindLocal = playerTr.InverseTransformPoint(hipsBindWorld);
                            bindFound = true;
                            bindSource = "Hips-direct";
                        }
                        else
                        {
                            // Derive the Hips bind position from a weighted child.
                            Transform hipsTr = hips.Bundle;
                            // Otherwise derived from the first child found in this order that has
                            // a bind pose.
                            foreach (string childName in new[] { "LeftUpLeg", "RightUpLeg", "Spine" })
                            {
                                Transform child = null;
                                for (int ci = 0; ci < hipsTr.childCount; ci++)
                                {
                                    Transform c = hipsTr.GetChild(ci);
                                    if (suffix.Replace(c.name, "") == childName) { child = c; break; }
                                }
                                Vector3 childBindWorld;
                                if (child == null || !bundleBindPos.TryGetValue(child, out childBindWorld)) continue;
                                // Hips position = child bind position − Hips rotation × child
                                // local offset. Example: child bind (0, 1, 0.1), local offset (0,
                                // 0, 0.1), identity rotation → (0, 1, 0).
                                Vector3 derived = childBindWorld - hipsTr.rotation * child.localPosition;
                                bundleHipsBindLocal = playerTr.InverseTransformPoint(derived);
                                bindFound = true;
                                bindSource = "via-" + childName;
                                break;
                            }
                        }

                        // The transform position is what gets stored; the bind-pose value above
                        // only appears in the log.
                        _bundleHipsBindPlayerLocal = bundleHipsTransformLocal;
                        _useFullXyzHipsSync = true;
                        Plugin.Log.LogInfo("[BeastBodyPatch] Bundle Hips bind SOURCES (Player-local): " +
                            $"transform=({bundleHipsTransformLocal.x:F4}, {bundleHipsTransformLocal.y:F4}, {bundleHipsTransformLocal.z:F4})  " +
                            $"bindpose=({bundleHipsBindLocal.x:F4}, {bundleHipsBindLocal.y:F4}, {bundleHipsBindLocal.z:F4}) [found={bindFound}, src={(bindSource.Length > 0 ? bindSource : "n/a")}]  " +
                            "→ using TRANSFORM (bindpose is informational only — Hips_1 has no vertex weights)");

                        Vector3 gameHipsBindWorld;
                        // Game Hips bind position, needed to measure how far the game Hips moves
                        // from bind.
                        if (gameBindPos.TryGetValue("Hips", out gameHipsBindWorld))
                        {
                            _gameHipsBindPlayerLocal = playerTr.InverseTransformPoint(gameHipsBindWorld);
                            _hipsBindCaptured = true;
                            Plugin.Log.LogInfo("[BeastBodyPatch] Hips bind captured (Player-local): " +
                                $"game=({_gameHipsBindPlayerLocal.x:F4}, {_gameHipsBindPlayerLocal.y:F4}, {_gameHipsBindPlayerLocal.z:F4}) " +
                                $"bundle=({_bundleHipsBindPlayerLocal.x:F4}, {_bundleHipsBindPlayerLocal.y:F4}, {_bundleHipsBindPlayerLocal.z:F4})");
                        }
                        else
                        {
                            Plugin.Log.LogWarning("[BeastBodyPatch] 'Hips' missing from bind-pos map — delta-from-bind disabled, falling back to absolute Hips position copy (lynx may float).");
                        }
                    }
                }

                // Further bundle bones that map to the game Hips follow the same delta.
                if (_currentRig != null)
                {
                    // Other bundle bones paired with the game Hips, with their player-local start
                    // positions; SyncBones shifts them by the same offset.
                    for (int p = 0; p < _bonePairs.Length; p++)
                    {
                        if (p == _hipsPairIndex) continue;
                        BonePair pair = _bonePairs[p];
                        if (pair.Game != null && pair.Game.name == "Hips" && pair.Bundle != null)
                            _currentRig.AdditionalHips.Add((pair.Bundle, playerTr.InverseTransformPoint(pair.Bundle.position)));
                    }
                }

                Plugin.Log.LogInfo($"[BeastBodyPatch] Bone pairs built: {matched} matched, {bundleOnly} bundle-only (tail/ears/etc).");

                // ── Clean material with silenced overlay slots ──
                Material cleanMat = null;
                // The first renderer that is not a dragon-wing mesh supplies the material to
                // clone.
                SkinnedMeshRenderer matSource = Array.Find(
                    _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true),
                    s => s.GetComponent<DragonWingMeshLifetime>() == null);
                if (matSource != null && matSource.sharedMaterial != null)
                {
                    // Per-rig clone; its overlay slots get the transparent pixel and zero tint.
                    cleanMat = new Material(matSource.sharedMaterial);
                    cleanMat.name = matSource.sharedMaterial.name + " (BundleClean)";
                    BundleMaterialSetup.ClearOverlays(cleanMat, _transparentPixel);
                    Plugin.Log.LogInfo($"[BeastBodyPatch] Cloned bundle material '{cleanMat.name}' and silenced Custom/Player overlay slots with transparent pixel + zero tint.");
                }
                else
                {
                    Plugin.Log.LogWarning("[BeastBodyPatch] Could not clone bundle material — overlay slots may leak through.");
                }
                // May be null; it is passed on to Assign as is.
                _bundleCleanMat = cleanMat;

                foreach (SkinnedMeshRenderer smr in _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smr.enabled = true;
                    // Every bundle renderer gets a fixed 2-unit cube as local bounds and does not
                    // update them offscreen.
                    smr.localBounds = new Bounds(Vector3.zero, new Vector3(2f, 2f, 2f));
                    smr.updateWhenOffscreen = false;
                    BundleMaterialSetup.Assign(smr, cleanMat, _transparentPixel);
                    Transform rootBone = smr.rootBone;

                    // Everything after this line is logging, done only on a verbose setup.
                    if (_verboseSetupLogged) continue;

                    int boneCount = smr.bones != null ? smr.bones.Length : 0;
                    int bindposeCount = smr.sharedMesh != null ? smr.sharedMesh.bindposes.Length : 0;
                    int vertCount = smr.sharedMesh != null ? smr.sharedMesh.vertexCount : 0;
                    string countMatch = boneCount == bindposeCount ? "OK" : "MISMATCH";
                    Plugin.Log.LogInfo($"[BeastBodyPatch] Bundle SMR '{smr.name}' mesh={(smr.sharedMesh != null ? smr.sharedMesh.name : "null")} " +
                        $"rootBone={(rootBone != null ? rootBone.name : "null")} " +
                        $"bones={boneCount} bindposes={bindposeCount} [{countMatch}] verts={vertCount} " +
                        $"mat={(smr.sharedMaterial != null ? smr.sharedMaterial.name : "null")} " +
                        $"shader={(smr.sharedMaterial != null && smr.sharedMaterial.shader != null ? smr.sharedMaterial.shader.name : "null")} bounds={smr.bounds}");

                    if (smr.sharedMesh != null)
                    {
                        Bounds mb = smr.sharedMesh.bounds;
                        Plugin.Log.LogInfo($"[BeastBodyPatch]   MESH '{smr.sharedMesh.name}' bounds: center=({mb.center.x:F6}, {mb.center.y:F6}, {mb.center.z:F6}) extents=({mb.extents.x:F6}, {mb.extents.y:F6}, {mb.extents.z:F6})");
                        try
                        {
                            Vector3[] verts = smr.sharedMesh.vertices;
                            if (verts != null && verts.Length != 0)
                            {
                                int n = verts.Length;
                                Vector3 v0 = verts[0];
                                Vector3 vMid = verts[n / 2];
                                Vector3 vEnd = verts[n - 1];
                                Plugin.Log.LogInfo($"[BeastBodyPatch]   vert[0]=({v0.x:F6}, {v0.y:F6}, {v0.z:F6}) vert[mid]=({vMid.x:F6}, {vMid.y:F6}, {vMid.z:F6}) vert[end]=({vEnd.x:F6}, {vEnd.y:F6}, {vEnd.z:F6}) (n={n})");
                                float maxCoord = 0f;
                                for (int vi = 0; vi < n; vi++)
                                {
                                    float ax = Math.Abs(verts[vi].x);
                                    float ay = Math.Abs(verts[vi].y);
                                    float az = Math.Abs(verts[vi].z);
                                    if (ax > maxCoord) maxCoord = ax;
                                    if (ay > maxCoord) maxCoord = ay;
                                    if (az > maxCoord) maxCoord = az;
                                }
                                Plugin.Log.LogInfo($"[BeastBodyPatch]   max|coord| across all verts = {maxCoord:F6}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning("[BeastBodyPatch]   vertex probe failed: " + ex.Message);
                        }

                        Matrix4x4[] bps = smr.sharedMesh.bindposes;
                        if (bps != null && bps.Length != 0)
                        {
                            Matrix4x4 bp0 = bps[0];
                            Matrix4x4 bpMid = bps[bps.Length / 2];
                            Matrix4x4 bpEnd = bps[bps.Length - 1];
                            Vector3 t0 = new Vector3(bp0.m03, bp0.m13, bp0.m23);
                            Vector3 tMid = new Vector3(bpMid.m03, bpMid.m13, bpMid.m23);
                            Vector3 tEnd = new Vector3(bpEnd.m03, bpEnd.m13, bpEnd.m23);
                            string bone0 = smr.bones != null && smr.bones.Length != 0 ? (smr.bones[0] != null ? smr.bones[0].name : null) : "?";
                            string boneMid = smr.bones != null && bps.Length / 2 < smr.bones.Length ? (smr.bones[bps.Length / 2] != null ? smr.bones[bps.Length / 2].name : null) : "?";
                            string boneEnd = smr.bones != null && bps.Length - 1 < smr.bones.Length ? (smr.bones[bps.Length - 1] != null ? smr.bones[bps.Length - 1].name : null) : "?";
                            Plugin.Log.LogInfo($"[BeastBodyPatch]   bindpose[0] t=({t0.x:F6}, {t0.y:F6}, {t0.z:F6}) (bone '{bone0}') det={bp0.determinant:F8}");
                            Plugin.Log.LogInfo($"[BeastBodyPatch]   bindpose[mid] t=({tMid.x:F6}, {tMid.y:F6}, {tMid.z:F6}) (bone '{boneMid}') det={bpMid.determinant:F8}");
                            Plugin.Log.LogInfo($"[BeastBodyPatch]   bindpose[end] t=({tEnd.x:F6}, {tEnd.y:F6}, {tEnd.z:F6}) (bone '{boneEnd}') det={bpEnd.determinant:F8}");
                            Plugin.Log.LogInfo("[BeastBodyPatch]   bindpose[0] full matrix:\n" +
                                $"    [{bp0.m00:F4}, {bp0.m01:F4}, {bp0.m02:F4}, {bp0.m03:F6}]\n" +
                                $"    [{bp0.m10:F4}, {bp0.m11:F4}, {bp0.m12:F4}, {bp0.m13:F6}]\n" +
                                $"    [{bp0.m20:F4}, {bp0.m21:F4}, {bp0.m22:F4}, {bp0.m23:F6}]\n" +
                                $"    [{bp0.m30:F4}, {bp0.m31:F4}, {bp0.m32:F4}, {bp0.m33:F4}]");
                        }
                    }

                    if (smr.bones != null)
                    {
                        int nullBones = 0;
                        for (int bi = 0; bi < smr.bones.Length; bi++)
                            if (smr.bones[bi] == null) nullBones++;
                        // Counts bones missing from the renderer's bone list.
                        if (nullBones > 0)
                            Plugin.Log.LogWarning($"[BeastBodyPatch]   SMR '{smr.name}' has {nullBones} NULL bones — skinning will collapse for verts weighted to those.");
                        if (smr.bones.Length != 0 && smr.bones[0] != null)
                        {
                            StringBuilder path = new StringBuilder();
                            for (Transform t = smr.bones[0]; t != null; t = t.parent)
                                path.Insert(0, "/" + t.name);
                            Plugin.Log.LogInfo($"[BeastBodyPatch]   SMR '{smr.name}' bones[0]='{smr.bones[0].name}' path='{path}'");
                        }
                    }
                }

                if (!_verboseSetupLogged && _bonePairs != null)
                {
                    for (int p = 0; p < _bonePairs.Length; p++)
                    {
                        BonePair pair = _bonePairs[p];
                        if (pair.Game == null || pair.Bundle == null || pair.Game.name != "Hips") continue;
                        Plugin.Log.LogInfo($"[BeastBodyPatch] DIAG Hips: game worldPos={pair.Game.position} bundle worldPos={pair.Bundle.position}");
                        Plugin.Log.LogInfo("[BeastBodyPatch] DIAG Hips game parent chain:");
                        LogParentChain(pair.Game);
                        Plugin.Log.LogInfo("[BeastBodyPatch] DIAG Hips bundle parent chain:");
                        LogParentChain(pair.Bundle);
                        break;
                    }
                }

                // Tail physics binds to the finished instance for this species and sex.
                TailPhysics.BindToBundle(_bundleInstance, variant.Species, variant.Sex);
                // Later setups on this rig skip the verbose diagnostics until a variant change
                // re-arms them.
                _verboseSetupLogged = true;
            }
            catch (Exception ex)
            {
                // Full teardown: Postfix then sees _skeletonReady false, shows the human body and
                // retries setup on its next call.
                Plugin.Log.LogError($"[BeastBodyPatch] Failed to set up bundle skeleton: {ex}");
                _skeletonReady = false;
                _activeBundleVariantKey = null;
                TailPhysics.Clear(_bundleInstance);
                if (_bundleInstance != null) UnityEngine.Object.Destroy(_bundleInstance);
                _bundleInstance = null;
                _bonePairs = null;
            }
        }

        // ── Per-frame bone sync ──────────────────────────────────────────────
        // Copies each game bone's rotation (relative to its rest pose) onto its
        // bundle bone and moves the bundle Hips by the game Hips' delta from bind.
        internal static void SyncBones()
        {
            // Needs bone pairs from a completed setup on the current rig.
            if (_bonePairs == null) return;

            // Read once for the tail and flight ticks at the end.
            bool dragonFlying = SpeciesPerks.IsDragonFlying(_currentRig != null ? _currentRig.Host : null);
            BonePair[] pairs = _bonePairs;
            for (int i = 0; i < pairs.Length; i++)
            {
                ref BonePair pair = ref pairs[i];
                if (pair.Game == null || pair.Bundle == null) continue;
                // Each bundle bone takes the game bone's rotation away from rest on top of its own
                // rest. Parents come before children in the array, so a later child assignment
                // doesn't disturb a parent already set.
                pair.Bundle.rotation = pair.Game.rotation * pair.GameRestWorldInv * pair.BundleRestWorld;
            }

            int hipsIndex = _hipsPairIndex;
            if (hipsIndex >= 0 && hipsIndex < pairs.Length)
            {
                BonePair hips = pairs[hipsIndex];
                if (hips.Game != null && hips.Bundle != null && _bundleInstance != null)
                {
                    Transform playerTr = _bundleInstance.transform.parent;
                    if (playerTr != null && _hipsBindCaptured)
                    {
                        // The game Hips offset from bind is measured in player-local space.
                        // Example: game bind (0, 1.0, 0), now (0.1, 0.8, 0); bundle bind (0, 0.9,
                        // 0.05) → target (0.1, 0.7, 0.05).
                        Vector3 gameLocal = playerTr.InverseTransformPoint(hips.Game.position);
                        float dx = gameLocal.x - _gameHipsBindPlayerLocal.x;
                        float dz = gameLocal.z - _gameHipsBindPlayerLocal.z;
                        // The vertical offset applies only with full-XYZ sync on.
                        float dy = _useFullXyzHipsSync ? gameLocal.y - _gameHipsBindPlayerLocal.y : 0f;
                        Vector3 target = new Vector3(_bundleHipsBindPlayerLocal.x + dx,
                                                     _bundleHipsBindPlayerLocal.y + dy,
                                                     _bundleHipsBindPlayerLocal.z + dz);
                        hips.Bundle.position = playerTr.TransformPoint(target);

                        if (_currentRig != null)
                        {
                            // Extra Hips bones move by the same offset from their own start
                            // positions.
                            foreach (var extra in _currentRig.AdditionalHips)
                            {
                                if (extra.Item1 != null)
                                    extra.Item1.position = playerTr.TransformPoint(extra.Item2 + new Vector3(dx, dy, dz));
                            }
                        }
                    }
                }
            }

            // Post-sync dump once per setup, on the first sync.
            if (!_postSyncLogged)
            {
                _postSyncLogged = true;
                DiagPostSync();
            }
            // Renderer census once per setup.
            if (!_visibleRenderersLogged)
            {
                _visibleRenderersLogged = true;
                DiagVisibleRenderers();
            }

            // Tail physics and dragon flight run after the bones are posed.
            TailPhysics.Tick(_bundleInstance, dragonFlying);
            DragonFlightAnimation.Tick(_bundleInstance, _currentRig != null ? _currentRig.Host : null);
        }

        // Moves every bundle bone to the world pose encoded in its bind pose.
        private static void RestoreBonesFromBindposes()
        {
            // Diagnostic pose reset; needs an instance.
            if (_bundleInstance == null) return;

            // A bone shared by several renderers is restored once, from the first renderer listing
            // it.
            HashSet<int> done = new HashSet<int>();
            int totalRestored = 0;
            int smrsRestored = 0;
            int smrsSkipped = 0;
            foreach (SkinnedMeshRenderer smr in _bundleInstance.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null || smr.bones == null) continue;
                Matrix4x4[] bindposes = smr.sharedMesh.bindposes;
                if (bindposes == null || bindposes.Length != smr.bones.Length)
                {
                    smrsSkipped++;
                    Plugin.Log.LogWarning($"[BeastBodyPatch] RestoreBones skipping SMR '{smr.name}': bindpose count {(bindposes != null ? bindposes.Length : 0)} != bones {smr.bones.Length}.");
                    continue;
                }

                int singular = 0;
                for (int i = 0; i < bindposes.Length; i++)
                    if (Math.Abs(bindposes[i].determinant) < 1e-14f) singular++;
                // A renderer whose bind poses are all singular is skipped entirely.
                if (singular == bindposes.Length)
                {
                    smrsSkipped++;
                    Plugin.Log.LogWarning($"[BeastBodyPatch] RestoreBones SMR '{smr.name}': ALL {bindposes.Length} bindposes are singular (|det|<1e-14) — mesh was truly authored with degenerate bindposes.  Skipping restore.");
                    continue;
                }
                if (singular > 0)
                    Plugin.Log.LogInfo($"[BeastBodyPatch] RestoreBones SMR '{smr.name}': {singular}/{bindposes.Length} bindposes are singular — will skip those bones, proceed with the rest.");

                Matrix4x4 smrLwm = smr.transform.localToWorldMatrix;
                int restored = 0;
                int skipped = 0;
                for (int b = 0; b < smr.bones.Length; b++)
                {
                    Transform bone = smr.bones[b];
                    if (bone == null) { skipped++; continue; }
                    if (!done.Add(bone.GetInstanceID())) { skipped++; continue; }
                    if (Math.Abs(bindposes[b].determinant) < 1e-14f) { skipped++; continue; }

                    // World pose at bind = renderer world matrix × inverse bind pose.
                    Matrix4x4 boneLwm = smrLwm * bindposes[b].inverse;
                    Vector3 worldPos = boneLwm.GetColumn(3);
                    Quaternion worldRot = boneLwm.rotation;
                    Vector3 beforeLocal = bone.localPosition;
                    bone.SetPositionAndRotation(worldPos, worldRot);
                    restored++;
                    // Logs the first three bones and the middle one of each renderer.
                    if (restored <= 3 || b == smr.bones.Length / 2)
                        Plugin.Log.LogInfo($"[BeastBodyPatch]   restored '{bone.name}': beforeLP={beforeLocal} -> worldPos={worldPos} localPos={bone.localPosition}");
                }
                smrsRestored++;
                totalRestored += restored;
                Plugin.Log.LogInfo($"[BeastBodyPatch] RestoreBones SMR '{smr.name}': {restored} restored, {skipped} skipped (null or already done).");
            }
            Plugin.Log.LogInfo($"[BeastBodyPatch] RestoreBones summary: {totalRestored} bones restored across {smrsRestored} SMRs ({smrsSkipped} SMRs skipped).");
        }

        // Re-applies the empty body mesh before each camera renders, for every
        // rig that hides the human body.
        private static void OnCameraPreRender(Camera camera)
        {
            // Nothing to enforce until Init created the sentinel.
            if (_emptyMesh == null) return;
            foreach (BeastBodyRig rig in _activeRigs)
            {
                if (rig == null) continue;
                // Only rigs hiding the body through the digitigrade overlay or a bundle body.
                if (!rig.IsDigitigradeActive && !rig.HideHumanBodyBundle) continue;
                Humanoid host = rig.Host;
                if (host == null) continue;
                VisEquipment vis = host.m_visEquipment;
                if (vis == null) continue;
                SkinnedMeshRenderer body = vis.m_bodyModel;
                // Put back before each render in case something restored the real mesh after
                // Postfix ran.
                if (body != null && body.sharedMesh != _emptyMesh)
                    body.sharedMesh = _emptyMesh;
            }
        }

        // Hides (or restores) other renderers under the Visual root that draw the
        // human body mesh, e.g. copies placed there by other mods.
        internal static void SetHumanBodyOverlaysHidden(VisEquipment vis, BeastBodyRig rig, bool hide)
        {
            // Renderers this rig forced off, so they can be switched back on later.
            HashSet<SkinnedMeshRenderer> hidden = rig.HiddenBodyOverlays;
            if (!hide)
            {
                // Un-hiding touches only renderers this rig forced off itself.
                if (hidden.Count == 0) return;
                foreach (SkinnedMeshRenderer smr in hidden)
                    if (smr != null) smr.forceRenderingOff = false;
                hidden.Clear();
                return;
            }

            SkinnedMeshRenderer body = vis.m_bodyModel;
            Transform visualRoot = body != null ? body.transform.parent : null;
            if (visualRoot == null) return;

            foreach (SkinnedMeshRenderer smr in visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The body model and renderers already forced off are skipped; the latter never
                // enter the set, so they are not switched back on later either.
                if (smr == body || smr.forceRenderingOff || !IsHumanBodyMesh(vis, smr.sharedMesh)) continue;
                smr.forceRenderingOff = true;
                // A renderer already in the set is forced off again but logged only the first
                // time.
                if (!hidden.Add(smr)) continue;

                Material[] mats = smr.sharedMaterials;
                string[] matNames = new string[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                    matNames[i] = mats[i] != null ? mats[i].name : "<null>";
                Transform smrParent = smr.transform.parent;
                Plugin.Log.LogInfo("[BeastBodyPatch] Hiding human-body overlay '" +
                    (smrParent != null ? smrParent.name : "<none>") + "/" + smr.name +
                    "' (mesh '" + smr.sharedMesh.name + "', materials [" + string.Join(", ", matNames) +
                    "]) on '" + (rig.Host != null ? rig.Host.name : "<none>") +
                    "' — another mod draws the human body there.");
            }
        }

        private static bool IsHumanBodyMesh(VisEquipment vis, Mesh mesh)
        {
            // Null meshes, the sentinel and a missing model list never count as human body.
            if (mesh == null || mesh == _emptyMesh || vis.m_models == null) return false;
            string cleanName = CleanMeshName(mesh.name);
            foreach (VisEquipment.PlayerModel model in vis.m_models)
            {
                Mesh modelMesh = model != null ? model.m_mesh : null;
                if (modelMesh == null) continue;
                // Same mesh object, or the same name after cleaning, counts as human body.
                if (modelMesh == mesh) return true;
                // Example: "Body(Clone)" and "Body" match after cleaning, case-insensitively.
                if (string.Equals(CleanMeshName(modelMesh.name), cleanName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static string CleanMeshName(string name)
        {
            // Removes "(Clone)" and " Instance" anywhere in the name, then trims.
            return name.Replace("(Clone)", "").Replace(" Instance", "").Trim();
        }

        // Armor is hidden only for the local player, when a species is active
        // and the player's hide-armor setting is on.
        private static bool ShouldHideArmorForPlayer(Humanoid btPlayer)
        {
            if (btPlayer == null) return false;
            // Reference comparison: only the local player's own object qualifies.
            if ((object)btPlayer != (object)Player.m_localPlayer) return false;
            SpeciesController controller = btPlayer.GetComponent<SpeciesController>();
            if (controller == null) return false;
            string species = controller.CurrentSpecies ?? "";
            // No species or "BTnone" never hides armor.
            if (string.IsNullOrEmpty(species) || string.Equals(species, "BTnone", StringComparison.OrdinalIgnoreCase)) return false;
            // Decided by the per-player hide-armor setting, looked up by player name.
            return SpeciesPerksConfig.IsHideArmor(SpeciesEquip.GetHumanoidPlayerName(btPlayer));
        }
    }
}
