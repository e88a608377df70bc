using UnityEngine;
using UnityEngine.UI;

namespace PingMod.UI
{
    // Hexagonal frame mesh: a rectangle with diagonal corner clips at top-left
    // and bottom-right, drawn as a fill, an outline, or corner accents.
    public class PingFrameGraphic : MaskableGraphic
    {
        public enum Kind { Fill, Outline, Accents }

        public Kind kind = Kind.Fill;
        public float thickness = 1f;
        public float cut = 14f; // diagonal clip extent

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = GetPixelAdjustedRect();
            // The clip is capped at 40% of the shorter side so the two diagonals cannot overlap; a
            // 20-high frame gets c = 8 even with cut = 14.
            float c = Mathf.Min(cut, Mathf.Min(r.width, r.height) * 0.4f);
            // Hexagon, clockwise: clipped corners at top-left and bottom-right.
            var p = new[]
            {
                new Vector2(r.xMin + c, r.yMax),   // 0 top, clip diagonal end
                new Vector2(r.xMax, r.yMax),       // 1 top-right corner
                new Vector2(r.xMax, r.yMin + c),   // 2 right, clip diagonal end
                new Vector2(r.xMax - c, r.yMin),   // 3 bottom clip point
                new Vector2(r.xMin, r.yMin),       // 4 bottom-left corner
                new Vector2(r.xMin, r.yMax - c),   // 5 left
            };
            Vector2 centre = r.center;

            if (kind == Kind.Fill)
            {
                // The centre is vertex 0 and the six corners are 1..6, so the fill is a fan of six
                // triangles around the centre.
                vh.AddVert(centre, color, Vector2.zero);
                for (int i = 0; i < p.Length; i++)
                    vh.AddVert(p[i], color, Vector2.zero);
                for (int i = 0; i < p.Length; i++)
                    vh.AddTriangle(0, 1 + i, 1 + (i + 1) % p.Length);
            }
            else if (kind == Kind.Outline)
            {
                for (int i = 0; i < p.Length; i++)
                    Edge(vh, p[i], p[(i + 1) % p.Length], thickness, centre);
            }
            else // Accents: both clip diagonals and L-marks on the square corners
            {
                Edge(vh, p[5], p[0], thickness, centre);                          // clip diag, TL
                Edge(vh, p[2], p[3], thickness, centre);                          // clip diag, BR
                // The 22-unit L-marks are fixed lengths, not scaled by the frame size.
                Edge(vh, p[1] + new Vector2(-22, 0), p[1], thickness, centre);    // top-right corner, along top edge
                Edge(vh, p[1], p[1] + new Vector2(0, -22), thickness, centre);    // top-right corner, along right edge
                Edge(vh, p[4], p[4] + new Vector2(22, 0), thickness, centre);     // bottom-left corner, along bottom edge
                Edge(vh, p[4], p[4] + new Vector2(0, 22), thickness, centre);     // bottom-left corner, along left edge
            }
        }

        void Edge(VertexHelper vh, Vector2 a, Vector2 b, float t, Vector2 centre)
        {
            Vector2 d = (b - a).normalized;
            Vector2 n = new Vector2(-d.y, d.x); // flipped below to point inward
            // Flipping the normal toward the centre keeps every stroke inside the shape regardless
            // of point order, so the outline never grows past the rect.
            if (Vector2.Dot(n, centre - (a + b) * 0.5f) < 0f) n = -n;
            // Indices are offset by the existing vertex count because several edges share one
            // VertexHelper.
            int i = vh.currentVertCount;
            vh.AddVert(a, color, Vector2.zero);
            vh.AddVert(b, color, Vector2.zero);
            vh.AddVert(b + n * t, color, Vector2.zero);
            vh.AddVert(a + n * t, color, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
