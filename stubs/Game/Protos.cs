// Stand-in for the game's proto data (plain): LDB and its tables, the protos, the prefab description, and the
// game's loading (the game's own protos and assets, then each model's prefab description from its prefab).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research = 15 }

public class Proto
{
    public int ID;
    public string name;
}

public class ItemProto : Proto
{
    public string Description;
    public string IconPath;
    public int GridIndex;
    public int StackSize;
    public int ModelIndex;
    public int BuildIndex;
    public int BuildMode;
    public int[] DescFields;
    public int[] Upgrades;
    public PrefabDesc prefabDesc;
    public Sprite iconSprite;
}

public class ModelProto : Proto
{
    public string PrefabPath;
    public PrefabDesc prefabDesc;
}

public class RecipeProto : Proto
{
    public string desc;
    public ERecipeType Type;
    public int TimeSpend;
    public int[] Items;
    public int[] ItemCounts;
    public int[] Results;
    public int[] ResultCounts;
    public int GridIndex;
    public string IconPath;
    public bool Locked = true;
    public Sprite iconSprite;
}

public class TechProto : Proto
{
    public int[] UnlockRecipes;
}

public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];

    public T Select(int id)
    {
        foreach (T proto in dataArray)
            if (proto != null && proto.ID == id) return proto;
        return null;
    }

    // A proto of an id already held replaces it.
    public void Add(T proto)
    {
        var list = new List<T>(dataArray);
        list.RemoveAll(p => p.ID == proto.ID);
        list.Add(proto);
        dataArray = list.ToArray();
    }
}

public static class LDB
{
    private static ProtoSet<ItemProto> _items;
    private static ProtoSet<ModelProto> _models;
    private static ProtoSet<RecipeProto> _recipes;
    private static ProtoSet<TechProto> _techs;

    // The game's own protos are read on first use, as the game does.
    public static ProtoSet<ItemProto> items { get { Read(); return _items; } }
    public static ProtoSet<ModelProto> models { get { Read(); return _models; } }
    public static ProtoSet<RecipeProto> recipes { get { Read(); return _recipes; } }
    public static ProtoSet<TechProto> techs { get { Read(); return _techs; } }

    private static void Read()
    {
        if (_items != null) return;
        _items = new ProtoSet<ItemProto>();
        _models = new ProtoSet<ModelProto>();
        _recipes = new ProtoSet<RecipeProto>();
        _techs = new ProtoSet<TechProto>();
        GameLoader.ReadGameProtos();
    }
}

// What a building's prefab says of it: power, rendering, and its LOD meshes and materials.
public class PrefabDesc
{
    public int modelIndex;
    public bool isAccumulator;
    public bool isPowerNode;
    public float powerConnectDistance;
    public float powerCoverRadius;
    public long maxAcuEnergy;
    public long inputEnergyPerTick;
    public long outputEnergyPerTick;
    public float cullingHeight;
    public bool castShadow;
    public bool recvShadow;
    public Mesh[] lodMeshes;
    public Material[][] lodMaterials;

    public PrefabDesc(int modelIndex, GameObject prefab)
    {
        this.modelIndex = modelIndex;
        if (prefab == null) return;
        var power = prefab.GetComponent<BuildingPower>();
        if (power != null)
        {
            isAccumulator = power.isAccumulator;
            isPowerNode = power.isPowerNode;
            powerConnectDistance = power.connectDistance;
            powerCoverRadius = power.coverRadius;
            maxAcuEnergy = power.maxAcuEnergy;
            inputEnergyPerTick = power.inputEnergyPerTick;
            outputEnergyPerTick = power.outputEnergyPerTick;
        }
        var filter = prefab.GetComponent<MeshFilter>();
        var renderer = prefab.GetComponent<MeshRenderer>();
        lodMeshes = new[] { filter != null ? filter.sharedMesh : null };
        lodMaterials = new[] { renderer != null ? renderer.sharedMaterials : null };
        Bounds bounds = lodMeshes[0] != null ? lodMeshes[0].bounds : new Bounds();
        cullingHeight = bounds.center.y + bounds.size.y * 0.5f;
        castShadow = true;
        recvShadow = true;
    }
}

// The power part of a building's prefab.
public class BuildingPower : MonoBehaviour
{
    public bool isAccumulator;
    public bool isPowerNode;
    public float connectDistance;
    public float coverRadius;
    public long maxAcuEnergy;
    public long inputEnergyPerTick;
    public long outputEnergyPerTick;
}

// The game's loading: its own protos and assets, then the prefab description of every model and item.
public static class GameLoader
{
    public static event Action onLoaded;

    public static void Load()
    {
        foreach (ModelProto model in LDB.models.dataArray)
            model.prefabDesc = new PrefabDesc(model.ID, Resources.Load<GameObject>(model.PrefabPath));
        foreach (ItemProto item in LDB.items.dataArray)
        {
            item.prefabDesc = LDB.models.Select(item.ModelIndex)?.prefabDesc;
            item.iconSprite = Resources.Load<Sprite>(item.IconPath);
        }
        foreach (RecipeProto recipe in LDB.recipes.dataArray)
            recipe.iconSprite = Resources.Load<Sprite>(recipe.IconPath);
        if (onLoaded != null) onLoaded();
    }

    /// <summary>
    /// Only this handful of items, models, one recipe and one tech exist in this stub. The game
    /// reads its full proto sets from its resources.
    /// </summary>
    internal static void ReadGameProtos()
    {
        Item(1209, "Graviton lens", 0, 1209, 0);
        Item(1210, "Space warper", 0, 1210, 0);
        Item(1305, "Quantum chip", 0, 1305, 0);
        Item(1402, "Particle container", 0, 1402, 0);
        Item(2201, "Tesla tower", 44, 2301, 601);
        Item(2206, "Accumulator", 46, 2305, 603);
        Item(2207, "Accumulator (full)", 47, 2306, 0);
        Item(2203, "Wind turbine", 45, 2302, 602);
        Model(44, "Entities/Prefabs/tesla-tower", false, 0, 0);
        Model(45, "Entities/Prefabs/wind-turbine", false, 0, 0);
        Model(46, "Entities/Prefabs/accumulator", true, 0, 1800000000);
        Model(47, "Entities/Prefabs/accumulator-full", true, 1800000000, 1800000000);
        LDB.recipes.Add(new RecipeProto { ID = 76, name = "Accumulator", IconPath = "Icons/ItemRecipe/2206", Type = ERecipeType.Assemble, GridIndex = 2307, Results = new[] { 2206 }, ResultCounts = new[] { 1 } });
        LDB.techs.Add(new TechProto { ID = 1512, name = "Energy storage", UnlockRecipes = new[] { 76 } });
    }

    private static void Item(int id, string name, int model, int grid, int buildIndex)
    {
        string icon = "Icons/ItemRecipe/" + id;
        LDB.items.Add(new ItemProto { ID = id, name = name, IconPath = icon, GridIndex = grid, StackSize = 50, ModelIndex = model, BuildIndex = buildIndex, DescFields = model > 0 ? new[] { 22, 11, 12, 1 } : null });
        // Each icon here is a blank 80 x 80 sprite, not the game's icon art.
        Resources.assets[icon] = Sprite.Create(new Texture2D(80, 80) { name = name }, new Rect(0, 0, 80, 80), new Vector2(0.5f, 0.5f));
    }

    private static void Model(int id, string prefabPath, bool accumulator, long stored, long max)
    {
        LDB.models.Add(new ModelProto { ID = id, name = prefabPath, PrefabPath = prefabPath });
        var prefab = new GameObject(prefabPath);
        var power = prefab.AddComponent<BuildingPower>();
        power.isAccumulator = accumulator;
        power.isPowerNode = true;
        power.connectDistance = 10.5f;
        power.coverRadius = accumulator ? 0f : 20f;
        power.maxAcuEnergy = max;
        power.inputEnergyPerTick = accumulator ? 450000 : 0;
        power.outputEnergyPerTick = accumulator ? 450000 : 0;
        var shader = new Shader("VF Shaders/Forward/PBR Standard", new[] { "_Color", "_MainTex", "_NormalTex", "_MS_Tex", "_EmissionTex", "_JitterMap", "_CullMode" },
            new[] { ShaderPropertyType.Color, ShaderPropertyType.Texture, ShaderPropertyType.Texture, ShaderPropertyType.Texture, ShaderPropertyType.Texture, ShaderPropertyType.Texture, ShaderPropertyType.Float });
        var material = new Material(shader) { name = prefabPath };
        foreach (string texture in new[] { "_MainTex", "_NormalTex", "_MS_Tex", "_EmissionTex", "_JitterMap" })
            material.SetTexture(texture, new Texture2D(512, 512) { name = prefabPath + texture });
        material.SetFloat("_CullMode", 2f);
        prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { new Vector3(-2, 0, -2), new Vector3(2, 0, -2), new Vector3(2, 5, 2), new Vector3(-2, 5, 2) }, subMeshCount = 1 };
        prefab.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        Resources.assets[prefabPath] = prefab;
    }
}
