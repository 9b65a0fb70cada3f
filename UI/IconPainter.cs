/*
 * Rasterises icon shapes into a square Color buffer by evaluating a signed distance, negative
 * inside, at each pixel centre in 0..1 space. Each shape method only builds a distance function
 * and hands it to Fill, which converts it to pixels, turns it into antialiased coverage,
 * optionally paints a dark rim, and blends the colour over what earlier calls left. Call order is
 * therefore paint order. Erase scales existing alpha instead of adding colour. ToSprite uploads
 * the finished buffer to a texture and wraps it in a sprite.
 */
using System;
using UnityEngine;

namespace ZaltaRel.UI
{
    /// <summary>
    /// A tiny signed-distance rasteriser for the item badges. Every pixel is a distance to a
    /// primitive, so antialiasing and the outline fall out of one function.
    ///
    /// Geometry is in 0..1 texture space (y up), which keeps the painters resolution independent.
    /// </summary>
    public sealed class IconPainter
    {
        private readonly int _size;
        /// <summary>
        /// Width of one pixel in texture units; dividing a distance by it gives a distance in
        /// pixels.
        /// </summary>
        private readonly float _pixel;

        public IconPainter(int size, bool outline = true)
        {
            _size = size;
            _pixel = 1f / size;
            Outline = outline;
            // The buffer starts as default Color values, fully transparent black.
            Pixels = new Color[size * size];
        }

        public Color[] Pixels { get; }

        /// <summary>A dark rim behind every shape.</summary>
        public bool Outline { get; set; }

        public void Circle(float cx, float cy, float r, Color color)
            => Fill(color, (x, y) => Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r);

        /// <summary>
        /// Distance from the circle's radius, minus half the width; r 0.4 and width 0.06 fill the
        /// band from 0.37 to 0.43.
        /// </summary>
        public void Ring(float cx, float cy, float r, float width, Color color)
            => Fill(color, (x, y) => Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) - width * 0.5f);

        /// <summary>A ring arc between two angles in degrees, with round ends.</summary>
        public void Arc(float cx, float cy, float r, float width, float from, float to, Color color)
        {
            var a0 = from * Mathf.Deg2Rad;
            var a1 = to * Mathf.Deg2Rad;
            var start = new Vector2(cx + Mathf.Cos(a0) * r, cy + Mathf.Sin(a0) * r);
            var end = new Vector2(cx + Mathf.Cos(a1) * r, cy + Mathf.Sin(a1) * r);
            Fill(color, (x, y) =>
            {
                var angle = Mathf.Atan2(y - cy, x - cx);
                // Both angles are wrapped to [0, 2π), so a point is in the sweep when its
                // counterclockwise offset from the start is no larger than the sweep. For 180° to
                // 360°, a point straight below the centre has angle -π/2; minus π gives -3π/2,
                // which wraps to π/2, within π, so it is inside.
                if (Wrap(angle - a0) <= Wrap(a1 - a0))
                    return Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) - width * 0.5f;
                // Outside the sweep the nearer end caps the stroke, so it stays round.
                var p = new Vector2(x, y);
                return Mathf.Min((p - start).magnitude, (p - end).magnitude) - width * 0.5f;
            });
        }

        private static float Wrap(float radians)
        {
            const float full = Mathf.PI * 2f;
            // C# % keeps the dividend's sign, so adding a full turn and taking % again maps
            // negative angles into [0, 2π).
            return ((radians % full) + full) % full;
        }

        public void Capsule(Vector2 a, Vector2 b, float width, Color color)
            => Fill(color, (x, y) =>
            {
                var p = new Vector2(x, y);
                var ab = b - a;
                // Projects p onto segment ab clamped to its ends; the 1e-6 floor stops a division
                // by zero when a equals b, which then draws a circle.
                var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
                return (p - (a + ab * t)).magnitude - width * 0.5f;
            });

        public void Box(float cx, float cy, float halfWidth, float halfHeight, float radius, Color color)
            => Fill(color, (x, y) =>
            {
                // The half extents are shrunk by the corner radius and the radius is subtracted
                // again at the end, which rounds the corners.
                var qx = Mathf.Abs(x - cx) - halfWidth + radius;
                var qy = Mathf.Abs(y - cy) - halfHeight + radius;
                var outside = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude;
                // The first term is the distance beyond the shrunk corner when outside; the second
                // is negative depth when inside.
                return outside + Mathf.Min(Mathf.Max(qx, qy), 0f) - radius;
            });

        /// <summary>Closed polygon by the standard even-odd winding distance.</summary>
        public void Polygon(Color color, params Vector2[] points)
            => Fill(color, (x, y) => PolygonDistance(points, new Vector2(x, y)));

        private void Fill(Color color, Func<float, float, float> distance)
        {
            var rim = new Color(0.08f, 0.05f, 0.12f, color.a);
            // Pixels more than 3 px outside the shape (outline on) or 1 px (off) are skipped; the
            // rim fades out near 2.7 px.
            var grow = Outline ? 3f : 1f;
            for (var row = 0; row < _size; row++)
            for (var col = 0; col < _size; col++)
            {
                var d = distance((col + 0.5f) * _pixel, (row + 0.5f) * _pixel) / _pixel; // signed, in pixels
                if (d > grow) continue;
                // One-pixel antialias band: d = -0.5 gives full coverage and d = 0.5 gives none.
                var inside = Mathf.Clamp01(0.5f - d);
                var index = row * _size + col;
                // The rim uses coverage 2.7 - d, masked by the shape's own coverage and scaled by
                // 0.85: at d = 1 it is 0.85, at d = 2.5 it is 0.17. It is blended before the
                // colour so the shape sits on top of it.
                if (Outline) Blend(index, rim, Mathf.Clamp01(0.5f - (d - 2.2f)) * (1f - inside) * 0.85f);
                Blend(index, color, inside * color.a);
            }
        }

        private void Blend(int index, Color color, float alpha)
        {
            if (alpha <= 0f) return;
            var dst = Pixels[index];
            // Standard "over" compositing on straight alpha: the colours are weighted by their
            // alphas, then divided by the result alpha.
            var outAlpha = alpha + dst.a * (1f - alpha);
            if (outAlpha <= 0f) return;
            var rgb = (new Vector3(color.r, color.g, color.b) * alpha + new Vector3(dst.r, dst.g, dst.b) * dst.a * (1f - alpha)) / outAlpha;
            Pixels[index] = new Color(rgb.x, rgb.y, rgb.z, outAlpha);
        }

        /// <summary>Punch a hole by scaling the alpha with the distance coverage.</summary>
        public void Erase(Func<float, float, float> distance)
        {
            for (var row = 0; row < _size; row++)
            for (var col = 0; col < _size; col++)
            {
                // Coverage is 0 where the distance is -0.5 px or less, so alpha drops to zero
                // inside the shape and stays unchanged half a pixel outside it.
                var coverage = Mathf.Clamp01(distance((col + 0.5f) * _pixel, (row + 0.5f) * _pixel) / _pixel + 0.5f);
                var index = row * _size + col;
                var dst = Pixels[index];
                Pixels[index] = new Color(dst.r, dst.g, dst.b, dst.a * coverage);
            }
        }

        public Sprite ToSprite(string name, Vector4 border = default)
        {
            var texture = new Texture2D(_size, _size, TextureFormat.RGBA32, false)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            texture.SetPixels(Pixels);
            // Applies without mipmaps and drops the CPU copy, so Pixels stays the only editable
            // data.
            texture.Apply(false, true);
            // Pixels-per-unit equals the size, so the sprite is one unit across, pivoted at its
            // centre.
            var sprite = Sprite.Create(texture, new Rect(0, 0, _size, _size), new Vector2(0.5f, 0.5f),
                _size, 0, SpriteMeshType.FullRect, border);
            sprite.name = name;
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        public static Vector2 P(float x, float y) => new Vector2(x, y);

        private static float PolygonDistance(Vector2[] v, Vector2 p)
        {
            // Starts from the squared distance to the first vertex and keeps the minimum squared
            // distance to every edge; the j index pairs the last vertex with the first to close
            // the shape.
            var d = (p - v[0]).sqrMagnitude;
            var sign = 1f;
            for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
            {
                var e = v[j] - v[i];
                var w = p - v[i];
                var b = w - e * Mathf.Clamp01(Vector2.Dot(w, e) / e.sqrMagnitude);
                d = Mathf.Min(d, b.sqrMagnitude);
                // A point's sign flips each time an edge crosses the horizontal line through it,
                // on the side the cross product selects, so an odd count of crossings makes it
                // negative, meaning inside.
                var c0 = p.y >= v[i].y;
                var c1 = p.y < v[j].y;
                var c2 = e.x * w.y > e.y * w.x;
                if ((c0 && c1 && c2) || (!c0 && !c1 && !c2)) sign = -sign;
            }
            return sign * Mathf.Sqrt(d);
        }
    }
}
