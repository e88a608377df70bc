/*
 * Registers a buildable portal item, its model and its assembler recipe with the game's prototype
 * database at startup. The vanilla accumulator supplies the icon, prefab, build settings and
 * power-node wiring, and an optional asset bundle beside the plugin can supply a custom model.
 * Startup runs in phases, each wrapped in Guard so a failing phase is logged and the later ones
 * still run: config, prototypes, a loading-finished hook, then Harmony patches. After the
 * prototype list is complete, the hook picks a free grid cell, attaches the recipe to an unlock
 * tech and copies power and material settings. Portal records held by PingTicker go to and from
 * the mod save in a versioned binary layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CommonAPI;
using CommonAPI.Systems;
using crecheng.DSPModSave;
using HarmonyLib;
using PingMod.Patches;
using UnityEngine;
using UnityEngine.Rendering;
using xiaoye97;

namespace PingMod
{
    // ============================================================
    //  PING - Portal Icarus Neural Gateway
    //
    //  Teleports via the native "fast travel" button in the galactic
    //  map. You only need to be standing on your own portal.
    //  Charges with surplus power, like the accumulator. Costs energy.
    // ============================================================
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(CommonAPIPlugin.GUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(LDBToolPlugin.MODGUID, BepInDependency.DependencyFlags.HardDependency)]
    [CommonAPISubmoduleDependency(
        ProtoRegistry.MODULE_NAME,
        CustomDescSystem.MODULE_NAME,
        UtilSystem.MODULE_NAME,
        CommonAPI.Systems.ModLocalization.LocalizationModule.MODULE_NAME)]
    public class PingPlugin : BaseUnityPlugin, IModCanSave
    {
        public const string MODID = "ping";
        public const string GUID = "org.dspmod.plugin.ping";
        public const string NAME = "PING - Portal Icarus Neural Gateway";
        public const string VERSION = "0.9.10";

        public const int PING_ITEM_ID = 3500;
        public const int PING_MODEL_ID = 699;
        public const int PING_RECIPE_ID = 3500;
        public const int UNLOCK_TECH_ID = 1512;

        // Vanilla accumulator (charging station), uses the prefab path as model source.
        private const int REFERENCE_ITEM_ID = 2206;
        /// <summary>
        /// Both markers are matched case-insensitively against a model's prefab path in
        /// IsAccumulatorReference. A path must contain the hint and must not contain the exclude
        /// text.
        /// </summary>
        private const string REFERENCE_PREFAB_HINT = "accumulator";
        private const string REFERENCE_PREFAB_EXCLUDE = "full"; // filters out the "accumfull" prefab

        /// <summary>
        /// Assigned first thing in Awake and null before that. SafeError checks for null and falls
        /// back to Unity's logger.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// These stay null when their registration fails. Every later step checks them before use.
        /// </summary>
        public static ItemProto PingItem;
        public static ModelProto PingModel;
        public static RecipeProto PingRecipe;

        // ---------------- Configuration ----------------
        public static ConfigEntry<float> EnergyPerLightYearMJ;
        public static ConfigEntry<float> MaxTravelDistanceLY;
        public static ConfigEntry<float> MaxEnergyStoredGJ;
        public static ConfigEntry<float> ChargingPowerMW;
        public static ConfigEntry<int> CooldownSeconds;
        public static ConfigEntry<float> WindowOpacity;
        public static ConfigEntry<bool> RemoveAllPortals;

        /// <summary>
        /// Comma-separated "id x count" pairs, read by ParseIngredients. Each pair becomes one
        /// recipe input slot.
        /// </summary>
        private const string DEFAULT_INGREDIENTS = "1305x20,1209x25,1210x50,1402x25,2206x100";
        private const int RECIPE_SECONDS = 40;
        private const float PODIUM_RADIUS = 3f;
        private const float GATE_MARGIN = 2f;

        // ---------------- Custom model bundle ----------------
        private const string CUSTOM_KEYWORD = "pingmod"; // bundle file name + resource keyword
        private const string CUSTOM_BUNDLE = "pingmod";
        private const string CUSTOM_PREFAB_PATH = "assets/pingmod/pingportal";
        private const string CUSTOM_ICON_PATH = "assets/pingmod/icon";

        private const byte SAVE_VERSION = 3;
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static float GateRange { get { return 5f; } }
        /// <summary>
        /// This and the getters below return built-in defaults while the config entries are
        /// unbound, for example when the config phase failed.
        /// </summary>
        public static float WindowAlpha { get { return WindowOpacity != null ? WindowOpacity.Value : 0.78f; } }
        /// <summary>
        /// Seconds are turned into ticks at 60 per second. The default 10 s gives 600 ticks.
        /// </summary>
        public static long CooldownTicks { get { return (CooldownSeconds != null ? CooldownSeconds.Value : 10) * 60L; } }
        public static double MaxTravelDistanceLightYears { get { return MaxTravelDistanceLY != null ? MaxTravelDistanceLY.Value : 50f; } }
        /// <summary>
        /// GJ to joules. The default 10 GJ gives 10,000,000,000 J.
        /// </summary>
        public static long MaxEnergyJoules { get { return (long)((MaxEnergyStoredGJ != null ? MaxEnergyStoredGJ.Value : 10f) * 1e9); } }
        /// <summary>
        /// MJ to joules. The default 192 MJ gives 192,000,000 J per light year.
        /// </summary>
        public static double EnergyPerLightYearJoules { get { return (EnergyPerLightYearMJ != null ? EnergyPerLightYearMJ.Value : 192f) * 1e6; } }
        /// <summary>
        /// Spreads the MW rating over 60 ticks per second and rounds. The default 150 MW gives
        /// 150e6 / 60 = 2,500,000 J per tick.
        /// </summary>
        public static long ChargeJoulesPerTick { get { return (long)Math.Round((ChargingPowerMW != null ? ChargingPowerMW.Value : 150f) * 1e6 / 60.0); } }

        /// <summary>
        /// Unity entry point. Config is bound before the other phases so the getters above read
        /// user values once they exist.
        /// </summary>
        void Awake()
        {
            Log = Logger; // keep that - SafeError falls back to UnityEngine.Debug if needed
            Log.LogInfo("PING v" + VERSION + " starting...");

            Guard("config", BindConfig);
            Guard("proto registration", RegisterProtos);
            // The handler is only subscribed here. It runs after the game has built the full
            // prototype lists, which grid placement and tech unlocking need.
            Guard("loading-finished hook", delegate
            {
                ProtoRegistry.onLoadingFinished += OnLoadingFinished;
            });
            Guard("harmony patches", InstallPatches);

            Log.LogInfo("PING v" + VERSION + " initialized.");
        }

        // ============================================================
        //  CONFIGURATION
        // ============================================================
        void BindConfig()
        {
            // BepInEx keeps each bound value inside its AcceptableValueRange. An edited file
            // cannot push these outside the listed bounds.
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

        // ============================================================
        //  PROTOTYPE REGISTRATION
        // ============================================================
        static void RegisterProtos()
        {
            // Registrations inside this block are made under this plugin's GUID.
            using (ProtoRegistry.StartModLoad(GUID))
            {
                // Order matters. The model needs PingItem, and the recipe copies the item's icon
                // path, which the model step may replace with the bundle icon.
                Guard("localization", RegisterLocalization);
                Guard("item", RegisterItem);
                Guard("model", RegisterModel);
                Guard("recipe", RegisterRecipe);
                // If the item failed to register, PingItem is null here. The resulting exception
                // is caught and logged by Guard.
                Guard("build bar", delegate { LDBTool.SetBuildBar(6, 1, PingItem.ID); });
            }
        }

        static void RegisterLocalization()
        {
            // Registers the name, description and recipe-name keys that the item and recipe refer
            // to, each with three language texts.
            CommonAPI.Systems.ModLocalization.LocalizationModule.RegisterTranslation("ping_gate",
                "PING Portal",
                "PING神经网关",
                "Portail PING");

            CommonAPI.Systems.ModLocalization.LocalizationModule.RegisterTranslation("ping_gateDesc",
                "PING - Portal Icarus Neural Gateway. Charges from surplus power like an accumulator. " +
                "While standing on the platform or within 2 m of it, open the Galactic Map, select a planet " +
                "and use the fast travel button to jump. The destination planet must also have a PING portal, " +
                "you arrive next to it. Cost: 192 MJ / Light-Year.",
                "PING - Icarus神经传输网关。像蓄电器一样充电。站在平台上或距离平台2米内时打开星图，" +
                "选择星球并点击快速旅行即可传送。目标星球也必须有网关，你会出现在它旁边。能耗：每光年192兆焦。",
                "PING - Portail Icarus Neural Gateway. Se charge avec le surplus d'énergie comme un accumulateur. " +
                "Sur la plateforme ou à moins de 2 m, ouvrez la carte galactique, sélectionnez une planète et utilisez le voyage rapide. " +
                "La planète de destination doit aussi posséder un portail PING, vous arrivez à côté. Coût : 192 MJ / année-lumière.");

            CommonAPI.Systems.ModLocalization.LocalizationModule.RegisterTranslation("ping_gateRecipe",
                "PING Portal", "PING神经网关", "Portail PING");
        }

        static void RegisterItem()
        {
            ItemProto reference = ResolveReferenceItem();
            // The item borrows the accumulator's icon when one is found, otherwise it gets a null
            // icon path. RegisterModel may later switch it to the bundle icon.
            PingItem = ProtoRegistry.RegisterItem(
                PING_ITEM_ID, "ping_gate", "ping_gateDesc",
                reference != null ? reference.IconPath : null,
                ProtoRegistry.GetGridIndex(2, 9, 10));
            // A failed registration leaves PingItem null. The recipe, build-bar and later steps
            // then skip or fail inside their own Guard.
            if (PingItem == null) return;

            PingItem.StackSize = 5;
            Log.LogInfo("PING item registered (id=" + PING_ITEM_ID + ").");
        }

        // Uses the vanilla accumulator prefab as source.
        static void RegisterModel()
        {
            ItemProto reference = ResolveReferenceItem();
            // Without a reference, no model is registered and PingModel stays null. LogDiagnostics
            // reports this later.
            if (reference == null)
            {
                Log.LogError("PING: no vanilla accumulator found (item " + REFERENCE_ITEM_ID + " / prefab hint '" + REFERENCE_PREFAB_HINT + "'). Model registration skipped.");
                return;
            }

            // The reference item's ModelIndex selects its model prototype, whose prefab path is
            // the fallback model for the portal.
            ModelProto refModel = LDB.models.Select(reference.ModelIndex);
            if (refModel == null || string.IsNullOrEmpty(refModel.PrefabPath))
            {
                Log.LogError("PING: reference model of item " + reference.ID + " is missing or has no prefab path.");
                return;
            }

            // The arrays are cloned so the portal's model gets its own copies and later edits to
            // them never touch the accumulator's. When the reference has none, a fixed fallback
            // list is used.
            int[] descFields = reference.DescFields != null && reference.DescFields.Length > 0
                ? (int[])reference.DescFields.Clone() : new int[] { 22, 11, 12, 1 };
            int[] upgrades = reference.Upgrades != null && reference.Upgrades.Length > 0
                ? (int[])reference.Upgrades.Clone() : new int[] { reference.ID, 0 };

            // External model bundle installed as a resource.
            // If the bundle is missing or broken, the vanilla accumulator model is used.
            string customPath = TryLoadCustomModel();
            // A non-null result means the bundle was installed as a resource, so its prefab path
            // can be loaded like a game path.
            string prefabPath = customPath != null ? customPath : refModel.PrefabPath;

            // Custom item icon from the bundle.
            if (customPath != null && PingItem != null)
            {
                // Only set when the bundle loaded, since the icon lives in the same bundle. The
                // recipe later copies this path.
                PingItem.IconPath = CUSTOM_ICON_PATH;
                Log.LogInfo("PING: item icon path set to '" + CUSTOM_ICON_PATH + "'.");
            }

            // Build index, build mode and upgrade list come from the accumulator, so the portal is
            // placed the same way.
            PingModel = ProtoRegistry.RegisterModel(
                PING_MODEL_ID,
                PingItem,
                /*preferabPath*/ prefabPath,
                /*materials*/ null,
                descFields,
                reference.BuildIndex,
                reference.BuildMode,
                upgrades);

            Log.LogInfo("PING model registered (id=" + PING_MODEL_ID + ", prefab='" + prefabPath + "', isNull=" + (PingModel == null) + ").");
        }

        // Loads the AssetBundle from the plugin folder, installs it as a
        // resource and returns its prefab path.
        static string TryLoadCustomModel()
        {
            try
            {
                // The bundle file sits next to the plugin DLL and is named after the keyword, with
                // no extension.
                string dir = Path.GetDirectoryName(typeof(PingPlugin).Assembly.Location);
                string bundlePath = Path.Combine(dir, CUSTOM_KEYWORD);
                // The file check comes first so a missing bundle gives a plain warning instead of
                // a load failure.
                if (!File.Exists(bundlePath))
                {
                    Log.LogWarning("PING: model bundle not found at '" + bundlePath + "'. Using the vanilla accumulator model.");
                    return null;
                }

                // The keyword given here is the one CUSTOM_PREFAB_PATH and CUSTOM_ICON_PATH
                // contain.
                ResourceData bundle = new ResourceData(GUID, CUSTOM_KEYWORD, dir);
                bundle.LoadAssetBundle(CUSTOM_BUNDLE);
                if (!bundle.HasAssetBundle())
                {
                    Log.LogWarning("PING: the model bundle could not be loaded. Using the vanilla accumulator model.");
                    return null;
                }

                // After this the registry can resolve asset paths under the keyword from the
                // bundle.
                ProtoRegistry.AddResource(bundle);
                Log.LogInfo("PING: custom model bundle loaded ('" + bundlePath + "'), prefab '" + CUSTOM_PREFAB_PATH + "'.");
                return CUSTOM_PREFAB_PATH;
            }
            catch (Exception ex)
            {
                // Any exception during loading is treated the same as a missing bundle: null is
                // returned and the vanilla prefab is used.
                SafeError("custom model bundle failed, using the vanilla accumulator model", ex);
                return null;
            }
        }

        // Prefer item 2206 if its prefab really is the accumulator, otherwise search the entire
        // item list for an item whose prefab path contains "accumulator"
        // (excludes "accumfull"). Null if nothing fits.
        static ItemProto ResolveReferenceItem()
        {
            // Fast path. The fixed ID is used only if its model really looks like the accumulator.
            ItemProto direct = LDB.items.Select(REFERENCE_ITEM_ID);
            if (IsAccumulatorReference(direct)) return direct;

            // Fallback scan in array order. The first match wins, and null entries are rejected by
            // IsAccumulatorReference.
            ItemProto[] all = LDB.items.dataArray;
            if (all == null) return null;
            foreach (ItemProto it in all)
            {
                if (IsAccumulatorReference(it)) return it;
            }
            return null;
        }

        static bool IsAccumulatorReference(ItemProto item)
        {
            // Rejects null items and non-positive IDs, which cannot be real prototypes.
            if (item == null || item.ID <= 0) return false;
            ModelProto model = LDB.models.Select(item.ModelIndex);
            string path = model != null ? model.PrefabPath : null;
            // Example: a path containing "Accumulator" passes. A path also containing "accumfull"
            // fails on the exclude check.
            return !string.IsNullOrEmpty(path)
                && path.IndexOf(REFERENCE_PREFAB_HINT, StringComparison.OrdinalIgnoreCase) >= 0
                && path.IndexOf(REFERENCE_PREFAB_EXCLUDE, StringComparison.OrdinalIgnoreCase) < 0;
        }

        // ============================================================
        //  CRAFTING RECIPE
        // ============================================================
        static void RegisterRecipe()
        {
            // A recipe needs an output item, so nothing is registered without PingItem.
            if (PingItem == null) return;

            // "itemIdxcount,..."
            List<int> ids = new List<int>();
            List<int> counts = new List<int>();
            // The two lists are filled in step and always stay the same length.
            ParseIngredients(DEFAULT_INGREDIENTS, ids, counts);
            if (ids.Count == 0)
            {
                Log.LogWarning("PING: the configured ingredients are empty or invalid, using the defaults.");
                ParseIngredients(DEFAULT_INGREDIENTS, ids, counts);
            }
            // Crafting has at most 6 slots, keep only the first 6.
            if (ids.Count > 6)
            {
                Log.LogWarning("PING: more than 6 ingredients configured, only the first 6 are used.");
                // Both lists are cut at the same index, so every remaining id keeps its own count.
                ids.RemoveRange(6, ids.Count - 6);
                counts.RemoveRange(6, counts.Count - 6);
            }
            int[] itemIds = ids.ToArray();
            int[] itemCounts = counts.ToArray();

            // Ingredients that do not exist in this game version are left out.
            List<int> kIds = new List<int>();
            List<int> kCounts = new List<int>();
            // An ID with no prototype in LDB.items is dropped together with its count, so the
            // pairs stay aligned. Dropping all of them gives a recipe with no inputs.
            for (int i = 0; i < itemIds.Length; i++)
            {
                if (LDB.items.Select(itemIds[i]) == null)
                {
                    Log.LogWarning("PING: recipe ingredient " + itemIds[i] + " does not exist in this game version and was left out.");
                    continue;
                }
                kIds.Add(itemIds[i]);
                kCounts.Add(itemCounts[i]);
            }

            // The time is given in ticks: 40 s × 60 = 2400. The output is one portal.
            PingRecipe = ProtoRegistry.RegisterRecipe(
                PING_RECIPE_ID,
                ERecipeType.Assemble,
                RECIPE_SECONDS * 60,
                kIds.ToArray(),
                kCounts.ToArray(),
                new int[] { PingItem.ID },
                new int[] { 1 },
                "ping_gateDesc",
                0);
            if (PingRecipe == null) return;

            // These are set by reflection under the listed field names. When no listed name
            // exists, the call does nothing.
            TrySetField(PingRecipe, "ping_gateRecipe", "name");
            TrySetField(PingRecipe, "ping_gateDesc", "desc");
            // The boxed int must match the found field's type, or SetValue throws. Guard around
            // RegisterProtos then catches it.
            TrySetField(PingRecipe, 1, "proliferateEffect", "ProliferateEffect");
            // The recipe uses the item icon.
            if (PingItem != null) PingRecipe.IconPath = PingItem.IconPath;
            Log.LogInfo("PING recipe registered (id=" + PING_RECIPE_ID + ", " + kIds.Count + " ingredients).");
        }

        static void ParseIngredients(string text, List<int> ids, List<int> counts)
        {
            // Entries may be separated by commas or semicolons. A null text is treated as empty,
            // and blank entries are skipped.
            foreach (string raw in (text ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Each entry splits on x, X, colon or star. "1305x20" becomes ["1305", "20"], and
                // "1305:20" or "1305*20" give the same.
                string[] p = raw.Trim().Split(new char[] { 'x', 'X', ':', '*' }, StringSplitOptions.RemoveEmptyEntries);
                int id, cnt;
                // An entry with more or fewer than two parts, a non-number, or an ID or count at
                // or below zero is logged and skipped. For example, "12x" splits to one part.
                if (p.Length != 2 || !int.TryParse(p[0].Trim(), out id) || !int.TryParse(p[1].Trim(), out cnt) || id <= 0 || cnt <= 0)
                {
                    Log.LogWarning("PING: could not read ingredient '" + raw.Trim() + "' (expected itemIdxcount, e.g. 1305x20).");
                    continue;
                }
                ids.Add(id);
                counts.Add(cnt);
            }
        }

        // Places PING on the page of the reference accumulator: first to the
        // right of it in the same row, then row by row from the top of the page.
        static void AssignGridIndex()
        {
            // Runs from the loading-finished hook, when all items and recipes exist, so the taken
            // set is complete.
            if (PingItem == null) return;

            // Collects every used grid cell of items and recipes. The portal's own item and recipe
            // are left out so a cell they already hold counts as free.
            HashSet<int> taken = new HashSet<int>();
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                ItemProto it = LDB.items.dataArray[i];
                if (it != null && it != PingItem && it.GridIndex > 0) taken.Add(it.GridIndex);
            }
            for (int i = 0; i < LDB.recipes.dataArray.Length; i++)
            {
                RecipeProto r = LDB.recipes.dataArray[i];
                if (r != null && r != PingRecipe && r.GridIndex > 0) taken.Add(r.GridIndex);
            }

            ItemProto reference = ResolveReferenceItem();
            // A reference below 1101 has no usable cell, so it falls back to 2101.
            int baseCell = reference != null && reference.GridIndex >= 1101 ? reference.GridIndex : 2101;

            // A cell is page × 1000 + row × 100 + column. For example, 2310 gives page 2, row 3,
            // column 10.
            int pageIdx = baseCell / 1000;
            int rowIdx = (baseCell - pageIdx * 1000) / 100;
            int colIdx = baseCell % 100;

            int cell = 0;
            // Pass 0 starts right of the reference, for example 2311 to 2314, then rows 4 to 8.
            // Pass 1 rescans the same page from row 1, column 1. Rows run 1–8 and columns 1–14.
            for (int pass = 0; pass < 2 && cell == 0; pass++)
            {
                int fromR = (pass == 0) ? rowIdx : 1;
                for (int r = fromR; r <= 8 && cell == 0; r++)
                {
                    // Only the reference's own row starts after its column in pass 0. Every other
                    // row starts at column 1.
                    int fromC = (pass == 0 && r == rowIdx) ? colIdx + 1 : 1;
                    for (int c = fromC; c <= 14; c++)
                    {
                        int candidate = pageIdx * 1000 + r * 100 + c;
                        if (!taken.Contains(candidate)) { cell = candidate; break; }
                    }
                }
            }

            // Zero means every cell on the page was taken in both passes. Grid indexes are then
            // left as they were.
            if (cell == 0)
            {
                Log.LogWarning("PING: no free grid cell found on page " + pageIdx + ". The recipe may not be visible in the assembler.");
                return;
            }
            // Item and recipe share one cell, so the recipe shows at the item's position.
            PingItem.GridIndex = cell;
            if (PingRecipe != null) PingRecipe.GridIndex = cell;
            Log.LogInfo("PING grid cell: " + cell + " (page " + pageIdx + ", row " + (cell % 1000 / 100) + ", column " + (cell % 100) + ").");
        }

        // ============================================================
        //  HARMONY PATCHES
        // ============================================================
        void InstallPatches()
        {
            // One Harmony instance under the plugin GUID is shared by all four patch installers.
            var harmony = new Harmony(GUID);
            // Patches are installed one by one and isolated, a broken method
            // signature in one patch class must NOT keep the rest (or the model)
            // from loading.
            Guard("fast-travel button patches", delegate { FastTravelPatch.Install(harmony); });
            Guard("starmap teleport patch", delegate { PingStarmapPatch.Install(harmony); });
            Guard("target window patches", delegate { PingUiPatch.Install(harmony); });
            Guard("factory tick patch", delegate { PingTicker.Install(harmony); });
        }

        // ============================================================
        //  LOADING FINISHED - diagnostics after the proto list is built
        // ============================================================
        static void OnLoadingFinished()
        {
            // Each step is guarded separately, so a failure in placement or tech lookup still lets
            // power and materials be applied.
            Guard("grid cell", AssignGridIndex);
            Guard("attach recipe to tech", AttachRecipeToTech);
            // Repeats the build-bar assignment made during registration, this time after loading
            // has finished.
            Guard("build bar", delegate { if (PingItem != null) LDBTool.SetBuildBar(6, 1, PingItem.ID); });
            Guard("diagnostics", LogDiagnostics);
            Guard("reference size", LogReferenceSize);
            Guard("game materials and power", ApplyGameMaterialsAndPower);
        }

        // Copies the accumulator's power node setup and builds the portal's
        // render materials from the vanilla accumulator materials.
        static void ApplyGameMaterialsAndPower()
        {
            // Runs after loading, when prefab descriptions exist on both items.
            if (PingItem == null) return;

            ItemProto reference = ResolveReferenceItem();
            PrefabDesc refDesc = reference != null ? reference.prefabDesc : null;
            PrefabDesc myDesc = PingItem.prefabDesc;
            if (myDesc == null || refDesc == null)
            {
                Log.LogWarning("PING: prefab descriptions missing, cannot apply materials and wiring.");
                return;
            }

            // Logging before and after lets the log show which power fields the copy changed.
            LogPower("vanilla accumulator", refDesc);
            LogPower("PING portal (before)", myDesc);

            // Power node, cable connection distance and cover radius of the accumulator:
            myDesc.isPowerNode = refDesc.isPowerNode;
            // Only node, connection distance and cover radius are copied. Accumulator charge
            // fields are left as the prefab sets them.
            myDesc.powerConnectDistance = refDesc.powerConnectDistance;
            myDesc.powerCoverRadius = refDesc.powerCoverRadius;

            LogPower("PING portal (after)", myDesc);

            // Materials are only rebuilt for the custom model.
            if (PingModel == null || string.IsNullOrEmpty(PingModel.PrefabPath)
                || PingModel.PrefabPath.IndexOf("pingmod", StringComparison.Ordinal) < 0)
                return;

            // Only the bundle model reaches this point. Only the first LOD level's materials are
            // rebuilt.
            Material[][] refLod = refDesc.lodMaterials;
            Material[][] myLod = myDesc.lodMaterials;
            // Requires at least one reference material and a first LOD array on the portal.
            // Otherwise there is nothing to clone from or into.
            if (refLod == null || refLod.Length == 0 || refLod[0] == null || refLod[0].Length == 0
                || myLod == null || myLod.Length == 0 || myLod[0] == null)
            {
                Log.LogWarning("PING: no materials available to copy.");
                return;
            }

            LogMaterial("vanilla accumulator material", refLod[0][0]);

            // One rebuilt material per bundle material. Extra bundle slots reuse the last
            // reference material: with 3 slots and 2 references, the indexes are 0, 1, 1.
            Material[] mats = myLod[0];
            Material[] rebuilt = new Material[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                // Clone the vanilla material and take over the bundle material's textures.
                Material m = new Material(refLod[0][Math.Min(i, refLod[0].Length - 1)]);
                // The clone keeps the game shader and settings. Only the textures found by
                // CopyTextures come from the bundle.
                m.name = "PING_" + i;
                CopyTextures(mats[i], m, i);
                // Backface culling off: the model geometry does not have it.
                if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 0);
                rebuilt[i] = m;
            }
            // The new array replaces the old one, so the bundle materials are no longer referenced
            // by this LOD.
            myLod[0] = rebuilt;
            Log.LogInfo("PING: " + rebuilt.Length + " game materials applied to the portal model.");
        }

        // Checks each texture property of the target shader and,
        // if the bundle material has the matching texture, copies it.
        static void CopyTextures(Material from, Material to, int index)
        {
            // Works from the target shader's property list. Bundle textures with no matching
            // property in that shader are ignored.
            if (from == null || to == null || to.shader == null) return;
            Shader sh = to.shader;
            int n = sh.GetPropertyCount();
            for (int i = 0; i < n; i++)
            {
                // Only texture properties are candidates. Colors and floats stay as cloned from
                // the vanilla material.
                if (sh.GetPropertyType(i) != ShaderPropertyType.Texture) continue;
                string name = sh.GetPropertyName(i);
                string lower = name.ToLowerInvariant();
                // Properties named like "jitter" are never touched and keep the vanilla texture.
                if (lower.Contains("jitter")) continue;

                string key = null;
                // Checks run in order and the first match wins. "_MainTex" must match exactly, and
                // then normal or bump, "emi", and "ms" or "metal" are tested as substrings of the
                // lowercased name.
                if (name == "_MainTex") key = "_MainTex";
                else if (lower.Contains("normal") || lower.Contains("bump")) key = "_BumpMap";
                else if (lower.Contains("emi")) key = "_EmissionMap";
                else if (lower.Contains("ms") || lower.Contains("metal")) key = "_MetallicGlossMap";

                // Skips unmapped properties and bundle materials whose shader lacks the source
                // property.
                if (key == null || !from.HasProperty(key)) continue;
                Texture tex = from.GetTexture(key);
                // For a null bundle texture, normal and emission get the engine's neutral normal
                // or black texture. A metallic slot keeps the cloned vanilla texture.
                if (tex == null)
                {
                    // A missing normal or emission map is set to a neutral texture.
                    if (key == "_BumpMap") to.SetTexture(name, Texture2D.normalTexture);
                    else if (key == "_EmissionMap") to.SetTexture(name, Texture2D.blackTexture);
                    Log.LogInfo("PING: material " + index + ": no '" + key + "' in the bundle, '" + name + "' set to " + (key == "_MetallicGlossMap" ? "the vanilla texture" : "a neutral texture") + ".");
                    continue;
                }
                // Writes under the target shader's own property name, which may differ from the
                // bundle key, for example a normal map read from "_BumpMap".
                to.SetTexture(name, tex);
                Log.LogInfo("PING: material " + index + ": '" + name + "' <- bundle texture '" + tex.name + "' (" + key + ").");
            }
        }

        static void LogPower(string label, PrefabDesc d)
        {
            // Called with non-null descriptions only. ApplyGameMaterialsAndPower checks both
            // before logging.
            Log.LogInfo("PING power [" + label + "]: "
                + "isAccumulator=" + d.isAccumulator
                + " isPowerNode=" + d.isPowerNode
                + " isPowerConsumer=" + d.isPowerConsumer + " "
                + "powerPoint=" + d.powerPoint
                + " connectDistance=" + d.powerConnectDistance
                + " coverRadius=" + d.powerCoverRadius + " "
                + "input=" + d.inputEnergyPerTick
                + " output=" + d.outputEnergyPerTick
                + " max=" + d.maxAcuEnergy
                + " hasBuildCollider=" + d.hasBuildCollider);
        }

        // All properties of the shader with the material's color and float values.
        static void LogMaterial(string label, Material m)
        {
            // A material without a shader has no property list, so nothing is logged.
            if (m == null || m.shader == null) return;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Shader sh = m.shader;
            int n = sh.GetPropertyCount();
            // Each property appears as name:type. Colors add "=" and RGBA hex, floats and ranges
            // add "=" and the value, and textures have no value.
            for (int i = 0; i < n; i++)
            {
                string pn = sh.GetPropertyName(i);
                ShaderPropertyType type = sh.GetPropertyType(i);
                sb.Append(pn).Append(':').Append(type);
                // Color and float are the only property types whose value is written.
                if (type == ShaderPropertyType.Color)
                {
                    sb.Append('=').Append(ColorUtility.ToHtmlStringRGBA(m.GetColor(pn)));
                }
                else if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Range)
                {
                    sb.Append('=').Append(m.GetFloat(pn));
                }
                sb.Append("  ");
            }
            Log.LogInfo("PING material [" + label + "] shader='" + sh.name + "' properties: " + sb);
        }

        // Logs the size data of the vanilla accumulator (item 2206) for comparison.
        static void LogReferenceSize()
        {
            // Reads the fixed item ID directly, not ResolveReferenceItem, so it reports on that
            // item even when the scan picked another.
            ItemProto reference = LDB.items.Select(REFERENCE_ITEM_ID);
            PrefabDesc d = reference != null ? reference.prefabDesc : null;
            if (d == null)
            {
                Log.LogWarning("PING: reference accumulator has no prefabDesc.");
                return;
            }
            // A null LOD distance array is shown as "-". Otherwise the values are joined with ",
            // ".
            string lods = d.lodDistances == null ? "-" : string.Join(", ", new List<float>(d.lodDistances).ConvertAll(delegate(float v) { return v.ToString(); }).ToArray());
            Log.LogInfo("PING ref accumulator: buildCollider.ext=" + d.buildCollider.ext + " buildCollider.pos=" + d.buildCollider.pos + " "
                + "selectCenter=" + d.selectCenter + " selectSize=" + d.selectSize + " cullingHeight=" + d.cullingHeight + " "
                + "roughHeight=" + d.roughHeight + " lodCount=" + d.lodCount + " lodDistances=[" + lods + "]");
        }

        static void AttachRecipeToTech()
        {
            // Runs from the loading-finished hook, after tech prototypes are loaded.
            if (PingRecipe == null) return;

            // A missing tech or one with ID 0 is treated as absent.
            TechProto tech = LDB.techs.Select(UNLOCK_TECH_ID);
            if (tech == null || tech.ID == 0)
            {
                Log.LogWarning("PING: tech " + UNLOCK_TECH_ID + " not found. Unlocking the recipe directly instead.");
                // Without a tech to unlock it, the recipe's lock flag is cleared by reflection so
                // it is available from the start.
                TrySetField(PingRecipe, false, "Locked", "locked");
                return;
            }

            // The first existing field name in the list is used.
            FieldInfo f = FindField(typeof(TechProto), "UnlockRecipes", "unlockRecipeIds", "UnlockRecipeIds");
            if (f == null)
            {
                Log.LogError("PING: TechProto has no recipe-unlock field (tried UnlockRecipes/unlockRecipeIds/UnlockRecipeIds). Recipe NOT attached!");
                return;
            }

            // A null field value is treated as an empty list.
            List<int> arr = new List<int>(f.GetValue(tech) as int[] ?? new int[0]);
            // The ID is appended only if absent, so running this again leaves a single entry.
            if (!arr.Contains(PingRecipe.ID))
            {
                arr.Add(PingRecipe.ID);
                f.SetValue(tech, arr.ToArray());
            }
            Log.LogInfo("PING recipe attached to tech: " + tech.name + " (id=" + tech.ID + ")");
        }

        static void LogDiagnostics()
        {
            // Item or model missing means an earlier registration step failed or was skipped.
            if (PingItem == null || PingModel == null)
            {
                Log.LogWarning("PING: item or model was not registered.");
                return;
            }

            PrefabDesc desc = PingItem.prefabDesc;
            Log.LogInfo("PING model prefab: '" + PingModel.PrefabPath + "', isAccumulator=" + (desc != null && desc.isAccumulator) + ".");
            // Charging relies on the prefab being an accumulator. The check reads the loaded
            // description, not the registration settings.
            if (desc == null || !desc.isAccumulator)
                Log.LogWarning("PING: the portal prefab is not an accumulator. It will not charge from the grid!");
        }

        // ============================================================
        //  SAVE GAME DATA
        // ============================================================
        public void Export(BinaryWriter w)
        {
            // v1: entityId | energy | energy | cooldownUntilTick | planetId
            // v2: planetId | entityId | energy | energy | cooldownUntilTick
            // v3: planetId | entityId | localPos(x,y,z) | cooldown  (energy removed)
            w.Write((byte)3);
            // Layout: a version byte, the portal count, then per portal planet ID, entity ID,
            // three floats of local position and the cooldown tick.
            w.Write(PingTicker.AllPortals.Count);
            // Written in dictionary order. Import does not depend on order, since it keys each
            // record by planet and entity.
            foreach (PortalData p in PingTicker.AllPortals.Values)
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
            // Clears before reading, so an unsupported version or a save with no records leaves no
            // portals from an earlier game.
            PingTicker.Reset();
            byte ver = r.ReadByte();
            // Versions above 3 are skipped after the version byte and nothing else is read.
            // Versions 1 to 3 are accepted.
            if (ver > 3)
            {
                Log.LogWarning("PING: save data version " + ver + " is newer than supported (" + SAVE_VERSION + "), ignoring it.");
                return;
            }
            // Each branch reads exactly the fields its version wrote, so the reader stays aligned
            // for the next record.
            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                PortalData p = new PortalData();
                // Only version 3 stores a position, so only it marks posKnown. Older records keep
                // the PortalData defaults.
                if (ver >= 3)
                {
                    p.planetId = r.ReadInt32();
                    p.entityId = r.ReadInt32();
                    p.localPos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    p.posKnown = true;
                    p.cooldownUntilTick = r.ReadInt64();
                }
                else if (ver == 2)
                {
                    // The double and int read here are discarded only to move past them.
                    p.planetId = r.ReadInt32();
                    p.entityId = r.ReadInt32();
                    r.ReadDouble();   // energy from v2, no longer used
                    r.ReadInt32();   // energy from v2, no longer used
                    p.cooldownUntilTick = r.ReadInt64();
                }
                else
                {
                    // Version 1 keeps the same fields as version 2 but stores planet ID last,
                    // after the cooldown.
                    p.entityId = r.ReadInt32();
                    r.ReadDouble();
                    r.ReadInt32();
                    p.cooldownUntilTick = r.ReadInt64();
                    p.planetId = r.ReadInt32();
                }
                // A later record with the same planet and entity replaces the earlier one.
                PingTicker.AllPortals[PingTicker.Key(p.planetId, p.entityId)] = p;
            }
        }

        public void IntoOtherSave()
        {
            // Clears the portal registry when a game without this mod's data is loaded, so portals
            // of the previous game do not carry over.
            PingTicker.Reset();
        }

        // ============================================================
        //  UTILITY
        // ============================================================
        internal static void Guard(string phase, Action action)
        {
            // Catches every exception from the action and logs it with the phase name. The caller
            // continues with its next step.
            try { action(); }
            catch (Exception ex) { SafeError("PING - " + phase + " failed", ex); }
        }

        // logs via ManualLogSource, and if that is not available yet (early
        // Awake) via UnityEngine.Debug - the exception must NOT be lost silently!
        internal static void SafeError(string msg, Exception ex)
        {
            // The outer catch swallows any failure inside logging itself, so SafeError never
            // throws to its caller.
            try
            {
                // With the plugin logger, the message goes out as an error and the stack trace as
                // a separate warning.
                if (PingPlugin.Log != null)
                {
                    PingPlugin.Log.LogError(msg + ": " + ex.Message);
                    PingPlugin.Log.LogWarning(ex.StackTrace);
                }
                else
                {
                    // Before Awake sets Log, the full exception text goes to Unity's log with a
                    // prefix.
                    UnityEngine.Debug.LogError("[PING] " + msg + ": " + (ex != null ? ex.ToString() : null));
                }
            }
            catch { }
        }

        static FieldInfo FindField(Type type, params string[] names)
        {
            foreach (string name in names)
            {
                // Public and non-public instance fields are searched. Static fields are not found.
                FieldInfo f = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) return f;
            }
            return null;
        }

        static void TrySetField(object target, object value, params string[] names)
        {
            // The field is looked up on the runtime type of the target, not the declared type.
            FieldInfo f = FindField(target.GetType(), names);
            // A missing field is ignored silently. Callers that must know, like
            // AttachRecipeToTech, use FindField and check the result themselves.
            if (f != null) f.SetValue(target, value);
        }
    }
}
