using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace PingMod.Patches
{
    // Enables the in-game fast-travel buttons when a portal is in range of
    // the player.
    //
    // Two patch sites, both rewriting `GameMain.sandboxToolsEnabled` → our
    // `PingSandboxCheck()`:
    // - UIStarmap.UpdateCursorView — the "Jump to" button enabled state.
    // - UIStarmap.OnFastTravelButtonClick — the gate in front of the
    //   destination picker.
    public static class FastTravelPatch
    {
        static readonly MethodInfo SandboxGetter = typeof(GameMain).GetMethod("get_sandboxToolsEnabled");
        static readonly MethodInfo SandboxReplacement = typeof(FastTravelPatch).GetMethod("PingSandboxCheck");

        // Replacement for the vanilla "is the player in creative" check: true
        // while a portal is within range (so travel works without sandbox
        // mode), otherwise the real sandbox toggle.
        public static bool PingSandboxCheck()
        {
            // The real sandbox flag is read first so sandbox players keep vanilla behaviour
            // whether or not a portal is near.
            return GameMain.sandboxToolsEnabled || PingTicker.FindNearestPortalInRange() != null;
        }

        // Rewrites every `call get_sandboxToolsEnabled` in the patched method
        // into our check.
        public static IEnumerable<CodeInstruction> SandboxTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var ci in instructions)
            {
                // If the getter could not be found, every instruction passes through unchanged and
                // the patched method keeps vanilla behaviour.
                if (SandboxGetter != null && ci.opcode == OpCodes.Call
                    && ci.operand is MethodInfo mi && mi == SandboxGetter)
                {
                    ci.operand = SandboxReplacement;
                }
                yield return ci;
            }
        }

        public static void Install(Harmony harmony)
        {
            var transpiler = PatchHelper.Method(typeof(FastTravelPatch), nameof(SandboxTranspiler));
            int patched = 0;
            if (PatchHelper.TryPatch(harmony, typeof(UIStarmap), "UpdateCursorView",
                transpiler: transpiler)) patched++;
            if (PatchHelper.TryPatch(harmony, typeof(UIStarmap), "OnFastTravelButtonClick",
                transpiler: transpiler)) patched++;
            // Logs how many of the two patches applied so a partly failed install shows up in the
            // log.
            PingPlugin.Log.LogInfo($"PING: {patched}/2 fast-travel button patches applied.");
        }
    }
}
