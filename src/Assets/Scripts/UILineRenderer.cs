/*
 * Rebuilds the whole UI mesh from a list of line records whenever it is marked dirty. AddLine,
 * RemoveLine and Clear mark it themselves. A caller that changes the fields of a UILine returned
 * by AddLine has to call SetLinesDirty, or the change will not show.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace family
{
    /// <summary>
    /// A mutable line record. a and b are in the graphic's local space, width is the full width
    /// across the line, and u0 and u1 are the texture u values at a and at b.
    /// </summary>
    public class UILine
    {
        public Vector2 a;
        public Vector2 b;
        public Color aColor;
        public Color bColor;
        public float width;
        public float u0;
        public float u1;
    }

    /// <summary>
    /// A UI graphic that keeps a list of lines and draws each as a quad from a to b,
    /// coloured from aColor to bColor, textured from u0 to u1 along its length.
    /// </summary>
    public class UILineRenderer : MaskableGraphic
    {
        [SerializeField] private Texture m_texture;
        public override Texture mainTexture => m_texture;

        private readonly List<UILine> lines = new List<UILine>();

        public UILine AddLine(Vector2 a, Vector2 b, Color aColor, Color bColor, float width, float u0, float u1)
        {
            UILine line = new UILine { a = a, b = b, aColor = aColor, bColor = bColor, width = width, u0 = u0, u1 = u1 };
            lines.Add(line);
            SetVerticesDirty();
            return line;
        }

        public void RemoveLine(UILine line)
        {
            if (lines.Remove(line))
                SetVerticesDirty();
        }

        public void Clear()
        {
            lines.Clear();
            SetVerticesDirty();
        }

        /// <summary>
        /// Editing the fields of a UILine does not mark the mesh, so call this afterwards.
        /// </summary>
        public void SetLinesDirty() => SetVerticesDirty();

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            foreach (UILine line in lines)
            {
                // When a equals b, the normalized direction is zero, so the quad collapses to a
                // point and nothing visible is drawn.
                Vector2 dir = (line.b - line.a).normalized;
                // The side vector is dir rotated 90° counter-clockwise, scaled to half the width.
                // Example: a (0,0), b (10,0), width 4 gives dir (1,0), side (0,2) and corners
                // (0,-2), (0,2), (10,2), (10,-2).
                Vector2 side = new Vector2(-dir.y, dir.x) * (line.width * 0.5f);
                int start = vh.currentVertCount;
                // Each vertex color is the line's end color tinted by the graphic's color. Texture
                // v is 0 on one edge and 1 on the other.
                vh.AddVert(line.a - side, line.aColor * color, new Vector4(line.u0, 0f, 0f, 0f));
                vh.AddVert(line.a + side, line.aColor * color, new Vector4(line.u0, 1f, 0f, 0f));
                vh.AddVert(line.b + side, line.bColor * color, new Vector4(line.u1, 1f, 0f, 0f));
                vh.AddVert(line.b - side, line.bColor * color, new Vector4(line.u1, 0f, 0f, 0f));
                // Indices are offset by start because the VertexHelper numbers the vertices of all
                // lines together; the triangles 0-1-2 and 2-3-0 cover the quad.
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }
}
