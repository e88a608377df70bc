using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace PingMod.Tests
{
    // The plug-in starts once per test run, as BepInEx starts it: its config file in place, the game's protos
    // read, then the game finishes loading. Harmony's patches stay for the whole process.
    public class PluginFixture
    {
        public static PingPlugin Plugin;

        public PluginFixture()
        {
            if (Plugin != null) return;
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, PingPlugin.GUID + ".cfg"),
                "[Balancing]\nMaxTravelDistanceLY = 60\n\n[UI]\n# below its range\nWindowOpacity = 0.1\n");
            File.Delete(BundlePath);
            LDB.items.Select(2206);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<PingPlugin>();
            GameLoader.Load();
        }

        public static string BundlePath => Path.Combine(Path.GetDirectoryName(typeof(PingPlugin).Assembly.Location), "pingmod");

        // A new game in a galaxy of five stars (star n lies n^3 ly out, three planets each, the third a gas
        // giant), the player on Alpha I (planet 101), no portal registered.
        public static GalaxyData NewGame()
        {
            GalaxyData galaxy = UniverseGen.CreateGalaxy(5);
            GameMain.NewGame(galaxy, galaxy.PlanetById(101));
            Plugin.IntoOtherSave();
            return galaxy;
        }

        public static void Tick(int ticks)
        {
            for (int i = 0; i < ticks; i++) GameMain.FixedUpdate();
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<PluginFixture>
    {
    }
}
