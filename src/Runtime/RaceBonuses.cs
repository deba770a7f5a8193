namespace BeastTribesFixesMod
{
    internal static class RaceBonuses
    {
        internal static string Description(string race)
        {
            switch (race)
            {
                case "BTfox01":
                case "BTfox02":
                    return Loc.F("btfix_race_bonus_jump", 0f, 2f);
                case "BTwolf01":
                    return Loc.F("btfix_race_bonus_strength", 2f, 5f);
                case "BTlizard01":
                    return Loc.F("btfix_race_bonus_diving", 2.5f, 0.625f, 5f, 25f, 2f, 4f);
                case "dragon":
                    return Loc.F("btfix_race_bonus_flight", 10f, 20f, 10f, 3f);
                case "BTleopard01":
                case "BTleopard02":
                    return Loc.F("btfix_race_bonus_sprint", 8f, 2f);
                case "BTlynx01":
                case "BTleopard03":
                    return Loc.F("btfix_race_bonus_stealth", 20f, 5f, 0.8f, 0.2f);
                case "BTnone":
                case "":
                    return Loc.T("btfix_race_bonus_human");
                default:
                    return Loc.T("btfix_race_unavailable");
            }
        }

        internal static string Conditions(string race)
        {
            return RaceIdentity.Normalize(race) == "BTnone"
                ? ""
                : Loc.T("btfix_race_bonus_conditions");
        }
    }
}
