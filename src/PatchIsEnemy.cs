using HarmonyLib;

namespace EllaVan.PassiveWolves
{
    /// <summary>
    /// Applies the target filters: BaseAI.IsEnemy(a, b) answers false where Plugin.ShouldBlockEnemy(a, b) is true.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy))]
    internal static class PatchIsEnemy
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (__result && Plugin.ShouldBlockEnemy(a, b)) __result = false;
        }
    }
}
