/*
 * Starts the host and checks three things: every Harmony patch class in the plug-in assembly was
 * reported as applied, each non-human species got a skill, and the translations loaded. Each
 * language file must have exactly the English keys in the same order, because Assert.Equal
 * compares the key sequences. Its load message must also report the English entry count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace BeastTribesFixesMod.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchSkillAndTranslation()
        {
            GameHost.Start();
            // Counts the classes that carry HarmonyPatch, including inherited attributes, to build
            // the expected log line.
            int classes = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), true));
            Assert.True(GameHost.Logged($"Patches applied (standalone build): {classes} class(es) OK, 0 failed."));
            Assert.True(GameHost.Logged("registered 9/9 skills"));
            foreach (string code in SpeciesManager.SpeciesCodes.Where(c => c != "BTnone"))
                Assert.NotNull(SkillManager.Instance.GetSkill("org.RalviVo_DraroTra_BradeTec_Obratra_BeastTribes_Originals.skills." + code));
            Assert.True(LocalizationManager.Instance.GetLocalization().TryTranslate("English", "btfix_species_BTlynx01", out string lynx));
            Assert.Equal("Lynx", lynx);
            string dir = Path.Combine(AppContext.BaseDirectory, "Translations");
            var english = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, "English.json"))).Keys;
            foreach (string lang in new[] { "English", "Russian", "German", "Portuguese_Brazilian", "French" })
            {
                Assert.Equal(english, JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, lang + ".json"))).Keys);
                Assert.True(GameHost.Logged($"[Loc] Loaded '{lang}' ({english.Count} entries)"));
            }
        }
    }
}
