/*
 * Shows a destination picker for one PING portal, built once in code and then shown and hidden.
 * Open creates the window lazily and Show fills it for the given portal: BuildEntries lists every
 * other planet, sorted by distance, with its cost and portal flag; ApplyFilters narrows that list
 * into view; and a fixed pool of twelve row views is reused to draw the slice of view that starts
 * at scroll. Tick is the per-frame entry point for the caller. It closes the window once the
 * portal is gone, handles Escape and the mouse wheel, and refreshes the header and rows at frame
 * intervals. Selection is held as a planet reference and checked again through Reason before
 * PingTicker.TryStartTeleport is called. The static entry points catch and log every exception.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PingMod.UI
{
    /// <summary>
    /// In-game window for choosing a destination: every planet of the galaxy with its light-year distance,
    /// teleport cost and whether a PING portal is built on it.
    /// </summary>
    public class PingTargetWindow : MonoBehaviour
    {
        private const float WindowWidth = 560f;
        private const float WindowHeight = 504f;
        /// <summary>
        /// Vertical offset of the list from the panel top. All layout y values here are measured
        /// downward from the top edge (see NewRect).
        /// </summary>
        private const float ListTop = 114f;
        private const float ListWidth = 528f;
        /// <summary>
        /// Each row slot is 26 high but is drawn 24 high, leaving a 2 px gap. Twelve slots span 312
        /// px, so the list runs from 114 to 426 and the status line at 434 sits just below it.
        /// </summary>
        private const float RowHeight = 26f;
        private const int VisibleRows = 12;
        /// <summary>
        /// Number of rows moved per mouse-wheel notch.
        /// </summary>
        private const int ScrollStep = 3;
        /// <summary>
        /// Corner cut size passed to every PingFrameGraphic that AddFrame creates.
        /// </summary>
        private const float FrameCut = 14f;

        /// <summary>
        /// Show replaces this alpha with PingPlugin.WindowAlpha before the panel is shown.
        /// </summary>
        private static readonly Color PanelColor = new Color(0f, 0.086f, 0.108f, 0.8f);
        private static readonly Color GlassColor = new Color(0.38f, 0.847f, 1f, 0.05f);
        private static readonly Color AccentLineColor = new Color(0.655f, 0.914f, 1f, 0.9f);
        private static readonly Color StorageColor = new Color(0.055f, 0.102f, 0.141f, 0.54f);
        private static readonly Color TitleColor = new Color(0.588f, 0.588f, 0.588f, 1f);
        private static readonly Color CountColor = new Color(0.38f, 0.847f, 1f, 0.78f);
        private static readonly Color FrameColor = new Color(0.655f, 0.914f, 1f, 0.55f);
        private static readonly Color AccentColor = new Color(0.99f, 0.59f, 0.37f, 1f);
        private static readonly Color ButtonOff = new Color(0.38f, 0.847f, 1f, 0.13f);
        /// <summary>
        /// Colour of an active filter toggle; ButtonOff marks an inactive one and is also the base
        /// colour of plain buttons.
        /// </summary>
        private static readonly Color ButtonOn = new Color(0.99f, 0.59f, 0.37f, 0.85f);
        private static readonly Color TextNormal = new Color(1f, 1f, 1f, 0.9f);
        private static readonly Color TextDim = new Color(1f, 1f, 1f, 0.3f);
        private static readonly Color TextBad = new Color(1f, 0.35f, 0.3f, 0.95f);
        /// <summary>
        /// Stripes alternate by row slot, not by entry, so the stripe pattern stays fixed while the
        /// list scrolls.
        /// </summary>
        private static readonly Color RowEven = new Color(0.655f, 0.914f, 1f, 0.07f);
        private static readonly Color RowOdd = new Color(0.655f, 0.914f, 1f, 0.025f);

        /// <summary>
        /// The single window shared by the static entry points. It is created once, then hidden
        /// with SetActive and reused rather than destroyed.
        /// </summary>
        private static PingTargetWindow instance;
        /// <summary>
        /// Static, so a position set by dragging carries over to later openings of the window.
        /// </summary>
        private static Vector2 savedPosition;
        private static bool hasSavedPosition;

        /// <summary>
        /// rows is the fixed pool of VisibleRows views. entries holds every candidate planet for
        /// the current origin. view is the filtered subset that the rows display from index scroll.
        /// </summary>
        private readonly List<RowView> rows = new List<RowView>();
        private readonly List<Entry> entries = new List<Entry>();
        private readonly List<Entry> view = new List<Entry>();

        private Font font;
        private RectTransform panelRect;
        private Image panelImage;                   // invisible click-focus target
        private PingFrameGraphic panelFill;         // the panel's blue translucent plate
        private Text energyText;
        private RectTransform energyFill;
        private Text statusText;
        private Text countText;
        private Button teleportButton;
        /// <summary>
        /// Held as a planet rather than a list index, so it survives scrolling and refiltering. If
        /// filters hide the planet, FindSelectedEntry treats it as unselected.
        /// </summary>
        private PlanetData selected;
        private InputField searchField;
        private Image portalFilterImage;
        private Image rangeFilterImage;
        private Image starFilterImage;
        private RectTransform scrollHandle;
        /// <summary>
        /// The portal the window was opened for. PortalStillExists compares it by reference each
        /// tick.
        /// </summary>
        private PortalData origin;
        private int originStarId;
        /// <summary>
        /// Index into view of the first visible row, kept in 0..max(0, view.Count - 12) by
        /// ClampScroll.
        /// </summary>
        private int scroll;
        /// <summary>
        /// Show overwrites this default with PingPlugin.RequirePaired.
        /// </summary>
        private bool filterPortal = true;
        private bool filterRange = true;
        private bool filterStar;
        /// <summary>
        /// Written by DoTick and read by FixedUpdate.
        /// </summary>
        private bool pointerInside;
        private Sprite portalSprite;

        /// <summary>
        /// False both before the window has ever been created and while it is hidden.
        /// </summary>
        public static bool IsOpen => instance != null && instance.gameObject.activeSelf;

        // ----------------------------------------------------------------- public entry points

        public static void Open(PortalData portal)
        {
            // Failures are logged through SafeError and not rethrown, so a broken window cannot
            // stop the caller.
            try
            {
                if (portal == null)
                {
                    return;
                }
                if (instance == null)
                {
                    instance = Create();
                }
                // Create returns null while the game UI is not yet available. A later Open then
                // tries again.
                if (instance == null)
                {
                    return;
                }
                instance.Show(portal);
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("PING target window: open failed", ex);
            }
        }

        public static void Close(bool clearInspect = false)
        {
            try
            {
                // Closing an already hidden window does nothing, so clearInspect only takes effect
                // when the window is visible.
                if (instance == null || !instance.gameObject.activeSelf)
                {
                    return;
                }
                instance.Hide(clearInspect);
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("PING target window: close failed", ex);
            }
        }

        public static void Tick()
        {
            try
            {
                if (instance == null || !instance.gameObject.activeSelf)
                {
                    return;
                }
                // While the game is paused or not running the window is frozen: no Escape
                // handling, no scrolling and no refresh.
                if (GameMain.isPaused || !GameMain.isRunning)
                {
                    return;
                }
                instance.DoTick();
            }
            catch (Exception ex)
            {
                PingPlugin.SafeError("PING target window: tick failed", ex);
            }
        }

        // ----------------------------------------------------------------- build

        private static PingTargetWindow Create()
        {
            // Returns null, and leaves instance unset, when the game UI root does not exist yet.
            var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null)
            {
                return null;
            }
            // Prefers the parent of the game's inserter window so the panel sits among the game's
            // own windows. Otherwise it falls back to the overlay canvas.
            Transform parent = uiGame.inserterWindow != null
                ? uiGame.inserterWindow.transform.parent
                : UIRoot.instance.overlayCanvas.transform;
            var go = new GameObject("PingTargetWindow", typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Centre anchor and pivot make anchoredPosition zero mean the centre of the parent.
            // Both the dragged savedPosition and the reset in Show are relative to that point.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(WindowWidth, WindowHeight);
            rect.anchoredPosition = Vector2.zero;
            rect.localScale = Vector3.one;

            var window = go.AddComponent<PingTargetWindow>();
            window.panelRect = rect;
            window.Build(uiGame);
            // The window is fully built but stays inactive until Show activates it.
            go.SetActive(false);
            return window;
        }

        private void Build(UIGame uiGame)
        {
            font = null;
            // Borrows the font of the assembler window's state text so labels match the game UI.
            // The built-in Arial font is the fallback.
            if (uiGame.assemblerWindow != null && uiGame.assemblerWindow.stateText != null)
            {
                font = uiGame.assemblerWindow.stateText.font;
            }
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            portalSprite = PingPlugin.PingItem != null ? PingPlugin.PingItem.iconSprite : null;

            // background panel catches clicks so they do not fall through to the map behind it
            panelImage = AddImage(panelRect, Color.clear, raycast: true);
            // Layers are drawn in the order they are added: fill, glass, outline, then accents on
            // top. panelFill is kept so Show can change its alpha.
            panelFill = AddFrame(NewRect("fill", panelRect, 0f, 0f, WindowWidth, WindowHeight),
                PingFrameGraphic.Kind.Fill, PanelColor);
            AddFrame(NewRect("glass", panelRect, 0f, 0f, WindowWidth, WindowHeight),
                PingFrameGraphic.Kind.Fill, GlassColor);
            AddFrame(NewRect("border", panelRect, 0f, 0f, WindowWidth, WindowHeight),
                PingFrameGraphic.Kind.Outline, FrameColor, 1.5f);
            AddFrame(NewRect("accents", panelRect, 0f, 0f, WindowWidth, WindowHeight),
                PingFrameGraphic.Kind.Accents, AccentLineColor, 3f);
            AddImage(NewRect("title-accent", panelRect, 16f, 40f, 56f, 2f), AccentColor, false);

            // The drag handle lives on the panel itself. Each move stores the position in the
            // static fields so the next Show restores it.
            var drag = panelRect.gameObject.AddComponent<PingDragHandle>();
            drag.target = panelRect;
            drag.onMoved = () =>
            {
                savedPosition = panelRect.anchoredPosition;
                hasSavedPosition = true;
            };

            var title = AddText(NewRect("title", panelRect, 16f, 10f, 440f, 28f), "PING Portal - Select Destination", 18, TitleColor, TextAnchor.MiddleLeft);
            title.fontStyle = FontStyle.Bold;

            // At x 516 and 28 wide, the button ends 16 px from the right edge of the 560-wide
            // window. Closing with it also clears the player's inspect target.
            var close = NewButton("close", panelRect, 516f, 8f, 28f, 28f, "X", 16, ButtonOff);
            close.onClick.AddListener(() => Hide(true));

            // energy bar
            var energyBack = NewRect("energy-back", panelRect, 16f, 46f, ListWidth, 20f);
            AddImage(energyBack, new Color(0f, 0f, 0f, 0.55f), false);
            // Starts at zero width. RefreshHeader later sets it to ListWidth times the
            // stored-energy ratio.
            energyFill = NewRect("energy-fill", energyBack, 0f, 0f, 0f, 20f);
            AddImage(energyFill, new Color(0.99f, 0.59f, 0.37f, 0.65f), false);
            energyText = AddText(NewRect("energy-text", energyBack, 0f, 0f, ListWidth, 20f), "", 14, TextNormal, TextAnchor.MiddleCenter);

            // filters + search
            var portalButton = NewButton("filter-portal", panelRect, 16f, 74f, 32f, 32f, portalSprite == null ? "P" : "", 16, ButtonOff);
            portalFilterImage = portalButton.GetComponent<Image>();
            if (portalSprite != null)
            {
                AddImage(NewRect("icon", portalButton.transform, 2f, 2f, 28f, 28f), Color.white, false).sprite = portalSprite;
            }
            portalButton.onClick.AddListener(() => { filterPortal = !filterPortal; FiltersChanged(); });

            var rangeButton = NewButton("filter-range", panelRect, 56f, 74f, 92f, 32f, "", 14, ButtonOff);
            rangeFilterImage = rangeButton.GetComponent<Image>();
            // The label is written once, at build time, from the configured maximum with no
            // decimals; for example, 10.0 gives "<= 10 ly".
            SetButtonLabel(rangeButton, "<= " + PingPlugin.MaxTravelDistanceLightYears.ToString("F0") + " ly", 14);
            rangeButton.onClick.AddListener(() =>
            {
                filterRange = !filterRange;
                FiltersChanged();
            });

            var starButton = NewButton("filter-star", panelRect, 156f, 74f, 100f, 32f, "This star", 14, ButtonOff);
            starFilterImage = starButton.GetComponent<Image>();
            starButton.onClick.AddListener(() =>
            {
                filterStar = !filterStar;
                FiltersChanged();
            });

            BuildSearchField();

            // rows
            var listBack = NewRect("list", panelRect, 16f, ListTop, ListWidth, VisibleRows * RowHeight);
            AddImage(listBack, StorageColor, true);
            for (var row = 0; row < VisibleRows; ++row)
            {
                rows.Add(BuildRow(listBack, row));
            }
            // Rows are ListWidth - 8 wide, which leaves room at the right for this 4 px thumb at
            // ListWidth - 5.
            scrollHandle = NewRect("scroll-handle", listBack, ListWidth - 5f, 0f, 4f, 40f);
            AddImage(scrollHandle, new Color(1f, 1f, 1f, 0.35f), false);

            // status + footer
            statusText = AddText(NewRect("status", panelRect, 16f, 434f, 400f, 24f), "", 14, TextNormal, TextAnchor.MiddleLeft);
            countText = AddText(NewRect("count", panelRect, 404f, 434f, 140f, 24f), "", 14, CountColor, TextAnchor.MiddleRight);
            teleportButton = NewButton("teleport", panelRect, 404f, 466f, 140f, 34f, "Teleport", 16, ButtonOff);
            teleportButton.onClick.AddListener(() => OnTeleportClick());
        }

        private void BuildSearchField()
        {
            var back = NewRect("search", panelRect, 264f, 74f, 280f, 32f);
            var backImage = AddImage(back, StorageColor, true);

            var valueText = AddText(NewRect("text", back, 8f, 0f, 264f, 32f), "", 16, TextNormal, TextAnchor.MiddleLeft);
            // With rich text off, typed angle brackets are shown as they are rather than read as
            // markup.
            valueText.supportRichText = false;
            valueText.raycastTarget = false;
            var placeholder = AddText(NewRect("placeholder", back, 8f, 0f, 264f, 32f), "Search planet or star...", 16, TextDim, TextAnchor.MiddleLeft);
            placeholder.fontStyle = FontStyle.Italic;

            // The InputField is added after its text and placeholder exist so it can be wired to
            // them straight away.
            searchField = back.gameObject.AddComponent<InputField>();
            searchField.targetGraphic = backImage;
            searchField.textComponent = valueText;
            searchField.placeholder = placeholder;
            searchField.lineType = InputField.LineType.SingleLine;
            // Every edit resets the scroll to the top and refilters the list.
            searchField.onValueChanged.AddListener(_ =>
            {
                FiltersChanged();
            });
        }

        private RowView BuildRow(RectTransform parent, int index)
        {
            var row = new RowView();
            // Slot index times RowHeight gives the row's y; for example, slot 3 sits 78 px below
            // the list top.
            var rect = NewRect("row-" + index, parent, 0f, index * RowHeight, ListWidth - 8f, RowHeight - 2f);
            row.root = rect.gameObject;

            row.background = AddImage(rect, index % 2 == 0 ? RowEven : RowOdd, true);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = row.background;
            // The built-in transition is off, so RefreshRows sets the row colours itself,
            // including the selection highlight.
            button.transition = Selectable.Transition.None;

            var tint = rect.gameObject.AddComponent<PingHoverTint>();
            tint.image = row.background;
            tint.normal = index % 2 == 0 ? RowEven : RowOdd;
            row.tint = tint;

            var rowIndex = index;
            // The handlers read rows[rowIndex].entry when the event fires, so a slot always acts
            // on whatever entry it currently shows.
            button.onClick.AddListener(() => OnRowClick(rowIndex));
            var hover = rect.gameObject.AddComponent<PingRowHover>();
            hover.onEnter = () => OnRowHover(rowIndex);
            // Leaving any row clears the status line, including a reason shown by a click.
            hover.onExit = () => ShowStatus("", false);

            row.portalIcon = AddImage(NewRect("portal", rect, 6f, 3f, 20f, 20f), Color.white, false);
            row.portalIcon.sprite = portalSprite;
            row.nameText = AddText(NewRect("name", rect, 34f, 0f, 270f, 24f), "", 16, TextNormal, TextAnchor.MiddleLeft);
            row.distText = AddText(NewRect("dist", rect, 306f, 0f, 100f, 24f), "", 14, TextNormal, TextAnchor.MiddleRight);
            row.costText = AddText(NewRect("cost", rect, 412f, 0f, 104f, 24f), "", 14, TextNormal, TextAnchor.MiddleRight);
            return row;
        }

        // ----------------------------------------------------------------- ui helpers

        private static RectTransform NewRect(string name, Transform parent, float x, float y, float w, float h)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            rect.localScale = Vector3.one;
            return rect;
        }

        private static PingFrameGraphic AddFrame(RectTransform rect, PingFrameGraphic.Kind kind, Color color, float thickness = 0f)
        {
            var frame = rect.gameObject.AddComponent<PingFrameGraphic>();
            frame.kind = kind;
            frame.thickness = thickness;
            frame.cut = FrameCut;
            frame.color = color;
            // Decorative frames do not take raycasts, so they never block clicks on the controls
            // above or below them.
            frame.raycastTarget = false;
            return frame;
        }

        private static Image AddImage(Component target, Color color, bool raycast)
        {
            var image = target.gameObject.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = raycast;
            return image;
        }

        private Text AddText(Component target, string content, int size, Color color, TextAnchor anchor)
        {
            var text = target.gameObject.AddComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.color = color;
            text.alignment = anchor;
            text.text = content;
            // Overflow modes let text run past its rect instead of wrapping or being cut off. With
            // raycasts off, labels never block the button or row beneath them.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.raycastTarget = false;
            return text;
        }

        private Button NewButton(string name, Transform parent, float x, float y, float w, float h, string label, int size, Color color)
        {
            var rect = NewRect(name, parent, x, y, w, h);
            var image = AddImage(rect, color, true);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            var tint = rect.gameObject.AddComponent<PingHoverTint>();
            tint.image = image;
            // The tint's normal colour is stored next to the image colour. SetToggleColor and
            // RefreshRows update both together.
            tint.normal = color;

            var labelRect = NewRect("label", rect, 0f, 0f, w, h);
            AddText(labelRect, label, size, TextNormal, TextAnchor.MiddleCenter);
            return button;
        }

        private static void SetButtonLabel(Button button, string label, int size)
        {
            // Finds the first Text under the button, which is the label that NewButton created.
            var text = button.GetComponentInChildren<Text>();
            if (text != null)
            {
                text.text = label;
            }
        }

        // ----------------------------------------------------------------- show / data

        private void Show(PortalData portal)
        {
            origin = portal;
            selected = null;
            // If the origin planet cannot be found, originStarId becomes 0.
            var originPlanet = GameMain.galaxy != null ? GameMain.galaxy.PlanetById(portal.planetId) : null;
            originStarId = originPlanet != null && originPlanet.star != null ? originPlanet.star.id : 0;
            // Each Show resets the filters, the scroll and the selection. Only the dragged
            // position carries over.
            filterPortal = PingPlugin.RequirePaired;
            filterRange = true;
            filterStar = false;
            scroll = 0;
            // When the field held text, setting it raises onValueChanged and so FiltersChanged
            // before entries are rebuilt. BuildEntries and ApplyFilters then run again on fresh
            // data.
            searchField.text = "";
            BuildEntries();
            // The status is cleared before the filters run, so an empty list keeps its message.
            ShowStatus("", false);
            ApplyFilters();
            RefreshFilterButtons();
            RefreshHeader();
            var fillColor = PanelColor;
            fillColor.a = PingPlugin.WindowAlpha;
            panelFill.color = fillColor;
            // Uses the dragged position if there is one, otherwise the centre of the parent.
            panelRect.anchoredPosition = hasSavedPosition ? savedPosition : Vector2.zero;
            gameObject.SetActive(true);
            // Moving to the last sibling draws the window above the other windows under the same
            // parent.
            transform.SetAsLastSibling();
        }

        private void Hide(bool clearInspect)
        {
            gameObject.SetActive(false);
            pointerInside = false;
            // Drops focus from the search field so that keystrokes stop going into a hidden input.
            if (EventSystem.current != null && searchField != null && searchField.isFocused)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
            // Closing by the X button, Escape or a successful teleport clears the inspect target.
            // A close caused by the portal disappearing does not.
            if (clearInspect)
            {
                var player = GameMain.mainPlayer;
                if (player != null && player.controller != null && player.controller.actionInspect != null)
                {
                    player.controller.actionInspect.InspectNothing();
                }
            }
        }

        /// <summary>
        /// Rebuilds the full candidate list. Distances, costs and portal flags are computed once
        /// here, so they do not change until the next Show, even though the rows refresh
        /// periodically.
        /// </summary>
        private void BuildEntries()
        {
            entries.Clear();
            var galaxy = GameMain.galaxy;
            if (galaxy == null || origin == null)
            {
                return;
            }
            var from = galaxy.PlanetById(origin.planetId);
            if (from == null)
            {
                return;
            }
            // The set of planet ids that have portals is read once per build.
            var withPortal = PingTicker.PlanetsWithPortals();
            for (var si = 0; si < galaxy.starCount; ++si)
            {
                var star = galaxy.stars[si];
                if (star == null || star.planets == null)
                {
                    continue;
                }
                for (var pi = 0; pi < star.planetCount; ++pi)
                {
                    var planet = star.planets[pi];
                    // The origin planet is left out, so a portal cannot target its own planet.
                    if (planet == null || planet.id == origin.planetId)
                    {
                        continue;
                    }
                    var entry = new Entry();
                    entry.planet = planet;
                    entry.distLy = PingTicker.DistanceLy(from, planet);
                    entry.hasPortal = withPortal.Contains(planet.id);
                    entry.sameStar = star.id == originStarId;
                    entry.cost = PingTicker.CostJoules(entry.distLy);
                    entry.label = (planet.type == EPlanetType.Gas ? "[GAS] " : "") + planet.displayName;
                    // The planet and star names are joined and lowercased, so one query can match
                    // either name.
                    entry.searchKey = (planet.displayName + " " + star.displayName).ToLowerInvariant();
                    entries.Add(entry);
                }
            }
            // Sorts by distance, with ties broken by planet id so the order stays stable between
            // builds.
            entries.Sort((a, b) =>
            {
                var cmp = a.distLy.CompareTo(b.distLy);
                return cmp != 0 ? cmp : a.planet.id.CompareTo(b.planet.id);
            });
        }

        /// <summary>
        /// Builds the list shown: the portal, range and star filters and the search narrow
        /// the planets of the galaxy.
        /// </summary>
        private void ApplyFilters()
        {
            // The query is trimmed and lowercased to match searchKey, so an ordinal search works
            // as a case-insensitive match.
            var query = searchField != null ? searchField.text.Trim().ToLowerInvariant() : "";
            var maxLy = PingPlugin.MaxTravelDistanceLightYears;

            view.Clear();
            foreach (var entry in entries)
            {
                // An entry must pass every active filter and contain the query. An empty query
                // matches everything.
                if (filterPortal && !entry.hasPortal)
                {
                    continue;
                }
                if (filterRange && entry.distLy > maxLy)
                {
                    continue;
                }
                if (filterStar && !entry.sameStar)
                {
                    continue;
                }
                if (query.Length > 0 && entry.searchKey.IndexOf(query, StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                view.Add(entry);
            }
            // The filtered list may be shorter than before, so the scroll is clamped before the
            // rows are drawn.
            ClampScroll();
            RefreshRows();
        }

        /// <summary>
        /// Returns the first reason that blocks a teleport, or null. Range is checked before the
        /// portal rule. For example, with a maximum of 10 ly and a distance of 12.34 it gives "Too
        /// far: 12.3 ly (maximum 10 ly).". The filters only hide entries; a shown entry can still
        /// be blocked here and is then dimmed.
        /// </summary>
        private static string Reason(Entry entry)
        {
            var maxLy = PingPlugin.MaxTravelDistanceLightYears;
            if (entry.distLy > maxLy)
            {
                return "Too far: " + entry.distLy.ToString("F1") + " ly (maximum " + maxLy.ToString("F0") + " ly).";
            }
            // The portal rule applies only when pairing is required. Otherwise a planet without a
            // portal is still a valid destination.
            if (PingPlugin.RequirePaired && !entry.hasPortal)
            {
                return "There is no PING portal on this planet.";
            }
            return null;
        }

        // ----------------------------------------------------------------- filters

        private void FiltersChanged()
        {
            // Any filter change jumps back to the top. It also clears the status first, so an
            // empty-list message written by ApplyFilters stays visible.
            scroll = 0;
            ShowStatus("", false);
            RefreshFilterButtons();
            ApplyFilters();
        }

        private void RefreshFilterButtons()
        {
            SetToggleColor(portalFilterImage, filterPortal);
            SetToggleColor(rangeFilterImage, filterRange);
            SetToggleColor(starFilterImage, filterStar);
        }

        private static void SetToggleColor(Image image, bool on)
        {
            // Both the tint's base colour and the image colour are set, so they agree on the
            // toggle state.
            var color = on ? ButtonOn : ButtonOff;
            var tint = image.GetComponent<PingHoverTint>();
            if (tint != null)
            {
                tint.normal = color;
            }
            image.color = color;
        }

        // ----------------------------------------------------------------- rows

        private void ClampScroll()
        {
            // For example, 30 entries give a maximum of 18, and 5 entries give 0.
            var max = Mathf.Max(0, view.Count - VisibleRows);
            scroll = Mathf.Clamp(scroll, 0, max);
        }

        private void RefreshRows()
        {
            // Stored energy is read once per refresh and used to colour the cost of every row.
            long stored = 0;
            if (origin != null)
            {
                PingTicker.TryGetStored(origin, out stored);
            }
            for (var i = 0; i < rows.Count; ++i)
            {
                var row = rows[i];
                var index = scroll + i;
                // Slots past the end of view are hidden. Their entry is cleared so hover and click
                // handlers ignore them.
                if (index >= view.Count)
                {
                    row.entry = null;
                    row.background.color = i % 2 == 0 ? RowEven : RowOdd;
                    row.root.SetActive(false);
                    continue;
                }
                var entry = view[index];
                row.entry = entry;
                row.root.SetActive(true);

                var teleportable = Reason(entry) == null;
                var color = teleportable ? TextNormal : TextDim;

                var background = i % 2 == 0 ? RowEven : RowOdd;
                if (entry.planet == selected)
                {
                    // The selected planet gets an accent highlight at 0.3 alpha instead of its
                    // stripe colour.
                    background = new Color(AccentColor.r, AccentColor.g, AccentColor.b, 0.3f);
                }
                row.tint.normal = background;
                row.background.color = background;
                row.nameText.text = entry.label;
                row.nameText.color = color;
                // Destinations around the same star show "same star" in place of a distance.
                row.distText.text = entry.sameStar ? "same star" : entry.distLy.ToString("F1") + " ly";
                row.distText.color = color;
                // Integer division truncates joules to whole megajoules; for example, 2,500,000 J
                // shows "2 MJ".
                row.costText.text = (entry.cost / 1000000L) + " MJ";
                // Red marks a cost the origin cannot pay now. Blocked rows stay dim whatever the
                // energy.
                row.costText.color = !teleportable ? TextDim : stored < entry.cost ? TextBad : TextNormal;
                row.portalIcon.enabled = entry.hasPortal;
                row.portalIcon.color = teleportable ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            }
            RefreshScrollBar();
            RefreshTeleportButton();
            // The count uses a 1-based range. Example: scroll 12 with 30 entries shows "13-24 of
            // 30", and scroll 18, the last, shows "19-30 of 30".
            countText.text = view.Count == 0
                ? ""
                : (scroll + 1) + "-" + Mathf.Min(view.Count, scroll + VisibleRows) + " of " + view.Count;
            // Runs on every refresh, including the one every 30 frames, so the empty-list warning
            // keeps being rewritten while the list is empty.
            if (view.Count == 0)
            {
                ShowStatus(filterPortal
                    ? "No matching planet with a PING portal. Build a portal on the destination planet first."
                    : "No matching planet.", true);
            }
        }

        /// <summary>
        /// Position and size of the vertical scrollbar thumb, or hides it when the whole list fits.
        /// </summary>
        private void RefreshScrollBar()
        {
            var listHeight = VisibleRows * RowHeight;
            var scrollable = view.Count > VisibleRows;
            scrollHandle.gameObject.SetActive(scrollable);
            if (!scrollable)
            {
                return;
            }
            // Handle height is proportional to the visible share, with a minimum of 24. For
            // example, with 30 entries it is max(24, 312 * 12 / 30) = 124.8, leaving 187.2 of
            // travel. At scroll 9 the ratio is 9 / 18 = 0.5, which puts the handle at y -93.6.
            var handleHeight = Mathf.Max(24f, listHeight * VisibleRows / view.Count);
            var travel = listHeight - handleHeight;
            // The divisor is at least 1 here, because this point is reached only when view.Count >
            // VisibleRows.
            var ratio = (float)scroll / (view.Count - VisibleRows);
            scrollHandle.sizeDelta = new Vector2(4f, handleHeight);
            scrollHandle.anchoredPosition = new Vector2(ListWidth - 5f, -travel * ratio);
        }

        private void RefreshHeader()
        {
            if (origin == null)
            {
                return;
            }
            long stored;
            long max = PingPlugin.MaxEnergyJoules;
            // Shows an empty bar and "Portal not ready" when PingTicker reports no stored energy
            // for the portal.
            if (!PingTicker.TryGetStored(origin, out stored))
            {
                energyText.text = "Portal not ready";
                energyFill.sizeDelta = new Vector2(0f, 20f);
                return;
            }
            // The division is done in double before narrowing to float. A maximum of zero or less
            // gives an empty bar instead of a division by zero.
            var ratio = max > 0 ? Mathf.Clamp01((float)((double)stored / max)) : 0f;
            energyFill.sizeDelta = new Vector2(ListWidth * ratio, 20f);
            // For example, 1.5e9 J stored out of 3e9 J reads "1.50 / 3.0 GJ  (50%)".
            var text = (stored / 1e9).ToString("F2") + " / " + (max / 1e9).ToString("F1") + " GJ  (" + (ratio * 100f).ToString("F0") + "%)";
            var cooldown = PingTicker.CooldownSecondsLeft(origin);
            if (cooldown > 0)
            {
                text += "   cooldown " + cooldown.ToString("F0") + " s";
            }
            energyText.text = text;
        }

        /// <summary>
        /// Only the label colour reflects whether a teleport is possible. The button stays
        /// clickable, and OnTeleportClick checks the same conditions again.
        /// </summary>
        private void RefreshTeleportButton()
        {
            if (teleportButton == null)
            {
                return;
            }
            var entry = FindSelectedEntry();
            var canUse = entry != null && Reason(entry) == null;
            var label = teleportButton.GetComponentInChildren<Text>();
            if (label != null)
            {
                label.color = canUse ? TextNormal : TextDim;
            }
        }

        /// <summary>
        /// Searches view, not entries, so a selected planet that the filters now hide counts as no
        /// selection.
        /// </summary>
        private Entry FindSelectedEntry()
        {
            if (selected == null)
            {
                return null;
            }
            for (var i = 0; i < view.Count; ++i)
            {
                if (view[i].planet == selected)
                {
                    return view[i];
                }
            }
            return null;
        }

        // ----------------------------------------------------------------- selection / teleport

        private void ShowStatus(string message, bool warning)
        {
            // Guards calls made before Build has created the status text.
            if (statusText == null)
            {
                return;
            }
            statusText.text = message;
            statusText.color = warning ? AccentColor : TextNormal;
        }

        private void OnRowHover(int rowIndex)
        {
            var row = rows[rowIndex];
            if (row.entry == null)
            {
                return;
            }
            var reason = Reason(row.entry);
            if (reason != null)
            {
                ShowStatus(reason, true);
                return;
            }
            ShowStatus("Click to select (" + (row.entry.cost / 1_000_000L) + " MJ, " + row.entry.distLy.ToString("F1") + " ly).", false);
        }

        private void OnRowClick(int rowIndex)
        {
            var row = rows[rowIndex];
            if (row.entry == null || origin == null)
            {
                return;
            }
            // The selection is set even when the destination is blocked. The reason is then shown,
            // and the redraw moves the highlight.
            selected = row.entry.planet;
            var reason = Reason(row.entry);
            if (reason != null)
            {
                ShowStatus(reason, true);
            }
            RefreshRows();
        }

        /// <summary>
        /// Checks run in order: a selection exists, Reason allows it, then
        /// PingTicker.TryStartTeleport. Any non-null string it returns is shown as the error. Only
        /// success closes the window.
        /// </summary>
        private void OnTeleportClick()
        {
            if (origin == null)
            {
                return;
            }
            var entry = FindSelectedEntry();
            if (entry == null)
            {
                ShowStatus("Select a destination first.", true);
                return;
            }
            var reason = Reason(entry);
            if (reason != null)
            {
                ShowStatus(reason, true);
                return;
            }
            var error = PingTicker.TryStartTeleport(origin, entry.planet);
            if (error != null)
            {
                ShowStatus(error, true);
                return;
            }
            Hide(true);
        }

        // ----------------------------------------------------------------- per-frame

        private void DoTick()
        {
            // If the portal has been removed or replaced, the window closes without clearing the
            // inspect target.
            if (origin == null || !PortalStillExists())
            {
                Hide(false);
                return;
            }
            // While the search field has focus, Escape only drops that focus. When no field is
            // being typed in, Escape closes the window. Either way the key is consumed.
            if (VFInput.escape)
            {
                if (searchField.isFocused)
                {
                    VFInput.UseEscape();
                    EventSystem.current.SetSelectedGameObject(null);
                }
                else if (!VFInput.inputing)
                {
                    VFInput.UseEscape();
                    Hide(true);
                    return;
                }
            }

            var camera = UIRoot.instance.overlayCanvas != null ? UIRoot.instance.overlayCanvas.worldCamera : null;
            // Hit-tests the mouse against the panel using the overlay canvas camera, or none if
            // that canvas is missing.
            pointerInside = RectTransformUtility.RectangleContainsScreenPoint(panelRect, Input.mousePosition, camera);
            if (pointerInside)
            {
                // Sets VFInput.inScrollView while the pointer is over the panel. FixedUpdate sets
                // the same flag again.
                VFInput.inScrollView = true;
                var wheel = Input.mouseScrollDelta.y;
                if (Mathf.Abs(wheel) > 0.01f)
                {
                    // Wheel up (positive) lowers scroll by ScrollStep, moving toward the top of
                    // the list. Wheel down moves toward the end.
                    scroll -= (wheel > 0 ? 1 : -1) * ScrollStep;
                    ClampScroll();
                    RefreshRows();
                }
            }

            var frame = Time.frameCount;
            // The header refreshes every 15 frames and the rows every 30, so energy, cooldown and
            // cost colours update while the window stays open.
            if (frame % 15 == 0)
            {
                RefreshHeader();
            }
            if (frame % 30 == 0)
            {
                RefreshRows();
            }
        }

        private bool PortalStillExists()
        {
            // Reference equality means a different portal object found at the same planet and
            // entity ids still counts as gone.
            var current = PingTicker.GetPortal(origin.planetId, origin.entityId);
            return current != null && ReferenceEquals(current, origin);
        }

        private void FixedUpdate()
        {
            // Repeats the scroll-view flag during fixed steps while the pointer is inside the
            // panel.
            if (pointerInside)
            {
                VFInput.inScrollView = true;
            }
        }

        /// <summary>
        /// One candidate destination, computed in BuildEntries; cost is in joules.
        /// </summary>
        private class Entry
        {
            public PlanetData planet;
            public double distLy;
            public bool hasPortal;
            public bool sameStar;
            public long cost;
            public string label;
            public string searchKey;
        }

        /// <summary>
        /// Widgets of one pooled row slot. entry is null while the slot is unused.
        /// </summary>
        private class RowView
        {
            public GameObject root;
            public Image background;
            public PingHoverTint tint;
            public Text nameText;
            public Text distText;
            public Text costText;
            public Image portalIcon;
            public Entry entry;
        }
    }
}
