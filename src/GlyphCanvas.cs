using System;
using UnityEngine;

namespace SolbeRel
{
    /// <summary>
    /// A small square CPU canvas for the mod's pictures. Positions and sizes are fractions (0..1) of
    /// the side, sampled at pixel centres. Row 0 is the bottom, so Pixels[row * Size + column].
    /// Every shape has antialiased edges and is laid over what is already drawn (source-over).
    /// </summary>
    internal sealed class GlyphCanvas
    {
        internal readonly int Size;
        internal readonly Color[] Pixels;

        internal GlyphCanvas(int size)
        {
            Size = size;
            Pixels = new Color[size * size];
        }

        internal void Line(float x0, float y0, float x1, float y1, float width, Color color)
        {
            Vector2 a = new Vector2(x0, y0), d = new Vector2(x1 - x0, y1 - y0);
            float half = width * .5f;
            Fill(Mathf.Min(x0, x1) - half, Mathf.Min(y0, y1) - half, Mathf.Max(x0, x1) + half, Mathf.Max(y0, y1) + half, point =>
            {
                // Distance to the segment, so the ends are round.
                float t = d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(point - a, d) / d.sqrMagnitude) : 0f;
                return half - (point - a - d * t).magnitude;
            }, point => color);
        }

        internal void Disc(float x, float y, float radius, Color color)
        {
            Vector2 centre = new Vector2(x, y);
            Fill(x - radius, y - radius, x + radius, y + radius, point => radius - Vector2.Distance(point, centre), point => color);
        }

        internal void Triangle(Vector2 a, Vector2 b, Vector2 c, Color colorA, Color colorB, Color colorC)
        {
            Shade(a, b, c, weights => colorA * weights.x + colorB * weights.y + colorC * weights.z);
        }

        internal void SpriteTriangle(Vector2 a, Vector2 b, Vector2 c, Vector2 uvA, Vector2 uvB, Vector2 uvC, Color tint, Color32[] source, int sourceWidth, int sourceHeight)
        {
            if (source == null || sourceWidth <= 0 || sourceHeight <= 0) return;
            Shade(a, b, c, weights =>
            {
                Vector2 uv = uvA * weights.x + uvB * weights.y + uvC * weights.z;
                int column = Mathf.Clamp((int)(uv.x * sourceWidth), 0, sourceWidth - 1);
                int row = Mathf.Clamp((int)(uv.y * sourceHeight), 0, sourceHeight - 1);
                return (Color)source[row * sourceWidth + column] * tint;
            });
        }

        internal Texture2D Texture(string name)
        {
            Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
                { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            texture.SetPixels(Pixels);
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Colours come from the barycentric weights of the pixel centre, clamped on the
        /// antialiased fringe outside the triangle.
        /// </summary>
        private void Shade(Vector2 a, Vector2 b, Vector2 c, Func<Vector3, Color> colour)
        {
            float area = Cross(b - a, c - a);
            if (Mathf.Abs(area) < 1e-9f) return;
            float sign = Mathf.Sign(area);
            Fill(Mathf.Min(a.x, Mathf.Min(b.x, c.x)), Mathf.Min(a.y, Mathf.Min(b.y, c.y)), Mathf.Max(a.x, Mathf.Max(b.x, c.x)), Mathf.Max(a.y, Mathf.Max(b.y, c.y)),
                point => Mathf.Min(Edge(a, b, point, sign), Mathf.Min(Edge(b, c, point, sign), Edge(c, a, point, sign))),
                point =>
                {
                    Vector3 weights = new Vector3(Mathf.Max(0f, Cross(c - b, point - b) / area), Mathf.Max(0f, Cross(a - c, point - c) / area), Mathf.Max(0f, Cross(b - a, point - a) / area));
                    float sum = weights.x + weights.y + weights.z;
                    return colour(sum > 0f ? weights / sum : new Vector3(1f, 0f, 0f));
                });
        }

        private static float Cross(Vector2 u, Vector2 v) { return u.x * v.y - u.y * v.x; }

        /// <summary>Signed distance from the edge, positive on the triangle's side.</summary>
        private static float Edge(Vector2 from, Vector2 to, Vector2 point, float sign)
        {
            Vector2 d = to - from;
            return d.sqrMagnitude > 0f ? sign * Cross(d, point - from) / d.magnitude : 0f;
        }

        /// <summary>
        /// Visits the pixels of the box (grown by a pixel for the fringe). Inside gives the signed
        /// distance in canvas units, positive inside; coverage ramps over one pixel around the edge.
        /// </summary>
        private void Fill(float left, float bottom, float right, float top, Func<Vector2, float> inside, Func<Vector2, Color> colour)
        {
            int x0 = Mathf.Max(0, Mathf.FloorToInt(left * Size) - 1), x1 = Mathf.Min(Size - 1, Mathf.CeilToInt(right * Size) + 1);
            int y0 = Mathf.Max(0, Mathf.FloorToInt(bottom * Size) - 1), y1 = Mathf.Min(Size - 1, Mathf.CeilToInt(top * Size) + 1);
            for (int row = y0; row <= y1; row++)
            {
                for (int column = x0; column <= x1; column++)
                {
                    Vector2 point = new Vector2((column + .5f) / Size, (row + .5f) / Size);
                    float coverage = Mathf.Clamp01(inside(point) * Size + .5f);
                    if (coverage <= 0f) continue;
                    Color source = colour(point);
                    source.a *= coverage;
                    Blend(row * Size + column, source);
                }
            }
        }

        private void Blend(int index, Color source)
        {
            Color target = Pixels[index];
            float alpha = source.a + target.a * (1f - source.a);
            if (alpha <= 0f) return;
            float keep = target.a * (1f - source.a);
            Pixels[index] = new Color((source.r * source.a + target.r * keep) / alpha, (source.g * source.a + target.g * keep) / alpha, (source.b * source.a + target.b * keep) / alpha, alpha);
        }
    }
}
