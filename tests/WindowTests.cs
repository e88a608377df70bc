using System.Collections.Generic;
using PingMod.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PingMod.Tests
{
    [Collection("Game")]
    public class WindowTests
    {
        private static readonly Color Normal = new Color(1f, 1f, 1f, 0.9f);
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.3f);
        private static readonly Color Red = new Color(1f, 0.35f, 0.3f, 0.95f);

        // A new game with portals on Alpha I beside the player, Alpha II, Beta III, Gamma I (8 ly) and Epsilon I
        // (64 ly, too far), charged for 120 ticks (300 MJ each); returns the entity id of Alpha I's.
        private static int NewGameWithPortals()
        {
            GalaxyData galaxy = PluginFixture.NewGame();
            int id = galaxy.PlanetById(101).factory.BuildEntity(3500, new Vector3(3f, 200f, 0f));
            foreach (int planet in new[] { 102, 203, 301, 501 })
                galaxy.PlanetById(planet).factory.BuildEntity(3500, new Vector3(0f, 0f, 200f));
            PluginFixture.Tick(120);
            return id;
        }

        private static void Inspect(int entityId)
        {
            GameMain.mainPlayer.controller.actionInspect.SetInspectee(EObjectType.Entity, entityId);
        }

        private static Transform Window
        {
            get { return UIRoot.instance.uiGame.inserterWindow.transform.parent.GetComponentInChildren<PingTargetWindow>().transform; }
        }

        // Depth-first, under the window or the given transform.
        private static Transform Child(string name, Transform root = null)
        {
            root = root ?? Window;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = root.GetChild(i).name == name ? root.GetChild(i) : Child(name, root.GetChild(i));
                if (found != null) return found;
            }
            return null;
        }

        private static Text Label(string name, string row = null)
        {
            return Child(name, row == null ? null : Child(row)).GetComponent<Text>();
        }

        private static void Click(string name)
        {
            Child(name).GetComponent<Button>().OnPointerClick(new PointerEventData(EventSystem.current));
        }

        private static void Search(string text)
        {
            Child("search").GetComponent<InputField>().text = text;
        }

        // The visible rows as "name|dist|cost".
        private static List<string> Rows()
        {
            var rows = new List<string>();
            for (int i = 0; i < 12 && Child("row-" + i).gameObject.activeSelf; i++)
                rows.Add(Label("name", "row-" + i).text + "|" + Label("dist", "row-" + i).text + "|" + Label("cost", "row-" + i).text);
            return rows;
        }

        // One UI frame as the game runs it.
        private static void Frame(int frame)
        {
            Time.frameCount = frame;
            UIRoot.instance.uiGame._OnUpdate();
        }

        private static void CloseAndReset()
        {
            GameMain.mainPlayer.controller.actionInspect.InspectNothing();
            GameMain.isPaused = false;
            VFInput.escape = VFInput.inputing = VFInput.inScrollView = false;
            EventSystem.current.SetSelectedGameObject(null);
            Time.frameCount = 0;
            Input.mousePosition = Vector3.zero;
            Input.mouseScrollDelta = Vector2.zero;
        }

        [Fact]
        public void InspectingAPortalOpensTheWindowAndAnythingElseClosesIt()
        {
            int portal = NewGameWithPortals();
            int accumulator = GameMain.localPlanet.factory.BuildEntity(2206, new Vector3(-3f, 200f, 0f));
            try
            {
                Inspect(portal);
                Assert.True(PingTargetWindow.IsOpen);
                Assert.False(UIRoot.instance.uiGame.accumulatorWindow.gameObject.activeSelf);
                Assert.Equal("0.30 / 10.0 GJ  (3%)", Label("energy-text").text);
                // WindowOpacity 0.1 clamped to 0.2.
                Assert.Equal(0.2f, Child("fill").GetComponent<PingFrameGraphic>().color.a);
                // Planets with a portal within 60 ly, nearest first; 300 MJ do not pay for Gamma I.
                Assert.Equal(new[] { "Alpha II|same star|192 MJ", "[GAS] Beta III|1.0 ly|192 MJ", "Gamma I|8.0 ly|1536 MJ" }, Rows());
                Assert.Equal("1-3 of 3", Label("count").text);
                Assert.Equal(Normal, Label("cost", "row-1").color);
                Assert.Equal(Red, Label("cost", "row-2").color);
                // Without the range filter Epsilon I shows, dim: too far.
                Click("filter-range");
                Assert.Equal("Epsilon I|64.0 ly|12288 MJ", Rows()[3]);
                Assert.Equal(Dim, Label("name", "row-3").color);
                Assert.Equal(Dim, Label("cost", "row-3").color);

                // The header follows the charge every 15 frames.
                PluginFixture.Tick(120);
                Frame(14);
                Assert.Equal("0.30 / 10.0 GJ  (3%)", Label("energy-text").text);
                Frame(15);
                Assert.Equal("0.60 / 10.0 GJ  (6%)", Label("energy-text").text);

                Inspect(accumulator);
                Assert.False(PingTargetWindow.IsOpen);
                Assert.True(UIRoot.instance.uiGame.accumulatorWindow.gameObject.activeSelf);
            }
            finally
            {
                CloseAndReset();
            }
        }

        [Fact]
        public void FiltersSearchAndWheelNarrowAndScrollTheRows()
        {
            int portal = NewGameWithPortals();
            // A star named unlike its planets.
            GameMain.galaxy.stars[2].displayName = "Vega";
            Inspect(portal);
            try
            {
                // Every planet within 60 ly; those without a portal are dim.
                Click("filter-portal");
                Assert.Equal("1-11 of 11", Label("count").text);
                Assert.Equal("[GAS] Alpha III|same star|192 MJ", Rows()[1]);
                Assert.Equal(Dim, Label("name", "row-1").color);

                Click("filter-star");
                Assert.Equal(new[] { "Alpha II|same star|192 MJ", "[GAS] Alpha III|same star|192 MJ" }, Rows());
                Click("filter-star");

                // Star names count, case and spaces aside.
                Search(" VEGA ");
                Assert.Equal(new[] { "Gamma I|8.0 ly|1536 MJ", "Gamma II|8.0 ly|1536 MJ", "[GAS] Gamma III|8.0 ly|1536 MJ" }, Rows());
                Assert.Equal("1-3 of 3", Label("count").text);
                Search("zeta");
                Assert.Empty(Rows());
                Assert.Equal("", Label("count").text);
                Assert.Equal("No matching planet.", Label("status").text);
                Click("filter-portal");
                Assert.Equal("No matching planet with a PING portal. Build a portal on the destination planet first.", Label("status").text);
                Click("filter-portal");
                Search("");
                Assert.Equal("1-11 of 11", Label("count").text);

                // 14 rows: the wheel over the window scrolls by 3, at most to the last 12; elsewhere it does nothing.
                Click("filter-range");
                Assert.Equal("1-12 of 14", Label("count").text);
                Input.mousePosition = new Vector3(960f, 540f, 0f);
                Input.mouseScrollDelta = new Vector2(0f, -1f);
                Frame(1);
                Assert.Equal("3-14 of 14", Label("count").text);
                Assert.Equal("[GAS] Epsilon III|64.0 ly|12288 MJ", Rows()[11]);
                Assert.True(VFInput.inScrollView);
                Input.mousePosition = new Vector3(100f, 100f, 0f);
                Input.mouseScrollDelta = new Vector2(0f, 1f);
                Frame(1);
                Assert.Equal("3-14 of 14", Label("count").text);
                Assert.False(VFInput.inScrollView);

                // The first portal built: its window opens on the empty list and says why.
                GalaxyData galaxy = PluginFixture.NewGame();
                Inspect(galaxy.PlanetById(101).factory.BuildEntity(3500, new Vector3(3f, 200f, 0f)));
                Assert.Empty(Rows());
                Assert.Equal("No matching planet with a PING portal. Build a portal on the destination planet first.", Label("status").text);
            }
            finally
            {
                CloseAndReset();
            }
        }

        [Fact]
        public void TeleportIsRefusedWithItsReasonThenStartsAndCloses()
        {
            int portal = NewGameWithPortals();
            try
            {
                Inspect(portal);
                Click("teleport");
                Assert.Equal("Select a destination first.", Label("status").text);

                // Too far: the window's own rule, on hover, click and Teleport.
                Click("filter-range");
                Child("row-3").GetComponent<PingRowHover>().OnPointerEnter(null);
                Assert.Equal("Too far: 64.0 ly (maximum 60 ly).", Label("status").text);
                Child("row-3").GetComponent<PingRowHover>().OnPointerExit(null);
                Assert.Equal("", Label("status").text);
                Click("row-3");
                Click("teleport");
                Assert.Equal("Too far: 64.0 ly (maximum 60 ly).", Label("status").text);
                // A selection filtered out no longer counts.
                Click("filter-range");
                Click("teleport");
                Assert.Equal("Select a destination first.", Label("status").text);

                // Gamma I: the jump itself refuses, the window stays.
                Click("row-2");
                Click("teleport");
                Assert.Equal("PING: not enough energy (300 / 1536 MJ).", Label("status").text);
                Assert.True(PingTargetWindow.IsOpen);
                Assert.False(GameMain.mainPlayer.fastTravelling);

                Child("row-0").GetComponent<PingRowHover>().OnPointerEnter(null);
                Assert.Equal("Click to select (192 MJ, 0.0 ly).", Label("status").text);
                Click("row-0");
                Click("teleport");
                Assert.False(PingTargetWindow.IsOpen);
                Assert.Equal(EObjectType.None, GameMain.mainPlayer.controller.actionInspect.inspectType);
                Assert.True(GameMain.mainPlayer.fastTravelling);
                Assert.Equal(102, GameMain.mainPlayer.controller.actionSail.fastTravelTarget.id);
                // Reopened during the flight: 192 MJ taken, the cooldown running.
                Inspect(portal);
                Assert.Equal("0.11 / 10.0 GJ  (1%)   cooldown 10 s", Label("energy-text").text);
            }
            finally
            {
                CloseAndReset();
            }
        }

        [Fact]
        public void EscapeLeavesTheSearchFieldFirstThenClosesLikeX()
        {
            int portal = NewGameWithPortals();
            PlayerAction_Inspect inspect = GameMain.mainPlayer.controller.actionInspect;
            try
            {
                Inspect(portal);
                InputField search = Child("search").GetComponent<InputField>();
                EventSystem.current.SetSelectedGameObject(search.gameObject);
                Assert.True(search.isFocused);
                VFInput.escape = true;
                Frame(1);
                Assert.True(PingTargetWindow.IsOpen);
                Assert.False(search.isFocused);
                Assert.False(VFInput.escape);

                // Not while the game takes text input elsewhere, nor while paused.
                VFInput.escape = VFInput.inputing = true;
                Frame(1);
                VFInput.inputing = false;
                GameMain.isPaused = true;
                Frame(1);
                Assert.True(PingTargetWindow.IsOpen);
                GameMain.isPaused = false;
                Frame(1);
                Assert.False(PingTargetWindow.IsOpen);
                Assert.False(VFInput.escape);
                Assert.Equal(EObjectType.None, inspect.inspectType);

                // X also gives the keyboard back.
                Inspect(portal);
                EventSystem.current.SetSelectedGameObject(search.gameObject);
                Click("close");
                Assert.False(PingTargetWindow.IsOpen);
                Assert.Null(EventSystem.current.currentSelectedGameObject);
                Assert.Equal(EObjectType.None, inspect.inspectType);

                // The game shutting its windows keeps the inspectee.
                Inspect(portal);
                UIRoot.instance.uiGame.ShutAllFunctionWindow();
                Assert.False(PingTargetWindow.IsOpen);
                Assert.Equal(EObjectType.Entity, inspect.inspectType);
            }
            finally
            {
                CloseAndReset();
            }
        }

        [Fact]
        public void WindowClosesWhenItsPortalIsReplacedOrDemolished()
        {
            int portal = NewGameWithPortals();
            try
            {
                // Another save loaded: the same ids register as a new portal.
                Inspect(portal);
                PluginFixture.Plugin.IntoOtherSave();
                PluginFixture.Tick(1);
                Frame(1);
                Assert.False(PingTargetWindow.IsOpen);

                Inspect(portal);
                int protoId = 0;
                GameMain.localPlanet.factory.DismantleFinally(GameMain.mainPlayer, portal, ref protoId);
                PluginFixture.Tick(60);
                Frame(1);
                Assert.False(PingTargetWindow.IsOpen);
            }
            finally
            {
                CloseAndReset();
            }
        }

        [Fact]
        public void DraggingMovesTheWindowWithinItsParentAndThePlaceIsKept()
        {
            int portal = NewGameWithPortals();
            Inspect(portal);
            var rect = (RectTransform)Window;
            var drag = rect.GetComponent<PingDragHandle>();
            try
            {
                // Screen pixels are divided by the canvas scale.
                UIRoot.instance.overlayCanvas.scaleFactor = 2f;
                drag.OnDrag(new PointerEventData(EventSystem.current) { delta = new Vector2(100f, -60f) });
                Assert.Equal(new Vector2(50f, -30f), rect.anchoredPosition);
                UIRoot.instance.overlayCanvas.scaleFactor = 1f;

                // 560 x 504 in 1920 x 1080: 120 stay inside on either side, the top never leaves, 60 stay at the bottom.
                drag.OnDrag(new PointerEventData(EventSystem.current) { delta = new Vector2(5000f, 5000f) });
                Assert.Equal(new Vector2(1120f, 288f), rect.anchoredPosition);
                drag.OnDrag(new PointerEventData(EventSystem.current) { delta = new Vector2(-9000f, -9000f) });
                Assert.Equal(new Vector2(-1120f, -732f), rect.anchoredPosition);
                drag.OnEndDrag(new PointerEventData(EventSystem.current));

                Click("close");
                Inspect(portal);
                Assert.Equal(new Vector2(-1120f, -732f), rect.anchoredPosition);
            }
            finally
            {
                UIRoot.instance.overlayCanvas.scaleFactor = 1f;
                rect.anchoredPosition = Vector2.zero;
                drag.OnEndDrag(new PointerEventData(EventSystem.current));
                CloseAndReset();
            }
        }

        [Fact]
        public void FrameMeshesAreFillOutlineAndAccentsInsideTheRect()
        {
            Inspect(NewGameWithPortals());
            try
            {
                // 560 x 504, pivot top-left: x 0..560, y -504..0; corners clipped by 14 at top-left and bottom-right.
                VertexHelper fill = Child("fill").GetComponent<PingFrameGraphic>().BuildMesh();
                Assert.Equal(new[] { new Vector3(280f, -252f, 0f), new Vector3(14f, 0f, 0f), new Vector3(560f, 0f, 0f),
                    new Vector3(560f, -490f, 0f), new Vector3(546f, -504f, 0f), new Vector3(0f, -504f, 0f), new Vector3(0f, -14f, 0f) }, fill.positions);
                Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 0, 3, 4, 0, 4, 5, 0, 5, 6, 0, 6, 1 }, fill.indices);

                // Six strokes of four vertices, drawn inward: 1.5 thick for the outline, 3 for the accents.
                VertexHelper outline = Child("border").GetComponent<PingFrameGraphic>().BuildMesh();
                VertexHelper accents = Child("accents").GetComponent<PingFrameGraphic>().BuildMesh();
                foreach (VertexHelper mesh in new[] { outline, accents })
                {
                    Assert.Equal(24, mesh.currentVertCount);
                    Assert.Equal(new[] { 20, 21, 22, 20, 22, 23 }, mesh.indices.GetRange(30, 6));
                    Assert.All(mesh.positions, p => Assert.True(p.x >= 0f && p.x <= 560f && p.y >= -504f && p.y <= 0f, p.ToString()));
                }
                // Top edge of the outline; the accents' third stroke: 22 along the top from the top-right corner.
                Assert.Equal(new[] { new Vector3(14f, 0f, 0f), new Vector3(560f, 0f, 0f), new Vector3(560f, -1.5f, 0f), new Vector3(14f, -1.5f, 0f) },
                    outline.positions.GetRange(0, 4));
                Assert.Equal(new[] { new Vector3(538f, 0f, 0f), new Vector3(560f, 0f, 0f), new Vector3(560f, -3f, 0f), new Vector3(538f, -3f, 0f) },
                    accents.positions.GetRange(8, 4));

                // A 20-high frame clips by 40 % of it, 8, not 14.
                var small = new GameObject("small", typeof(RectTransform)).AddComponent<PingFrameGraphic>();
                ((RectTransform)small.transform).sizeDelta = new Vector2(100f, 20f);
                Assert.Equal(new Vector3(-42f, 10f, 0f), small.BuildMesh().positions[1]);
            }
            finally
            {
                CloseAndReset();
            }
        }
    }
}
