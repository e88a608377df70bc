using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using CommonAPI.Systems.ModLocalization;
using crecheng.DSPModSave;
using HarmonyLib;
using PingMod.Patches;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using xiaoye97;

namespace PingMod
{
    /// <summary>
    /// Portals are keyed by planet id and entity id. The cooldown is an absolute tick, compared
    /// against the game tick.
    /// </summary>
    public class PortalData
    {
        public int planetId;
        public int entityId;
        public Vector3 localPos;
        public bool posKnown;
        public long cooldownUntilTick;
    }

    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(CommonAPI.CommonAPIPlugin.GUID)]
    [BepInDependency(LDBToolPlugin.MODGUID)]
    [CommonAPISubmoduleDependency(nameof(ProtoRegistry), nameof(CustomDescSystem), nameof(UtilSystem), nameof(LocalizationModule))]
    public class PingPlugin : BaseUnityPlugin, IModCanSave
    {
        public const string GUID = "ping.belrelin";
        public const string NAME = "PING - Portal Icarus Neural Gateway";
        public const string VERSION = "1.0.1";

        public const int PING_ITEM_ID = 3500;
        public const int PING_MODEL_ID = 699;
        public const int PING_RECIPE_ID = 3500;
        public const int UNLOCK_TECH_ID = 1512;

        // Reference structure that supplies model, icon, materials and construction data.
        private const int REFERENCE_ITEM_ID = 2206;
        private const string REFERENCE_PREFAB_HINT = "accumulator";   // must be in the prefab path
        private const string REFERENCE_PREFAB_EXCLUDE = "full";        // "vertical-accumulator-full" must not match

        public static ManualLogSource Log;

        /// <summary>
        /// These stay null when their registration step fails or is skipped. Every later step
        /// checks for that first.
        /// </summary>
        public static ItemProto PingItem;
        public static ModelProto PingModel;
        public static RecipeProto PingRecipe;

        public static ConfigEntry<float> EnergyPerLightYearMJ;
        public static ConfigEntry<float> MaxTravelDistanceLY;
        public static ConfigEntry<float> MaxEnergyStoredGJ;
        public static ConfigEntry<float> ChargingPowerMW;
        public static ConfigEntry<int> CooldownSeconds;
        public static ConfigEntry<float> WindowOpacity;
        public static ConfigEntry<bool> RemoveAllPortals;

        private const int RECIPE_SECONDS = 40;
        private const float PODIUM_RADIUS = 3f;
        private const float GATE_MARGIN = 2f;        // world-space player-to-gate distance
        public static float GateRange => PODIUM_RADIUS + GATE_MARGIN;
        public static bool RequirePaired => true;

        // Window opacity factor from the config slider.
        public static float WindowAlpha => WindowOpacity?.Value ?? 0.78f;
        // Custom bundle at mod root.
        private const string CUSTOM_KEYWORD = "pingmod";
        /// <summary>
        /// This file name is looked up next to the plugin assembly.
        /// </summary>
        private const string CUSTOM_BUNDLE = "pingmod";
        private const string CUSTOM_PREFAB_PATH = "assets/pingmod/pingportal";
        private const string CUSTOM_ICON_PATH = "assets/pingmod/icon";
        
        // Product build bar: tab 6, slots 601..612.
        private const int BUILD_BAR_TAB = 6;
        private const int BUILD_BAR_SLOTS = 12;

        private const byte SAVE_VERSION = 1;

        /// <summary>
        /// The 60L keeps the product a long. The default 10 s gives 600 ticks, and a cooldown of 0
        /// s gives 0 ticks.
        /// </summary>
        public static long CooldownTicks => (CooldownSeconds?.Value ?? 10) * 60L;
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // Travel limits and charging are read from the config bindings on each access.
        public static double MaxTravelDistanceLightYears => MaxTravelDistanceLY?.Value ?? 50f;
        /// <summary>
        /// This is a long because 10 GJ is 1e10 J, which is beyond the int range. The 1000 GJ
        /// config maximum gives 1e12 J.
        /// </summary>
        public static long MaxEnergyJoules => (long)((MaxEnergyStoredGJ?.Value ?? 10f) * 1e9);
        /// <summary>
        /// The default 192 MJ gives 1.92e8 J per light year. A 50 LY jump needs 9.6e9 J, which
        /// still fits in the default 10 GJ capacity. A config value of 0 leaves the 192 MJ minimum
        /// per jump.
        /// </summary>
        public static double EnergyPerLightYearJoules => (EnergyPerLightYearMJ?.Value ?? 192f) * 1e6;
        /// <summary>
        /// Rounded to whole joules per tick by dividing by 60 ticks per second. The default 150 MW
        /// gives 150e6 / 60 = 2,500,000 J per tick.
        /// </summary>
        public static long ChargeJoulesPerTick => (long)Math.Round((ChargingPowerMW?.Value ?? 150f) * 1e6 / 60.0);

        #region //Plugin entry points

        void Awake()
        {
            Log = Logger;
            Log.LogInfo("PING v" + VERSION + " starting...");
            // Setup phase fail-safe:
            // a failing phase gets logged and skipped, the remaining phases keep going.
            Guard("config", BindConfig);
            // Config is bound before anything else runs. Until then, every balancing property
            // falls back to the same default as its config entry.
            Guard("proto registration", RegisterProtos);
            Guard("loading-finished hook", () =>
            {
                // The grid cell, tech unlock, build bar and materials all need every mod's
                // prototypes to be present, so they wait for this event.
                ProtoRegistry.onLoadingFinished += OnLoadingFinished;
            });
            Guard("harmony patches", InstallPatches);
            Log.LogInfo("PING v" + VERSION + " initialized.");
        }

        private void BindConfig()
        {
            // BindConfig runs only after Awake has set Log (Awake's first action).
            EnergyPerLightYearMJ = Config.Bind("Balancing", "EnergyPerLightYearMJ", 192f,
                new ConfigDescription("Energy cost per light year of travel distance (MJ). Every jump costs at least 192 MJ.",
                    new AcceptableValueRange<float>(0f, 10000f)));
            MaxTravelDistanceLY = Config.Bind("Balancing", "MaxTravelDistanceLY", 50f,
                new ConfigDescription("Maximum distance of a single jump (light years). Longer jumps are refused.",
                    new AcceptableValueRange<float>(1f, 500f)));
            MaxEnergyStoredGJ = Config.Bind("Balancing", "MaxEnergyStoredGJ", 10f,
                new ConfigDescription("Energy capacity of a PING portal (GJ). At 192 MJ/LY a full 50 LY jump costs 9.6 GJ.",
                    new AcceptableValueRange<float>(0.1f, 1000f)));
            ChargingPowerMW = Config.Bind("Balancing", "ChargingPowerMW", 150f,
                new ConfigDescription("Maximum charging power of a PING portal (MW). It charges from surplus power of the grid.",
                    new AcceptableValueRange<float>(0.1f, 10000f)));
            CooldownSeconds = Config.Bind("Balancing", "CooldownSeconds", 10,
                new ConfigDescription("Cooldown after a teleport before the same portal can be used again (seconds).",
                    new AcceptableValueRange<int>(0, 3600)));
            RemoveAllPortals = Config.Bind("Uninstall", "RemoveAllPortals", false,
                "Set to true, load your save once and save again: every PING Portal on each planet is dismantled and returned to your inventory (once per planet per session). Do this before removing the mod, then set it back to false.");
            WindowOpacity = Config.Bind("UI", "WindowOpacity", 0.78f,
                new ConfigDescription("Opacity of the destination window (0.2 = very transparent, 1 = solid).",
                    new AcceptableValueRange<float>(0.2f, 1f)));
        }

        /// <summary>
        /// Registers all prototypes inside CommonAPI's mod-load scope (ProtoRegistry.StartModLoad).
        /// </summary>
        private static void RegisterProtos()
        {
            // Each step has its own Guard. If the item step fails, PingItem stays null, and the
            // recipe, grid and build-bar steps then return early.
            using (ProtoRegistry.StartModLoad(GUID))
            {
                Guard("localization", RegisterLocalization);
                Guard("item", RegisterItem);
                Guard("model", RegisterModel);
                Guard("recipe", RegisterRecipe);
                Guard("build bar", AssignBuildBar);
            }
        }

        #endregion

        #region //Registration steps

        private static void RegisterLocalization()
        {
            LocalizationModule.RegisterTranslation("ping_gate",
                "PING Portal",
                "PING神经网关",
                "Portail PING");
            LocalizationModule.RegisterTranslation("ping_gateDesc",
                "PING - Portal Icarus Neural Gateway. Charges from surplus power like an accumulator. While standing on the platform or within 2 m of it, click the portal and pick a destination, or select a planet on the Galactic Map and use the fast travel button. The destination planet must also have a PING portal, you arrive next to it. Cost: 192 MJ / Light-Year.",
                "PING - Icarus神经传输网关。像蓄电器一样充电。站在平台上或距离平台2米内时，点击网关并选择目的地，或在星图中选择星球并点击快速旅行即可传送。目标星球也必须有网关，你会出现在它旁边。能耗：每光年192兆焦。",
                "PING - Portail Icarus Neural Gateway. Se charge avec le surplus d'énergie comme un accumulateur. Sur la plateforme ou à moins de 2 m, cliquez sur le portail et choisissez une destination, ou sélectionnez une planète sur la carte galactique et utilisez le voyage rapide. La planète de destination doit aussi posséder un portail PING, vous arrivez à côté. Coût : 192 MJ / année-lumière.");
            LocalizationModule.RegisterTranslation("ping_gateRecipe",
                "PING Portal",
                "PING神经网关",
                "Portail PING");
        }

        /// <summary>
        /// Registers the ping_gate item with a placeholder grid cell; the final,
        /// free cell is assigned after all mods have loaded in AssignGridIndex().
        /// </summary>
        private static void RegisterItem()
        {
            ItemProto reference = ResolveReferenceItem();
            PingItem = ProtoRegistry.RegisterItem(
                PING_ITEM_ID,
                "ping_gate",
                "ping_gateDesc",
                reference?.IconPath,
                ProtoRegistry.GetGridIndex(2, 9, 10));        // temp cell on page 2, moved later
            // If registration failed, the stack size and the later steps that use PingItem are
            // skipped.
            if (PingItem == null) return;

            PingItem.StackSize = 5;
            Log.LogInfo($"PING item registered (id={PING_ITEM_ID}).");
        }

        /// <summary>
        /// Registers the ping_gate model, reusing the accumulator's prefab path and model
        /// essentials (DescFields, upgrade info) so the portal is a normal building.
        /// </summary>
        private static void RegisterModel()
        {
            ItemProto reference = ResolveReferenceItem();
            if (reference == null)
            {
                Log.LogError($"PING: no vanilla accumulator found (item {REFERENCE_ITEM_ID} / prefab hint '{REFERENCE_PREFAB_HINT}'). Model registration skipped.");
                return;
            }

            ModelProto refModel = LDB.models.Select(reference.ModelIndex);
            if (refModel == null || string.IsNullOrEmpty(refModel.PrefabPath))
            {
                Log.LogError($"PING: reference model of item {reference.ID} is missing or has no prefab path.");
                return;
            }

            // The arrays are cloned so that editing the portal's arrays never changes the
            // reference item's arrays.
            int[] descFields = reference.DescFields != null && reference.DescFields.Length > 0
                ? (int[])reference.DescFields.Clone()
                : new[] { 22, 11, 12, 1 };
            // If the reference has no upgrade list, the fallback lists only the reference item
            // itself.
            int[] upgrades = reference.Upgrades != null && reference.Upgrades.Length > 0
                ? (int[])reference.Upgrades.Clone()
                : new[] { reference.ID, 0 };

            // Prefer the custom bundle model; fall back to the vanilla accumulator prefab.
            string customPrefab = TryLoadCustomModel();
            // RegisterModel runs before RegisterRecipe, so the icon path set here is the one the
            // recipe copies later.
            string prefabPath = customPrefab ?? refModel.PrefabPath;
            // Point the item at the replacement icon when the bundle is in use.
            if (customPrefab != null && PingItem != null)
            {
                PingItem.IconPath = CUSTOM_ICON_PATH;
                Log.LogInfo($"PING: item icon path set to '{CUSTOM_ICON_PATH}'.");
            }

            PingModel = ProtoRegistry.RegisterModel(
                PING_MODEL_ID,
                PingItem,
                prefabPath,
                null,                         // materials come from the prefab at runtime
                descFields,
                FindFreeBuildIndex(),          // product build bar slot (tab 6, free cell)
                reference.BuildMode,
                upgrades);
            Log.LogInfo($"PING model registered (id={PING_MODEL_ID}, prefab='{prefabPath}', isNull={PingModel == null}).");
        }

        /// <summary>The packaged mod asset bundle (pingmod at mod root).</summary>
        private static string TryLoadCustomModel()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(PingPlugin).Assembly.Location);
                string bundlePath = Path.Combine(dir, CUSTOM_BUNDLE);
                if (!File.Exists(bundlePath))
                {
                    Log.LogWarning($"PING: model bundle not found at '{bundlePath}'. Using the vanilla accumulator model.");
                    return null;
                }
                var resource = new ResourceData(GUID, CUSTOM_KEYWORD, dir);
                resource.LoadAssetBundle(CUSTOM_BUNDLE);
                if (!resource.HasAssetBundle())
                {
                    Log.LogWarning("PING: the model bundle could not be loaded. Using the vanilla accumulator model.");
                    return null;
                }
                ProtoRegistry.AddResource(resource);
                Log.LogInfo($"PING: custom model bundle loaded ('{bundlePath}'), prefab '{CUSTOM_PREFAB_PATH}'.");
                return CUSTOM_PREFAB_PATH;
            }
            catch (Exception e)
            {
                SafeError("custom model bundle failed, using the vanilla accumulator model", e);
                return null;
            }
        }

        /// <summary>Primary accumulator-class reference: vanilla structure 2206; falls back to scanning all items.</summary>
        private static ItemProto ResolveReferenceItem()
        {
            // Structure 2206 is tried first. Otherwise the first match in dataArray order is used,
            // and the result is null if nothing matches.
            ItemProto direct = LDB.items.Select(REFERENCE_ITEM_ID);
            if (IsAccumulatorReference(direct)) return direct;

            ItemProto[] all = LDB.items.dataArray;
            if (all == null) return null;
            foreach (var item in all)
                if (IsAccumulatorReference(item)) return item;
            return null;
        }

        /// <summary>True for accumulator-class vanilla structures (prefab path hint, "full" variants excluded).</summary>
        private static bool IsAccumulatorReference(ItemProto item)
        {
            if (item == null || item.ID <= 0) return false;
            string path = LDB.models.Select(item.ModelIndex)?.PrefabPath;
            // The path must contain "accumulator" and must not contain "full", compared
            // case-insensitively. Items with no model or prefab path never match.
            return !string.IsNullOrEmpty(path)
                && path.IndexOf(REFERENCE_PREFAB_HINT, StringComparison.OrdinalIgnoreCase) >= 0
                && path.IndexOf(REFERENCE_PREFAB_EXCLUDE, StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Registers the PING recipe (assembler) with archetype-like ingredients.
        /// 40 s per craft, one portal per craft; missing ingredients are left out.
        /// </summary>
        private static void RegisterRecipe()
        {
            // The recipe needs the item id for its output, so it is not registered without the
            // item.
            if (PingItem == null) return;

            // Ids and counts are parallel arrays, matched by index. The last entry is 100 of
            // reference structure 2206.
            int[] ingredientIds = { 1305, 1209, 1210, 1402, REFERENCE_ITEM_ID };
            int[] ingredientCounts = { 20, 25, 50, 25, 100 };

            var ingredients = new System.Collections.Generic.List<int>();
            var counts = new System.Collections.Generic.List<int>();
            // Each id and its count are added together, so the two lists stay the same length
            // after skips. If every ingredient is missing, the recipe gets empty arrays.
            for (int i = 0; i < ingredientIds.Length; i++)
            {
                if (LDB.items.Select(ingredientIds[i]) == null)
                {
                    Log.LogWarning($"PING: recipe ingredient {ingredientIds[i]} does not exist in this game version and was left out.");
                    continue;
                }
                ingredients.Add(ingredientIds[i]);
                counts.Add(ingredientCounts[i]);
            }

            // The time is in ticks: 40 s * 60 = 2400.
            PingRecipe = ProtoRegistry.RegisterRecipe(
                PING_RECIPE_ID,
                ERecipeType.Assemble,
                RECIPE_SECONDS * 60,
                ingredients.ToArray(),
                counts.ToArray(),
                new[] { PingItem.ID },
                new[] { 1 },
                "ping_gateDesc",
                0);
            // If registration failed, the reflection fields and the icon are left unset, and
            // AttachRecipeToTech later returns early.
            if (PingRecipe == null) return;

            // ProtoRegistry has no overloads for these fields; set them via reflection
            // so the assembler shows a proper recipe name/desc and no proliferator tint.
            TrySetField(PingRecipe, "ping_gateRecipe", "name");
            TrySetField(PingRecipe, "ping_gateDesc", "desc");
            TrySetField(PingRecipe, 1, "proliferateEffect", "ProliferateEffect");
            // This copies whatever icon the item has at this point, which is the custom icon when
            // the bundle loaded.
            if (PingItem != null) PingRecipe.IconPath = PingItem.IconPath;

            Log.LogInfo($"PING recipe registered (id={PING_RECIPE_ID}, {ingredients.Count} ingredients).");
        }

        /// <summary>
        /// Picks the first free gridIndex cell in the same page as the reference item
        /// (item list and assembler recipe list both use the vanilla grid system).
        /// </summary>
        private static void AssignGridIndex()
        {
            if (PingItem == null) return;

            // Items and recipes share one used set because both grids are read from the same
            // cells. Ping's own item and recipe are excluded so their current cell does not block
            // itself.
            var used = new System.Collections.Generic.HashSet<int>();
            foreach (var item in LDB.items.dataArray)
                if (item != null && item != PingItem && item.GridIndex > 0)
                    used.Add(item.GridIndex);
            foreach (var rec in LDB.recipes.dataArray)
                if (rec != null && rec != PingRecipe && rec.GridIndex > 0)
                    used.Add(rec.GridIndex);

            ItemProto reference = ResolveReferenceItem();
            // A grid index is page * 1000 + row * 100 + column. If the reference is missing or
            // below 1101, the search uses 2101 (page 2, row 1, column 1). For example, 2305 splits
            // into page 2, row 3, column 5.
            int refGrid = reference != null && reference.GridIndex >= 1101 ? reference.GridIndex : 2101;
            int page = refGrid / 1000;
            int startRow = (refGrid - page * 1000) / 100;
            int startCol = refGrid % 100;

            int newGrid = 0;
            // The first pass starts one cell after the reference and runs to row 8, column 14. The
            // second pass wraps around from row 1, column 1. For example, if the reference is
            // 2305, the first cell probed is 2306. A cell found in either pass stops both loops.
            for (int pass = 0; pass < 2 && newGrid == 0; pass++)
                for (int row = (pass == 0 ? startRow : 1); row <= 8 && newGrid == 0; row++)
                    for (int col = (pass == 0 && row == startRow ? startCol + 1 : 1); col <= 14; col++)
                    {
                        int candidate = page * 1000 + row * 100 + col;
                        if (!used.Contains(candidate)) { newGrid = candidate; break; }
                    }
            if (newGrid == 0)
            {
                Log.LogWarning($"PING: no free grid cell found on page {page}. The recipe may not be visible in the assembler.");
                return;
            }

            PingItem.GridIndex = newGrid;
            if (PingRecipe != null) PingRecipe.GridIndex = newGrid;
            Log.LogInfo($"PING grid cell: {newGrid} (page {page}, row {newGrid % 1000 / 100}, column {newGrid % 100}).");
        }

        /// <summary>
        /// Finds the first free build bar slot in tab 6, probing slots 601..612 against
        /// the BuildIndex of all other registered items. Returns 0 if none is free.
        /// </summary>
        private static int FindFreeBuildIndex()
        {
            // Ping's own item is excluded so that its existing slot does not count as taken.
            var used = new System.Collections.Generic.HashSet<int>();
            foreach (var item in LDB.items.dataArray)
                if (item != null && item != PingItem && item.BuildIndex > 0)
                    used.Add(item.BuildIndex);

            // Candidates are 601 through 612. A result of 0 leaves the portal off the bar, because
            // AssignBuildBar skips any BuildIndex of 0 or less.
            for (int s = 1; s <= BUILD_BAR_SLOTS; s++)
            {
                int candidate = BUILD_BAR_TAB * 100 + s;
                if (!used.Contains(candidate)) return candidate;
            }
            Log.LogWarning($"PING: no free build bar slot in tab {BUILD_BAR_TAB}. The portal may not be shown in the build bar.");
            return 0;
        }

        /// <summary>
        /// Applies the product build bar slot from PingItem.BuildIndex via LDBTool.SetBuildBar
        /// (tab index + slot). Runs at registration and again after loading finished.
        /// </summary>
        private static void AssignBuildBar()
        {
            // Runs both at registration and after loading. It does nothing until a positive build
            // index exists.
            if (PingItem == null || PingItem.BuildIndex <= 0) return;
            // For example, BuildIndex 603 splits into tab 6, slot 3.
            int tab = PingItem.BuildIndex / 100;
            int slot = PingItem.BuildIndex % 100;
            LDBTool.SetBuildBar(tab, slot, PingItem.ID);
            Log.LogInfo($"PING build bar: tab {tab}, slot {slot}.");
        }

        #endregion

        #region //Runtime hooks

        /// <summary>Explicit, guarded patch entry.</summary>
        private void InstallPatches()
        {
            var harmony = new Harmony(GUID);
            Guard("fast-travel button patches", () => FastTravelPatch.Install(harmony));
            Guard("starmap teleport patch", () => PingStarmapPatch.Install(harmony));
            Guard("target window patches", () => PingUiPatch.Install(harmony));
            Guard("factory tick patch", () => PingTicker.Install(harmony));
        }

        /// <summary>
        /// Runs after all mods registered their prototypes:
        /// final grid cell, recipe-to-tech attach, build bar re-assign, diagnostics,
        /// and game materials and power wiring.
        /// </summary>
        private static void OnLoadingFinished()
        {
            Guard("grid cell", AssignGridIndex);
            Guard("attach recipe to tech", AttachRecipeToTech);
            Guard("build bar", AssignBuildBar);
            Guard("diagnostics", LogDiagnostics);
            Guard("game materials and power", ApplyGameMaterialsAndPower);
        }

        #endregion

        #region //Runtime build on the game prefab

        /// <summary>
        /// Copies the accumulator's grid wiring (power node, connect distance, cover radius) onto the PING
        /// PrefabDesc. When the custom bundle model is used, its first LOD materials are replaced by
        /// copies of the accumulator's game materials that carry the custom textures.
        /// </summary>
        private static void ApplyGameMaterialsAndPower()
        {
            if (PingItem == null) return;
            PrefabDesc src = ResolveReferenceItem()?.prefabDesc;
            PrefabDesc dst = PingItem.prefabDesc;
            if (src == null || dst == null)
            {
                Log.LogWarning("PING: prefab descriptions missing, cannot apply materials and wiring.");
                return;
            }

            dst.isPowerNode = src.isPowerNode;
            dst.powerConnectDistance = src.powerConnectDistance;
            dst.powerCoverRadius = src.powerCoverRadius;

            // Materials are only replaced for the custom bundle model.
            if (PingModel == null || PingModel.PrefabPath == null
                || PingModel.PrefabPath.IndexOf(CUSTOM_BUNDLE, StringComparison.Ordinal) < 0)
                return;

            // The path check passes only for the bundle model, because CUSTOM_PREFAB_PATH contains
            // "pingmod". The power fields above are copied for either model.
            Material[][] srcLods = src.lodMaterials;
            Material[][] dstLods = dst.lodMaterials;
            if (srcLods == null || srcLods.Length == 0 || srcLods[0] == null || srcLods[0].Length == 0
                || dstLods == null || dstLods.Length == 0 || dstLods[0] == null)
            {
                Log.LogWarning("PING: no materials available to copy.");
                return;
            }

            Material[] custom = dstLods[0];
            var applied = new Material[custom.Length];
            for (int i = 0; i < custom.Length; i++)
            {
                // If the custom model has more materials than the reference LOD 0, the extra slots
                // reuse the last reference material. For example, with 3 custom and 2 source
                // materials, index 2 copies source 1.
                var mat = new Material(srcLods[0][Math.Min(i, srcLods[0].Length - 1)]);
                mat.name = "PING_" + i;
                CopyTextures(custom[i], mat, i);
                // In Unity's CullMode, 0 turns off back-face culling, so both faces of the mesh
                // render.
                if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", 0f);
                applied[i] = mat;
            }
            // Only LOD 0 is replaced, and the new array is written into dst's own lodMaterials.
            dstLods[0] = applied;
            Log.LogInfo($"PING: {applied.Length} game materials applied to the portal model.");
        }

        /// <summary>
        /// Copies the textures of a custom-bundle material onto the game material copy, mapping each
        /// texture property of the target shader to the matching main, normal, emission or metallic map.
        /// Missing emission and normal maps are filled with neutral textures.
        /// </summary>
        private static void CopyTextures(Material from, Material to, int index)
        {
            // If there is no source, no target or no shader, the material keeps its current
            // textures.
            if (from == null || to == null || to.shader == null) return;

            Shader shader = to.shader;
            int propertyCount = shader.GetPropertyCount();
            for (int property = 0; property < propertyCount; property++)
            {
                if (shader.GetPropertyType(property) != ShaderPropertyType.Texture) continue;
                string name = shader.GetPropertyName(property);
                string lower = name.ToLowerInvariant();

                // Jitter textures are left as they are.
                if (lower.Contains("jitter")) continue;

                string key = null;
                // The first matching rule wins. For this reason, normal and bump names are tested
                // before "emi", and "ms" or "metal" are tested last.
                if (name == "_MainTex") key = "_MainTex";
                else if (lower.Contains("normal") || lower.Contains("bump")) key = "_BumpMap";
                else if (lower.Contains("emi")) key = "_EmissionMap";
                else if (lower.Contains("ms") || lower.Contains("metal")) key = "_MetallicGlossMap";

                if (key == null || !from.HasProperty(key)) continue;
                Texture texture = from.GetTexture(key);
                // A missing emission map becomes black, so there is no glow. A missing bump map
                // becomes the flat normal texture. Any other missing map keeps the target
                // material's own texture.
                if (texture == null)
                {
                    if (key == "_EmissionMap") to.SetTexture(name, Texture2D.blackTexture);
                    else if (key == "_BumpMap") to.SetTexture(name, Texture2D.normalTexture);
                    continue;
                }
                to.SetTexture(name, texture);
            }
        }

        /// <summary>
        /// Attaches the portal recipe to tech 1512 by appending the recipe id to that tech's
        /// recipe-unlock list. If the tech does not exist, the recipe is unlocked directly.
        /// </summary>
        private static void AttachRecipeToTech()
        {
            if (PingRecipe == null) return;

            TechProto tech = LDB.techs.Select(UNLOCK_TECH_ID);
            // Without the tech, the recipe is available from the start instead of being unlocked
            // by research.
            if (tech == null || tech.ID == 0)
            {
                Log.LogWarning($"PING: tech {UNLOCK_TECH_ID} not found. Unlocking the recipe directly instead.");
                TrySetField(PingRecipe, false, "Locked", "locked");
                return;
            }

            FieldInfo unlockField = FindField(typeof(TechProto), "UnlockRecipes", "unlockRecipeIds", "UnlockRecipeIds");
            if (unlockField == null)
            {
                Log.LogError("PING: TechProto has no recipe-unlock field (tried UnlockRecipes/unlockRecipeIds/UnlockRecipeIds). Recipe NOT attached!");
                return;
            }

            // The list is rebuilt from a copy and written back as a new array. The Contains check
            // keeps repeat runs from adding the id twice. A null field starts from an empty list.
            var list = new System.Collections.Generic.List<int>(unlockField.GetValue(tech) as int[] ?? new int[0]);
            if (!list.Contains(PingRecipe.ID))
            {
                list.Add(PingRecipe.ID);
                unlockField.SetValue(tech, list.ToArray());
            }
            Log.LogInfo($"PING recipe attached to tech: {tech.name} (id={tech.ID})");
        }

        /// <summary>Logs model and prefab facts. The portal must behave like the accumulator: charge from grid surplus and draw 192 MJ per LY.</summary>
        private static void LogDiagnostics()
        {
            if (PingItem == null || PingModel == null)
            {
                Log.LogWarning("PING: item or model was not registered.");
                return;
            }

            PrefabDesc desc = PingItem.prefabDesc;
            Log.LogInfo($"PING model prefab: '{PingModel.PrefabPath}', isAccumulator={desc != null && desc.isAccumulator}.");

            if (desc == null || !desc.isAccumulator)
                Log.LogWarning("PING: the portal prefab is not an accumulator. It will not charge from the grid!");
        }

        #endregion

        #region //Save data

        public void Export(BinaryWriter w)
        {
            // Both the field order and the field types must match Import exactly. The layout is a
            // 1-byte version, then an int count, then 28 bytes per portal (4 + 4 + 12 + 8). Two
            // portals take 1 + 4 + 56 = 61 bytes. posKnown is not written.
            w.Write(SAVE_VERSION);
            w.Write(PingTicker.AllPortals.Count);
            foreach (var p in PingTicker.AllPortals.Values)
            {
                w.Write(p.planetId);
                w.Write(p.entityId);
                w.Write(p.localPos.x);
                w.Write(p.localPos.y);
                w.Write(p.localPos.z);
                w.Write(p.cooldownUntilTick);
            }
        }

        public void Import(BinaryReader r)
        {
            // The table is cleared before the version check. This way a newer, rejected version
            // still leaves no portals behind from a previous game.
            PingTicker.Reset();
            byte ver = r.ReadByte();
            // Older versions are read with the current layout. Only a version greater than
            // SAVE_VERSION is skipped, and then its bytes are not read at all.
            if (ver > SAVE_VERSION)
            {
                Log.LogWarning($"PING: save data version {ver} is newer than supported ({SAVE_VERSION}), ignoring it.");
                return;
            }
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var p = new PortalData();
                p.planetId = r.ReadInt32();
                p.entityId = r.ReadInt32();
                p.localPos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // The position came from the save, so it counts as known even though posKnown
                // itself is never stored.
                p.posKnown = true;
                p.cooldownUntilTick = r.ReadInt64();
                // If two records share a planet and entity, the later one replaces the earlier
                // one.
                PingTicker.AllPortals[PingTicker.Key(p.planetId, p.entityId)] = p;
            }
        }

        /// <summary>
        /// Clears the portal table so entries from a previously loaded game do not carry over into
        /// this one.
        /// </summary>
        public void IntoOtherSave()
        {
            PingTicker.Reset();
        }

        #endregion

        #region //Utilities

        // Every patch-install phase, registration step and event handler runs through this
        // fail-safe. Any exception gets logged and skipped, so the remaining phases keep going.
        internal static void Guard(string phase, System.Action action)
        {
            // The exception is logged and not rethrown. Callers therefore continue with whatever
            // state the failed action left.
            try
            {
                action();
            }
            catch (Exception ex)
            {
                SafeError("PING - " + phase + " failed", ex);
            }
        }

        // Logging is try-wrapped too: if the BepInEx logger is not set yet, Unity's log is used,
        // and a crash during a crash report helps nobody.
        internal static void SafeError(string msg, Exception ex)
        {
            try
            {
                // Before Awake sets Log, the full exception goes to Unity's log instead.
                if (Log != null)
                {
                    Log.LogError(msg + ": " + ex.Message);
                    Log.LogWarning(ex.StackTrace);
                }
                else
                {
                    Debug.LogError("[PING] " + msg + ": " + ex);
                }
            }
            catch
            {
            }
        }

        /// <summary>Finds the first existing field among the given names.</summary>
        private static FieldInfo FindField(Type type, params string[] names)
        {
            foreach (string n in names)
            {
                // Names are tried in the given order, so the earliest name that exists wins.
                FieldInfo f = type.GetField(n, AnyInstance);
                if (f != null) return f;
            }
            return null;
        }

        // Diagnostic: logs the proto's icon sprite (iconSprite
        // property or field) and its texture data.
        internal static void LogIcon(string label, object proto, string path)
        {
            if (proto == null) return;
            PropertyInfo spriteProperty = proto.GetType().GetProperty("iconSprite", AnyInstance);
            // The field is only searched for when no property of that name exists.
            FieldInfo spriteField = spriteProperty == null ? FindField(proto.GetType(), "iconSprite") : null;
            Sprite sprite = null;
            try
            {
                if (spriteProperty != null) sprite = spriteProperty.GetValue(proto, null) as Sprite;
                else if (spriteField != null) sprite = spriteField.GetValue(proto) as Sprite;
            }
            catch (Exception ex)
            {
                Log.LogWarning("PING icon: reading the sprite failed: " + ex.Message);
            }
            string textureInfo = "-";
            if (sprite != null && sprite.texture != null)
                textureInfo = sprite.texture.width + "x" + sprite.texture.height + ", format "
                   + sprite.texture.format + ", mips " + sprite.texture.mipmapCount + ", rect " + sprite.rect;
            Log.LogInfo("PING icon [" + label + "]: path='" + path + "', member found=" + (spriteProperty != null || spriteField != null)
                + ", sprite=" + (sprite != null ? sprite.name : "null") + ", texture=" + textureInfo + ".");
        }

        /// <summary>Best-effort field assignment via reflection; a missing field is silently skipped.</summary>
        private static void TrySetField(object target, object value, params string[] names)
        {
            // A value whose type does not fit the field makes SetValue throw. Every caller runs
            // inside Guard, so that error is logged and the step ends.
            FieldInfo f = FindField(target.GetType(), names);
            if (f != null) f.SetValue(target, value);
        }

        #endregion
    }

    /// <summary>Shared Harmony patch helpers.</summary>
    internal static class PatchHelper
    {
        public static HarmonyMethod Method(Type type, string name)
        {
            return new HarmonyMethod(AccessTools.Method(type, name));
        }

        /// <summary>Patches one target method if found; a missing target or a failing patch logs a warning and keeps going.</summary>
        public static bool TryPatch(Harmony harmony, Type type, string method,
            Type[] args = null, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null)
        {
            string display = type.Name + "." + method;
            try
            {
                // Passing null args matches the method by name only, while args selects a specific
                // overload.
                MethodInfo target = AccessTools.Method(type, method, args);
                if (target == null)
                {
                    PingPlugin.Log.LogWarning("PING: patch skipped, method not found: " + display);
                    return false;
                }
                harmony.Patch(target, prefix: prefix, postfix: postfix, transpiler: transpiler);
                return true;
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("PING: patch FAILED for " + display, ex);
                return false;
            }
        }
    }
}
