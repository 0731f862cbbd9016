using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EllaVan.PassiveWolves
{
    /// <summary>
    /// Replaces the game's fixed 3 m stop distance in BaseAI.Follow with Plugin.StopDistanceFor(this).
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "Follow", new[] { typeof(GameObject), typeof(float) })]
    internal static class PatchFollowDistance
    {
        private static readonly MethodInfo StopDistance = AccessTools.Method(typeof(Plugin), nameof(Plugin.StopDistanceFor));

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldc_R4 && (float)instruction.operand == 3f)
                {
                    // The instruction keeps its labels and becomes "this", the argument of the call.
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Call, StopDistance);
                }
                else yield return instruction;
            }
        }
    }
}
