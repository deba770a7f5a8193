/*
 * Replaces the leg and chest armor meshes shown on a VisEquipment with skinned variants from an
 * embedded asset bundle, and can undo those swaps. Init resolves private VisEquipment fields by
 * reflection and fills static registries, keyed by piece name and stable hash, with female, male
 * and unsuffixed variants found in the bundle. ApplyArmorFix reads the displayed item's hash,
 * picks the variant for the wearer's model index and gives matching renderers an instanced mesh
 * bound to bones found by name. _swappedMeshes and _originalSmrState link those swaps to
 * RestoreToVanilla. The TryGet* lookups find nothing until Init has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// All state is static and shared by every wearer: Init fills the registries once, and
    /// ApplyArmorFix, RestoreToVanilla and the TryGet* lookups only read them afterwards, apart
    /// from the swap bookkeeping sets.
    /// </summary>
    internal static class ArmorFixPatch
    {
        private enum SexSlot { Female, Male, Any }

        /// <summary>
        /// One skinned armor mesh from the bundle, together with what is needed to re-skin it on a
        /// character: the bone names in the mesh's bone-index order, the transform into its variant
        /// root's space, and the material textures chosen for its variant.
        /// </summary>
        private struct ArmorMesh
        {
            public Mesh Mesh;
            /// <summary>
            /// BoneNames[i] names the bone that the mesh's bone index i refers to. A null bone in
            /// the bundle is stored as "", for which NameVariants yields nothing, so that slot
            /// stays unmapped at runtime.
            /// </summary>
            public string[] BoneNames;
            /// <summary>
            /// Maps a point in the mesh's own local space into the local space of the variant root
            /// GameObject it was collected from; it is identity when the renderer sits at the root
            /// with no offset, rotation or scale.
            /// </summary>
            public Matrix4x4 MeshToModel;
            public Texture2D MaterialDiffuse;
            public Texture2D MaterialNormal;
            public Texture2D MaterialMetallic;
        }

        /// <summary>
        /// Holds up to three variants of one armor piece; a variant that the bundle does not
        /// provide stays null.
        /// </summary>
        private struct ArmorEntry
        {
            public ArmorMesh? Female;
            public ArmorMesh? Male;
            public ArmorMesh? Any;

            /// <summary>
            /// Registration skips any entry for which this is false, so every registered entry has
            /// at least one mesh.
            /// </summary>
            public bool HasAnyMesh => Female.HasValue || Male.HasValue || Any.HasValue;

            /// <summary>
            /// Model index 1 selects the female variant and any other value selects the male one,
            /// each falling back to Any. For example, modelIdx 0 with only Female and Any filled
            /// gives Any, and with only Female filled gives null, in which case the slot is left
            /// untouched.
            /// </summary>
            public ArmorMesh? Resolve(int modelIdx)
            {
                if (modelIdx == 1) return Female ?? Any;
                return Male ?? Any;
            }
        }

        /// <summary>
        /// Case-insensitive registry keyed by piece name, e.g. "Helmet" for a mesh named
        /// "Helmet_beast_F". Runtime swaps look entries up through _meshByHash; this map feeds the
        /// empty-registry check and the prefix cross-registration.
        /// </summary>
        private static readonly Dictionary<string, ArmorEntry> _meshByName = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by piece.GetStableHashCode(); a lookup succeeds only when the int read from
        /// VisEquipment, or from VisItem.ReadHash, equals that hash. A hash of 0 is treated as "no
        /// item" and never looked up.
        /// </summary>
        private static readonly Dictionary<int, ArmorEntry>    _meshByHash = new();

        /// <summary>
        /// Mesh instances created by this class that are currently assigned to a renderer.
        /// Membership is how apply and restore tell a swapped renderer from an untouched one, and a
        /// mesh is destroyed when it leaves this set.
        /// </summary>
        private static readonly HashSet<Mesh> _swappedMeshes = new();
        /// <summary>
        /// Keyed by the renderer's GetInstanceID. A renderer gets an entry once, before its first
        /// swap, and the entry is not removed on restore, so a later swap reuses the same snapshot.
        /// </summary>
        private static readonly Dictionary<int, OriginalSmrState> _originalSmrState = new();

        /// <summary>
        /// Captures the five renderer properties that a swap may overwrite, so RestoreSlot can put
        /// each of them back.
        /// </summary>
        private readonly struct OriginalSmrState
        {
            public readonly Mesh Mesh;
            public readonly Transform[] Bones;
            public readonly Material Material;
            public readonly Transform RootBone;
            public readonly Bounds LocalBounds;

            public OriginalSmrState(SkinnedMeshRenderer renderer)
            {
                Mesh = renderer.sharedMesh;
                Bones = renderer.bones;
                Material = renderer.sharedMaterial;
                RootBone = renderer.rootBone;
                LocalBounds = renderer.localBounds;
            }
        }

        /// <summary>
        /// Instance ids of attach GameObjects whose renderer inventory has already been logged;
        /// HashSet.Add returns true only the first time, so each id is logged once. The set is
        /// never cleared.
        /// </summary>
        private static readonly HashSet<int> _loggedAttachIds = new();
        /// <summary>
        /// The same once-per-id guard, for the per-renderer authored-rest dump in
        /// ApplyArmorFixForSlot.
        /// </summary>
        private static readonly HashSet<int> _loggedArmorRestIds = new();

        /// <summary>
        /// Character textures per piece for the leg slot. Registration writes the same TextureEntry
        /// into the leg and chest maps under the same key, so the two differ only in which
        /// VisEquipment field supplies the lookup hash.
        /// </summary>
        private static readonly Dictionary<string, TextureEntry> _legTextureByName =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, TextureEntry> _legTextureByHash = new();

        private static readonly Dictionary<string, TextureEntry> _chestTextureByName =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, TextureEntry> _chestTextureByHash = new();

        /// <summary>
        /// Character textures for one piece: diffuse, normal and metallic, each in female, male and
        /// unsuffixed form. Any of the nine slots may be null.
        /// </summary>
        private struct TextureEntry
        {
            public Texture2D Female;
            public Texture2D Male;
            public Texture2D Any;
            public Texture2D FemaleNormal;
            public Texture2D MaleNormal;
            public Texture2D AnyNormal;
            public Texture2D FemaleMetallic;
            public Texture2D MaleMetallic;
            public Texture2D AnyMetallic;

            /// <summary>
            /// Entries for which this is false are never registered, so a found entry always
            /// carries at least one texture, though not necessarily the requested channel.
            /// </summary>
            public bool HasAny =>
                Female != null || Male != null || Any != null ||
                FemaleNormal != null || MaleNormal != null || AnyNormal != null ||
                FemaleMetallic != null || MaleMetallic != null || AnyMetallic != null;

            /// <summary>
            /// Each channel falls back on its own. For example, with modelIdx 1, FemaleNormal null
            /// and AnyNormal set, the result is the female diffuse, the unsuffixed normal and
            /// whichever metallic exists.
            /// </summary>
            public (Texture2D diffuse, Texture2D normal, Texture2D metallic) Resolve(int modelIdx)
            {
                if (modelIdx == 1) return (Female ?? Any, FemaleNormal ?? AnyNormal, FemaleMetallic ?? AnyMetallic);
                return (Male ?? Any, MaleNormal ?? AnyNormal, MaleMetallic ?? AnyMetallic);
            }
        }

        /// <summary>
        /// The result of one LoadTextureTriple call; each field is null when its asset name is
        /// absent from the bundle.
        /// </summary>
        private struct TextureTriple
        {
            public Texture2D Diffuse;
            public Texture2D Normal;
            public Texture2D Metallic;
        }

        /// <summary>
        /// Reflection handles for VisEquipment's private leg/chest mesh-cache + hash fields.
        /// Null until the FieldInfos are resolved, so we can degrade to no-op when Valheim's
        /// internal field names change across patches.
        /// </summary>
        private static FieldInfo _legItemInstancesField;
        /// <summary>
        /// Leg item name field, read only when the leg hash field could not be resolved; it is
        /// passed to VisItem.ReadHash to obtain the lookup hash.
        /// </summary>
        private static FieldInfo _legItemNameField;
        /// <summary>
        /// VisEquipment.m_currentLegItemHash — the hash of the leg item currently displayed
        /// on the wearer.
        /// </summary>
        internal static FieldInfo _legItemHashField;
        /// <summary>
        /// Chest counterparts of the leg fields: the attach-instance list, the item name fallback
        /// and the current-item hash.
        /// </summary>
        private static FieldInfo _chestItemInstancesField;
        private static FieldInfo _chestItemNameField;
        private static FieldInfo _chestItemHashField;

        /// <summary>
        /// One-time setup at plugin load time:
        ///   1) Resolve the private VisEquipment fields we need via reflection.
        ///   2) Load armor.bundle, discover every armor set from root GameObjects whose
        ///      name ends with <c>_beast_F</c>, <c>_beast_M</c> or <c>_beast</c>, and register
        ///      one ArmorEntry per piece with the female, male and/or unsuffixed variant filled.
        ///   3) Load the optional placement mask, then unload the bundle while keeping the
        ///      loaded assets.
        /// </summary>
        internal static void Init()
        {
            // The instances fields gate each slot: ApplyArmorFixForSlot and RestoreSlot return at
            // once for a slot whose field is null, and ApplyArmorFix returns when both are.
            _legItemInstancesField  = AccessTools.Field(typeof(VisEquipment), "m_legItemInstances");
            _chestItemInstancesField = AccessTools.Field(typeof(VisEquipment), "m_chestItemInstances");
            if (_legItemInstancesField == null)
                Plugin.Log.LogWarning("[ArmorFixPatch] m_legItemInstances not found — leg armor fix disabled.");
            if (_chestItemInstancesField == null)
                Plugin.Log.LogWarning("[ArmorFixPatch] m_chestItemInstances not found — chest armor fix disabled.");

            // When a hash field resolves, lookups use it exclusively, even while it holds 0; the
            // matching name field is consulted only when its hash field is null.
            _legItemNameField     = AccessTools.Field(typeof(VisEquipment), "m_legItem");
            _legItemHashField     = AccessTools.Field(typeof(VisEquipment), "m_currentLegItemHash");
            _chestItemNameField   = AccessTools.Field(typeof(VisEquipment), "m_chestItem");
            _chestItemHashField   = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");
            if (_legItemHashField == null)
                Plugin.Log.LogWarning("[ArmorFixPatch] m_currentLegItemHash not found — AzuEPI vanity leg matching disabled.");
            if (_chestItemHashField == null)
                Plugin.Log.LogWarning("[ArmorFixPatch] m_currentChestItemHash not found — AzuEPI vanity chest matching disabled.");

            // A null bundle ends Init before any registry is filled, so ApplyArmorFix returns at
            // its empty-registry check and every texture lookup reports false.
            AssetBundle bundle = TryLoadBundle("BeastTribesFixesMod.assets.bundles.armor.bundle", "armor.bundle");
            if (bundle == null)
            {
                Plugin.Log.LogWarning("[ArmorFixPatch] armor.bundle missing — armor fix disabled.");
                return;
            }

            // --- Dump every bundle asset for diagnostics ---
            foreach (UnityEngine.Object obj in bundle.LoadAllAssets())
            {
                // Every asset in the bundle is loaded by this loop, before discovery begins.
                Plugin.Log.LogInfo($"[ArmorFixPatch] Bundle asset: '{obj.name}' ({obj.GetType().Name})");
            }

            // --- Discover armor sets from bundle contents (not from a hardcoded list) ---
            //
            // Each armor set ships as root GameObjects named
            //
            //     <Set>_beast_F             female pieces
            //     <Set>_beast_M             male pieces
            //     <Set>_beast               unsuffixed pieces, used for either sex
            //
            // The set name is the root name with the variant suffix stripped.
            var setNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For example, roots "Foo_beast_F" and "Foo_beast" both reduce to "Foo", and the
            // case-insensitive set keeps it once. A root named just "_beast" gives an empty stem
            // and is skipped; roots with any other ending are ignored.
            foreach (GameObject root in bundle.LoadAllAssets<GameObject>())
            {
                if (root == null) continue;
                string rootName = root.name;
                string stem = null;
                if (rootName.EndsWith("_beast_F", StringComparison.OrdinalIgnoreCase))
                    stem = rootName.Substring(0, rootName.Length - "_beast_F".Length);
                else if (rootName.EndsWith("_beast_M", StringComparison.OrdinalIgnoreCase))
                    stem = rootName.Substring(0, rootName.Length - "_beast_M".Length);
                else if (rootName.EndsWith("_beast", StringComparison.OrdinalIgnoreCase))
                    stem = rootName.Substring(0, rootName.Length - "_beast".Length);

                if (!string.IsNullOrEmpty(stem))
                    setNames.Add(stem);
            }

            // An empty discovery is only logged; mask loading, bundle unloading and
            // cross-registration still run afterwards.
            if (setNames.Count == 0)
            {
                Plugin.Log.LogWarning(
                    "[ArmorFixPatch] No armor sets discovered in armor.bundle " +
                    "(expected at least one root GameObject ending in '_beast[_F|_M]').");
            }
            else
            {
                Plugin.Log.LogInfo(
                    $"[ArmorFixPatch] Discovered {setNames.Count} armor set(s) in bundle: [{string.Join(", ", setNames)}].");
            }

            // Sets are registered in HashSet order. Registration assigns by key, so a piece name
            // that occurs in two sets ends up with whichever set registered it last.
            foreach (string setName in setNames)
                RegisterBeastArmorSet(bundle, setName);

            // Optional shared placement mask, stored as a plain Texture2D asset.
            PlacementMask = bundle.LoadAsset<Texture2D>("ArmorPlacementMask");
            // The mask is only loaded and reported here; other code reads it through the
            // PlacementMask property, which stays null when the asset is absent.
            if (PlacementMask != null)
            {
                Plugin.Log.LogInfo(
                    $"[ArmorFixPatch] PlacementMask loaded: '{PlacementMask.name}' " +
                    $"{PlacementMask.width}x{PlacementMask.height} fmt={PlacementMask.format}.");

                // One-shot CPU census of the mask's channels, read back via a blit to an ARGB32
                // RenderTexture so the texture does not need to be readable. Shows whether the
                // mask actually encodes R/G regions or is flat.
                try
                {
                    // The temporary target matches the mask's size, and point filtering keeps the
                    // copy pixel for pixel. ReadPixels reads from RenderTexture.active, so the
                    // target is made active first and the previous target is restored before the
                    // temporary one is released.
                    RenderTexture rt = RenderTexture.GetTemporary(
                        PlacementMask.width, PlacementMask.height, 0, RenderTextureFormat.ARGB32);
                    rt.filterMode = FilterMode.Point; // exact 1:1 copy
                    Graphics.Blit(PlacementMask, rt);
                    RenderTexture prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    Texture2D cpu = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
                    cpu.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                    cpu.Apply();
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);

                    // Each pixel falls into exactly one of four buckets by comparing R and G
                    // against 128, so the four counts add up to total. For example, (200, 40)
                    // counts as R-only and (128, 128) as both; maxR and maxG record peaks
                    // regardless of the threshold.
                    Color32[] px = cpu.GetPixels32();
                    int total = px.Length;
                    int rOnly = 0, gOnly = 0, both = 0, neither = 0, maxR = 0, maxG = 0;
                    const byte half = 128;
                    for (int i = 0; i < total; i++)
                    {
                        bool rb = px[i].r >= half, gb = px[i].g >= half;
                        if (rb && gb)      both++;
                        else if (rb)       rOnly++;
                        else if (gb)       gOnly++;
                        else               neither++;
                        if (px[i].r > maxR) maxR = px[i].r;
                        if (px[i].g > maxG) maxG = px[i].g;
                    }
                    Plugin.Log.LogInfo(
                        $"[ArmorFixPatch] Mask channel census (threshold={half}): " +
                        $"R-only={rOnly} ({100f * rOnly / total:F1}%), " +
                        $"G-only={gOnly} ({100f * gOnly / total:F1}%), " +
                        $"both={both} ({100f * both / total:F1}%), " +
                        $"neither={neither} ({100f * neither / total:F1}%), " +
                        $"total={total}, maxR={maxR}, maxG={maxG}.");
                    // The CPU-side copy exists only for the census and is destroyed once the
                    // counts are logged.
                    UnityEngine.Object.Destroy(cpu);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[ArmorFixPatch] Mask channel census failed: {ex.Message} (non-fatal; composite still uses the mask).");
                }
            }
            else
            {
                Plugin.Log.LogWarning("[ArmorFixPatch] ArmorPlacementMask not found in armor.bundle — composite will use un-gated AlphaOver (legacy behaviour).");
            }

            // Unload(false) releases the bundle but keeps the meshes and textures already loaded,
            // which the registries still reference. No asset can be loaded after this point, so
            // cross-registration only copies existing entries.
            bundle.Unload(unloadAllLoadedObjects: false);

            // Cross-register 'ArmorFenring' / 'FenringArmor' prefix variants so either
            // word order resolves to the same entry.
            CrossRegisterPrefixVariants(_meshByName, _meshByHash);
            // The texture registries get the same aliases, so a texture lookup succeeds under
            // either word order whenever the mesh lookup does.
            CrossRegisterPrefixVariants(_legTextureByName, _legTextureByHash);
            CrossRegisterPrefixVariants(_chestTextureByName, _chestTextureByHash);
        }

        /// <summary>
        /// Loads the diffuse + normal + metallic textures named
        /// <paramref name="stem"/> + suffix, <paramref name="stem"/> + "_n" + suffix and
        /// <paramref name="stem"/> + "_m" + suffix. Any subset may be missing.
        /// </summary>
        private static TextureTriple LoadTextureTriple(AssetBundle bundle, string stem, string suffix)
        {
            // For example, stem "FooCharTexture" with suffix "_beast_f" gives
            // "FooCharTexture_beast_f", "FooCharTexture_n_beast_f" and "FooCharTexture_m_beast_f":
            // the _n or _m marker sits before the variant suffix.
            string diffuse = stem + suffix;
            string normal = stem + "_n" + suffix;
            string metallic = stem + "_m" + suffix;

            return new TextureTriple
            {
                Diffuse = bundle.LoadAsset<Texture2D>(diffuse),
                Normal = bundle.LoadAsset<Texture2D>(normal),
                Metallic = bundle.LoadAsset<Texture2D>(metallic)
            };
        }

        /// <summary>
        /// Walks every SkinnedMeshRenderer under the named bundle parent GameObject and
        /// captures the Mesh, its bone names, the renderer's transform relative to the
        /// parent GameObject (meshToModel), plus the supplied diffuse / normal / metallic
        /// textures. Returns a dictionary keyed on the mesh asset name.
        /// </summary>
        private static Dictionary<string, ArmorMesh> CollectMeshesFromParent(
            AssetBundle bundle,
            string parentAssetName,
            Texture2D matDiffuse,
            Texture2D matNormal,
            Texture2D matMetallic)
        {
            // Keys are mesh asset names, compared case-insensitively, so two renderers sharing a
            // mesh name collapse into the last one visited. A missing parent asset yields an empty
            // map and therefore no pieces for that variant.
            var result = new Dictionary<string, ArmorMesh>(StringComparer.OrdinalIgnoreCase);
            GameObject parent = bundle.LoadAsset<GameObject>(parentAssetName);
            if (parent == null)
                return result;

            // includeInactive is true, so renderers on disabled children of the prefab are
            // collected as well.
            foreach (SkinnedMeshRenderer smr in parent.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null)
                    continue;

                Transform[] bones = smr.bones;
                // boneNames keeps the order of smr.bones, which is the order the mesh's bone
                // weights index. The runtime mapping builds a Transform array of the same length
                // and order from it.
                string[] boneNames = new string[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                    boneNames[i] = bones[i] != null ? bones[i].name : "";

                // MeshToModel multiplies the parent's worldToLocal by the renderer's localToWorld:
                // a point goes from mesh space to world and then into the parent root's space.
                // ApplyArmorFixForSlot passes it to the dragon retargeter and to SetRootAndBounds.
                var entry = new ArmorMesh
                {
                    Mesh = smr.sharedMesh,
                    BoneNames = boneNames,
                    MeshToModel = parent.transform.worldToLocalMatrix * smr.localToWorldMatrix,
                    MaterialDiffuse = matDiffuse,
                    MaterialNormal = matNormal,
                    MaterialMetallic = matMetallic
                };

                result[smr.sharedMesh.name] = entry;
                Plugin.Log.LogInfo(
                    $"[ArmorFixPatch] Collected SMR '{smr.gameObject.name}' " +
                    $"(mesh='{smr.sharedMesh.name}', bones={boneNames.Length}) " +
                    $"from parent '{parentAssetName}'.");

                // Log first few bone names so we can hand-verify the bind pose set-up.
                int preview = Math.Min(boneNames.Length, 8);
                // string.Join with a start and count joins only the first preview names; for
                // example, 20 bones log eight names followed by "(+12 more)".
                string sample = string.Join(", ", boneNames, 0, preview);
                Plugin.Log.LogInfo($"[ArmorFixPatch]   first {preview} bone names: {sample}" + (boneNames.Length > preview ? $" … (+{boneNames.Length - preview} more)" : ""));
            }

            return result;
        }

        /// <summary>
        /// Registers every piece that's present under <paramref name="setName"/>_beast_F,
        /// _beast_M and _beast, together with the set's character textures.
        /// </summary>
        private static void RegisterBeastArmorSet(AssetBundle bundle, string setName)
        {
            // Set-level material textures in unsuffixed, female and male form. Female and male
            // meshes fall back per channel to the unsuffixed ones: with Foo_beast_f present but
            // Foo_n_beast_f absent, female meshes get the female diffuse and the unsuffixed
            // normal.
            var setTextures      = LoadTextureTriple(bundle, setName, "_beast");
            var setTexturesF     = LoadTextureTriple(bundle, setName, "_beast_f");
            var setTexturesM     = LoadTextureTriple(bundle, setName, "_beast_m");

            // Character textures use the stem setName + "CharTexture". They go into the
            // TextureEntry served by the TryGet* methods and are never applied to the armor
            // material in this class.
            string charName      = setName + "CharTexture";
            var charTexLoose     = LoadTextureTriple(bundle, charName, "_beast");
            var charTexLooseF    = LoadTextureTriple(bundle, charName, "_beast_f");
            var charTexLooseM    = LoadTextureTriple(bundle, charName, "_beast_m");

            // Walk the three variant root GameObjects:
            //   <Set>_beast_F  → female meshes
            //   <Set>_beast_M  → male meshes
            //   <Set>_beast    → unsuffixed meshes
            var meshesF      = CollectMeshesFromParent(bundle, setName + "_beast_F",        setTexturesF.Diffuse ?? setTextures.Diffuse, setTexturesF.Normal ?? setTextures.Normal, setTexturesF.Metallic ?? setTextures.Metallic);
            var meshesM      = CollectMeshesFromParent(bundle, setName + "_beast_M",        setTexturesM.Diffuse ?? setTextures.Diffuse, setTexturesM.Normal ?? setTextures.Normal, setTexturesM.Metallic ?? setTextures.Metallic);
            // The unsuffixed root receives only the unsuffixed textures; it has no further
            // fallback.
            var meshesAny    = CollectMeshesFromParent(bundle, setName + "_beast",           setTextures.Diffuse,  setTextures.Normal,  setTextures.Metallic);

            // Build one ArmorEntry per piece name found across all variants. The piece
            // name is the mesh asset name with its variant suffix stripped.
            var pieceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each variant is stripped by its own suffix: "Helmet_beast_F" under the female root
            // gives "Helmet". A mesh under that root whose name lacks the "_beast_F" ending yields
            // no piece and is never looked up.
            CollectPieceNames(meshesF,   "_beast_F", pieceNames);
            CollectPieceNames(meshesM,   "_beast_M", pieceNames);
            CollectPieceNames(meshesAny, "_beast",         pieceNames);

            // Every variant root is missing or holds no usable meshes, so the set contributes
            // nothing.
            if (pieceNames.Count == 0)
            {
                Plugin.Log.LogInfo($"[ArmorFixPatch] Set '{setName}': no SMR meshes found under '{setName}_beast[_F|_M]' parent GOs — nothing to register.");
                return;
            }

            foreach (string piece in pieceNames)
            {
                // Each lookup rebuilds the full mesh name from the piece name plus the variant
                // suffix; the case-insensitive maps let "helmet" find "Helmet_beast_F".
                var entry = new ArmorEntry();

                // Look up each variant by piece name + variant suffix.
                if (meshesF.TryGetValue(piece + "_beast_F", out ArmorMesh meshF))
                    entry.Female = meshF;
                if (meshesM.TryGetValue(piece + "_beast_M", out ArmorMesh meshM))
                    entry.Male = meshM;
                if (meshesAny.TryGetValue(piece + "_beast", out ArmorMesh meshAny))
                    entry.Any = meshAny;

                if (!entry.HasAnyMesh)
                    continue;

                // Assignment replaces any earlier entry for the piece as a whole; variants from
                // different sets are not merged.
                _meshByName[piece] = entry;
                _meshByHash[piece.GetStableHashCode()] = entry;

                // Every piece of a set receives the same character TextureEntry. It is stored in
                // both leg and chest maps only when at least one texture exists; otherwise the
                // TryGet* lookups for that piece return false.
                var tex = new TextureEntry
                {
                    Female         = charTexLooseF.Diffuse,
                    Male           = charTexLooseM.Diffuse,
                    Any            = charTexLoose.Diffuse,
                    FemaleNormal   = charTexLooseF.Normal,
                    MaleNormal     = charTexLooseM.Normal,
                    AnyNormal      = charTexLoose.Normal,
                    FemaleMetallic = charTexLooseF.Metallic,
                    MaleMetallic   = charTexLooseM.Metallic,
                    AnyMetallic    = charTexLoose.Metallic
                };
                if (tex.HasAny)
                {
                    _legTextureByName[piece] = tex;
                    _legTextureByHash[piece.GetStableHashCode()] = tex;
                    _chestTextureByName[piece] = tex;
                    _chestTextureByHash[piece.GetStableHashCode()] = tex;
                }

                Plugin.Log.LogInfo(
                    $"[ArmorFixPatch] Registered '{piece}' " +
                    $"(hash={piece.GetStableHashCode()}, " +
                    $"slots=[{(entry.Any.HasValue ? "any " : "")}{(entry.Female.HasValue ? "f " : "")}{(entry.Male.HasValue ? "m " : "").TrimEnd()}], " +
                    $"matTex={entry.Any?.MaterialDiffuse?.name ?? entry.Female?.MaterialDiffuse?.name ?? entry.Male?.MaterialDiffuse?.name ?? "-"}, " +
                    $"matNorm={entry.Any?.MaterialNormal?.name ?? entry.Female?.MaterialNormal?.name ?? entry.Male?.MaterialNormal?.name ?? "-"}, " +
                    $"matMetal={entry.Any?.MaterialMetallic?.name ?? entry.Female?.MaterialMetallic?.name ?? entry.Male?.MaterialMetallic?.name ?? "-"}, " +
                    $"charTex={tex.Any?.name ?? tex.Female?.name ?? tex.Male?.name ?? "-"}, " +
                    $"charNorm={tex.AnyNormal?.name ?? tex.FemaleNormal?.name ?? tex.MaleNormal?.name ?? "-"}, " +
                    $"charMetal={tex.AnyMetallic?.name ?? tex.FemaleMetallic?.name ?? tex.MaleMetallic?.name ?? "-"}).");
            }
        }

        /// <summary>
        /// Scans <paramref name="meshesByName"/> for entries whose asset name ends
        /// with <paramref name="suffix"/> and adds the stripped prefix to
        /// <paramref name="outPieces"/>. Mesh assets without the variant suffix are skipped.
        /// </summary>
        private static void CollectPieceNames(
            Dictionary<string, ArmorMesh> meshesByName,
            string suffix,
            HashSet<string> outPieces)
        {
            // The length check keeps the stripped prefix non-empty, so a key that is exactly the
            // suffix, such as "_beast_F", is ignored.
            foreach (string key in meshesByName.Keys)
            {
                if (key.Length > suffix.Length &&
                    key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    outPieces.Add(key.Substring(0, key.Length - suffix.Length));
                }
            }
        }

        private static AssetBundle TryLoadBundle(string resourceName, string friendlyName)
        {
            // The resource name includes the assembly's resource path. A missing resource is
            // logged as information, not as a warning, and yields null.
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                Plugin.Log.LogInfo($"[ArmorFixPatch] {friendlyName} not embedded — skipping.");
                return null;
            }

            AssetBundle b = AssetBundle.LoadFromStream(stream);
            if (b == null)
                Plugin.Log.LogWarning($"[ArmorFixPatch] Failed to load {friendlyName} from embedded stream.");
            return b;
        }

        /// <summary>
        /// Adds a set of "prefix-swapped" keys to <paramref name="byName"/>: every entry
        /// whose key starts with "ArmorFenring" gets a parallel entry under
        /// "FenringArmor" + (rest), and vice versa. A name that already exists
        /// in the map is left alone — primary always wins.
        /// </summary>
        private static void CrossRegisterPrefixVariants<TVal>(
            Dictionary<string, TVal> byName,
            Dictionary<int, TVal>    byHash)
        {
            // Aliases are gathered first and added afterwards, because adding to a Dictionary
            // while enumerating it throws InvalidOperationException.
            var additions = new List<(string name, TVal value)>();
            foreach (var kvp in byName)
            {
                // For example, "ArmorFenringLegs" gives "FenringArmorLegs". When that name already
                // has its own entry it is kept, and only new aliases are written to byHash.
                string alt = AltPrefix(kvp.Key);
                if (alt == null) continue;
                if (byName.ContainsKey(alt)) continue;
                additions.Add((alt, kvp.Value));
            }
            foreach (var (key, value) in additions)
            {
                byName[key] = value;
                byHash[key.GetStableHashCode()] = value;
                Plugin.Log.LogInfo($"[ArmorFixPatch] Cross-registered prefix variant '{key}'.");
            }
        }

        /// <summary>
        /// The prefix test ignores case (IndexOf returning 0 means the name starts with it), while
        /// the replacement uses fixed casing: "armorfenringX" becomes "FenringArmorX". Names
        /// starting with neither prefix return null and get no alias.
        /// </summary>
        private static string AltPrefix(string name)
        {
            const string armorFenring = "ArmorFenring";
            const string fenringArmor = "FenringArmor";
            if (name.IndexOf(armorFenring, StringComparison.OrdinalIgnoreCase) == 0)
                return fenringArmor + name.Substring(armorFenring.Length);
            if (name.IndexOf(fenringArmor, StringComparison.OrdinalIgnoreCase) == 0)
                return armorFenring + name.Substring(fenringArmor.Length);
            return null;
        }

        /// <summary>
        /// Yields spelling variants of a bone name so names that differ only in
        /// '_' vs '.' separators or in a trailing _NNN suffix still match.
        /// Yields, in priority order: raw name → dot-normalised → underscore-normalised
        /// → suffix-stripped (and its normalised forms).
        /// </summary>
        private static IEnumerable<string> NameVariants(string name)
        {
            // A null or empty name yields nothing, so a bone slot stored as "" is never matched by
            // any lookup.
            if (string.IsNullOrEmpty(name))
                yield break;

            yield return name;

            // For example, "Left_Leg_001" yields "Left_Leg_001", "Left.Leg.001", "Left_Leg" and
            // "Left.Leg". The underscored forms equal the raw names there and are skipped, which
            // avoids repeat lookups.
            string dotted = name.Replace('_', '.');
            string underscored = name.Replace('.', '_');
            if (!string.Equals(dotted, name, StringComparison.Ordinal))
                yield return dotted;
            if (!string.Equals(underscored, name, StringComparison.Ordinal) &&
                !string.Equals(underscored, dotted, StringComparison.Ordinal))
                yield return underscored;

            // Strip a trailing _NNN suffix (bone_001 → bone).
            Match verMatch = Regex.Match(name, @"^(.*?)_\d+$");
            // The lazy group combined with the anchored "_\d+$" removes only the last numeric
            // group: "a_1_2" becomes "a_1". The regex runs on the raw name, so "bone.001" is not
            // stripped.
            if (verMatch.Success)
            {
                string stripped = verMatch.Groups[1].Value;
                yield return stripped;
                string strippedDotted = stripped.Replace('_', '.');
                string strippedUnderscored = stripped.Replace('.', '_');
                if (!string.Equals(strippedDotted, stripped, StringComparison.Ordinal))
                    yield return strippedDotted;
                if (!string.Equals(strippedUnderscored, stripped, StringComparison.Ordinal) &&
                    !string.Equals(strippedUnderscored, strippedDotted, StringComparison.Ordinal))
                    yield return strippedUnderscored;
            }
        }

        /// <summary>
        /// Set once by Init; null when the bundle or the mask asset is missing.
        /// </summary>
        internal static Texture2D PlacementMask { get; private set; }

        /// <summary>
        /// Returns -1 when vis is null or the hash field did not resolve, -2 when reading or
        /// unboxing the field throws, 0 when the field holds null, and otherwise the raw hash.
        /// </summary>
        internal static int GetLegHash(VisEquipment vis)
        {
            if (vis == null || _legItemHashField == null) return -1;
            try { return (int)(_legItemHashField.GetValue(vis) ?? 0); }
            catch { return -2; }
        }

        /// <summary>
        /// Returns true when the displayed leg item's hash has a registered mesh entry, using the
        /// hash field when it resolved and the name field otherwise. mask is set to 0 on every
        /// path.
        /// </summary>
        internal static bool TryGetHiddenMask(VisEquipment vis, out int mask)
        {
            mask = 0;
            if (vis == null) return false;
            if (_legItemHashField != null)
            {
                int hash = (int)(_legItemHashField.GetValue(vis) ?? 0);
                return hash != 0 && _meshByHash.ContainsKey(hash);
            }
            int h = VisItem.ReadHash(_legItemNameField, vis);
            return h != 0 && _meshByHash.ContainsKey(h);
        }

        /// <summary>
        /// Replaces leg and chest armor meshes on every attach piece of the wearer's
        /// VisEquipment. </summary>
        public static void ApplyArmorFix(Humanoid btPlayer)
        {
            // Empty registries, because the bundle or its sets are missing, leave nothing to swap.
            if (_meshByName.Count == 0 && _meshByHash.Count == 0) return;

            if (_legItemInstancesField == null
                && _chestItemInstancesField == null)
                return;

            VisEquipment main = btPlayer.m_visEquipment;
            if (main == null) return;

            // ArmorEntry.Resolve treats model index 1 as female and every other value as male.
            int modelIdx = main.GetModelIndex();

            // The same VisEquipment is passed as vis, beastVis and playerVis. Because playerVis
            // equals beastVis, each attach GameObject is collected once. Leg and chest are handled
            // independently, and a slot whose fields did not resolve simply returns.
            ApplyArmorFixForSlot("leg",   _legItemHashField,   _legItemNameField,   _legItemInstancesField,   main, main, main, btPlayer, modelIdx);
            ApplyArmorFixForSlot("chest", _chestItemHashField, _chestItemNameField, _chestItemInstancesField, main, main, main, btPlayer, modelIdx);
        }

        /// <summary>
        /// Reverts every swapped leg/chest SMR of the wearer to the mesh, bones,
        /// material, root bone and bounds snapshotted before the swap.
        /// </summary>
        public static void RestoreToVanilla(Humanoid btPlayer)
        {
            // An empty snapshot map means no renderer has ever been swapped, so there is nothing
            // to revert.
            if (_originalSmrState.Count == 0) return;
            if (btPlayer == null || btPlayer.m_visEquipment == null) return;

            VisEquipment vis = btPlayer.m_visEquipment;

            RestoreSlot(vis, _legItemInstancesField);
            RestoreSlot(vis, _chestItemInstancesField);
        }

        private static void RestoreSlot(
            VisEquipment vis,
            FieldInfo instancesField)
        {
            if (vis == null
                || instancesField == null)
                return;

            // This reads the same attach-instance list the swap used; the pattern match fails when
            // the field holds null or another type.
            if (!(instancesField.GetValue(vis) is List<GameObject> cached)
                || cached.Count == 0)
                return;

            foreach (GameObject iGo in cached)
            {
                if (iGo == null) continue;
                foreach (SkinnedMeshRenderer smr
                    in iGo.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null) continue;
                    int id = smr.GetInstanceID();
                    // A renderer without a snapshot was never swapped by ApplyArmorFixForSlot and
                    // is skipped.
                    if (!_originalSmrState.TryGetValue(id, out OriginalSmrState orig))
                        continue;
                    // Only undo swaps — an SMR whose current mesh isn't one of ours is left alone.
                    if (smr.sharedMesh == null || !_swappedMeshes.Contains(smr.sharedMesh))
                        continue;

                    // Our instance leaves _swappedMeshes before it is destroyed, so the set never
                    // holds a destroyed mesh.
                    Mesh swapped = smr.sharedMesh;
                    _swappedMeshes.Remove(swapped);
                    try { UnityEngine.Object.Destroy(swapped); }
                    catch { /* non-fatal */ }

                    smr.sharedMesh = orig.Mesh;
                    if (orig.Bones != null)  smr.bones = orig.Bones;
                    // The current material is destroyed only when it differs from the snapshot's,
                    // which marks it as the clone made during a swap; the original material is
                    // never destroyed. The destroy happens before the original is reassigned.
                    if (orig.Material != null && smr.sharedMaterial != orig.Material) UnityEngine.Object.Destroy(smr.sharedMaterial);
                    if (orig.Material != null) smr.sharedMaterial = orig.Material;
                    // Root bone and bounds are restored unconditionally, even when the snapshot
                    // holds null for the root bone.
                    smr.rootBone  = orig.RootBone;
                    smr.localBounds = orig.LocalBounds;

                    Plugin.Log.LogInfo(
                        $"[ArmorFixPatch] Restored '{smr.name}' (id={id}) to vanilla " +
                        $"plantigrade — wearer is on BTnone.");
                }
            }
        }

        private static void ApplyArmorFixForSlot(
            string slotTag,
            FieldInfo hashField,
            FieldInfo nameField,
            FieldInfo instancesField,
            VisEquipment vis,
            VisEquipment beastVis,
            VisEquipment playerVis,
            Humanoid btPlayer,
            int modelIdx)
        {
            // Without the attach-instance list there are no renderers to work on for this slot.
            if (instancesField == null) return;

            // --- Resolve the registered entry for the displayed item. ---
            // Prefer the current-item hash field; fall back to the item name field.
            ArmorEntry entry = default;
            bool found = false;

            // When the hash field exists, only the hash is used and a value of 0 means no item;
            // the name-field path runs only when that field is missing.
            if (hashField != null)
            {
                int h = (int)(hashField.GetValue(vis) ?? 0);
                if (h != 0 && _meshByHash.TryGetValue(h, out entry))
                    found = true;
            }
            else
            {
                int h = VisItem.ReadHash(nameField, vis);
                if (h != 0 && _meshByHash.TryGetValue(h, out entry))
                    found = true;
            }
            if (!found) return;

            // ArmorEntry holds F/M/Any slots and resolves against the VisEquipment's current
            // model index.
            var resolved = entry.Resolve(modelIdx);
            if (resolved == null || resolved.Value.Mesh == null || resolved.Value.BoneNames == null)
                return;

            Mesh             mesh      = resolved.Value.Mesh;
            string[]         boneNames = resolved.Value.BoneNames;
            Matrix4x4        meshToModel = resolved.Value.MeshToModel;
            Texture2D        matTex      = resolved.Value.MaterialDiffuse;
            Texture2D        matNormal   = resolved.Value.MaterialNormal;
            Texture2D        matMetallic = resolved.Value.MaterialMetallic;

            // Collect the attach GameObjects of both VisEquipment references (skipping the
            // second when it is the same instance).
            var attachGOs = new List<GameObject>();
            // The list is re-read on every call, so the attach instances currently present are the
            // ones processed.
            if (beastVis != null)
            {
                if (instancesField.GetValue(beastVis) is List<GameObject> beastList)
                {
                    foreach (GameObject iGo in beastList)
                        if (iGo != null) attachGOs.Add(iGo);
                }
            }
            if (playerVis != null && playerVis != beastVis)
            {
                if (instancesField.GetValue(playerVis) is List<GameObject> playerList)
                {
                    foreach (GameObject iGo in playerList)
                        if (iGo != null) attachGOs.Add(iGo);
                }
            }
            if (attachGOs.Count == 0) return;

            // Fresh swaps only happen while the wearer's bundle is ready; already-swapped SMRs
            // are re-checked regardless.
            bool isBundleReady = BeastBodyPatch.IsBundleReadyFor(btPlayer);
            BeastBodyRig playerRig = btPlayer.GetComponent<BeastBodyRig>();
            bool isDragon = isBundleReady && playerRig != null &&
                            playerRig.ActiveBundleVariantKey != null &&
                            playerRig.ActiveBundleVariantKey.StartsWith("dragon_", StringComparison.Ordinal);

            foreach (GameObject attachGO in attachGOs)
            {
                SkinnedMeshRenderer[] attachSmrs = attachGO.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                int attachId = attachGO.GetInstanceID();
                // HashSet.Add doubles as the "first time" test, so the inventory is logged once
                // per attach GameObject.
                if (_loggedAttachIds.Add(attachId))
                {
                    Plugin.Log.LogInfo(
                        $"[ArmorFixPatch] {slotTag} attach_skin '{attachGO.name}' (id={attachId}) has {attachSmrs.Length} SMR(s):");
                    foreach (SkinnedMeshRenderer attachSmr in attachSmrs)
                    {
                        if (attachSmr == null) { Plugin.Log.LogInfo("  · (null SMR)"); continue; }
                        Plugin.Log.LogInfo(
                            $"  · gameObject='{attachSmr.gameObject.name}' " +
                            $"active={attachSmr.gameObject.activeInHierarchy} " +
                            $"enabled={attachSmr.enabled} " +
                            $"mesh='{(attachSmr.sharedMesh != null ? attachSmr.sharedMesh.name : "<null>")}' " +
                            $"bones={(attachSmr.bones?.Length ?? -1)}");
                    }
                }

                foreach (SkinnedMeshRenderer smr in attachSmrs)
                {
                    if (smr == null) continue;

                    // An SMR that already carries one of our swapped meshes is re-checked even
                    // when no bundle is ready, since its bundle bones may have been destroyed.
                    bool isReBind = smr.sharedMesh != null && _swappedMeshes.Contains(smr.sharedMesh);
                    if (!isReBind && !isBundleReady) continue;

                    if (isReBind)
                    {
                        // Only bone 0 is probed. Unity's overloaded equality makes a destroyed
                        // Transform compare equal to null, so a destroyed skeleton reads as not
                        // live.
                        Transform curBone0 = smr.bones != null && smr.bones.Length > 0 ? smr.bones[0] : null;
                        bool bundleSkeletonLive = curBone0 != null;
                        // Case table for an already-swapped renderer: bone 0 alive and a bundle
                        // bone means keep the swap; alive but not a bundle bone with no bundle
                        // ready means keep it as well.
                        if (bundleSkeletonLive && BeastBodyPatch.IsBundleBone(btPlayer, curBone0))
                        {
                            // SMR carries bundle bones already → keep swap.
                            continue;
                        }
                        if (bundleSkeletonLive && !isBundleReady)
                        {
                            // Bones are still alive but no bundle is active → leave as is.
                            continue;
                        }
                        // The remaining cases rebind: bone 0 destroyed, whether or not a bundle is
                        // ready, or bone 0 alive but not a bundle bone while a bundle is ready.
                        string reason = bundleSkeletonLive
                            ? "bundle skeleton now live"
                            : "bone refs dead (probably species-switch from bundled → unbundled)";
                        Plugin.Log.LogInfo(
                            $"[ArmorFixPatch] {slotTag} SMR '{smr.name}' rebinding — " +
                            $"{reason}. bone[0]='{(bundleSkeletonLive ? curBone0.name : "<null/destroyed>")}' " +
                            $"bundleReady={isBundleReady}.");
                    }

                    // Map each armor bone name to a Transform: first against the wearer's
                    // bundle skeleton (when ready), then against the SMR's root hierarchy.
                    Transform root = smr.transform.root;
                    if (root == null) continue;

                    // mappedBones[i] pairs with boneNames[i] and therefore with the mesh's bone
                    // index i; slots left unresolved stay null in the array given to the renderer.
                    var mappedBones = new Transform[boneNames.Length];
                    int bundleHits = 0;
                    int vanillaHits = 0;
                    int missCount = 0;
                    List<string> vanillaHitNames = null;
                    List<string> missingNames = null;

                    // Each name is tried in NameVariants order, first on the bundle skeleton when
                    // one is ready and then in the renderer's root hierarchy; the first non-null
                    // Transform wins.
                    for (int i = 0; i < boneNames.Length; i++)
                    {
                        string armorName = boneNames[i];
                        Transform tfm = null;
                        bool inBundle = false;

                        // 1) Wearer's bundle skeleton first.
                        if (isBundleReady)
                        {
                            foreach (string v in NameVariants(armorName))
                            {
                                tfm = BeastBodyPatch.TryFindBundleBoneByName(btPlayer, v);
                                if (tfm != null) { inBundle = true; break; }
                            }
                        }

                        // 2) Fallback: the SMR's root hierarchy.
                        if (tfm == null)
                        {
                            foreach (string v in NameVariants(armorName))
                            {
                                tfm = BeastBodyPatch.FindInHierarchy(root, v);
                                if (tfm != null) break;
                            }
                        }

                        // The three counters add up to boneNames.Length, and the swap log reports
                        // them as matched and missed.
                        mappedBones[i] = tfm;
                        if (tfm == null)
                        {
                            missCount++;
                            (missingNames ??= new List<string>()).Add(armorName);
                        }
                        else if (inBundle)
                        {
                            bundleHits++;
                        }
                        else
                        {
                            vanillaHits++;
                            (vanillaHitNames ??= new List<string>()).Add(armorName);
                        }
                    }

                    // Bones found only in the root hierarchy are listed by name, which shows where
                    // the bundle skeleton lacks a bone the armor expects.
                    if (vanillaHitNames != null && vanillaHitNames.Count > 0)
                    {
                        Plugin.Log.LogInfo(
                            $"[ArmorFixPatch] {slotTag} '{smr.name}' vanilla-bound bones ({vanillaHitNames.Count}): " +
                            string.Join(", ", vanillaHitNames));
                    }
                    if (missingNames != null && missingNames.Count > 0)
                    {
                        Plugin.Log.LogWarning(
                            $"[ArmorFixPatch] {slotTag} '{smr.name}' unresolved bones ({missingNames.Count}): " +
                            string.Join(", ", missingNames));
                    }

                    // --- AUTHORED-REST DUMP ---
                    // Once per SMR, log the authored bind pose rotation/position of key bones
                    // next to the runtime bone the resolver picked.
                    if (_loggedArmorRestIds.Add(smr.GetInstanceID()))
                    {
                        try
                        {
                            // The dump reads the registered mesh's authored bind poses and runs
                            // only when their count equals the number of bone names, so defIdx
                            // indexes both arrays consistently.
                            Matrix4x4[] authoredBindPoses = mesh.bindposes;
                            if (authoredBindPoses != null && authoredBindPoses.Length == boneNames.Length)
                            {
                                Matrix4x4 smrToWorld = smr.localToWorldMatrix;
                                Plugin.Log.LogInfo(
                                    $"[ArmorFixPatch] ─── AUTHORED-REST DUMP ({slotTag} '{smr.name}' mesh='{mesh.name}') ───");

                                string[] highlights = { "Hips", "LeftUpLeg", "LeftLeg", "LeftFoot", "LeftToeBase",
                                    "RightUpLeg", "RightLeg", "RightFoot", "RightToeBase", "Spine" };

                                foreach (string hl in highlights)
                                {
                                    int defIdx = -1;
                                    // The first variant, in priority order, that exactly matches a
                                    // stored bone name (ordinal comparison) supplies the index.
                                    foreach (string variant in NameVariants(hl))
                                    {
                                        for (int i = 0; i < boneNames.Length; i++)
                                        {
                                            if (!string.Equals(boneNames[i], variant, StringComparison.Ordinal)) continue;
                                            defIdx = i; break;
                                        }
                                        if (defIdx >= 0) break;
                                    }

                                    if (defIdx < 0)
                                    {
                                        Plugin.Log.LogInfo(
                                            $"[ArmorFixPatch]   '{hl}' — not in armor.bones[]");
                                        continue;
                                    }

                                    // A bind pose maps mesh space to bone space at bind time, so
                                    // its inverse maps bone to mesh space; multiplying by the
                                    // renderer's localToWorld places that bone in world space as
                                    // if the armor sat at the renderer's current transform. Column
                                    // 3 of the result is the position.
                                    Matrix4x4 authoredBone = smrToWorld
                                        * authoredBindPoses[defIdx].inverse;
                                    Vector3 authPos = authoredBone.GetColumn(3);
                                    Vector3 authEul = authoredBone.rotation.eulerAngles;

                                    Transform runtime = mappedBones[defIdx];
                                    if (runtime == null)
                                    {
                                        Plugin.Log.LogInfo(
                                            $"[ArmorFixPatch]   '{hl}' armorName='{boneNames[defIdx]}'" +
                                            $" authored euler=({authEul.x:F2}, {authEul.y:F2}, {authEul.z:F2})" +
                                            $" authored pos=({authPos.x:F4}, {authPos.y:F4}, {authPos.z:F4})" +
                                            $" runtime=<bone missing>");
                                        continue;
                                    }

                                    Vector3 runEul = runtime.rotation.eulerAngles;
                                    Vector3 runPos = runtime.position;
                                    // DeltaAngle wraps each difference into the range from -180 to
                                    // 180: authored 350 and runtime 10 give 20, not -340.
                                    Vector3 eulDelta = new Vector3(
                                        Mathf.DeltaAngle(authEul.x, runEul.x),
                                        Mathf.DeltaAngle(authEul.y, runEul.y),
                                        Mathf.DeltaAngle(authEul.z, runEul.z));
                                    Vector3 posDelta = runPos - authPos;

                                    Plugin.Log.LogInfo(
                                        $"[ArmorFixPatch]   '{hl}' armorName='{boneNames[defIdx]}'" +
                                        $" authored=({authEul.x:F2}, {authEul.y:F2}, {authEul.z:F2})" +
                                        $" runtime=({runEul.x:F2}, {runEul.y:F2}, {runEul.z:F2})" +
                                        $" Δeuler=({eulDelta.x:F2}, {eulDelta.y:F2}, {eulDelta.z:F2})" +
                                        $" ΔposMag={posDelta.magnitude:F4}m");
                                }

                                Plugin.Log.LogInfo(
                                    $"[ArmorFixPatch] ─── END AUTHORED-REST DUMP ───");
                            }
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning($"[ArmorFixPatch] AUTHORED-REST diagnostic threw: {ex.Message}");
                        }
                    }

                    // --- DRAGON REST RE-BIND ---
                    // On dragon variants the armor's bind poses are rebased onto the body's rest
                    // pose via ArmorBindPoseRetargeter; if that isn't possible the existing mesh
                    // is kept.
                    Matrix4x4[] reboundPoses = null;
                    // On the non-dragon path these stay null or default; a null hipsProbe later
                    // selects the snapshot root bone and bounds instead of the retargeter.
                    Transform hipsProbe = null;
                    Matrix4x4 dragonHipsBindPose = default;
                    if (isDragon)
                    {
                        if (playerRig.BonePairs != null
                            && playerRig.HipsPairIndex >= 0 && playerRig.HipsPairIndex < playerRig.BonePairs.Length)
                            hipsProbe = playerRig.BonePairs[playerRig.HipsPairIndex].Bundle;

                        string bindPoseStatus = "body Hips bindpose unavailable";
                        // The conditions short-circuit: a missing Hips bone or a missing stored
                        // bind pose keeps the default status text, and only TryRebase supplies its
                        // own. On failure, continue leaves the renderer unchanged, which for a
                        // rebind keeps the earlier swapped mesh and bones.
                        if (hipsProbe == null
                            || !playerRig.BindPosesPlayerLocal.TryGetValue(hipsProbe, out dragonHipsBindPose)
                            || !ArmorBindPoseRetargeter.TryRebase(mesh, mappedBones, playerRig.BindPosesPlayerLocal,
                                                                  meshToModel, out reboundPoses, out bindPoseStatus))
                        {
                            Plugin.Log.LogWarning("[ArmorFixPatch] Cannot retarget '" + mesh.name
                                          + "' on " + playerRig.ActiveBundleVariantKey
                                          + ": " + bindPoseStatus
                                          + ". Keeping existing mesh.");
                            continue;
                        }
                    }

                    int smrId = smr.GetInstanceID();
                    // A snapshot is taken only when none exists and the current mesh is not ours,
                    // so it always records the pre-swap state. A renderer whose sharedMesh is null
                    // gets no snapshot, and RestoreSlot will later skip it.
                    if (!_originalSmrState.ContainsKey(smrId)
                        && smr.sharedMesh != null && !_swappedMeshes.Contains(smr.sharedMesh))
                    {
                        _originalSmrState[smrId] = new OriginalSmrState(smr);
                    }

                    // Each renderer holds at most one of our mesh instances: the previous one is
                    // dropped from the set and destroyed before a new one is made.
                    Mesh previousSwapped = smr.sharedMesh;
                    if (previousSwapped != null && _swappedMeshes.Contains(previousSwapped))
                    {
                        _swappedMeshes.Remove(previousSwapped);
                        try { UnityEngine.Object.Destroy(previousSwapped); }
                        catch { }
                    }

                    // Instantiate copies the registered mesh, so rebased bind poses land on this
                    // renderer's copy only and the shared bundle mesh keeps its authored poses for
                    // other renderers and later swaps.
                    Mesh meshInstance = UnityEngine.Object.Instantiate(mesh);
                    if (reboundPoses != null)
                        meshInstance.bindposes = reboundPoses;
                    _swappedMeshes.Add(meshInstance);

                    smr.sharedMesh = meshInstance;
                    smr.bones      = mappedBones;
                    // Dragon swaps take their root bone and bounds from the body's Hips; other
                    // swaps fall back to the snapshot's root and bounds, and with no snapshot both
                    // are left as they are.
                    if (hipsProbe != null)
                        ArmorBindPoseRetargeter.SetRootAndBounds(smr, hipsProbe, dragonHipsBindPose, mesh.bounds, meshToModel);
                    else if (_originalSmrState.TryGetValue(smrId, out OriginalSmrState origSt))
                    {
                        smr.rootBone   = origSt.RootBone;
                        smr.localBounds = origSt.LocalBounds;
                    }

                    // The material is rebuilt only when the resolved variant supplies at least one
                    // material texture; otherwise the current material stays, including a clone
                    // from an earlier swap.
                    if (matTex != null || matNormal != null || matMetallic != null)
                    {
                        if (smr.sharedMaterial != null)
                        {
                            // The clone starts from the renderer's current material, either the
                            // original or a clone from an earlier swap, and copies its shader and
                            // properties.
                            var armorMat = new Material(smr.sharedMaterial);
                            if (matTex != null)
                            {
                                if (armorMat.HasProperty("_MainTex"))
                                    armorMat.SetTexture("_MainTex", matTex);
                                // mainTexture is assigned even when the shader has no _MainTex
                                // property; it targets the shader's main texture property,
                                // whatever that property is named.
                                armorMat.mainTexture = matTex;
                            }
                            if (matNormal != null)
                            {
                                if (armorMat.HasProperty("_BumpMap"))
                                {
                                    armorMat.SetTexture("_BumpMap", matNormal);
                                    armorMat.EnableKeyword("_NORMALMAP");
                                }
                            }
                            if (matMetallic != null)
                            {
                                // A shader exposing both _MetallicGlossMap and _SpecGlossMap
                                // receives the same texture in both, with both keywords enabled.
                                bool wasBound = false;
                                if (armorMat.HasProperty("_MetallicGlossMap"))
                                {
                                    armorMat.SetTexture("_MetallicGlossMap", matMetallic);
                                    armorMat.EnableKeyword("_METALLICGLOSSMAP");
                                    wasBound = true;
                                }
                                if (armorMat.HasProperty("_SpecGlossMap"))
                                {
                                    armorMat.SetTexture("_SpecGlossMap", matMetallic);
                                    armorMat.EnableKeyword("_SPECGLOSSMAP");
                                    wasBound = true;
                                }
                                if (!wasBound)
                                {
                                    Plugin.Log.LogWarning(
                                        $"[ArmorFixPatch] Metallic map '{matMetallic.name}' supplied for " +
                                        $"'{smr.name}' but shader '{armorMat.shader?.name ?? "<null>"}' " +
                                        $"exposes neither _MetallicGlossMap nor _SpecGlossMap — skipping.");
                                }
                            }
                            // The material of an earlier swap is ours: it goes with it.
                            if (_originalSmrState.TryGetValue(smrId, out OriginalSmrState originalState) && smr.sharedMaterial != originalState.Material)
                                UnityEngine.Object.Destroy(smr.sharedMaterial);
                            // The new clone differs from the snapshot's material, so a later
                            // RestoreSlot or re-swap destroys it; without a snapshot, the replaced
                            // material is not destroyed.
                            smr.sharedMaterial = armorMat;
                        }
                    }

                    // Matched counts bones found on either skeleton; for example, 32 names with 28
                    // bundle hits, 2 root-hierarchy hits and 2 misses log as 30/32.
                    Plugin.Log.LogInfo(
                        $"[ArmorFixPatch] Swapped {slotTag} '{smr.name}' → digitigrade armor ({(modelIdx == 1 ? "female" : "male")}) " +
                        $"ourMesh='{mesh.name}' verts={mesh.vertexCount} bindposes={(reboundPoses != null ? "dragon-rest" : "authored")} " +
                        $"bones matched={bundleHits + vanillaHits}/{boneNames.Length} (bundle={bundleHits}, vanilla={vanillaHits}) missed={missCount} " +
                        $"matDiffuse={(matTex != null ? matTex.name : "-")} matNormal={(matNormal != null ? matNormal.name : "-")} matMetallic={(matMetallic != null ? matMetallic.name : "-")}.");

                    // Log which texture slots the armor's shader exposes.
                    LogShaderTextureSlots(smr, slotTag);
                }
            }
        }

        // ---------------------------------------------------------------
        //  Shader-texture slot probe
        // ---------------------------------------------------------------
        //
        // Logs every texture property of the armor SMR's current sharedMaterial,
        // marking which ones have a texture assigned.
        private static void LogShaderTextureSlots(SkinnedMeshRenderer smr, string slotTag)
        {
            try
            {
                Material mat = smr.sharedMaterial;
                if (mat == null || mat.shader == null) return;

                // Every texture property of the shader is listed, each as "name=·" when empty or
                // "name=✓'texture'" when assigned, e.g. "_MainTex=✓'Foo', _BumpMap=·".
                string[] textureProps = mat.GetTexturePropertyNames();
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < textureProps.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    string prop = textureProps[i];
                    Texture tex = mat.GetTexture(prop);
                    sb.Append(prop);
                    sb.Append('=');
                    if (tex == null) sb.Append("·");
                    else sb.Append('✓').Append('\'').Append(tex.name).Append('\'');
                }
                Plugin.Log.LogInfo(
                    $"[ArmorFixPatch] ShaderProbe {slotTag} '{smr.name}' " +
                    $"shader='{mat.shader.name}' slots=[{sb}]");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"[ArmorFixPatch] ShaderProbe failed on '{smr.name}': {ex.Message}");
            }
        }

        /// <summary>
        /// The six TryGet methods differ only in the registry pair, the VisEquipment field pair and
        /// the channel they pass to ResolveTexture.
        /// </summary>
        internal static bool TryGetLegTexture(VisEquipment vis, int modelIdx, out Texture2D tex)
        {
            return ResolveTexture(_legTextureByName, _legTextureByHash,
                _legItemHashField, _legItemNameField, vis, modelIdx, TexKind.Diffuse, out tex);
        }

        internal static bool TryGetLegNormal(VisEquipment vis, int modelIdx, out Texture2D tex)
        {
            return ResolveTexture(_legTextureByName, _legTextureByHash,
                _legItemHashField, _legItemNameField, vis, modelIdx, TexKind.Normal, out tex);
        }

        internal static bool TryGetLegMetallic(VisEquipment vis, int modelIdx, out Texture2D tex)
        {
            return ResolveTexture(_legTextureByName, _legTextureByHash,
                _legItemHashField, _legItemNameField, vis, modelIdx, TexKind.Metallic, out tex);
        }

        internal static bool TryGetChestTexture(VisEquipment vis, int modelIdx, out Texture2D tex)
        {
            return ResolveTexture(_chestTextureByName, _chestTextureByHash,
                _chestItemHashField, _chestItemNameField, vis, modelIdx, TexKind.Diffuse, out tex);
        }

        internal static bool TryGetChestNormal(VisEquipment vis, int modelIdx, out Texture2D tex)
        {
            return ResolveTexture(_chestTextureByName, _chestTextureByHash,
                _chestItemHashField, _chestItemNameField, vis, modelIdx, TexKind.Normal, out tex);
        }

        internal static bool TryGetChestMetallic(VisEquipment vis, int modelIdx, out Texture2D tex)
        {
            return ResolveTexture(_chestTextureByName, _chestTextureByHash,
                _chestItemHashField, _chestItemNameField, vis, modelIdx, TexKind.Metallic, out tex);
        }

        /// <summary>
        /// Selects which channel of the resolved texture triple ResolveTexture returns.
        /// </summary>
        private enum TexKind { Diffuse, Normal, Metallic }

        private static bool ResolveTexture(
            Dictionary<string, TextureEntry> byName,
            Dictionary<int, TextureEntry>    byHash,
            FieldInfo   hashField,
            FieldInfo   nameField,
            VisEquipment vis,
            int modelIdx,
            TexKind kind,
            out Texture2D tex)
        {
            // tex is cleared first, so every false return leaves it null.
            tex = null;
            if (vis == null) return false;

            TextureEntry entry = default;
            bool found = false;
            // The same hash-first, name-fallback scheme as ApplyArmorFixForSlot: with the hash
            // field resolved, a stored 0 means no item and the name field is not consulted.
            if (hashField != null)
            {
                int h = (int)(hashField.GetValue(vis) ?? 0);
                if (h != 0 && byHash.TryGetValue(h, out entry))
                    found = true;
            }
            else
            {
                int h = VisItem.ReadHash(nameField, vis);
                if (h != 0 && byHash.TryGetValue(h, out entry))
                    found = true;
            }
            if (!found) return false;

            // For example, modelIdx 0 with Male null and Any set returns the Any diffuse for
            // TexKind.Diffuse.
            var (diffuse, normal, metallic) = entry.Resolve(modelIdx);
            tex = kind switch
            {
                TexKind.Diffuse  => diffuse,
                TexKind.Normal   => normal,
                TexKind.Metallic => metallic,
                _ => null
            };
            // An entry can be found and still yield false when the requested channel is null in
            // both the sex-specific and the unsuffixed slot.
            return tex != null;
        }
    }
}
