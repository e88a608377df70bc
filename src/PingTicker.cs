/*
 * Keeps a static registry of portal entities across all planets and uses it for paid, cooled-down
 * fast travel between planets. FactoryTickPostfix, installed through Harmony on every factory's
 * GameTick, calls SyncPortals at most once per 60 factory ticks per planet. SyncPortals scans the
 * entity pool, registers new portals, reapplies their accumulator settings and drops demolished
 * ones. UI code finds a portal with FindNearestPortalInRange or FindPortalForEntity, then calls
 * TryStartTeleport. TryStartTeleport checks range, destination, cooldown and stored energy,
 * deducts the cost and stores the landing spot in the pending fields. OnArrived reads those fields
 * once the target planet loads; Reset clears all shared state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PingMod
{
    public static partial class PingTicker
    {
        /// <summary>
        /// Divisor that turns universe-space distance into light years in DistanceLy.
        /// </summary>
        private const double UnitsPerLightYear = 2.4e6;
        /// <summary>
        /// Floor for a jump's price: no trip is charged less than 192,000,000 J, however short.
        /// </summary>
        private const double MinimumCostJoules = 192000000.0;
        /// <summary>
        /// Minimum factory-tick gap between two SyncPortals runs on one planet.
        /// </summary>
        private const long SyncIntervalTicks = 60;

        /// <summary>
        /// Registry of known portals keyed by Key(planetId, entityId); entries on many planets
        /// share one dictionary.
        /// </summary>
        public static readonly Dictionary<long, PortalData> AllPortals = new Dictionary<long, PortalData>();

        // planetId -> factory tick of the last SyncPortals run
        private static readonly Dictionary<int, long> LastSyncTick = new Dictionary<int, long>();
        /// <summary>
        /// Planets whose portals were already dismantled under the RemoveAllPortals setting, so
        /// each planet is decommissioned only once until Reset.
        /// </summary>
        private static readonly HashSet<int> decommissioned = new HashSet<int>();
        /// <summary>
        /// Target planet of the jump in progress; 0 means no arrival is expected, and OnArrived
        /// clears it once consumed.
        /// </summary>
        private static int pendingPlanetId;
        /// <summary>
        /// Whether pendingPos holds a usable spot on the target planet; when false, arrival leaves
        /// the player where fast travel put them.
        /// </summary>
        private static bool pendingHasPos;
        private static Vector3 pendingPos;
        /// <summary>
        /// Set after the first EnsureRecipeUnlocked check so the history lookup happens once per
        /// session.
        /// </summary>
        private static bool recipeChecked;

        /// <summary>
        /// Packs the planet into the high 32 bits and the entity into the low 32; the uint cast
        /// keeps a negative entityId from sign-extending over the planet bits. Example: planet 3,
        /// entity 5 gives 3 * 4294967296 + 5 = 12884901893.
        /// </summary>
        public static long Key(int planetId, int entityId)
        {
            return ((long)planetId << 32) | (uint)entityId;
        }

        /// <summary>
        /// Clears registry, sync timers, decommission marks and the pending jump target so the next
        /// save starts empty; portals come back on the next SyncPortals of each planet.
        /// </summary>
        public static void Reset()
        {
            AllPortals.Clear();
            LastSyncTick.Clear();
            decommissioned.Clear();
            batchLogged = false;
            pendingPlanetId = 0;
            recipeChecked = false;
        }

        /// <summary>
        /// Targets the GameTick overload taking (long, bool), matching the time and isActive
        /// parameters that FactoryTickPostfix receives.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            // A single Postfix on GameTick: it looks at the factory AFTER the
            // original method, so it sees portals placed in the same tick.
            PatchHelper.TryPatch(
                harmony,
                typeof(FactorySystem),
                "GameTick",
                new[] { typeof(long), typeof(bool) },
                null,
                PatchHelper.Method(typeof(PingTicker), nameof(FactoryTickPostfix)));
        }

        /// <summary>
        /// Straight-line distance between the planets' universe positions, so it changes as planets
        /// move.
        /// </summary>
        public static double DistanceLy(PlanetData a, PlanetData b)
        {
            return (a.uPosition - b.uPosition).magnitude / UnitsPerLightYear;
        }

        public static long CostJoules(double distLy)
        {
            // Rounds up to whole joules. Example: at a rate of 100 MJ per LY, 1.5 LY costs 150 MJ,
            // which is under the floor, so 192,000,000 J is charged.
            return (long)Math.Ceiling(Math.Max(MinimumCostJoules,
                distLy * PingPlugin.EnergyPerLightYearJoules));
        }

        public static PortalData GetPortal(int planetId, int entityId)
        {
            PortalData portal;
            // Returns null rather than throwing when the portal is not registered.
            return AllPortals.TryGetValue(Key(planetId, entityId), out portal) ? portal : null;
        }

        /// <summary>
        /// Distinct planet ids that currently hold at least one registered portal; stale entries
        /// count until a sync removes them.
        /// </summary>
        public static HashSet<int> PlanetsWithPortals()
        {
            var result = new HashSet<int>();
            foreach (var portal in AllPortals.Values)
            {
                result.Add(portal.planetId);
            }
            return result;
        }

        // Turns an entity opened in the UI back into its PING portal.
        // Validated against the live game data on every call: hidden UI windows
        // can keep pointing at a portal that was demolished in the meantime.
        public static PortalData FindPortalForEntity(int entityId)
        {
            PlanetFactory factory = GameMain.mainPlayer?.factory;
            if (factory == null || factory.entityPool == null)
            {
                return null;
            }

            // Index 0 and anything past the pool are rejected before indexing, so a stale id
            // cannot throw.
            if (entityId <= 0 || entityId >= factory.entityPool.Length)
            {
                return null;
            }

            EntityData entity = factory.entityPool[entityId];
            if (entity.id != entityId || entity.protoId != PingPlugin.PING_ITEM_ID)
            {
                return null;
            }

            // A freshly built portal may not be registered yet because syncs are throttled, so one
            // immediate sync is tried before giving up.
            var portal = GetPortal(factory.planetId, entityId);
            if (portal == null)
            {
                SyncPortals(factory);
                portal = GetPortal(factory.planetId, entityId);
            }

            return portal;
        }

        /// <summary>
        /// Reads the portal accumulator's current charge; on false, stored stays 0.
        /// </summary>
        public static bool TryGetStored(PortalData portal, out long stored)
        {
            stored = 0;
            PowerSystem power;
            int accId;
            if (!TryGetAccumulator(portal, out power, out accId))
            {
                return false;
            }

            stored = power.accPool[accId].curEnergy;
            return true;
        }

        public static double CooldownSecondsLeft(PortalData portal)
        {
            // Ticks remaining until cooldownUntilTick; negative once the cooldown has passed.
            long left = portal.cooldownUntilTick - GameMain.gameTick;
            if (left <= 0)
            {
                return 0;
            }

            // Treats 60 ticks as one second: 90 ticks left gives 1.5.
            return left / 60.0;
        }

        // A portal still existing in the game is checked through its entityPool:
        // `id` has to point back at its own slot with the portal's protoId.
        // Returns false for a demolished portal; on true, `live` means the
        // spot can be refreshed from `pos`.
        private static bool IsPortalAlive(PortalData portal, out Vector3 pos, out bool live)
        {
            // Defaults keep the cached position and mark it not refreshed, for the case where the
            // planet is not loaded.
            pos = portal.localPos;
            live = false;
            // Any missing link in the chain yields null, which counts as unloaded rather than
            // demolished.
            PlanetFactory factory = GameMain.data?.galaxy?.PlanetById(portal.planetId)?.factory;
            if (factory == null || factory.entityPool == null)
            {
                return true; // planet data is not loaded; try again later
            }

            int entityId = portal.entityId;
            if (entityId <= 0 || entityId >= factory.entityPool.Length)
            {
                return false;
            }

            EntityData entity = factory.entityPool[entityId];
            if (entity.id != entityId || entity.protoId != PingPlugin.PING_ITEM_ID)
            {
                return false;
            }

            pos = entity.pos;
            live = true;
            return true;
        }

        // Pick the "position" to land at on the target planet. Dead entries are
        // purged from AllPortals - a planet where only ghosts remain is treated as
        // having no PING.
        private static PortalData FindPartner(int planetId)
        {
            // dead collects keys to delete afterwards, since AllPortals cannot be modified while
            // it is being enumerated.
            PortalData partner = null;
            List<long> dead = null;
            foreach (var entry in AllPortals)
            {
                PortalData candidate = entry.Value;
                if (candidate.planetId != planetId)
                {
                    continue;
                }

                Vector3 pos;
                bool live;
                // Only a proven demolition removes the entry; a portal on an unloaded planet stays
                // as a candidate with its last known position.
                if (!IsPortalAlive(candidate, out pos, out live))
                {
                    if (dead == null)
                    {
                        dead = new List<long>();
                    }
                    dead.Add(entry.Key);
                    continue;
                }

                if (live)
                {
                    candidate.localPos = pos;
                    candidate.posKnown = true;
                }

                // Preference order: a portal with a known position beats one without, and among
                // equals the lowest entityId wins, so the choice is stable between calls.
                if (partner == null
                    || (candidate.posKnown && !partner.posKnown)
                    || (candidate.posKnown == partner.posKnown
                        && candidate.entityId < partner.entityId))
                {
                    partner = candidate;
                }
            }

            if (dead != null)
            {
                foreach (long key in dead)
                {
                    AllPortals.Remove(key);
                }

                // Logged once per call with the count, not once per removed portal.
                PingPlugin.Log.LogInfo(string.Format(
                    "PING: {0} demolished portal(s) removed from the list (planet {1}).",
                    dead.Count, planetId));
            }

            return partner;
        }

        // Only portals on the planet the player is on are considered; the
        // closest one within PingPlugin.GateRange is returned.
        public static PortalData FindNearestPortalInRange()
        {
            Player player = GameMain.mainPlayer;
            PlanetData localPlanet = GameMain.localPlanet;
            if (player == null || localPlanet == null || localPlanet.factory == null)
            {
                return null;
            }

            EntityData[] pool = localPlanet.factory.entityPool;
            if (pool == null)
            {
                return null;
            }

            PortalData closest = null;
            // The search radius shrinks to each hit, so a later portal must be at least as close
            // to replace it. Example: with GateRange 10, portals at 8 then 5 give 8, then 5.
            float radius = PingPlugin.GateRange;
            foreach (PortalData portal in AllPortals.Values)
            {
                if (portal.planetId != localPlanet.id)
                {
                    continue;
                }

                int entityId = portal.entityId;
                // Skips freed or reused slots; a portal whose entity is gone is ignored here but
                // not removed from the registry.
                if (entityId <= 0 || entityId >= pool.Length || pool[entityId].id != entityId)
                {
                    continue;
                }

                float distance = Vector3.Distance(player.position, pool[entityId].pos);
                // Uses <=, so on equal distance the portal enumerated later wins.
                if (distance <= radius)
                {
                    radius = distance;
                    closest = portal;
                }
            }

            return closest;
        }

        // Updates and cleans up the registry for one planet's factory.
        internal static void SyncPortals(PlanetFactory factory)
        {
            EntityData[] pool = factory.entityPool;
            PowerSystem power = factory.powerSystem;
            int planetId = factory.planetId;
            // Keys seen in this scan; any registered key for this planet not in here is treated as
            // demolished.
            var alive = new HashSet<long>();

            // Decommissioning runs before the scan, so dismantled portals are not registered again
            // and their old entries get pruned below in the same call.
            if (PingPlugin.RemoveAllPortals != null && PingPlugin.RemoveAllPortals.Value
                && decommissioned.Add(planetId))
            {
                DecommissionPortals(factory);
            }

            // entityCursor bounds the used part of the pool; a slot whose id differs from its
            // index is free.
            for (int entityId = 1; entityId < factory.entityCursor; entityId++)
            {
                if (pool[entityId].id != entityId || pool[entityId].protoId != PingPlugin.PING_ITEM_ID)
                {
                    continue;
                }

                long key = Key(planetId, entityId);
                alive.Add(key);

                PortalData portal;
                // New portals start with default cooldown and are logged once, on first
                // registration.
                if (!AllPortals.TryGetValue(key, out portal))
                {
                    portal = new PortalData { planetId = planetId, entityId = entityId };
                    AllPortals[key] = portal;
                    PingPlugin.Log.LogInfo(string.Format(
                        "PING portal registered: planet {0}, entityId {1}.", planetId, entityId));
                    LogRenderBatch();
                }

                // Position is refreshed on every sync so the arrival spot follows the entity.
                portal.localPos = pool[entityId].pos;
                portal.posKnown = true;
                // Reapplied on each sync, so changed capacity or charge settings reach existing
                // portals within one sync interval.
                ConfigureAccumulator(power, pool[entityId].powerAccId);
            }

            // Forget portals of this planet that are gone from the game (demolished).
            var removed = new List<long>();
            // Collects first and removes in a second loop because the dictionary cannot change
            // during enumeration.
            foreach (var entry in AllPortals)
            {
                if (entry.Value.planetId == planetId && !alive.Contains(entry.Key))
                {
                    removed.Add(entry.Key);
                }
            }

            foreach (long key in removed)
            {
                AllPortals.Remove(key);
            }
        }

        // Take all the portals of a planet down safely, and give each one back
        // as a portal item - what is done with them next is the player's call.
        private static void DecommissionPortals(PlanetFactory factory)
        {
            // Without a player there is nobody to receive the items, so nothing is dismantled,
            // though the planet stays marked as decommissioned.
            Player player = GameMain.mainPlayer;
            if (player == null)
            {
                return;
            }

            // Ids are gathered first so dismantling, which changes the entity pool, does not
            // disturb the scan.
            var portalIds = new List<int>();
            EntityData[] pool = factory.entityPool;
            for (int entityId = 1; entityId < factory.entityCursor; entityId++)
            {
                if (pool[entityId].id == entityId && pool[entityId].protoId == PingPlugin.PING_ITEM_ID)
                {
                    portalIds.Add(entityId);
                }
            }

            foreach (int entityId in portalIds)
            {
                // Each portal gets its own try, so one failure does not stop the others from being
                // dismantled.
                try
                {
                    int protoId = PingPlugin.PING_ITEM_ID;
                    factory.DismantleFinally(player, entityId, ref protoId);
                    // One portal item is added per dismantled entity.
                    player.TryAddItemToPackage(PingPlugin.PING_ITEM_ID, 1, 0, true);
                    PingPlugin.Log.LogInfo(string.Format(
                        "PING: portal dismantled (planet {0}, entity {1}) and returned to the inventory.",
                        factory.planetId, entityId));
                }
                catch (Exception ex)
                {
                    PingPlugin.SafeError("decommissioning a portal failed", ex);
                }
            }
        }

        // Gives a portal's power accumulator the PING capacity and charge rate.
        private static void ConfigureAccumulator(PowerSystem power, int accId)
        {
            // Bounds and id checks reject an accumulator slot that is out of range or freed.
            if (power == null || power.accPool == null || accId <= 0 || accId >= power.accPool.Length)
            {
                return;
            }

            if (power.accPool[accId].id != accId)
            {
                return;
            }

            long maxEnergy = PingPlugin.MaxEnergyJoules;
            power.accPool[accId].maxEnergy = maxEnergy;
            power.accPool[accId].inputEnergyPerTick = PingPlugin.ChargeJoulesPerTick;
            // Output is set to 0, so the stored charge is not drawn off as output.
            power.accPool[accId].outputEnergyPerTick = 0;

            // Lowering the capacity also trims any charge above it. Example: 500 MJ stored with a
            // 300 MJ maximum becomes 300 MJ.
            if (power.accPool[accId].curEnergy > maxEnergy)
            {
                power.accPool[accId].curEnergy = maxEnergy;
            }
        }

        /// <summary>
        /// Resolves a portal to its planet's power system and accumulator index; false if the
        /// planet is unloaded, the entity slot is gone, or the accumulator slot is invalid.
        /// </summary>
        private static bool TryGetAccumulator(PortalData portal, out PowerSystem power, out int accId)
        {
            power = null;
            accId = 0;

            PlanetFactory factory = GameMain.data?.galaxy?.PlanetById(portal.planetId)?.factory;
            if (factory == null || factory.entityPool == null)
            {
                return false;
            }

            if (portal.entityId <= 0 || portal.entityId >= factory.entityPool.Length)
            {
                return false;
            }

            EntityData entity = factory.entityPool[portal.entityId];
            if (entity.id != portal.entityId)
            {
                return false;
            }

            power = factory.powerSystem;
            accId = entity.powerAccId;
            // power and accId are set even when false is returned, so callers must check the
            // result before using them.
            return power != null && power.accPool != null
                && accId > 0 && accId < power.accPool.Length
                && power.accPool[accId].id == accId;
        }

        // origin: the portal being used (planet the player is on).
        // target: the planet picked from the star map.
        // Returns an error text, or null on success.
        public static string TryStartTeleport(PortalData origin, PlanetData target)
        {
            Player player = GameMain.mainPlayer;
            if (player == null)
            {
                return "PING: no player.";
            }

            // Checked first so a jump cannot start during warp or another fast travel.
            if (player.warping || player.fastTravelling)
            {
                return "PING: not available while travelling.";
            }

            PlanetData from = GameMain.data?.galaxy?.PlanetById(origin.planetId);
            if (from == null)
            {
                return "PING: portal is not ready.";
            }

            if (target.id == from.id)
            {
                return "PING: this is the planet you are on.";
            }

            // Range is checked before the destination search, so an out-of-range target never
            // purges dead entries there.
            double dist = DistanceLy(from, target);
            double max = PingPlugin.MaxTravelDistanceLightYears;
            if (dist > max)
            {
                return string.Format("PING: destination is {0:F1} LY away (maximum {1:F0} LY).", dist, max);
            }

            // Also purges demolished portals on the target planet as a side effect.
            PortalData dest = FindPartner(target.id);
            if (dest == null)
            {
                return "PING: the destination planet has no PING portal.";
            }

            // Cooldown is checked before energy, so a cooling portal reports cooldown even when it
            // also lacks energy.
            if (GameMain.gameTick < origin.cooldownUntilTick)
            {
                return "PING: portal is cooling down.";
            }

            PowerSystem power;
            int accId;
            if (!TryGetAccumulator(origin, out power, out accId))
            {
                return "PING: portal is not ready.";
            }

            long cost = CostJoules(dist);
            long stored = power.accPool[accId].curEnergy;
            if (stored < cost)
            {
                // Integer division to MJ: 150,000,000 stored against 192,000,000 needed prints
                // "150 / 192 MJ".
                return string.Format("PING: not enough energy ({0} / {1} MJ).", stored / 1000000, cost / 1000000);
            }

            // Energy, cooldown and pending target are committed before travel starts, so OnArrived
            // can match the arrival planet.
            power.accPool[accId].curEnergy -= cost;
            origin.cooldownUntilTick = GameMain.gameTick + PingPlugin.CooldownTicks;
            pendingPlanetId = target.id;
            pendingHasPos = dest.posKnown;
            pendingPos = dest.localPos;

            try
            {
                player.controller.actionSail.StartFastTravelToPlanet(target);
            }
            catch (Exception ex)
            {
                // Undoes the deduction and cooldown and clears the pending target when fast travel
                // cannot start.
                power.accPool[accId].curEnergy += cost;
                origin.cooldownUntilTick = 0L;
                pendingPlanetId = 0;
                PingPlugin.SafeError("PING teleport failed", ex);
                return "PING: teleport failed, see log.";
            }

            // Reports the remaining charge read after the deduction.
            PingPlugin.Log.LogInfo(string.Format(
                "PING teleport to {0}: distance={1:F2} LY, cost={2:F0} MJ, left={3:F0} MJ",
                target.name, dist, cost / 1e6, power.accPool[accId].curEnergy / 1e6));
            return null;
        }

        // Places the player beside the destination portal once the arrival planet is loaded.
        public static void OnArrived(PlanetData planet)
        {
            // Only the planet of the pending jump triggers placement; any other arrival leaves the
            // player untouched.
            if (planet == null || pendingPlanetId != planet.id)
            {
                return;
            }

            // Cleared before the position check so a jump is consumed once even when no landing
            // spot is known.
            pendingPlanetId = 0;
            if (!pendingHasPos)
            {
                return;
            }

            Player player = GameMain.mainPlayer;
            if (player == null)
            {
                return;
            }

            // Just outside the portal, upright along the planet's local "up",
            // with a small sideways nudge so the player is not spawned inside the frame.
            Vector3 normal = pendingPos.normalized;
            // Crossing the surface normal with world up gives a sideways direction along the
            // surface.
            Vector3 tangent = Vector3.Cross(normal, Vector3.up);
            // Near the poles the normal is almost parallel to up and the cross product nearly
            // vanishes (sine of the angle under 0.1), so right is used instead.
            if (tangent.sqrMagnitude < 0.01f)
            {
                tangent = Vector3.Cross(normal, Vector3.right);
            }

            // 1.5 units out from the portal along the normal and 3 units sideways.
            Vector3 landLocal = pendingPos + normal * 1.5f + tangent.normalized * 3f;
            Quaternion localRotation = Maths.SphericalRotation(landLocal, 0f);

            player.transform.localPosition = landLocal;
            player.transform.localRotation = localRotation;
            // World position is rebuilt from the planet's position and its runtime rotation so
            // local and universe coordinates agree.
            player.uPosition = planet.uPosition + planet.runtimeRotation * landLocal;
            player.uRotation = planet.runtimeRotation * localRotation;
            // Zeroed velocity keeps leftover travel speed from moving the player after placement.
            player.uVelocity = VectorLF3.zero;
        }

        // An existing save may already have tech 1512 researched without the
        // PING recipe; in that case the recipe is unlocked here once.
        private static void EnsureRecipeUnlocked()
        {
            // If the recipe or history is not available yet, the flag is not set and the check is
            // retried on a later tick.
            if (recipeChecked || PingPlugin.PingRecipe == null || GameMain.history == null)
            {
                return;
            }

            // Set before the check, so the lookup happens once whether or not an unlock was
            // needed.
            recipeChecked = true;
            GameHistoryData history = GameMain.history;
            int recipeId = PingPlugin.PingRecipe.ID;
            if (history.TechUnlocked(PingPlugin.UNLOCK_TECH_ID) && !history.RecipeUnlocked(recipeId))
            {
                history.UnlockRecipe(recipeId);
                PingPlugin.Log.LogInfo("PING: recipe unlocked retroactively (tech already researched in this save).");
            }
        }

        // FactorySystem.GameTick postfix: throttled registry sync for the
        // simulated planet. The original `time`/`isActive` come in; we never
        // alter them, so the game's own factory simulation is unaffected.
        public static void FactoryTickPostfix(FactorySystem __instance, long time, bool isActive)
        {
            try
            {
                // Skips factories without entities or with a non-positive planet id, and runs
                // nothing before game data exists.
                PlanetFactory factory = __instance != null ? __instance.factory : null;
                if (factory == null || factory.entityPool == null
                    || factory.planetId <= 0 || GameMain.data == null)
                {
                    return;
                }

                EnsureRecipeUnlocked();

                int planetId = factory.planetId;
                long lastSync;

                // "time < lastSync" guards against the factory tick counter being
                // reset: without it, LastSyncTick would stay ahead of time and the
                // registry would freeze.
                if (!LastSyncTick.TryGetValue(planetId, out lastSync) || time < lastSync
                    || time - lastSync >= SyncIntervalTicks)
                {
                    SyncPortals(factory);
                    LastSyncTick[planetId] = time;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so a failure here does not escape into the
                // game's tick.
                PingPlugin.SafeError("FactoryTickPostfix failed", ex);
            }
        }
    }
}
