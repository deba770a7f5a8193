using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Static registry of species codes, display names and icons; Init fills icons and Jotunn items
    /// once.
    /// </summary>
    internal static class SpeciesManager
    {
        private static bool _initialised;

        // Hardcoded species base list. `BTnone` is the Human baseline.
        private static readonly (string Code, string English)[] _species =
        {
            ("BTfox01",       "Fox"),
            ("BTfox02",       "Greyfox"),
            ("BTwolf01",      "Wolf"),
            ("BTleopard01",   "Leopard"),
            ("BTleopard02",   "Panther"),
            ("BTleopard03",   "Snow Leopard"),
            ("BTlynx01",      "Lynx"),
            ("BTlizard01",    "Lizard"),
            ("dragon",        "Dragon"),
            // 10th species — baseline / no custom body.
            ("BTnone",        "Viking"),
        };

        /// <summary>
        /// ToDictionary throws on a repeated code, so every code in _species must be unique or the
        /// type fails to initialise.
        /// </summary>
        private static readonly Dictionary<string, string> _englishByCode =
            _species.ToDictionary(x => x.Code, x => x.English, StringComparer.Ordinal);

        // Some beasts.bundle sprite names don't match the 'BTxxx_Icon' naming
        // convention used elsewhere in the pack. Map those side codes onto
        // the actual Sprite name they use inside beasts.bundle.
        private static readonly Dictionary<string, string> _iconNameAliases =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "BTnone", "Viking" },   // BT calls their viking Sprite just "Viking"
            };

        /// <summary>
        /// Both sets feed only the Init summary; a code lands in at most one of them.
        /// </summary>
        private static readonly HashSet<string> _registeredByUs =
            new HashSet<string>(StringComparer.Ordinal);

        private static readonly HashSet<string> _skippedExisting =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Builds a new array on every access, so callers cannot alter _species.
        /// </summary>
        public static IReadOnlyList<string> SpeciesCodes =>
            Array.ConvertAll(_species, x => x.Code);

        public static string GetDisplayName(string code)
        {
            // Null and "" both return "".
            if (string.IsNullOrEmpty(code)) return code ?? "";
            // Round-trip through Loc so a btfix_species_* key wins
            // over the hardcoded English.
            string translated = Loc.T("btfix_species_" + code);
            // A lookup that returns the key unchanged is taken as untranslated; unknown codes then
            // come back as that key string.
            if (translated == "btfix_species_" + code &&
                _englishByCode.TryGetValue(code, out var english))
                return english;
            return translated;
        }

        private static readonly Dictionary<string, Sprite> _iconByCode =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        public static Sprite GetIcon(string code)
        {
            // Code must not be null, because Dictionary lookups reject null keys; codes without an
            // icon return null.
            return _iconByCode.TryGetValue(code, out var icon) ? icon : null;
        }

        public static bool IsSpeciesItem(string prefabName)
        {
            // Covers all ten entries, BTnone and dragon included.
            return !string.IsNullOrEmpty(prefabName) && _englishByCode.ContainsKey(prefabName);
        }

        // -------------------------------------------------------------------
        // Init — pull Sprites for icons, set up item registration.
        // -------------------------------------------------------------------
        public static void Init()
        {
            // A second run would repeat AddItem for every prefab, so it is refused.
            if (_initialised)
            {
                Plugin.Log.LogWarning("[SpeciesManager] Init called twice — ignoring.");
                return;
            }
            _initialised = true;

            Plugin.Log.LogInfo(
                "[SpeciesManager] Init — scanning beasts.bundle for species assets…");

            // BeastBodyPatch must have loaded the bundle before this runs.
            var bundle = BeastBodyPatch.BeastsBundle;
            if (bundle == null)
            {
                // If this trips, BeastBodyPatch.Init() didn't load the bundle.
                Plugin.Log.LogWarning(
                    "[SpeciesManager] BeastBodyPatch.BeastsBundle is null — species " +
                    "registration skipped. (Is BeastBodyPatch.Init running first? Did " +
                    "beasts.bundle fail to load?)");
                return;
            }

            // 1. Enumerate every Sprite in the pack once, cache by name so the
            //    per-species registration below doesn't keep re-deserialising.
            var spriteByName = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var s in bundle.LoadAllAssets<Sprite>())
                {
                    if (s == null) continue;
                    if (!spriteByName.ContainsKey(s.name))
                        spriteByName[s.name] = s;
                }
                Plugin.Log.LogInfo(
                    $"[SpeciesManager] Found {spriteByName.Count} Sprite(s) in beasts.bundle: " +
                    $"[{string.Join(", ", spriteByName.Keys)}]");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    $"[SpeciesManager] Sprite enumeration failed: {ex.Message}");
            }

            // 2. Supplement from the dll's embedded resources for species the
            //    beasts.bundle doesn't ship icons for. Currently only `dragon`
            //    is missing — its Dragon01_Icon.png is embedded in the mod DLL
            //    and decoded here at runtime via UnityEngine.ImageConversion.
            if (!spriteByName.ContainsKey("dragon_Icon"))
            {
                try
                {
                    var asm  = Assembly.GetExecutingAssembly();
                    using (var stream = asm.GetManifestResourceStream(
                        "BeastTribesFixesMod.assets.icons.Dragon01_Icon.png"))
                    {
                        if (stream != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                // The 2x2 size is a placeholder; LoadImage resizes the texture to
                                // the decoded image.
                                var tex = new Texture2D(2, 2);
                                // UnityEngine.ImageConversion may be in CoreModule
                                // or ImageConversionModule depending on Unity version,
                                // so resolve the call via reflection.
                                var icType   = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                                var loadM    = icType?.GetMethod("LoadImage",
                                                  new Type[] { typeof(Texture2D), typeof(byte[]) });
                                // The three-argument overload is tried only when the two-argument
                                // one is absent; passing false keeps the texture readable.
                                var loadMBL  = loadM == null
                                    ? icType?.GetMethod("LoadImage", new Type[]
                                        { typeof(Texture2D), typeof(byte[]), typeof(bool) })
                                    : null;
                                var loaded = loadM != null
                                    ? (bool)loadM.Invoke(null, new object[] { tex, ms.ToArray() })
                                    : (loadMBL != null
                                        ? (bool)loadMBL.Invoke(null, new object[] { tex, ms.ToArray(), false })
                                        : false);
                                if (loaded)
                                {
                                    tex.name = "dragon_Icon";
                                    // Full-texture rect with a centre pivot.
                                    var s = Sprite.Create(tex,
                                        new Rect(0, 0, tex.width, tex.height),
                                        new Vector2(0.5f, 0.5f));
                                    s.name = "dragon_Icon";
                                    // Stored under dragon_Icon so TryRegisterSpecies finds it as
                                    // code + "_Icon" for "dragon".
                                    spriteByName["dragon_Icon"] = s;
                                }
                                else
                                {
                                    UnityEngine.Object.Destroy(tex);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(
                        $"[SpeciesManager] Dragon icon unavailable: {ex.Message}");
                }
            }

            // 3. Register each species: cache its icon, then hand its prefab
            //    to Jotunn if the bundle has one. A missing prefab still
            //    leaves the icon usable via GetIcon.
            foreach (var (code, english) in _species)
            {
                TryRegisterSpecies(bundle, code, english, spriteByName);
            }

            Plugin.Log.LogInfo(
                $"[SpeciesManager] Init complete — registered {_registeredByUs.Count}, " +
                $"skipped (already in ObjectDB/Jotunn queue) {_skippedExisting.Count}, " +
                $"missing {_species.Length - _registeredByUs.Count - _skippedExisting.Count}.");
        }

        // Try to look up a GameObject for `code` inside the beasts.bundle. If
        // one is present, hand it to Jotunn. If not, log the gap and move on.
        // Either way, the species icon (if any) is cached in _iconByCode.
        private static void TryRegisterSpecies(
            AssetBundle bundle, string code, string english,
            Dictionary<string, Sprite> spriteByName)
        {
            // 0. Look up the icon FIRST and cache it, so it stays available
            //    even if the prefab can't be registered.
            Sprite icon = null;
            // Lookup order is alias, then code + "_Icon", then the bare code; BTnone resolves to
            // the "Viking" sprite.
            if (_iconNameAliases.TryGetValue(code, out var aliased))
                spriteByName.TryGetValue(aliased, out icon);
            if (icon == null) spriteByName.TryGetValue(code + "_Icon", out icon);
            if (icon == null) spriteByName.TryGetValue(code,            out icon);
            // Cached before any early return, so skipped or unregistered species still have an
            // icon.
            if (icon != null)
            {
                _iconByCode[code] = icon;
                Plugin.Log.LogInfo(
                    $"[SpeciesManager] '{code}' → icon '{icon.name}' cached.");
            }

            // 1. If the item already exists in ObjectDB or Jotunn's queue, skip.
            if (ItemAlreadyQueuedOrInDb(code))
            {
                // Items already known elsewhere are left as they are, which keeps prefab names
                // from being added twice.
                _skippedExisting.Add(code);
                Plugin.Log.LogInfo(
                    $"[SpeciesManager] '{code}' → already registered by another source, skipping.");
                return;
            }

            // 2. Locate the prefab GameObject in the bundle.
            GameObject prefab = null;
            try
            {
                // LoadAsset returns null when no GameObject has this name, which the check below
                // handles.
                prefab = bundle.LoadAsset<GameObject>(code);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning(
                    $"[SpeciesManager] LoadAsset<GameObject>('{code}') threw: {ex.Message}");
            }

            if (prefab == null)
            {
                // No bundle prefab → skip registration entirely.
                Plugin.Log.LogWarning(
                    $"[SpeciesManager] '{code}' ({english}) → no prefab in beasts.bundle. " +
                    $"Icon present: {_iconByCode.ContainsKey(code)}. Item will not be in ObjectDB " +
                    "until either BT registers it or we synthesise a runtime prefab.");
                return;
            }

            var drop = prefab.GetComponent<ItemDrop>();
            // Without an ItemDrop the prefab is not handed to Jotunn; only its icon stays.
            if (drop == null)
            {
                Plugin.Log.LogWarning(
                    $"[SpeciesManager] '{code}' → prefab found but no ItemDrop component. " +
                    $"Skipping Jotunn registration (shape: [{string.Join(", ", prefab.GetComponents<Component>().Select(c => c.GetType().Name))}]).");
                return;
            }

            try
            {
                var entry = new CustomItem(prefab, fixReference: false);
                ItemManager.Instance.AddItem(entry);
                // Counted only after AddItem returns without throwing.
                _registeredByUs.Add(code);

                // Prefer the icon from the ItemDrop's own shared data when the
                // prefab already carries one.
                var existingIcon = drop.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
                if (existingIcon != null)
                {
                    _iconByCode[code] = existingIcon;
                }

                Plugin.Log.LogInfo(
                    $"[SpeciesManager] '{code}' ({english}) → registered. " +
                    $"Baked icon: '{existingIcon?.name ?? "<none>"}'.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    $"[SpeciesManager] '{code}' → AddItem threw: {ex}");
                // Keep the previously-cached icon — GetIcon still returns it
                // even if the prefab didn't make it into ObjectDB.
            }
        }

        // -------------------------------------------------------------------
        // Pre-registration guards
        // -------------------------------------------------------------------

        // Probe both the live ObjectDB and Jotunn's pending-registration map.
        // Returns true if either source knows about this prefab name.
        private static bool ItemAlreadyQueuedOrInDb(string code)
        {
            try
            {
                // Either the live ObjectDB or Jotunn's pending items is enough to skip; a lookup
                // that throws counts as not found.
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(code) != null)
                    return true;
            }
            catch { /* ObjectDB not ready yet — defer to Jotunn's queue */ }

            try
            {
                if (ItemManager.Instance.GetItem(code) != null) return true;
            }
            catch { /* ItemManager not ready yet — defer */ }

            return false;
        }
    }
}
