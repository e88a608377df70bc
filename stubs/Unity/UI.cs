// Stand-in for Unity's UnityEngine.UI: graphics with their mesh build, images, texts, buttons and input fields (plain, for running the plug-in outside the game).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.UI
{
    // Mesh data a graphic fills in; positions, colors and indices are kept in order for reading.
    public class VertexHelper
    {
        public readonly List<Vector3> positions = new List<Vector3>();
        public readonly List<Color> colors = new List<Color>();
        public readonly List<int> indices = new List<int>();

        public int currentVertCount { get { return positions.Count; } }

        public void Clear()
        {
            positions.Clear();
            colors.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color color, Vector2 uv0)
        {
            positions.Add(position);
            colors.Add(color);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0);
            indices.Add(idx1);
            indices.Add(idx2);
        }
    }

    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        // Stand-in only: the result of the last BuildMesh.
        public VertexHelper vertexHelper { get; private set; }

        // Stand-in only, in place of the canvas's rebuild: fills a new VertexHelper through
        // OnPopulateMesh, keeps it in vertexHelper and returns it.
        public VertexHelper BuildMesh()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            vertexHelper = vh;
            return vh;
        }

        // The rect of its RectTransform (an empty rect without one).
        public Rect GetPixelAdjustedRect()
        {
            var rt = transform as RectTransform;
            return rt != null ? rt.rect : new Rect();
        }

        // One quad over the rect in the graphic's color, corners from bottom-left clockwise.
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), color, new Vector2(0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), color, new Vector2(0f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), color, new Vector2(1f, 1f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), color, new Vector2(1f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        // A click on an enabled button in an active hierarchy raises onClick.
        public void OnPointerClick(PointerEventData eventData)
        {
            if (enabled && gameObject.activeInHierarchy) onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public enum LineType { SingleLine }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        private string current = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }

        // Raises onValueChanged only when the text really changes; null counts as "".
        public string text
        {
            get { return current; }
            set
            {
                string next = value ?? "";
                if (next == current) return;
                current = next;
                onValueChanged.Invoke(next);
            }
        }

        // Focused while the event system has it selected.
        public bool isFocused
        {
            get { return EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject; }
        }
    }
}
