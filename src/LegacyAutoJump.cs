/*
 * Replaces the game's ledge behaviour on the fortified stairs with a small lift. The prefix hands
 * stairs ledges to OnAutoJump, which nudges the character up and forward. A call added at the end
 * of MonoUpdaters.FixedUpdate clears a shared flag, so at most one such lift happens per physics
 * step across all characters and ledges.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CorewoodFortified;

[HarmonyPatch(typeof(MonoUpdaters))]
internal static class MonoUpdatersPatch
{
    [HarmonyTranspiler]
    [HarmonyPatch(nameof(MonoUpdaters.FixedUpdate))]
    private static IEnumerable<CodeInstruction> FixedUpdateTranspiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        // Searching back from the end finds the last ret, and the call goes in just ahead of it;
        // ThrowIfInvalid makes the patch fail with an exception if no ret is found.
        return new CodeMatcher(instructions, generator)
            .End()
            .MatchStartBackwards(
                new CodeMatch(i => i.opcode == OpCodes.Ret)
            )
            .ThrowIfInvalid("Could not patch MonoUpdaters.FixedUpdate()! (ret)")
            .InsertAndAdvance(
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LegacyAutoJump), nameof(LegacyAutoJump.OnFixedUpdate)))
            )
            .InstructionEnumeration();
    }
}

[HarmonyPatch(typeof(AutoJumpLedge))]
internal static class AutoJumpLedgePatch
{
    [HarmonyPrefix]
    [HarmonyPatch(nameof(AutoJumpLedge.OnTriggerStay))]
    private static bool OnTriggerStayPrefix(AutoJumpLedge __instance, Collider collider)
    {
        // The stairs' ledges lift a touching character here instead of the game's ledge handling;
        // every other ledge keeps the game's.
        var character = collider.GetComponent<Character>();
        if (!character || !LadderManager.IsEligibleLadder(__instance))
        {
            return true;
        }
        LegacyAutoJump.OnAutoJump(__instance, character);
        return false;
    }
}

internal static class LegacyAutoJump
{
    private static bool _hasAutoJumped;

    public static void OnFixedUpdate()
    {
        _hasAutoJumped = false;
    }

    public static void OnAutoJump(AutoJumpLedge autoJumpLedge, Character character)
    {
        if (_hasAutoJumped)
        {
            return;
        }
        // The flag is set before the facing test, so the first call in a step uses up that step
        // even when it then lifts nothing.
        _hasAutoJumped = true;

        var characterYRotation = character.transform.rotation.eulerAngles.y;
        // DeltaAngle gives the shortest signed gap: with the ledge at 350° and the character at 5°
        // they differ by 15°, so there is no lift; at 355° they differ by 5° and the lift goes
        // ahead.
        if (Mathf.Abs(Mathf.DeltaAngle(autoJumpLedge.transform.rotation.eulerAngles.y, characterYRotation)) > 12.0f)
        {
            return;
        }

        // Give extra offset
        var characterPosition = character.transform.position;
        characterPosition.y += character.m_running ? 0.08f : 0.06f;
        character.transform.position = characterPosition + character.transform.forward * 0.08f;
    }
}
