/*
 * Unity pointer handlers for the ping panels: PingDragHandle moves a target RectTransform while
 * dragging and calls onMoved once the drag ends, PingHoverTint lightens an image under the
 * pointer, and PingRowHover forwards enter and exit to callbacks.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace PingMod.UI
{
    // Drag handle that moves the whole panel window.
    public class PingDragHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public RectTransform target;
        public System.Action onMoved;

        public void OnBeginDrag(PointerEventData eventData) { }

        public void OnDrag(PointerEventData eventData)
        {
            if (target == null) return;
            var canvas = target.GetComponentInParent<Canvas>();
            // Pointer delta is in screen pixels, so dividing by the canvas scale turns it into
            // anchored units; a missing canvas or zero scale falls back to 1, e.g. scale 2 makes a
            // 10 px drag move 5 units.
            float scale = canvas != null && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
            Vector2 pos = target.anchoredPosition + eventData.delta / scale;
            // keep part of the window on-screen
            var parent = target.parent as RectTransform;
            if (parent != null)
            {
                float halfW = target.sizeDelta.x * 0.5f, halfH = target.sizeDelta.y * 0.5f;
                float maxX = parent.rect.width * 0.5f, maxY = parent.rect.height * 0.5f;
                // Horizontally the window may slide out either side until 120 units remain; for
                // parent width 1000 and window width 400, x stays within -580..580.
                pos.x = Mathf.Clamp(pos.x, -maxX - halfW + 120f, maxX + halfW - 120f);
                // The top is held inside the parent, while the bottom may drop until 60 units
                // remain.
                pos.y = Mathf.Clamp(pos.y, -maxY - halfH + 60f, maxY - halfH);
            }
            target.anchoredPosition = pos;
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Runs once per drag, not on every move.
            if (onMoved != null) onMoved();
        }
    }

    // Brightens slightly under the pointer.
    public class PingHoverTint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public UnityEngine.UI.Image image;
        public Color normal;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (image == null) return;
            // All four channels, alpha included, rise by 0.18 and are capped at 1.
            image.color = new Color(
                Mathf.Min(1f, normal.r + 0.18f), Mathf.Min(1f, normal.g + 0.18f),
                Mathf.Min(1f, normal.b + 0.18f), Mathf.Min(1f, normal.a + 0.18f));
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (image != null) image.color = normal;
        }
    }

    // Row highlight for the target list.
    public class PingRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public System.Action onEnter;
        public System.Action onExit;

        public void OnPointerEnter(PointerEventData eventData) { if (onEnter != null) onEnter(); }
        public void OnPointerExit(PointerEventData eventData) { if (onExit != null) onExit(); }
    }
}
