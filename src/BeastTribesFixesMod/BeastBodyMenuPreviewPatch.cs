using HarmonyLib;

namespace BeastTribesFixesMod
{
    /// <summary>
    /// Applies the Beast body patch to the menu preview as well.
    /// </summary>
    [HarmonyPatch(typeof(SpeciesController), "MenuBeastPreview")]
    internal static class BeastBodyMenuPreviewPatch
    {
        [HarmonyPostfix]
        public static void Postfix(SpeciesController __instance) => BeastBodyPatch.Postfix(__instance);
    }
}
