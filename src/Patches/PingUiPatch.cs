using System;
using HarmonyLib;

namespace PingMod.Patches
{
    // Shows the ping-target window whenever a Portal entity is inspected, and
    // hides it otherwise. Postfixes only.
    public static class PingUiPatch
    {
        public static void Install(Harmony harmony)
        {
            PatchHelper.TryPatch(harmony, typeof(UIGame), "OnPlayerInspecteeChange",
                new Type[] { typeof(EObjectType), typeof(int) },
                postfix: PatchHelper.Method(typeof(PingUiPatch), nameof(InspecteePostfix)));
            PatchHelper.TryPatch(harmony, typeof(UIGame), "ShutAllFunctionWindow",
                postfix: PatchHelper.Method(typeof(PingUiPatch), nameof(ShutAllPostfix)));
            PatchHelper.TryPatch(harmony, typeof(UIGame), "_OnUpdate",
                postfix: PatchHelper.Method(typeof(PingUiPatch), nameof(UpdatePostfix)));
        }

        public static void InspecteePostfix(UIGame __instance, EObjectType objType, int objId)
        {
            try
            {
                if (objType == EObjectType.Entity && objId > 0)
                {
                    // Only positive entity ids are looked up; any other inspectee, including none,
                    // falls through to closing the window.
                    var portal = PingTicker.FindPortalForEntity(objId);
                    if (portal != null)
                    {
                        // The game's own accumulator window is shut first so it does not open
                        // alongside the ping window for the same entity.
                        __instance.ShutAccumulatorWindow();
                        UI.PingTargetWindow.Open(portal);
                        return;
                    }
                }
                // A close that keeps the inspectee is also requested when nothing was open, so
                // Close must accept being called on an already closed window.
                UI.PingTargetWindow.Close(clearInspect: false);
            }
            catch (Exception e)
            {
                PingPlugin.SafeError("InspecteePostfix failed", e);
            }
        }

        public static void ShutAllPostfix()
        {
            UI.PingTargetWindow.Close(clearInspect: false);
        }

        public static void UpdatePostfix()
        {
            // Runs every UI frame, driving the window's per-frame update from the game's update
            // loop.
            UI.PingTargetWindow.Tick();
        }
    }
}
