// Stand-in for the game's player (plain): position on the local planet, inventory, the ship's fast travel and
// the inspect action.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player
{
    public Transform transform = new GameObject("Player").transform;
    public PlayerController controller;
    public VectorLF3 uPosition;
    public Quaternion uRotation = Quaternion.identity;
    public VectorLF3 uVelocity;
    public bool warping;
    public bool fastTravelling;
    // item id -> count
    public readonly Dictionary<int, int> package = new Dictionary<int, int>();

    public Player()
    {
        controller = new PlayerController(this);
    }

    public PlanetFactory factory => GameMain.localPlanet?.factory;

    public Vector3 position
    {
        get { return transform.localPosition; }
        set { transform.localPosition = value; }
    }

    /// <summary>
    /// This stub adds the whole count and returns it, with no limit. The game fills only free
    /// package space and returns how many items it actually took.
    /// </summary>
    public int TryAddItemToPackage(int itemId, int count, int itemInc, bool throwTrash, int objId = 0, bool life = false)
    {
        int held;
        package.TryGetValue(itemId, out held);
        package[itemId] = held + count;
        return count;
    }
}

public class PlayerController
{
    public Player player;
    public PlayerMove_Sail actionSail;
    public PlayerAction_Inspect actionInspect;

    public PlayerController(Player player)
    {
        this.player = player;
        actionSail = new PlayerMove_Sail { player = player };
        actionInspect = new PlayerAction_Inspect();
    }
}

public class PlayerMove_Sail
{
    // Ticks a fast travel takes from start to arrival.
    public const int FastTravelTicks = 120;

    public Player player;
    public PlanetData fastTravelTarget;
    public long fastTravelEndTick;

    public void StartFastTravelToPlanet(PlanetData planet)
    {
        fastTravelTarget = planet;
        fastTravelEndTick = GameMain.gameTick + FastTravelTicks;
        player.fastTravelling = true;
    }

    public void GameTick(long time)
    {
        if (player.fastTravelling && time >= fastTravelEndTick)
            FastTravelToPlanetFinally(fastTravelTarget);
    }

    // The ship has arrived: the planet becomes the local one and the player stands above its north pole.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FastTravelToPlanetFinally(PlanetData planet)
    {
        GameMain.localPlanet = planet;
        player.position = new Vector3(0f, planet.radius, 0f);
        player.transform.localRotation = Quaternion.identity;
        player.uPosition = planet.uPosition + (VectorLF3)player.position;
        player.fastTravelling = false;
        fastTravelTarget = null;
    }
}

public class PlayerAction_Inspect
{
    public EObjectType inspectType = EObjectType.None;
    public int inspectId;

    public void SetInspectee(EObjectType objType, int objId)
    {
        inspectType = objType;
        inspectId = objId;
        UIRoot.instance.uiGame.OnPlayerInspecteeChange(objType, objId);
    }

    public void InspectNothing()
    {
        SetInspectee(EObjectType.None, 0);
    }
}
