// Stand-in for the game's UI (plain): the UI root with its canvases and the game's function windows, the
// Galactic Map's fast-travel button, the on-screen tip and the game's input flags.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Canvas overlayCanvas;

    // The screen: an overlay canvas of 1920 x 1080 holding the game's windows, and the event system.
    public static void Create()
    {
        var root = new GameObject("UI Root");
        instance = root.AddComponent<UIRoot>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var canvas = new GameObject("Overlay Canvas", typeof(RectTransform));
        var canvasRect = (RectTransform)canvas.transform;
        canvasRect.anchorMin = canvasRect.anchorMax = Vector2.zero;
        canvasRect.pivot = Vector2.zero;
        canvasRect.sizeDelta = new Vector2(1920f, 1080f);
        instance.overlayCanvas = canvas.AddComponent<Canvas>();
        var windows = new GameObject("Windows", typeof(RectTransform));
        var windowsRect = (RectTransform)windows.transform;
        windowsRect.SetParent(canvasRect, false);
        windowsRect.anchorMin = Vector2.zero;
        windowsRect.anchorMax = Vector2.one;
        windowsRect.sizeDelta = Vector2.zero;
        var game = new GameObject("Game UI");
        instance.uiGame = game.AddComponent<UIGame>();
        instance.uiGame.inserterWindow = Window<UIInserterWindow>("Inserter Window", windowsRect);
        instance.uiGame.accumulatorWindow = Window<UIAccumulatorWindow>("Accumulator Window", windowsRect);
        instance.uiGame.assemblerWindow = Window<UIAssemblerWindow>("Assembler Window", windowsRect);
        instance.uiGame.assemblerWindow.stateText = new GameObject("State Text", typeof(RectTransform)).AddComponent<Text>();
        instance.uiGame.assemblerWindow.stateText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        instance.uiGame.starmap = game.AddComponent<UIStarmap>();
    }

    private static T Window<T>(string name, Transform parent) where T : MonoBehaviour
    {
        var window = new GameObject(name, typeof(RectTransform));
        window.transform.SetParent(parent, false);
        window.SetActive(false);
        return window.AddComponent<T>();
    }
}

public class UIInserterWindow : MonoBehaviour
{
}

public class UIAccumulatorWindow : MonoBehaviour
{
}

public class UIAssemblerWindow : MonoBehaviour
{
    public Text stateText;
}

public class UIGame : MonoBehaviour
{
    public UIInserterWindow inserterWindow;
    public UIAccumulatorWindow accumulatorWindow;
    public UIAssemblerWindow assemblerWindow;
    public UIStarmap starmap;

    // The inspected object changed: an accumulator opens its window.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        // This stub handles only accumulators. The game opens the matching function window for
        // other kinds of entity as well.
        PlanetFactory factory = GameMain.mainPlayer?.factory;
        bool accumulator = objType == EObjectType.Entity && factory != null && objId > 0 && objId < factory.entityCursor
            && factory.entityPool[objId].powerAccId > 0;
        accumulatorWindow.gameObject.SetActive(accumulator);
    }

    public void ShutAccumulatorWindow()
    {
        accumulatorWindow.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutAllFunctionWindow()
    {
        inserterWindow.gameObject.SetActive(false);
        accumulatorWindow.gameObject.SetActive(false);
        assemblerWindow.gameObject.SetActive(false);
    }

    // Called by the game every UI frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate()
    {
        // Per frame, this stub only clears inScrollView. The game's UI update does far more.
        VFInput.inScrollView = false;
    }
}

public class UIStarmap : MonoBehaviour
{
    public PlanetData focusPlanet;
    public bool fastTravelButtonEnabled;

    // The fast-travel button is only for sandbox players.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCursorView()
    {
        fastTravelButtonEnabled = GameMain.sandboxToolsEnabled && focusPlanet != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFastTravelButtonClick()
    {
        if (!GameMain.sandboxToolsEnabled || focusPlanet == null) return;
        StartFastTravelToPlanet(focusPlanet);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFastTravelToPlanet(PlanetData destPlanet)
    {
        GameMain.mainPlayer.controller.actionSail.StartFastTravelToPlanet(destPlanet);
    }
}

public static class UIRealtimeTip
{
    public static string lastTip;

    /// <summary>
    /// This stub prints the tip to the console; the game shows it on screen.
    /// </summary>
    public static void Popup(string tip)
    {
        lastTip = tip;
        Console.WriteLine("[tip] " + tip);
    }
}

public static class VFInput
{
    public static bool escape;
    public static bool inputing;
    public static bool inScrollView;

    public static void UseEscape()
    {
        escape = false;
    }
}
