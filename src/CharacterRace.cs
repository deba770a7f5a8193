/*
 * Reports a player's race: the value stored in the player's custom data if present, otherwise the
 * normalized selected species found by player name.
 */
namespace BeastTribesFixesMod
{
    internal static class CharacterRace
    {
        internal static bool TryGet(Player player, out string race) => RaceIdentity.TryRead(player.m_customData, out race);

        internal static string GetEffective(Player player)
        {
            if (TryGet(player, out var race)) return race;
            return RaceIdentity.Normalize(SpeciesConfig.GetSelectedSpecies(SpeciesEquip.GetHumanoidPlayerName(player)));
        }

        /// <summary>
        /// Only the exact code BTnone becomes an empty string; any other value passes through
        /// unchanged.
        /// </summary>
        internal static string WireValue(string race) => race == "BTnone" ? "" : race;
    }
}
