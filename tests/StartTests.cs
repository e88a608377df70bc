using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CommonAPI.Systems.ModLocalization;
using HarmonyLib;
using UnityEngine;
using xiaoye97;
using Xunit;

namespace PingMod.Tests
{
    [Collection("Game")]
    public class StartTests
    {
        private static void CallPlugin(string method)
        {
            typeof(PingPlugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void AwakeRegistersProtosAndPatches()
        {
            Assert.Equal(new[] { "PING Portal", "PING神经网关", "Portail PING" }, LocalizationModule.translations["ping_gate"]);
            Assert.Equal(3, new[] { "ping_gate", "ping_gateDesc", "ping_gateRecipe" }.Count(LocalizationModule.translations.ContainsKey));

            ItemProto item = LDB.items.Select(3500);
            Assert.Same(PingPlugin.PingItem, item);
            Assert.Equal("ping_gate", item.name);
            Assert.Equal(LDB.items.Select(2206).IconPath, item.IconPath);
            Assert.Equal(5, item.StackSize);
            // 601..603 are taken by the game's own buildings.
            Assert.Equal(604, item.BuildIndex);
            Assert.Equal(3500, LDBTool.buildBar[604]);
            Assert.Equal(699, item.ModelIndex);
            Assert.Equal("Entities/Prefabs/accumulator", LDB.models.Select(699).PrefabPath);

            RecipeProto recipe = LDB.recipes.Select(3500);
            Assert.Equal(ERecipeType.Assemble, recipe.Type);
            Assert.Equal(2400, recipe.TimeSpend);
            Assert.Equal(new[] { 1305, 1209, 1210, 1402, 2206 }, recipe.Items);
            Assert.Equal(new[] { 20, 25, 50, 25, 100 }, recipe.ItemCounts);
            Assert.Equal(new[] { 3500 }, recipe.Results);
            Assert.Equal(new[] { 1 }, recipe.ResultCounts);
            Assert.Equal("ping_gateRecipe", recipe.name);
            Assert.Equal("ping_gateDesc", recipe.desc);

            var patched = new[]
            {
                AccessTools.Method(typeof(UIStarmap), "UpdateCursorView"), AccessTools.Method(typeof(UIStarmap), "OnFastTravelButtonClick"),
                AccessTools.Method(typeof(UIStarmap), "StartFastTravelToPlanet"), AccessTools.Method(typeof(PlayerMove_Sail), "FastTravelToPlanetFinally"),
                AccessTools.Method(typeof(UIGame), "OnPlayerInspecteeChange"), AccessTools.Method(typeof(UIGame), "ShutAllFunctionWindow"),
                AccessTools.Method(typeof(UIGame), "_OnUpdate"), AccessTools.Method(typeof(FactorySystem), "GameTick")
            };
            foreach (MethodBase method in patched)
                Assert.Equal(new[] { PingPlugin.GUID }, Harmony.GetPatchInfo(method).Owners);
        }

        [Fact]
        public void LoadingFinishedPlacesCellUnlocksAndWiresPower()
        {
            // 2305 is the accumulator's cell; 2306 and 2307 hold another item and a recipe.
            Assert.Equal(2308, PingPlugin.PingItem.GridIndex);
            Assert.Equal(2308, PingPlugin.PingRecipe.GridIndex);
            CallPlugin("AttachRecipeToTech");
            Assert.Equal(new[] { 76, 3500 }, LDB.techs.Select(1512).UnlockRecipes);

            PrefabDesc accumulator = LDB.items.Select(2206).prefabDesc;
            PrefabDesc portal = PingPlugin.PingItem.prefabDesc;
            Assert.True(portal.isAccumulator);
            Assert.Equal(accumulator.isPowerNode, portal.isPowerNode);
            Assert.Equal(accumulator.powerConnectDistance, portal.powerConnectDistance);
            Assert.Equal(accumulator.powerCoverRadius, portal.powerCoverRadius);

            // Without tech 1512 the recipe is unlocked at once.
            TechProto[] techs = LDB.techs.dataArray;
            LDB.techs.dataArray = new TechProto[0];
            try
            {
                CallPlugin("AttachRecipeToTech");
                Assert.False(PingPlugin.PingRecipe.Locked);
            }
            finally
            {
                LDB.techs.dataArray = techs;
                PingPlugin.PingRecipe.Locked = true;
            }
        }

        [Fact]
        public void GridCellWrapsToTheFirstRowOfThePage()
        {
            ItemProto[] items = LDB.items.dataArray;
            try
            {
                for (int row = 3; row <= 8; row++)
                    for (int col = 1; col <= 14; col++)
                        LDB.items.Add(new ItemProto { ID = 9000 + row * 100 + col, GridIndex = 2000 + row * 100 + col });
                CallPlugin("AssignGridIndex");
                // Row 1 is free from its first column on: 2101.
                Assert.Equal(2101, PingPlugin.PingItem.GridIndex);
            }
            finally
            {
                LDB.items.dataArray = items;
                CallPlugin("AssignGridIndex");
            }
        }

        [Fact]
        public void BundleFileSwitchesModelIconAndMaterials()
        {
            File.WriteAllBytes(PluginFixture.BundlePath, new byte[0]);
            try
            {
                CallPlugin("RegisterProtos");
                GameLoader.Load();

                Assert.Equal("assets/pingmod/pingportal", PingPlugin.PingModel.PrefabPath);
                Assert.Equal("assets/pingmod/icon", PingPlugin.PingItem.IconPath);
                Assert.Equal("assets/pingmod/icon", PingPlugin.PingRecipe.IconPath);
                Assert.NotNull(PingPlugin.PingItem.iconSprite);

                Material bundle = Resources.Load<GameObject>("assets/pingmod/pingportal").GetComponent<MeshRenderer>().sharedMaterials[0];
                Material game = LDB.items.Select(2206).prefabDesc.lodMaterials[0][0];
                Material built = PingPlugin.PingItem.prefabDesc.lodMaterials[0][0];
                Assert.Equal("PING_0", built.name);
                Assert.Same(game.shader, built.shader);
                Assert.Same(bundle.GetTexture("_MainTex"), built.GetTexture("_MainTex"));
                Assert.Same(Texture2D.normalTexture, built.GetTexture("_NormalTex"));
                Assert.Same(Texture2D.blackTexture, built.GetTexture("_EmissionTex"));
                // No metallic map in the bundle: the game's stays, as does the jitter map.
                Assert.Same(game.GetTexture("_MS_Tex"), built.GetTexture("_MS_Tex"));
                Assert.Same(game.GetTexture("_JitterMap"), built.GetTexture("_JitterMap"));
                Assert.Equal(0f, built.GetFloat("_CullMode"));
            }
            finally
            {
                File.Delete(PluginFixture.BundlePath);
                CallPlugin("RegisterProtos");
                GameLoader.Load();
            }
            Assert.Equal("Entities/Prefabs/accumulator", PingPlugin.PingModel.PrefabPath);
            Assert.Equal(LDB.items.Select(2206).IconPath, PingPlugin.PingItem.IconPath);
        }

        [Fact]
        public void ConfigFileValuesAreReadWithinTheirRange()
        {
            Assert.Equal(60.0, PingPlugin.MaxTravelDistanceLightYears);
            // 0.1 is below WindowOpacity's range.
            Assert.Equal(0.2f, PingPlugin.WindowAlpha);
            // Absent from the file: the default.
            Assert.Equal(600L, PingPlugin.CooldownTicks);
        }
    }
}
