// The host's part for the PING plug-in, and no more: what BepInEx does to start it and what the game does while a
// player builds two portals and jumps between them, through the stand-ins in stubs/.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using crecheng.DSPModSave;
using PingMod;
using UnityEngine;

namespace PingExample
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("== BepInEx: the plug-in's [BepInPlugin] class is added to a new GameObject");
            // Loads the plug-in from beside the executable and takes the first type carrying
            // [BepInPlugin] as the plug-in class; First throws if no type has the attribute.
            Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PingMod.dll"));
            Type pluginType = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            // The cast to IModCanSave throws unless the plug-in class implements DSPModSave's
            // interface, which the save and load steps below call through.
            var plugin = (IModCanSave)new GameObject("BepInEx_Manager").AddComponent(pluginType);

            Console.WriteLine("== Game: loading finished");
            // Fills every model's and item's prefab description and icon, then raises onLoaded,
            // which ProtoRegistry passes on as onLoadingFinished. This runs before a game exists,
            // as in the game.
            GameLoader.Load();

            Console.WriteLine("== Game: a new game, portals built on Alpha I beside the player and on Beta I");
            GalaxyData galaxy = UniverseGen.CreateGalaxy(5);
            PlanetData a = galaxy.PlanetById(101);
            PlanetData b = galaxy.PlanetById(201);
            GameMain.NewGame(galaxy, a);
            // IntoOtherSave is what DSPModSave calls when a game holds no data of this mod, so
            // here it follows NewGame directly.
            plugin.IntoOtherSave();
            Player player = GameMain.mainPlayer;
            // Portal A stands 3 units along x from the player. Portal B stands at Beta I's +z
            // surface point, one radius from its centre.
            int portalA = a.factory.BuildEntity(3500, player.position + new Vector3(3f, 0f, 0f));
            int portalB = b.factory.BuildEntity(3500, new Vector3(0f, 0f, b.radius));

            Console.WriteLine("== Game: 120 ticks");
            // At 60 ticks a second, 120 ticks are two game seconds.
            for (int i = 0; i < 120; i++) GameMain.FixedUpdate();
            // curEnergy is in joules, and the long division truncates to whole MJ, so
            // 1,800,000,000 J prints as 1800 and 999,999 J as 0.
            Console.WriteLine("portal on " + a.displayName + " holds " + Energy(a, portalA) / 1000000 + " MJ");

            Console.WriteLine("== Galactic Map: the player picks " + b.displayName + " and clicks fast travel");
            UIStarmap starmap = UIRoot.instance.uiGame.starmap;
            starmap.focusPlanet = b;
            // The printed flag is whatever UpdateCursorView left; the stub's check alone sets it
            // only with sandbox tools on and a planet focused.
            starmap.UpdateCursorView();
            Console.WriteLine("fast-travel button enabled: " + starmap.fastTravelButtonEnabled);
            starmap.OnFastTravelButtonClick();
            // The portal record is looked up by planet id and entity id. Ticks left over 60.0 give
            // seconds, so 600 ticks print as 10 s.
            PortalData origin = PingTicker.GetPortal(a.id, portalA);
            Console.WriteLine("portal on " + a.displayName + " holds " + Energy(a, portalA) / 1000000 + " MJ, cooldown "
                + (origin.cooldownUntilTick - GameMain.gameTick) / 60.0 + " s, fast travelling: " + player.fastTravelling);
            while (player.fastTravelling) GameMain.FixedUpdate();
            // Once the loop ends, the trip has finished. The line compares the player with portal
            // B: straight distance, and height as the difference of the two distances from the
            // planet centre.
            Vector3 portalPos = b.factory.entityPool[portalB].pos;
            Console.WriteLine("arrived on " + GameMain.localPlanet.displayName + " at " + player.position + ", "
                + Vector3.Distance(player.position, portalPos).ToString("F2") + " from its portal at " + portalPos
                + ", " + (player.position.magnitude - portalPos.magnitude).ToString("F2") + " higher");

            Console.WriteLine("== Save and load");
            // Export and Import run on the same file in one run, so Import reads exactly what
            // Export wrote. File.Create overwrites the file from an earlier run.
            string save = Path.Combine(Path.GetTempPath(), "ping-example.moddsv");
            using (var writer = new BinaryWriter(File.Create(save))) plugin.Export(writer);
            using (var reader = new BinaryReader(File.OpenRead(save))) plugin.Import(reader);
            foreach (PortalData portal in PingTicker.AllPortals.Values)
                Console.WriteLine("portal restored: planet " + portal.planetId + ", entity " + portal.entityId + " at " + portal.localPos);
        }

        private static long Energy(PlanetData planet, int entityId)
        {
            // The entity's powerAccId indexes the power system's accumulator pool, whose curEnergy
            // is the stored energy in joules.
            return planet.factory.powerSystem.accPool[planet.factory.entityPool[entityId].powerAccId].curEnergy;
        }
    }
}
