/*
 * Integration tests that run the plug-in inside a live game driven by PluginFixture. Each test
 * starts a fresh game with PluginFixture.NewGame and builds entities of item 3500 through planet
 * factories. It then advances time with PluginFixture.Tick and checks PingTicker's portal table,
 * the accumulator energy, the starmap's fast-travel button and the player's pose. Build, Stored,
 * Click and AssertNear wrap the game calls the tests repeat. Tests that change shared static state
 * (tech protos, the config flag, GameMain.mainPlayer, actionSail) put it back in finally blocks,
 * because every test in the Game collection uses the same game.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PingMod.Tests
{
    // The portals in the running game: registry (job 4), fast-travel button (5), jump (6), arrival (7), save
    // data (9) and uninstall (10), driven by game ticks, the Galactic Map's button and the ship's arrival.
    [Collection("Game")]
    public class WorldTests
    {
        /// <summary>
        /// Builds item 3500 on any planet's factory, not only the one the player is on, and returns
        /// the entity id. PingTicker keys portals by that id together with the planet id.
        /// </summary>
        private static int Build(int planetId, Vector3 pos)
        {
            return GameMain.galaxy.PlanetById(planetId).factory.BuildEntity(3500, pos);
        }

        /// <summary>
        /// Reads how much energy, in joules, the accumulator component behind an entity holds,
        /// found through its powerAccId. Every energy assert below goes through this.
        /// </summary>
        private static long Stored(int planetId, int entityId)
        {
            PlanetFactory factory = GameMain.galaxy.PlanetById(planetId).factory;
            return factory.powerSystem.accPool[factory.entityPool[entityId].powerAccId].curEnergy;
        }

        // The player picks the planet on the Galactic Map and clicks fast travel; arrive: the ship flies on.
        private static void Click(int planetId, bool arrive = false)
        {
            UIStarmap starmap = UIRoot.instance.uiGame.starmap;
            starmap.focusPlanet = GameMain.galaxy.PlanetById(planetId);
            // Refreshes the starmap for the newly focused planet, so the button state matches it
            // before the click.
            starmap.UpdateCursorView();
            starmap.OnFastTravelButtonClick();
            // With arrive false the loop never runs and the jump stays in flight. Otherwise it
            // ticks one at a time until fastTravelling clears, capped at 1000 ticks, so a jump
            // that never lands fails the later asserts instead of hanging.
            for (int i = 0; arrive && i < 1000 && GameMain.mainPlayer.fastTravelling; i++) PluginFixture.Tick(1);
        }

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            // The 1e-3 tolerance absorbs float rounding in positions and rotated vectors. The
            // message prints both vectors on failure.
            Assert.True(Vector3.Distance(expected, actual) < 1e-3f, "expected " + expected + ", got " + actual);
        }

        [Fact]
        public void TickRegistersPortalsAndSetsUpTheirAccumulators()
        {
            PluginFixture.NewGame();
            PlanetFactory factory = GameMain.localPlanet.factory;
            // The entity the test names accumulator is built beside the portal, so the asserts can
            // show the tick reconfigures the portal's accumulator and leaves this one's values
            // alone.
            int accumulator = factory.BuildEntity(2206, new Vector3(0f, 200f, 9f));
            int portal = Build(101, new Vector3(0f, 200f, 3f));
            // Every planet's factory ticks, not only the one the player is on.
            int far = Build(202, new Vector3(200f, 0f, 0f));
            PluginFixture.Tick(1);

            // One portal per planet, both registered after a single tick.
            Assert.Equal(2, PingTicker.AllPortals.Count);
            Assert.NotNull(PingTicker.GetPortal(202, far));
            PortalData data = PingTicker.GetPortal(101, portal);
            AssertNear(new Vector3(0f, 200f, 3f), data.localPos);
            Assert.True(data.posKnown);

            PowerAccumulatorComponent acc = factory.powerSystem.accPool[factory.entityPool[portal].powerAccId];
            // The capacity is 10,000 MJ, and an output of 0 per tick means the portal gives
            // nothing back to the grid.
            Assert.Equal(10000000000L, acc.maxEnergy);
            Assert.Equal(0L, acc.outputEnergyPerTick);
            // Set up before the same tick's power step, which charged it by 150 MW / 60.
            Assert.Equal(2500000L, acc.curEnergy);
            // The ordinary accumulator keeps its own capacity and output, unlike the portal's.
            PowerAccumulatorComponent game = factory.powerSystem.accPool[factory.entityPool[accumulator].powerAccId];
            Assert.Equal(1800000000L, game.maxEnergy);
            Assert.Equal(450000L, game.outputEnergyPerTick);
        }

        [Fact]
        public void DemolishedPortalIsDroppedAtTheNextSync()
        {
            PluginFixture.NewGame();
            int kept = Build(101, new Vector3(0f, 200f, 3f));
            int gone = Build(101, new Vector3(0f, 200f, -3f));
            PluginFixture.Tick(1);
            int protoId = 0;
            // The portal is demolished after the first tick registered it, so only the periodic
            // sync can drop its entry.
            GameMain.localPlanet.factory.DismantleFinally(GameMain.mainPlayer, gone, ref protoId);

            // A planet is synced at most every 60 ticks.
            PluginFixture.Tick(59);
            // That makes 1 + 59 ticks since the registering sync, and the entry is still there;
            // the next tick completes 60 and removes it.
            Assert.NotNull(PingTicker.GetPortal(101, gone));
            PluginFixture.Tick(1);
            Assert.Null(PingTicker.GetPortal(101, gone));
            Assert.NotNull(PingTicker.GetPortal(101, kept));
        }

        [Fact]
        public void RecipeUnlockedAtOnceWhereTech1512IsAlreadyResearched()
        {
            PluginFixture.NewGame();
            PluginFixture.Tick(1);
            // Without tech 1512 researched, a tick leaves recipe 3500 locked.
            Assert.False(GameMain.history.RecipeUnlocked(3500));

            // A save from before the plug-in: tech 1512 researched, the portal's recipe not unlocked.
            PluginFixture.NewGame();
            TechProto tech = LDB.techs.Select(1512);
            int[] unlocks = tech.UnlockRecipes;
            // UnlockRecipes is swapped for a single other recipe, so researching 1512 leaves
            // recipe 3500 locked. The finally puts the shared proto back for later tests.
            tech.UnlockRecipes = new[] { 76 };
            try
            {
                GameMain.history.UnlockTech(1512);
            }
            finally
            {
                tech.UnlockRecipes = unlocks;
            }
            Assert.False(GameMain.history.RecipeUnlocked(3500));
            // The first tick after loading sees the researched tech and unlocks the recipe itself.
            PluginFixture.Tick(1);
            Assert.True(GameMain.history.RecipeUnlocked(3500));
        }

        [Fact]
        public void FastTravelButtonEnabledWithinRangeOfAPortalOnly()
        {
            PluginFixture.NewGame();
            UIStarmap starmap = UIRoot.instance.uiGame.starmap;
            starmap.focusPlanet = GameMain.galaxy.PlanetById(201);
            // Only this planet's portals count: Alpha II's has the id of the accumulator at the player's feet.
            GameMain.localPlanet.factory.BuildEntity(2206, GameMain.mainPlayer.position);
            Build(101, new Vector3(0f, 200f, 5f));
            // This portal on Alpha II sits at (0,200,0), only 0.1 from where the player is moved
            // below. It must not count, because it is on another planet.
            Build(102, new Vector3(0f, 200f, 0f));
            PluginFixture.Tick(1);
            starmap.UpdateCursorView();
            Assert.True(starmap.fastTravelButtonEnabled);

            // The player is now 5.1 from the local portal at (0,200,5), out of range. So the range
            // is under 5.1, while the player's starting spot was within it.
            GameMain.mainPlayer.position = new Vector3(0f, 200f, -0.1f);
            starmap.UpdateCursorView();
            Assert.False(starmap.fastTravelButtonEnabled);
            // With the button disabled a click starts no jump at all, neither the plug-in's nor
            // the game's.
            starmap.OnFastTravelButtonClick();
            Assert.False(GameMain.mainPlayer.fastTravelling);
        }

        [Fact]
        public void ClickJumpsTakingEnergyAndSettingTheCooldown()
        {
            PluginFixture.NewGame();
            int portal = Build(101, new Vector3(0f, 200f, 3f));
            Build(301, new Vector3(200f, 0f, 0f));
            // 700 ticks x 2.5 MJ = 1750 MJ, which covers the 1536 MJ for 8 ly and leaves 214 MJ.
            PluginFixture.Tick(700);
            Click(301);

            Player player = GameMain.mainPlayer;
            Assert.True(player.fastTravelling);
            Assert.Same(GameMain.galaxy.PlanetById(301), player.controller.actionSail.fastTravelTarget);
            // Gamma I lies 8 ly out: 8 x 192 MJ taken from 700 ticks x 2.5 MJ.
            Assert.Equal(1750000000L - 1536000000L, Stored(101, portal));
            // The cooldown, 600 ticks from the jump's tick, is stored on the origin portal's
            // entry.
            Assert.Equal(GameMain.gameTick + 600, PingTicker.GetPortal(101, portal).cooldownUntilTick);
        }

        [Fact]
        public void SandboxKeepsTheGamesButtonAndJump()
        {
            PluginFixture.NewGame();
            int portal = Build(101, new Vector3(0f, 200f, 3f));
            Build(201, new Vector3(200f, 0f, 0f));
            PluginFixture.Tick(100);
            // With sandbox tools on, the button is enabled even at (0,-200,0), on the opposite
            // side of the planet from the portal at (0,200,3).
            GameMain.sandboxToolsEnabled = true;
            UIStarmap starmap = UIRoot.instance.uiGame.starmap;
            starmap.focusPlanet = GameMain.galaxy.PlanetById(201);
            GameMain.mainPlayer.position = new Vector3(0f, -200f, 0f);
            starmap.UpdateCursorView();
            Assert.True(starmap.fastTravelButtonEnabled);

            // Beside a charged portal the game's own jump still runs, free.
            GameMain.mainPlayer.position = new Vector3(0f, 200f, 0f);
            Click(201);
            Assert.True(GameMain.mainPlayer.fastTravelling);
            // 100 ticks x 2.5 MJ = 250 MJ, untouched, and no cooldown is set: the plug-in took no
            // part in this jump.
            Assert.Equal(250000000L, Stored(101, portal));
            Assert.Equal(0L, PingTicker.GetPortal(101, portal).cooldownUntilTick);
        }

        [Fact]
        public void TeleportRefusedWithTheReason()
        {
            PluginFixture.NewGame();
            Player player = GameMain.mainPlayer;
            int portal = Build(101, new Vector3(0f, 200f, 3f));
            Build(102, new Vector3(200f, 0f, 0f));
            int ghost = Build(201, new Vector3(200f, 0f, 0f));
            // 5 ticks x 2.5 MJ = 12.5 MJ stored, which the tip shows truncated as 12.
            PluginFixture.Tick(5);

            // Through the button: a tip, and no jump of the game's in its place. Alpha II is near: 192 MJ at least.
            UIRealtimeTip.lastTip = null;
            Click(102);
            Assert.Equal("PING: not enough energy (12 / 192 MJ).", UIRealtimeTip.lastTip);
            Assert.False(player.fastTravelling);
            // A refused jump takes no energy from the portal.
            Assert.Equal(12500000L, Stored(101, portal));

            PortalData origin = PingTicker.GetPortal(101, portal);
            PlanetData alphaII = GameMain.galaxy.PlanetById(102);
            Assert.Equal("PING: this is the planet you are on.", PingTicker.TryStartTeleport(origin, GameMain.localPlanet));
            // Planet 501 is 64 ly from the origin, past the 60 ly limit. The tip prints the
            // distance with one decimal.
            Assert.Equal("PING: destination is 64.0 LY away (maximum 60 LY).",
                PingTicker.TryStartTeleport(origin, GameMain.galaxy.PlanetById(501)));
            // A demolished destination portal counts as none, and its entry goes.
            int protoId = 0;
            GameMain.galaxy.PlanetById(201).factory.DismantleFinally(player, ghost, ref protoId);
            Assert.Equal("PING: the destination planet has no PING portal.",
                PingTicker.TryStartTeleport(origin, GameMain.galaxy.PlanetById(201)));
            Assert.Null(PingTicker.GetPortal(201, ghost));
            // A PortalData built by hand and never filled in by a tick is refused as not ready.
            Assert.Equal("PING: portal is not ready.",
                PingTicker.TryStartTeleport(new PortalData { planetId = 101, entityId = 15 }, alphaII));

            // One tick in the future already counts as cooling down. Resetting it to 0 lets the
            // next check reach its own reason.
            origin.cooldownUntilTick = GameMain.gameTick + 1;
            Assert.Equal("PING: portal is cooling down.", PingTicker.TryStartTeleport(origin, alphaII));
            origin.cooldownUntilTick = 0;
            // Each state is undone right after its check, so every later call fails for exactly
            // the reason it tests.
            player.warping = true;
            Assert.Equal("PING: not available while travelling.", PingTicker.TryStartTeleport(origin, alphaII));
            player.warping = false;
            GameMain.mainPlayer = null;
            try
            {
                Assert.Equal("PING: no player.", PingTicker.TryStartTeleport(origin, alphaII));
            }
            finally
            {
                GameMain.mainPlayer = player;
            }

            // A launch that throws gives the energy and the cooldown back.
            PluginFixture.Tick(80);
            PlayerMove_Sail sail = player.controller.actionSail;
            // With actionSail null the launch cannot go through. The asserts after it show the
            // store back at 212.5 MJ and the cooldown at 0.
            player.controller.actionSail = null;
            try
            {
                Assert.Equal("PING: teleport failed, see log.", PingTicker.TryStartTeleport(origin, alphaII));
            }
            finally
            {
                player.controller.actionSail = sail;
            }
            Assert.Equal(212500000L, Stored(101, portal));
            Assert.Equal(0L, origin.cooldownUntilTick);
        }

        [Fact]
        public void JumpArrivesBesideTheDestinationPortal()
        {
            PluginFixture.NewGame();
            PlanetData betaI = GameMain.galaxy.PlanetById(201);
            betaI.runtimeRotation = Quaternion.AngleAxis(90f, Vector3.up);
            Build(101, new Vector3(0f, 200f, 3f));
            Build(201, new Vector3(200f, 0f, 0f));
            PluginFixture.Tick(100);
            Player player = GameMain.mainPlayer;
            // The velocity is non-zero before the jump, and arrival must clear it.
            player.uVelocity = new VectorLF3(0, 0, 50);
            Click(201, true);

            Assert.False(player.fastTravelling);
            Assert.Same(betaI, GameMain.localPlanet);
            // 1.5 above the portal, 3 beside it, upright; the universe pose follows the planet's rotation.
            var land = new Vector3(201.5f, 0f, 3f);
            // The normal at (200,0,0) is (1,0,0), and 1.5 along it gives x 201.5. Normal x up =
            // (1,0,0) x (0,1,0) = (0,0,1), and 3 along it gives z 3.
            AssertNear(land, player.position);
            AssertNear(land.normalized, player.transform.localRotation * Vector3.up);
            VectorLF3 expected = betaI.uPosition + betaI.runtimeRotation * land;
            Assert.True((player.uPosition - expected).magnitude < 1e-3, player.uPosition.ToString());
            // Turning the universe rotation back by -90 degrees about up recovers the local up,
            // which must equal the surface normal.
            AssertNear(land.normalized, Quaternion.AngleAxis(-90f, Vector3.up) * player.uRotation * Vector3.up);
            Assert.Equal(0.0, player.uVelocity.magnitude);
        }

        [Fact]
        public void ArrivalElsewhereIsLeftAloneAndBesideAPolePortalStillLands()
        {
            // The ship turned to another planet after the jump started: the game's arrival stands.
            PluginFixture.NewGame();
            Build(101, new Vector3(0f, 200f, 3f));
            Build(201, new Vector3(200f, 0f, 0f));
            PluginFixture.Tick(100);
            Click(201);
            Player player = GameMain.mainPlayer;
            // The ship is redirected to planet 202, which has no portal, before the jump lands.
            player.controller.actionSail.StartFastTravelToPlanet(GameMain.galaxy.PlanetById(202));
            // FastTravelTicks + 1 ticks let the redirected travel finish.
            PluginFixture.Tick(PlayerMove_Sail.FastTravelTicks + 1);
            Assert.Same(GameMain.galaxy.PlanetById(202), GameMain.localPlanet);
            AssertNear(new Vector3(0f, 200f, 0f), player.position);

            // A portal on the pole: up has no cross product with the normal, the side is taken from right.
            PluginFixture.NewGame();
            Build(101, new Vector3(0f, 200f, 3f));
            // A portal at (0,200,0) has a normal parallel to up.
            Build(201, new Vector3(0f, 200f, 0f));
            PluginFixture.Tick(100);
            Click(201, true);
            // Normal x right = (0,1,0) x (1,0,0) = (0,0,-1), and 3 along it gives z -3; 1.5 along
            // the normal gives y 201.5.
            AssertNear(new Vector3(0f, 201.5f, -3f), GameMain.mainPlayer.position);
        }

        [Fact]
        public void SaveRoundTripRestoresPortals()
        {
            PluginFixture.NewGame();
            int near = Build(101, new Vector3(0f, 200f, 3f));
            int far = Build(201, new Vector3(200f, 0f, 0f));
            PluginFixture.Tick(1);
            // A non-zero cooldown proves the round trip carries it.
            PingTicker.GetPortal(201, far).cooldownUntilTick = 1234;
            var stream = new MemoryStream();
            PluginFixture.Plugin.Export(new BinaryWriter(stream));

            // Loaded with no tick in between, so only the save fills the table.
            PluginFixture.NewGame();
            stream.Position = 0;
            PluginFixture.Plugin.Import(new BinaryReader(stream));
            // Import must consume exactly the bytes Export wrote, no more and no fewer.
            Assert.Equal(stream.Length, stream.Position);
            Assert.Equal(2, PingTicker.AllPortals.Count);
            PortalData portal = PingTicker.GetPortal(201, far);
            AssertNear(new Vector3(200f, 0f, 0f), portal.localPos);
            Assert.True(portal.posKnown);
            Assert.Equal(1234L, portal.cooldownUntilTick);
            AssertNear(new Vector3(0f, 200f, 3f), PingTicker.GetPortal(101, near).localPos);
        }

        [Fact]
        public void ImportKeepsTheLaterDuplicateAndIgnoresANewerVersion()
        {
            PluginFixture.NewGame();
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            // A hand-written stream in the layout Import reads: a version byte and an int count,
            // then per portal a planet id, an entity id, three floats and a long cooldown.
            w.Write((byte)1);
            w.Write(2);
            // Both records share planet 201 and entity 4 and differ only in cooldown, so the
            // surviving cooldown shows which record won.
            foreach (long cooldown in new[] { 5L, 7L })
            {
                w.Write(201);
                w.Write(4);
                w.Write(1f);
                w.Write(2f);
                w.Write(3f);
                w.Write(cooldown);
            }
            stream.Position = 0;
            PluginFixture.Plugin.Import(new BinaryReader(stream));
            Assert.Single(PingTicker.AllPortals);
            Assert.Equal(7L, PingTicker.GetPortal(201, 4).cooldownUntilTick);

            // Version 2, one portal: ignored, and the table left empty.
            PluginFixture.Plugin.Import(new BinaryReader(new MemoryStream(new byte[] { 2, 1, 0, 0, 0 })));
            Assert.Empty(PingTicker.AllPortals);
        }

        [Fact]
        public void RemoveAllPortalsDismantlesThemIntoTheInventory()
        {
            PluginFixture.NewGame();
            PlanetFactory factory = GameMain.localPlanet.factory;
            int a = Build(101, new Vector3(0f, 200f, 3f));
            int b = Build(101, new Vector3(0f, 200f, -3f));
            int c = Build(201, new Vector3(200f, 0f, 0f));
            int accumulator = factory.BuildEntity(2206, new Vector3(0f, 200f, 9f));
            // The config flag is on for this test only; the finally clears it so later tests keep
            // their portals.
            PingPlugin.RemoveAllPortals.Value = true;
            try
            {
                PluginFixture.Tick(1);
                // Removed portals leave id 0 in their pool slots, while the accumulator keeps its
                // id.
                Assert.Equal(0, factory.entityPool[a].id);
                Assert.Equal(0, factory.entityPool[b].id);
                Assert.Equal(0, GameMain.galaxy.PlanetById(201).factory.entityPool[c].id);
                Assert.Equal(accumulator, factory.entityPool[accumulator].id);
                Assert.Empty(PingTicker.AllPortals);
                // Three portals on two planets, all three returned as items to the player's
                // inventory.
                Assert.Equal(3, GameMain.mainPlayer.package[3500]);

                // Only a planet's first sync of the session: one built afterwards stays.
                int again = Build(101, new Vector3(0f, 200f, 3f));
                // 60 ticks bring planet 101's next sync while the flag is still on, yet the new
                // portal stays and the item count is unchanged.
                PluginFixture.Tick(60);
                Assert.NotNull(PingTicker.GetPortal(101, again));
                Assert.Equal(3, GameMain.mainPlayer.package[3500]);
            }
            finally
            {
                PingPlugin.RemoveAllPortals.Value = false;
            }
        }
    }
}
