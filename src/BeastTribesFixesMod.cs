/*
 * Entry point for the BepInEx plugin. Awake publishes the plugin instance and logger, initializes
 * each subsystem in a fixed order, and then applies every Harmony patch class in the assembly.
 * Update ticks three admin and menu components every frame. TailPhysicsLifetime ties the tail
 * physics for one bundle id to the lifecycle of its GameObject.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace BeastTribesFixesMod

{
    /// <summary>Suspends the tail physics of its bundle when disabled and clears it when destroyed.</summary>
    internal sealed class TailPhysicsLifetime : MonoBehaviour
    {
        /// <summary>
        /// Key passed to TailPhysics on both disable and destroy, so it must identify the bundle
        /// this object belongs to.
        /// </summary>
        internal int BundleId;
        /// <summary>
        /// Unity calls OnDisable before OnDestroy when an enabled object is destroyed, so Suspend
        /// always runs before Clear in that case.
        /// </summary>
        private void OnDisable() { TailPhysics.Suspend(BundleId); }
        private void OnDestroy() { TailPhysics.Clear(BundleId); }
    }

    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(AzuEpiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "VelvaVel.BeastTribesReimagined";
        public const string NAME = "BeastTribes Reimagined";
        public const string VERSION = "1.2.0";
        internal const string AzuEpiGuid = "Azumatt.AzuExtendedPlayerInventory";

        public static BepInEx.Logging.ManualLogSource Log;
        public static Plugin Instance { get; private set; }

        private void Awake()
        {
            // Both statics are assigned before any Init call below, so they are already set while
            // those calls run.
            Instance = this;
            Log = Logger;

            Loc.Init();

            HairAndHelmetFix.Init(Config);
            BeastBodyPatch.Init();
            SpeciesManager.Init();
            SkillsManager.Init();
            SpeciesConfig.Init(Config);
            SpeciesPerksConfig.Init(Config);
            SpeciesMenu.Init(Config);
            RaceAdminCommands.Init();
            ArmorFixPatch.Init();
            ArmorHider.Init();
            TailPhysics.Init(Config);

            // Patches are applied only after every Init call above has returned.
            PatchAllIsolated(new Harmony(GUID));
        }

        /// <summary>Applies every Harmony patch class in this assembly with a per-class try/catch,
        /// so a class that can't be applied is logged and skipped instead of aborting the rest.</summary>
        private static void PatchAllIsolated(Harmony harmony)
        {
            Assembly asm = typeof(Plugin).Assembly;
            int ok = 0, failed = 0;
            foreach (Type t in AccessTools.GetTypesFromAssembly(asm))
            {
                // Only types that carry a HarmonyPatch attribute are processed, including one
                // inherited from a base class. Every other type is skipped without being counted.
                if (t.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try
                {
                    // Any exception from this class is caught below, so the classes after it are
                    // still patched.
                    harmony.CreateClassProcessor(t).Patch();
                    ok++;
                    Log.LogDebug($"[Plugin] Patched {t.FullName}.");
                }
                catch (Exception ex)
                {
                    failed++;
                    Log.LogError($"[Plugin] FAILED to apply Harmony patch class '{t.FullName}' — skipping it and continuing with the rest.  If this is a compat shim (AzuPreviewCompat etc.) the third-party mod it targets is probably " +
                        $"out of date for this Valheim version.\n{ex}");
                }
            }
            // The ok and failed counts add up to the number of attributed types seen in the loop.
            Log.LogInfo($"[BeastTribesFixesMod] Patches applied (standalone build): {ok} class(es) OK, {failed} failed.");
        }

        private void Update()
        {
            // Each frame the three ticks run in this order: RaceAdmin, then AdminSpeciesMenu, then
            // SpeciesMenu.
            RaceAdmin.Tick();
            AdminSpeciesMenu.Tick();
            SpeciesMenu.Tick();
        }
    }
}
