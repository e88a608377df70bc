using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PingMod
{
    public class PortalData
    {
        public int planetId;
        public int entityId;
        public Vector3 localPos; // lokale Position auf dem Planeten
        public bool posKnown;
        public long cooldownUntilTick; // Cooldown gilt NUR für diese Portal-Instanz
    }

    internal static class PatchHelper
    {
        public static HarmonyMethod Method(Type type, string name)
        {
            return new HarmonyMethod(AccessTools.Method(type, name));
        }

        public static bool TryPatch(Harmony harmony, Type type, string method,
            Type[] args = null, HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod transpiler = null)
        {
            string where = type.Name + "." + method;
            try
            {
                MethodInfo orig = AccessTools.Method(type, method, args);
                if (orig == null)
                {
                    PingPlugin.Log.LogWarning("PING: patch skipped, method not found: " + where);
                    return false;
                }
                harmony.Patch(orig, prefix, postfix, transpiler);
                return true;
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("PING: patch FAILED for " + where, ex);
                return false;
            }
        }
    }

    public static class PingTicker
    {
        private const double UnitsPerLightYear = 2400000.0; // 1 LY = 2,400,000 Einheiten
        private const double MinimumCostJoules = 192000000.0;
        private const int PingProtoId = 3500;

        private const long SyncIntervalTicks = 60;
        public static readonly Dictionary<long, PortalData> AllPortals = new Dictionary<long, PortalData>();
        private static readonly Dictionary<int, long> LastSyncTick = new Dictionary<int, long>();
        private static readonly HashSet<int> decommissioned = new HashSet<int>();

        // Ziel der laufenden Reise, wird in OnArrived ausgewertet
        private static int pendingPlanetId = 0;
        private static bool pendingHasPos = false;
        private static Vector3 pendingPos = Vector3.zero;

        private static bool recipeChecked = false;

        // einmaliges Aktivierungs-Signal (nur Ausgabe, keine Logik dran)
        private static bool batchLogged = false;

        public static long Key(int planetId, int entityId)
        {
            // The entity id is cast to uint so a negative id cannot sign-extend and overwrite the
            // planet bits; planet occupies the high 32 bits, entity the low 32. Example: planet
            // 103, entity 7 gives 103 * 2^32 + 7.
            return ((long)planetId << 32) | (uint)entityId;
        }

        public static void Reset()
        {
            AllPortals.Clear();
            LastSyncTick.Clear();
            decommissioned.Clear();
            batchLogged = false;
            pendingPlanetId = 0;
            recipeChecked = false;
        }

        public static void Install(Harmony harmony)
        {
            PatchHelper.TryPatch(harmony, typeof(FactorySystem), "GameTick",
                new Type[] { typeof(long), typeof(bool) }, null,
                PatchHelper.Method(typeof(PingTicker), "FactoryTickPostfix"), null);
        }

        // Distanz in Lichtjahren
        public static double DistanceLy(PlanetData a, PlanetData b)
        {
            double units = (a.uPosition - b.uPosition).magnitude;
            // Example: 4,800,000 units between planets gives 2.0 LY.
            return units / UnitsPerLightYear;
        }

        public static long CostJoules(double distLy)
        {
            // Every trip costs at least MinimumCostJoules. For example, if
            // EnergyPerLightYearJoules were 100,000,000, a 1 LY trip would still cost 192,000,000
            // J, while a 3 LY trip would cost 300,000,000 J.
            double joules = Math.Max(MinimumCostJoules, distLy * PingPlugin.EnergyPerLightYearJoules);
            // The cost is rounded up so a fractional joule is never undercharged.
            return (long)Math.Ceiling(joules);
        }

        // nur lesend, keine Logik
        public static PortalData GetPortal(int planetId, int entityId)
        {
            PortalData p;
            return AllPortals.TryGetValue(Key(planetId, entityId), out p) ? p : null;
        }

        // alle Planeten, auf denen ein Portal steht
        public static HashSet<int> PlanetsWithPortals()
        {
            HashSet<int> set = new HashSet<int>();
            foreach (PortalData p in AllPortals.Values)
                set.Add(p.planetId);
            return set;
        }

        // Portal zu einer Entity auf dem Planeten des Spielers wiederfinden
        public static PortalData FindPortalForEntity(int entityId)
        {
            PlanetFactory factory = GameMain.mainPlayer?.factory;
            if (factory == null || factory.entityPool == null)
                return null;
            if (entityId <= 0 || entityId >= factory.entityPool.Length)
                return null;
            EntityData ed = factory.entityPool[entityId];
            if (ed.id != entityId || ed.protoId != PingProtoId)
                return null;

            PortalData data = GetPortal(factory.planetId, entityId);
            if (data == null)
            {
                // An unknown portal triggers an immediate resync of the player's planet instead of
                // waiting for the next periodic sync.
                SyncPortals(factory);
                data = GetPortal(factory.planetId, entityId);
            }
            return data; // null wenn der Planet nicht in AllPortals steht
        }

        public static bool TryGetStored(PortalData portal, out long stored)
        {
            stored = 0L;
            PowerSystem power;
            int id;
            if (!TryGetAccumulator(portal, out power, out id))
                return false;
            stored = power.accPool[id].curEnergy;
            return true;
        }

        public static double CooldownSecondsLeft(PortalData portal)
        {
            long left = portal.cooldownUntilTick - GameMain.gameTick;
            if (left <= 0)
                return 0.0;
            // This assumes 60 game ticks per second. For example, 90 remaining ticks gives 1.5
            // seconds.
            return left / 60.0;
        }

        // irgendein Portal auf dem Zielplanet (bevorzugt eines mit bekannter Position)
        private static PortalData FindPartner(int planetId)
        {
            PortalData best = null;
            foreach (PortalData p in AllPortals.Values)
            {
                if (p.planetId != planetId)
                    continue;
                // Portals with a known position win over unknown ones. Among equals the lowest
                // entityId wins, so the choice does not depend on dictionary order.
                if (best == null || (p.posKnown && !best.posKnown)
                    || (p.posKnown == best.posKnown && p.entityId < best.entityId))
                    best = p;
            }
            return best;
        }

        // das nächste Portal in Aktivierungsreichweite des Spielers
        public static PortalData FindNearestPortalInRange()
        {
            Player player = GameMain.mainPlayer;
            PlanetData planet = GameMain.localPlanet;
            if (player == null || planet == null || planet.factory == null)
                return null;
            EntityData[] entities = planet.factory.entityPool;
            if (entities == null)
                return null;

            PortalData best = null;
            // The search starts at GateRange, so only portals within that distance can be
            // returned. When several are equally near, the later one in enumeration order wins
            // because of <=.
            float bestDist = PingPlugin.GateRange;
            foreach (PortalData portal in AllPortals.Values)
            {
                if (portal.planetId != planet.id)
                    continue;
                int entityId = portal.entityId;
                if (entityId <= 0 || entityId >= entities.Length || entities[entityId].id != entityId)
                    continue;
                float d = Vector3.Distance(player.position, entities[entityId].pos);
                if (d <= bestDist)
                {
                    bestDist = d;
                    best = portal;
                }
            }
            return best;
        }

        // ---------------------------------------------------------------
        // Registry pflegen
        // ---------------------------------------------------------------
        internal static void SyncPortals(PlanetFactory factory)
        {
            EntityData[] pool = factory.entityPool;
            PowerSystem power = factory.powerSystem;
            int planetId = factory.planetId;

            HashSet<long> existing = new HashSet<long>();

            // Debug-Schalter: Existierende Portale einmalig pro Planet abbauen
            // und ins Inventar des Spielers zurueckgeben.
            if (PingPlugin.RemoveAllPortals != null && PingPlugin.RemoveAllPortals.Value == true && decommissioned.Add(planetId) == true)
            {
                DecommissionPortals(factory);
            }

            // Index 0 is skipped, and a slot counts only when its stored id equals its index.
            // Freed slots below entityCursor fail this check.
            for (int i = 1; i < factory.entityCursor; i++)
            {
                if (pool[i].id != i || pool[i].protoId != PingProtoId)
                    continue;
                long key = Key(planetId, i);
                existing.Add(key);

                PortalData data;
                if (!AllPortals.TryGetValue(key, out data))
                {
                    data = new PortalData { planetId = planetId, entityId = i };
                    AllPortals[key] = data;
                    PingPlugin.Log.LogInfo(string.Format(
                        "PING portal registered: planet {0}, entityId {1}.", planetId, i));
                    // This is diagnostic logging only; it runs once per session after the first
                    // portal registration.
                    LogRenderBatch();
                }
                data.localPos = pool[i].pos;
                data.posKnown = true;

                // The accumulator is reconfigured on every sync, so configured capacity and charge
                // rate are reapplied to every portal, including ones built or loaded before the
                // values changed.
                ConfigureAccumulator(power, pool[i].powerAccId);
            }

            // Keys are collected first and removed afterwards, because removing from AllPortals
            // while enumerating it would throw.
            List<long> remove = new List<long>();
            foreach (KeyValuePair<long, PortalData> kv in AllPortals)
            {
                // Only entries for this planet are pruned; portals on other planets are kept until
                // their own factory syncs.
                if (kv.Value.planetId == planetId && !existing.Contains(kv.Key))
                    remove.Add(kv.Key);
            }
            foreach (long key in remove)
                AllPortals.Remove(key);
        }

        // ---------------------------------------------------------------
        // Render-Batch gegenpruefen. Nur Ausgabe, nichts weiter.
        // ---------------------------------------------------------------
        private static void LogRenderBatch()
        {
            if (batchLogged)
                return;
            batchLogged = true;
            try
            {
                PrefabDesc desc = PingPlugin.PingItem?.prefabDesc;
                ObjectRenderer ro = (desc == null || GameMain.gpuiManager == null) ? null
                    : GameMain.gpuiManager.GetObjectRenderer(desc.modelIndex);
                if (ro == null || ro.lodBatches == null || ro.lodBatches.Length == 0
                    || ro.lodBatches[0] == null)
                {
                    PingPlugin.Log.LogInfo("PING render batch: not available yet.");
                    return;
                }

                // Icon des PING-Items und des PING-Rezepts gegenpruefen.
                {
                    PingPlugin.LogIcon("item", PingPlugin.PingItem, PingPlugin.PingItem.IconPath);
                    if (PingPlugin.PingRecipe != null)
                        PingPlugin.LogIcon("recipe", PingPlugin.PingRecipe, PingPlugin.PingRecipe.IconPath);
                }

                // Merkmale des LOD0-Meshes ausgeben.
                if (desc.lodMeshes != null && desc.lodMeshes.Length > 0 && desc.lodMeshes[0] != null)
                {
                    Mesh slotMesh = desc.lodMeshes[0];
                    PingPlugin.Log.LogInfo(string.Format(
                        "PING lod mesh: vertices={0}, bounds center={1}, size={2}, cullingHeight={3}.",
                        slotMesh.vertexCount, slotMesh.bounds.center, slotMesh.bounds.size,
                        desc.cullingHeight));
                }

                BatchRenderer b = ro.lodBatches[0];
                int subMeshes = b.mesh != null ? b.mesh.subMeshCount : -1;
                int mats = b.materials != null ? b.materials.Length : -1;
                PingPlugin.Log.LogInfo(
                    string.Format("PING render batch: lodBatches={0}, subMeshes={1}, materials={2}, ",
                        ro.lodBatches.Length, subMeshes, mats) +
                    string.Format("castShadow={0}, recvShadow={1}, lodMeshSubMeshes={2}.",
                        desc.castShadow, desc.recvShadow,
                        (desc.lodMeshes != null && desc.lodMeshes.Length > 0 && desc.lodMeshes[0] != null)
                            ? desc.lodMeshes[0].subMeshCount : -1));
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("LogRenderBatch failed", ex);
            }
        }

        // baut alle Portale des Planeten ab und gibt sie ins Inventar zurueck
        private static void DecommissionPortals(PlanetFactory factory)
        {
            Player player = GameMain.mainPlayer;
            if (player == null)
                return;
            List<int> portals = new List<int>();
            EntityData[] pool = factory.entityPool;
            for (int i = 1; i < factory.entityCursor; i++)
                if (pool[i].id == i && pool[i].protoId == PingProtoId)
                    portals.Add(i);
            foreach (int i in portals)
            {
                try
                {
                    int itemId = PingProtoId;
                    factory.DismantleFinally(player, i, ref itemId);
                    // One portal item is added explicitly after DismantleFinally for each
                    // dismantled entity.
                    player.TryAddItemToPackage(PingProtoId, 1, 0, true, 0, false);
                    PingPlugin.Log.LogInfo(string.Format(
                        "PING: portal dismantled (planet {0}, entity {1}) and returned to the inventory.",
                        factory.planetId, i));
                }
                catch (Exception ex)
                {
                    PingPlugin.SafeError("decommissioning a portal failed", ex);
                }
            }
        }

        // ---------------------------------------------------------------
        // Speicher konfigurieren (funktionstragend)
        // ---------------------------------------------------------------
        private static void ConfigureAccumulator(PowerSystem power, int accId)
        {
            if (power == null || power.accPool == null)
                return;
            if (accId <= 0 || accId >= power.accPool.Length)
                return;
            if (power.accPool[accId].id != accId)
                return;

            long cap = PingPlugin.MaxEnergyJoules;
            power.accPool[accId].maxEnergy = cap;
            power.accPool[accId].inputEnergyPerTick = PingPlugin.ChargeJoulesPerTick;
            // Output is set to zero, so the stored energy is consumed only through the direct
            // debit in TryStartTeleport.
            power.accPool[accId].outputEnergyPerTick = 0L;
            // Stored energy is clamped when the cap shrinks below the current charge.
            if (power.accPool[accId].curEnergy > cap)
                power.accPool[accId].curEnergy = cap;
        }

        private static bool TryGetAccumulator(PortalData portal, out PowerSystem power, out int accId)
        {
            power = null;
            accId = 0;
            PlanetData planet = GameMain.data?.galaxy?.PlanetById(portal.planetId);
            PlanetFactory factory = planet?.factory;
            if (factory == null || factory.entityPool == null)
                return false;
            if (portal.entityId <= 0 || portal.entityId >= factory.entityPool.Length)
                return false;
            if (factory.entityPool[portal.entityId].id != portal.entityId)
                return false;

            power = factory.powerSystem;
            accId = factory.entityPool[portal.entityId].powerAccId;
            // All bounds and id checks must hold before a caller may index accPool with accId.
            return power != null && power.accPool != null
                && accId > 0 && accId < power.accPool.Length
                && power.accPool[accId].id == accId;
        }

        // ---------------------------------------------------------------
        // Reise auslösen - gibt null bei Erfolg, sonst Fehlertext
        // ---------------------------------------------------------------
        public static string TryStartTeleport(PortalData origin, PlanetData target)
        {
            Player player = GameMain.mainPlayer;
            if (player == null)
                return "PING: no player.";
            if (player.warping || player.fastTravelling)
                return "PING: not available while travelling.";

            PlanetData planet = GameMain.data?.galaxy?.PlanetById(origin.planetId);
            if (planet == null)
                return "PING: portal is not ready.";
            if (target.id == planet.id)
                return "PING: this is the planet you are on.";

            double distLy = DistanceLy(planet, target);
            double maxLy = PingPlugin.MaxTravelDistanceLightYears;
            if (distLy > maxLy)
                return string.Format("PING: destination is {0:F1} LY away (maximum {1:F0} LY).", distLy, maxLy);

            PortalData partner = FindPartner(target.id);
            if (PingPlugin.RequirePaired && partner == null)
                return "PING: the destination planet has no PING portal.";

            // The cooldown is per origin portal; other portals on the same planet are unaffected.
            if (GameMain.gameTick < origin.cooldownUntilTick)
                return "PING: portal is cooling down.";

            PowerSystem power;
            int accId;
            if (!TryGetAccumulator(origin, out power, out accId))
                return "PING: portal is not ready.";

            long cost = CostJoules(distLy);
            long stored = power.accPool[accId].curEnergy;
            if (stored < cost)
                return string.Format("PING: not enough energy ({0} / {1} MJ).", stored / 1000000L, cost / 1000000L);

            // erst abbuchen, dann Reise
            power.accPool[accId].curEnergy -= cost;
            origin.cooldownUntilTick = GameMain.gameTick + PingPlugin.CooldownTicks;
            pendingPlanetId = target.id;
            // A partner without a known position still allows travel, but OnArrived then leaves
            // the player where fast travel put them.
            pendingHasPos = (partner != null && partner.posKnown);
            pendingPos = (partner != null) ? partner.localPos : Vector3.zero;

            try
            {
                player.controller.actionSail.StartFastTravelToPlanet(target);
            }
            catch (Exception ex)
            {
                // Rollback of the debit and cooldown above; pendingPlanetId is cleared so
                // OnArrived ignores an arrival that was never started.
                power.accPool[accId].curEnergy += cost;
                origin.cooldownUntilTick = 0L;
                pendingPlanetId = 0;
                PingPlugin.SafeError("PING teleport failed", ex);
                return "PING: teleport failed, see log.";
            }

            PingPlugin.Log.LogInfo(string.Format(
                "PING teleport to {0}: distance={1:F2} LY, cost={2:F0} MJ, left={3:F0} MJ",
                target.name, distLy, cost / 1e6, power.accPool[accId].curEnergy / 1e6));
            return null;
        }

        // nach der Ankunft am Zielplanet: Spieler neben das Partner-Portal setzen
        public static void OnArrived(PlanetData planet)
        {
            if (planet == null || pendingPlanetId != planet.id)
                return;

            pendingPlanetId = 0;
            if (!pendingHasPos)
                return;

            Player player = GameMain.mainPlayer;
            if (player == null)
                return;

            // pendingPos is a planet-local position, so its normalized value is the surface normal
            // at the partner portal.
            Vector3 n = pendingPos.normalized;
            Vector3 side = Vector3.Cross(n, Vector3.up);
            // Near a pole the normal is almost parallel to up and the cross product nearly
            // vanishes, so a second axis is used to get a usable sideways direction.
            if (side.sqrMagnitude < 0.01f)
                side = Vector3.Cross(n, Vector3.right);

            // The player is placed 1.5 units above the portal along the normal and 3 units to the
            // side, so they do not land inside the building.
            Vector3 offset = pendingPos + n * 1.5f + side.normalized * 3f;
            Quaternion rot = Maths.SphericalRotation(offset, 0f);

            player.transform.localPosition = offset;
            player.transform.localRotation = rot;
            // The universe position and rotation are derived from the same local offset with the
            // planet's current rotation, so the local and universe transforms agree.
            player.uPosition = planet.uPosition + (VectorLF3)(planet.runtimeRotation * offset);
            player.uRotation = planet.runtimeRotation * rot;
            player.uVelocity = VectorLF3.zero;
        }

        // ---------------------------------------------------------------
        // Rezept rückwirkend unlocken, falls die Forschung im aktuellen
        // Spielstand schon freigeschaltet war. Einmalig pro Sitzung.
        // ---------------------------------------------------------------
        private static void EnsureRecipeUnlocked()
        {
            if (recipeChecked || PingPlugin.PingRecipe == null || GameMain.history == null)
                return;
            // The flag is set before the check, so the check runs once per session even if the
            // tech is not yet researched; Reset re-arms it.
            recipeChecked = true;

            GameHistoryData history = GameMain.history;
            int recipeId = PingPlugin.PingRecipe.ID;
            // 1512 is the tech id checked for the retroactive recipe unlock.
            if (history.TechUnlocked(1512) && !history.RecipeUnlocked(recipeId))
            {
                history.UnlockRecipe(recipeId);
                PingPlugin.Log.LogInfo("PING: recipe unlocked retroactively (tech already researched in this save).");
            }
        }

        public static void FactoryTickPostfix(FactorySystem __instance, long time, bool isActive)
        {
            // Every exception is caught and logged so a failure here never propagates into the
            // game's factory tick.
            try
            {
                PlanetFactory factory = __instance != null ? __instance.factory : null;
                if (factory == null)
                    return;
                if (factory.entityPool == null)
                    return;
                if (factory.planetId <= 0)
                    return;
                if (GameMain.data == null)
                    return;

                EnsureRecipeUnlocked();

                int planetId = factory.planetId;
                long last;
                // Resync when the planet has no entry yet, when time runs backwards (for example
                // after loading a save), or once SyncIntervalTicks ticks have passed. At 60 ticks
                // this is about once per second per planet.
                if (!LastSyncTick.TryGetValue(planetId, out last) || time < last || time - last >= SyncIntervalTicks)
                {
                    SyncPortals(factory);
                    LastSyncTick[planetId] = time;
                }
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("FactoryTickPostfix failed", ex);
            }
        }
    }
}
