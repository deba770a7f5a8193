/*
 * Builds display text for a race id: Description picks a text key per race and fills it with that
 * race's limits from SpeciesPerks, while Conditions adds a conditions text unless the id
 * normalizes to BTnone.
 */
namespace BeastTribesFixesMod
{
    internal static class RaceBonuses
    {
        internal static string Description(string race)
        {
            // Matches the id exactly as given, without RaceIdentity.Normalize, so any unlisted
            // spelling falls to the unavailable text; ids sharing a case get identical text.
            switch (race)
            {
                case "BTfox01":
                case "BTfox02":
                    return Loc.F("btfix_race_bonus_jump", SpeciesPerks.JumpBoostMin, SpeciesPerks.JumpBoostMax);
                case "BTwolf01":
                    return Loc.F("btfix_race_bonus_strength", SpeciesPerks.MeleeMinSkill, SpeciesPerks.MeleeMaxSkill);
                case "BTlizard01":
                    // Six values in order: dive drain range, surface recovery range, then both
                    // swim speeds.
                    return Loc.F("btfix_race_bonus_diving", SpeciesPerks.DiveDrainMinSkill, SpeciesPerks.DiveDrainMaxSkill,
                        SpeciesPerks.SurfaceRecoveryMinSkill, SpeciesPerks.SurfaceRecoveryMaxSkill, SpeciesPerks.LizardSwimSpeed, SpeciesPerks.LizardFastSwimSpeed);
                case "dragon":
                    return Loc.F("btfix_race_bonus_flight", SpeciesPerks.DragonFlightSlowSpeed, SpeciesPerks.DragonFlightFastSpeed,
                        SpeciesPerks.DragonFlapCostLowSkill, SpeciesPerks.DragonFlapCostHighSkill);
                case "BTleopard01":
                case "BTleopard02":
                    return Loc.F("btfix_race_bonus_sprint", SpeciesPerks.SprintDrainMinSkill, SpeciesPerks.SprintDrainMaxSkill);
                case "BTlynx01":
                case "BTleopard03":
                    return Loc.F("btfix_race_bonus_stealth", SpeciesPerks.NoiseCapMinSkill, SpeciesPerks.NoiseCapMaxSkill,
                        SpeciesPerks.StealthCapMinSkill, SpeciesPerks.StealthCapMaxSkill);
                case "BTnone":
                case "":
                    return Loc.T("btfix_race_bonus_human");
                default:
                    return Loc.T("btfix_race_unavailable");
            }
        }

        internal static string Conditions(string race)
        {
            // Normalizes before comparing, so any id mapped to BTnone gets an empty string instead
            // of the conditions text.
            return RaceIdentity.Normalize(race) == "BTnone"
                ? ""
                : Loc.T("btfix_race_bonus_conditions");
        }
    }
}
