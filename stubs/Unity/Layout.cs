// Stand-in for Unity's UnityEngine rect layout: RectTransform, RectTransformUtility, Canvas and Camera (plain, for running the plug-in outside the game).
//
// Screen convention for RectTransformUtility.RectangleContainsScreenPoint:
// - The root of a hierarchy (the top RectTransform, normally the canvas's) lies on the screen with
//   the bottom-left corner of its rect at screen (0,0), x to the right and y up, whatever its pivot,
//   anchors or anchoredPosition. So a screen-space overlay canvas is a root RectTransform whose
//   sizeDelta is the screen size (e.g. 1920x1080); its pivot only moves its local origin.
// - Each child's pivot sits at anchoredPosition from its anchor reference point in the parent's rect
//   (the point between anchorMin and anchorMax picked by the pivot), as the engine lays it out.
// - localScale (x, y) is applied at every level, the root included: a root scaled by 2 covers
//   twice its rect size on the screen. Rotation is ignored. The camera argument is ignored (overlay).
// - A point on a rect's min edge is inside, on its max edge outside.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Local rect around the pivot: the anchors stretch it over their share of the parent's rect
        // and sizeDelta adds on top; a root counts as having a zero-size parent.
        public Rect rect
        {
            get
            {
                var parentRect = parent is RectTransform ? ((RectTransform)parent).rect : new Rect();
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentRect.width;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentRect.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return rect.rect.Contains(ScreenToLocal(rect, screenPoint));
        }

        // The screen point in rt's local space (its pivot at the origin), worked down from the root.
        private static Vector2 ScreenToLocal(RectTransform rt, Vector2 screenPoint)
        {
            Vector3 scale = rt.localScale;
            var parent = rt.parent as RectTransform;
            if (parent == null)
            {
                // Root: bottom-left corner of its rect at screen (0,0).
                Rect r = rt.rect;
                return new Vector2(screenPoint.x / scale.x + r.xMin, screenPoint.y / scale.y + r.yMin);
            }
            Vector2 p = ScreenToLocal(parent, screenPoint);
            Rect pr = parent.rect;
            float ax = rt.anchorMin.x + (rt.anchorMax.x - rt.anchorMin.x) * rt.pivot.x;
            float ay = rt.anchorMin.y + (rt.anchorMax.y - rt.anchorMin.y) * rt.pivot.y;
            float px = pr.xMin + ax * pr.width + rt.anchoredPosition.x;
            float py = pr.yMin + ay * pr.height + rt.anchoredPosition.y;
            return new Vector2((p.x - px) / scale.x, (p.y - py) / scale.y);
        }
    }

    public class Camera : Behaviour
    {
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
        public Camera worldCamera { get; set; }
    }
}
