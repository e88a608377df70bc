// Stand-in for the game's world (plain): GameMain and the game data, galaxy, stars and planets, each planet's
// factory with its entities, factory system and power system, the research history, the universe's vectors and
// the GPU-instancing renderer. Ticked by the host as the game ticks it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EObjectType { None = -1, Entity = 0, Prebuild = 1, Vegeta = 2, Vein = 3 }

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public static class GameMain
{
    public static GameData data;
    public static Player mainPlayer;
    public static PlanetData localPlanet;
    public static GameHistoryData history;
    public static GPUInstancingManager gpuiManager;
    public static long gameTick;
    public static bool isPaused;
    public static bool isRunning;

    public static GalaxyData galaxy => data?.galaxy;

    public static bool sandboxToolsEnabled { get; set; }

    // A new game in the given galaxy: the player stands on the birth planet.
    public static void NewGame(GalaxyData galaxy, PlanetData birthPlanet)
    {
        data = new GameData { galaxy = galaxy };
        history = new GameHistoryData();
        gpuiManager = new GPUInstancingManager();
        gameTick = 0;
        sandboxToolsEnabled = false;
        isPaused = false;
        isRunning = true;
        localPlanet = birthPlanet;
        mainPlayer = new Player();
        mainPlayer.position = new Vector3(0f, birthPlanet.radius, 0f);
        if (UIRoot.instance == null) UIRoot.Create();
    }

    // One game tick: every planet's factory and power, the player's flight, then the tick counter.
    public static void FixedUpdate()
    {
        data.GameTick(gameTick);
        gameTick++;
    }
}

public class GameData
{
    public GalaxyData galaxy;

    public void GameTick(long time)
    {
        foreach (StarData star in galaxy.stars)
            foreach (PlanetData planet in star.planets)
            {
                planet.factory.factorySystem.GameTick(time, planet == GameMain.localPlanet);
                planet.factory.powerSystem.GameTick(time);
            }
        GameMain.mainPlayer?.controller.actionSail.GameTick(time);
    }
}

public class GalaxyData
{
    public StarData[] stars;
    public int starCount;

    public PlanetData PlanetById(int planetId)
    {
        foreach (StarData star in stars)
            foreach (PlanetData planet in star.planets)
                if (planet.id == planetId) return planet;
        return null;
    }
}

public class StarData
{
    public int id;
    public string displayName;
    public VectorLF3 uPosition;
    public PlanetData[] planets;
    public int planetCount;
}

public class PlanetData
{
    public int id;
    public string name;
    public string displayName;
    public EPlanetType type;
    public float radius = 200f;
    public StarData star;
    public VectorLF3 uPosition;
    public Quaternion runtimeRotation = Quaternion.identity;
    public PlanetFactory factory;
}

public static class UniverseGen
{
    private static readonly string[] StarNames = { "Alpha", "Beta", "Gamma", "Delta", "Epsilon", "Zeta", "Eta", "Theta" };
    private static readonly string[] Numerals = { "I", "II", "III" };

    // Star n (from 0) lies n^3 light years out; each has three planets, the third a gas giant.
    public static GalaxyData CreateGalaxy(int starCount)
    {
        var galaxy = new GalaxyData { stars = new StarData[starCount], starCount = starCount };
        for (int s = 0; s < starCount; s++)
        {
            var star = new StarData { id = s + 1, displayName = StarNames[s % StarNames.Length], planetCount = 3, planets = new PlanetData[3] };
            star.uPosition = new VectorLF3(s * s * s * 2400000.0, 0, 0);
            for (int p = 0; p < 3; p++)
            {
                var planet = new PlanetData { id = star.id * 100 + p + 1, star = star, type = p == 2 ? EPlanetType.Gas : EPlanetType.Ocean };
                planet.name = planet.displayName = star.displayName + " " + Numerals[p];
                planet.uPosition = star.uPosition + new VectorLF3(0, 0, (p + 1) * 40000.0);
                planet.factory = new PlanetFactory(planet);
                star.planets[p] = planet;
            }
            galaxy.stars[s] = star;
        }
        return galaxy;
    }
}

public struct EntityData
{
    public int id;
    public int protoId;
    public Vector3 pos;
    public int powerAccId;
}

public class PlanetFactory
{
    public PlanetData planet;
    public int planetId;
    public EntityData[] entityPool = new EntityData[16];
    public int entityCursor = 1;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;

    public PlanetFactory(PlanetData planet)
    {
        this.planet = planet;
        planetId = planet.id;
        factorySystem = new FactorySystem { factory = this };
        powerSystem = new PowerSystem();
    }

    // Builds an entity of the item's proto; its prefab makes it an accumulator of the power system or not.
    public int BuildEntity(int protoId, Vector3 pos)
    {
        if (entityCursor == entityPool.Length) Array.Resize(ref entityPool, entityPool.Length * 2);
        int id = entityCursor++;
        entityPool[id] = new EntityData { id = id, protoId = protoId, pos = pos };
        PrefabDesc desc = LDB.items.Select(protoId)?.prefabDesc;
        if (desc != null && desc.isAccumulator)
            entityPool[id].powerAccId = powerSystem.NewAccumulatorComponent(id, desc);
        return id;
    }

    public void DismantleFinally(Player player, int objId, ref int protoId)
    {
        protoId = entityPool[objId].protoId;
        if (entityPool[objId].powerAccId > 0) powerSystem.accPool[entityPool[objId].powerAccId] = default(PowerAccumulatorComponent);
        entityPool[objId] = default(EntityData);
    }
}

public class FactorySystem
{
    public PlanetFactory factory;

    // The factory's own work of the tick is not simulated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time, bool isActive)
    {
    }
}

public struct PowerAccumulatorComponent
{
    public int id;
    public int entityId;
    public long curEnergy;
    public long maxEnergy;
    public long inputEnergyPerTick;
    public long outputEnergyPerTick;
}

public class PowerSystem
{
    public PowerAccumulatorComponent[] accPool = new PowerAccumulatorComponent[8];
    public int accCursor = 1;

    public int NewAccumulatorComponent(int entityId, PrefabDesc desc)
    {
        if (accCursor == accPool.Length) Array.Resize(ref accPool, accPool.Length * 2);
        int id = accCursor++;
        accPool[id] = new PowerAccumulatorComponent
        {
            id = id, entityId = entityId, maxEnergy = desc.maxAcuEnergy,
            inputEnergyPerTick = desc.inputEnergyPerTick, outputEnergyPerTick = desc.outputEnergyPerTick
        };
        return id;
    }

    // The grid has power to spare: every accumulator charges by its input per tick, up to its capacity.
    public void GameTick(long time)
    {
        for (int i = 1; i < accCursor; i++)
            if (accPool[i].id == i)
                accPool[i].curEnergy = Math.Min(accPool[i].maxEnergy, accPool[i].curEnergy + accPool[i].inputEnergyPerTick);
    }
}

public class GameHistoryData
{
    private readonly HashSet<int> techs = new HashSet<int>();
    private readonly HashSet<int> recipes = new HashSet<int>();

    public bool TechUnlocked(int techId) { return techs.Contains(techId); }
    public bool RecipeUnlocked(int recipeId) { return recipes.Contains(recipeId); }
    public void UnlockRecipe(int recipeId) { recipes.Add(recipeId); }

    // Researching a tech unlocks its recipes.
    public void UnlockTech(int techId)
    {
        techs.Add(techId);
        int[] unlocks = LDB.techs.Select(techId)?.UnlockRecipes;
        if (unlocks != null)
            foreach (int recipeId in unlocks) UnlockRecipe(recipeId);
    }
}

public struct VectorLF3
{
    public double x;
    public double y;
    public double z;

    public VectorLF3(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static VectorLF3 zero => new VectorLF3(0, 0, 0);
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static implicit operator VectorLF3(Vector3 v) { return new VectorLF3(v.x, v.y, v.z); }

    public override string ToString() { return string.Format("({0:F1}, {1:F1}, {2:F1})", x, y, z); }
}

public static class Maths
{
    // The rotation whose up is the direction of the given position, turned by angle degrees about that up.
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        Vector3 up = pos.normalized;
        return Quaternion.AngleAxis(angle, up) * Quaternion.FromToRotation(Vector3.up, up);
    }
}

public class GPUInstancingManager
{
    private readonly Dictionary<int, ObjectRenderer> renderers = new Dictionary<int, ObjectRenderer>();

    // The instanced renderer of a model, built from its prefab description's LOD meshes and materials.
    public ObjectRenderer GetObjectRenderer(int modelIndex)
    {
        ObjectRenderer renderer;
        if (renderers.TryGetValue(modelIndex, out renderer)) return renderer;
        PrefabDesc desc = LDB.models.Select(modelIndex)?.prefabDesc;
        if (desc == null || desc.lodMeshes == null) return null;
        renderer = new ObjectRenderer { lodBatches = new BatchRenderer[desc.lodMeshes.Length] };
        for (int i = 0; i < desc.lodMeshes.Length; i++)
            renderer.lodBatches[i] = new BatchRenderer { mesh = desc.lodMeshes[i], materials = desc.lodMaterials[i] };
        renderers[modelIndex] = renderer;
        return renderer;
    }
}

public class ObjectRenderer
{
    public BatchRenderer[] lodBatches;
}

public class BatchRenderer
{
    public Mesh mesh;
    public Material[] materials;
}
