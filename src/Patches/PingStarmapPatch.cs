using System;
using HarmonyLib;

namespace PingMod.Patches
{
    // Two interception points that route fast travel through the ping network:
    // - StartFastTravelToPlanet (prefix): starts a teleport from the nearest
    //   portal in range instead of the vanilla jump.
    // - PlayerMove_Sail.FastTravelToPlanetFinally (postfix): the ship has
    //   arrived — hands the arrival to the ticker.
    public static class PingStarmapPatch
    {
        public static void Install(Harmony harmony)
        {
            PatchHelper.TryPatch(harmony, typeof(UIStarmap), "StartFastTravelToPlanet",
                prefix: PatchHelper.Method(typeof(PingStarmapPatch), nameof(StartFastTravelToPlanetPrefix)));
            PatchHelper.TryPatch(harmony, typeof(PlayerMove_Sail), "FastTravelToPlanetFinally",
                postfix: PatchHelper.Method(typeof(PingStarmapPatch), nameof(ArrivalPostfix)));
        }

        // False = the ping took over this jump; the vanilla stellar jump is skipped.
        public static bool StartFastTravelToPlanetPrefix(PlanetData destPlanet)
        {
            try
            {
                // Sandbox must come before the portal check so sandbox travel keeps using the
                // vanilla jump.
                if (GameMain.sandboxToolsEnabled) return true; // sandbox keeps vanilla behavior
                if (destPlanet == null) return true;
                var portal = PingTicker.FindNearestPortalInRange();
                if (portal == null) return true;
                // A non-null return is an error message shown to the player; even then the method
                // returns false, so the vanilla jump does not run in its place.
                string err = PingTicker.TryStartTeleport(portal, destPlanet);
                if (err != null)
                {
                    PingPlugin.Log.LogInfo(err);
                    UIRealtimeTip.Popup(err);
                }
                return false;
            }
            catch (Exception e)
            {
                PingPlugin.SafeError("StartFastTravelToPlanetPrefix failed", e);
                // On an exception the vanilla jump is allowed so travel is not lost to the error.
                return true;
            }
        }

        public static void ArrivalPostfix(PlanetData planet)
        {
            // Exceptions are caught so a failure here does not break the game's own arrival code.
            try { PingTicker.OnArrived(planet); }
            catch (Exception e) { PingPlugin.SafeError("ArrivalPostfix failed", e); }
        }
    }
}
