/*
 * Carries levels of legacy Bt12 skills in a skill save over to the newly registered skill types.
 * The Harmony prefix on Skills.Load reads ahead in the package without consuming it and collects
 * entries whose type id SkillsManager maps. Harmony hands that list to the postfix as __state,
 * which runs after the game's own Load. SkillsManager.Init must have run first, or HasBt12Mappings
 * is false and nothing is scanned.
 */
using HarmonyLib;
using System.Collections.Generic;

namespace BeastTribesFixesMod
{
    [HarmonyPatch(typeof(Skills), "Load")]
    internal static class LegacySkillMigration
    {
        private static void Prefix(ZPackage pkg, out List<(Skills.SkillType, string, float, float)> __state)
        {
            // A null state tells the postfix there is nothing to apply.
            __state = null;
            if (pkg == null || !SkillsManager.HasBt12Mappings) return;

            // The read position is restored in the finally block, so the real Load still starts at
            // the header.
            int startPos = pkg.GetPos();
            try
            {
                int version = pkg.ReadInt();
                int count   = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    int type = pkg.ReadInt();
                    float level = pkg.ReadSingle();
                    // Accumulators are only stored from format version 2; older saves hold the
                    // level only, so 0 is used.
                    float accumulator = version >= 2 ? pkg.ReadSingle() : 0f;
                    if (SkillsManager.TryMapBt12Skill((Skills.SkillType)type, out var target, out var old))
                    {
                        (__state ?? (__state = new List<(Skills.SkillType, string, float, float)>()))
                            .Add((target, old, level, accumulator));
                    }
                }
            }
            catch (System.Exception e)
            {
                __state = null;
                Plugin.Log.LogWarning("[SkillsManager] Couldn't scan the skill save for BeastTribes 1.2 skills (format changed?): " +
                    e.Message + ".  Loading continues without carryover.");
            }
            finally
            {
                pkg.SetPos(startPos);
            }
        }

        private static void Postfix(Skills __instance, List<(Skills.SkillType, string, float, float)> __state)
        {
            if (__state == null) return;
            foreach (var (target, bt12Code, level, accumulator) in __state)
            {
                var skill = __instance.GetSkill(target);
                // A mapped skill is only overwritten when its saved level is higher: legacy 25
                // replaces new 10, but legacy 5 leaves new 10 alone.
                if (level <= skill.m_level) continue;

                Plugin.Log.LogInfo($"[SkillsManager] Carried over BeastTribes 1.2 skill '{bt12Code}' " +
                    $"(level {level:0.##}) → {(int)target} (was {skill.m_level:0.##}).");
                skill.m_level       = level;
                skill.m_accumulator = accumulator;
            }
        }
    }
}
