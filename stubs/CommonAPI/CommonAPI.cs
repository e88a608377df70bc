// Small working replacement for CommonAPI, the modding library: the proto registry (items, models and recipes
// go into the game's LDB), asset bundles as resources, the loading-finished event and mod translations.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CommonAPI
{
    public class CommonAPIPlugin
    {
        public const string GUID = "commonapi";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependencyAttribute : Attribute
    {
        public string[] SubmoduleNames;

        public CommonAPISubmoduleDependencyAttribute(params string[] submoduleNames)
        {
            SubmoduleNames = submoduleNames;
        }
    }

    // A mod's asset bundle; once added as a resource, every asset path holding the keyword loads from it.
    public class ResourceData
    {
        public string modId;
        public string keyword;
        public string modPath;
        public AssetBundle bundle;

        public ResourceData(string modId, string keyword, string modPath)
        {
            this.modId = modId;
            this.keyword = keyword;
            this.modPath = modPath;
        }

        public void LoadAssetBundle(string bundleName)
        {
            bundle = AssetBundle.LoadFromFile(Path.Combine(modPath, bundleName));
        }

        public bool HasAssetBundle()
        {
            return bundle != null;
        }
    }
}

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
        // Raised when the game has loaded its protos, every mod's included.
        public static event Action onLoadingFinished;

        private static string loadingMod;

        static ProtoRegistry()
        {
            GameLoader.onLoaded += () => { if (onLoadingFinished != null) onLoadingFinished(); };
        }

        // Registrations are only taken inside a mod's load scope.
        public static IDisposable StartModLoad(string modGuid)
        {
            loadingMod = modGuid;
            return new LoadScope();
        }

        public static int GetGridIndex(int tab, int y, int x)
        {
            return tab * 1000 + y * 100 + x;
        }

        public static void AddResource(ResourceData resource)
        {
            Resources.loaders.Add((path, type) =>
                path != null && path.Contains(resource.keyword) ? resource.bundle.LoadAsset(path, type) : null);
        }

        public static ItemProto RegisterItem(int id, string name, string description, string iconPath, int gridIndex)
        {
            CheckLoading();
            var item = new ItemProto { ID = id, name = name, Description = description, IconPath = iconPath, GridIndex = gridIndex, StackSize = 50 };
            LDB.items.Add(item);
            return item;
        }

        /// <summary>
        /// mats is ignored in this stub. CommonAPI uses the given materials on the model in place
        /// of the prefab's own.
        /// </summary>
        public static ModelProto RegisterModel(int id, ItemProto proto, string prefabPath, Material[] mats,
            int[] descFields, int buildIndex, int buildMode, int[] upgradesIDs)
        {
            CheckLoading();
            var model = new ModelProto { ID = id, name = proto.name, PrefabPath = prefabPath };
            LDB.models.Add(model);
            proto.ModelIndex = id;
            proto.BuildIndex = buildIndex;
            proto.BuildMode = buildMode;
            proto.DescFields = descFields;
            proto.Upgrades = upgradesIDs;
            return model;
        }

        /// <summary>
        /// techID is ignored in this stub. CommonAPI adds the recipe to that tech's unlocks.
        /// </summary>
        public static RecipeProto RegisterRecipe(int id, ERecipeType type, int time, int[] input, int[] inCounts,
            int[] output, int[] outCounts, string description, int techID)
        {
            CheckLoading();
            var recipe = new RecipeProto
            {
                ID = id, Type = type, TimeSpend = time, Items = input, ItemCounts = inCounts,
                Results = output, ResultCounts = outCounts, desc = description
            };
            LDB.recipes.Add(recipe);
            return recipe;
        }

        private static void CheckLoading()
        {
            if (loadingMod == null) throw new InvalidOperationException("Protos can only be registered inside ProtoRegistry.StartModLoad.");
        }

        private class LoadScope : IDisposable
        {
            public void Dispose()
            {
                loadingMod = null;
            }
        }
    }

    public static class CustomDescSystem
    {
    }

    public static class UtilSystem
    {
    }
}

namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        // key -> English, Chinese, French
        public static readonly Dictionary<string, string[]> translations = new Dictionary<string, string[]>();

        public static void RegisterTranslation(string key, string enTrans, string cnTrans, string frTrans)
        {
            translations[key] = new[] { enTrans, cnTrans, frTrans };
        }
    }
}
