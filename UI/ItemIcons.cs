/*
 * Maps each item type to a 96-pixel badge painted with IconPainter, creating each sprite on first
 * request and keeping it in a static dictionary for later calls. Draw holds one painting recipe
 * per item and paints the shapes back to front, so highlights and details come last and sit on
 * top. Paint re-runs the recipe and returns the raw pixels without touching the cache. None gets
 * no sprite, and a type with no recipe yields a fully transparent badge.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using UnityEngine;

namespace ZaltaRel.UI
{
    /// <summary>
    /// The badges that stand for each item, painted in code at 96px and cached per item.
    /// </summary>
    public static class ItemIcons
    {
        public const int Size = 96;
        /// <summary>
        /// Static, so the cache lives for the whole application; nothing here clears it.
        /// </summary>
        private static readonly Dictionary<ItemType, Sprite> Cache = new Dictionary<ItemType, Sprite>();

        public static Sprite For(ItemType item)
        {
            if (item == ItemType.None) return null;
            // Unity's overloaded null makes a destroyed sprite compare equal to null, so it is
            // repainted and replaced instead of being returned.
            if (Cache.TryGetValue(item, out var cached) && cached != null) return cached;
            // Draw returns a fresh painter each call, so no pixels carry over between items.
            var sprite = Draw(item).ToSprite($"Icône {item}");
            Cache[item] = sprite;
            return sprite;
        }

        /// <summary>The painted pixels, for the editor capture sheet.</summary>
        public static Color[] Paint(ItemType item) => Draw(item).Pixels;

        private static IconPainter Draw(ItemType item)
        {
            var p = new IconPainter(Size);
            switch (item)
            {
                // The missile mark is a rocket: body, nose, fins and a flame at the tail.
                case ItemType.Missile: Missile(p, 0.50f, 0.50f, 1.00f, new Color(1.00f, 0.30f, 0.35f)); break;
                // Three rockets at 0.55 scale side by side, the middle one raised to y 0.58.
                case ItemType.Rockets:
                    Missile(p, 0.27f, 0.42f, 0.55f, new Color(1.00f, 0.55f, 0.20f));
                    Missile(p, 0.50f, 0.58f, 0.55f, new Color(1.00f, 0.55f, 0.20f));
                    Missile(p, 0.73f, 0.42f, 0.55f, new Color(1.00f, 0.55f, 0.20f));
                    break;
                case ItemType.Mine:
                    // Eight spikes at 45° steps, each a triangle with its tip 0.36 out along the
                    // axis and base corners 0.22 out, turned ±0.35 rad. For i = 2 the tip lands at
                    // (0.5, 0.81). The body circle painted next covers the spike bases.
                    for (int i = 0; i < 8; i++)
                    {
                        var angle = i * Mathf.PI / 4f;
                        var axis = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                        p.Polygon(new Color(0.35f, 0.30f, 0.45f),
                            P(0.5f, 0.45f) + axis * 0.36f,
                            P(0.5f, 0.45f) + Rot(axis, 0.35f) * 0.22f,
                            P(0.5f, 0.45f) + Rot(axis, -0.35f) * 0.22f);
                    }
                    p.Circle(0.5f, 0.45f, 0.27f, new Color(0.3f, 0.25f, 0.4f));
                    p.Circle(0.5f, 0.45f, 0.09f, new Color(1, 0.25f, 0.3f));
                    // A translucent white dot painted last as a highlight over the body.
                    p.Circle(0.38f, 0.57f, 0.05f, new Color(1, 1, 1, 0.45f));
                    break;
                case ItemType.Shockwave:
                    // Three concentric rings, more transparent the farther out, around a white
                    // centre.
                    p.Ring(0.5f, 0.5f, 0.42f, 0.05f, new Color(0.30f, 0.90f, 1.00f, 0.55f));
                    p.Ring(0.5f, 0.5f, 0.30f, 0.06f, new Color(0.30f, 0.90f, 1.00f, 0.8f));
                    p.Ring(0.5f, 0.5f, 0.17f, 0.07f, new Color(0.45f, 0.95f, 1.00f));
                    p.Circle(0.5f, 0.5f, 0.07f, Color.white);
                    break;
                case ItemType.Shield:
                    p.Circle(0.5f, 0.5f, 0.40f, new Color(0.30f, 0.75f, 1.00f, 0.35f));
                    p.Ring(0.5f, 0.5f, 0.40f, 0.06f, new Color(0.45f, 0.85f, 1.00f));
                    p.Ring(0.5f, 0.5f, 0.28f, 0.03f, new Color(0.70f, 0.95f, 1.00f, 0.6f));
                    p.Circle(0.38f, 0.63f, 0.08f, new Color(1, 1, 1, 0.8f));
                    break;
                case ItemType.Nitro:
                    // A pointed shape with its tip at (0.5, 0.95); the circle rounds its lower
                    // part, and a lighter polygon and circle nest inside it.
                    p.Polygon(new Color(1.00f, 0.45f, 0.10f), P(0.50f, 0.95f), P(0.75f, 0.45f), P(0.68f, 0.22f), P(0.50f, 0.10f), P(0.32f, 0.22f), P(0.25f, 0.45f));
                    p.Circle(0.5f, 0.32f, 0.22f, new Color(1.00f, 0.45f, 0.10f));
                    p.Polygon(new Color(1.00f, 0.85f, 0.25f), P(0.5f, 0.68f), P(0.63f, 0.35f), P(0.5f, 0.17f), P(0.37f, 0.35f));
                    p.Circle(0.5f, 0.30f, 0.12f, new Color(1.00f, 0.95f, 0.60f));
                    break;
                case ItemType.LeaderBolt:
                    // A six-vertex zigzag outline, then a paler triangle inset along its
                    // upper-left edge.
                    p.Polygon(new Color(1.00f, 0.85f, 0.15f), P(0.6f, 0.95f), P(0.25f, 0.45f), P(0.48f, 0.45f), P(0.38f, 0.05f), P(0.78f, 0.58f), P(0.54f, 0.58f));
                    p.Polygon(new Color(1, 1, 0.75f), P(0.57f, 0.83f), P(0.37f, 0.52f), P(0.50f, 0.52f));
                    break;
                case ItemType.Smoke:
                    p.Circle(0.36f, 0.58f, 0.20f, new Color(0.62f, 0.60f, 0.70f));
                    p.Circle(0.60f, 0.66f, 0.24f, new Color(0.75f, 0.72f, 0.82f));
                    p.Circle(0.66f, 0.42f, 0.18f, new Color(0.55f, 0.52f, 0.62f));
                    // A green capsule in the lower left, painted over the three grey circles.
                    p.Capsule(P(0.2f, 0.2f), P(0.42f, 0.32f), 0.09f, new Color(0.35f, 0.75f, 0.40f));
                    break;
                case ItemType.StickyBomb:
                    p.Circle(0.48f, 0.44f, 0.30f, new Color(0.18f, 0.16f, 0.22f));
                    p.Capsule(P(0.66f, 0.68f), P(0.78f, 0.84f), 0.05f, new Color(0.75f, 0.60f, 0.40f));
                    p.Circle(0.8f, 0.87f, 0.07f, new Color(1.00f, 0.75f, 0.20f));
                    p.Circle(0.36f, 0.24f, 0.12f, new Color(1.00f, 0.32f, 0.62f));
                    p.Circle(0.52f, 0.18f, 0.08f, new Color(1.00f, 0.32f, 0.62f));
                    p.Circle(0.38f, 0.56f, 0.06f, new Color(1, 1, 1, 0.5f));
                    break;
                case ItemType.Magnet:
                    // From 180° to 360° is the lower half circle, with angles measured from +x and
                    // y up. With its centre at 0.5 and radius 0.24, the ends land at x 0.26 and
                    // 0.74, where the two capsules rise to 0.80 and white boxes at 0.84 cap the
                    // arms.
                    p.Arc(0.50f, 0.55f, 0.24f, 0.13f, 180f, 360f, new Color(0.95f, 0.22f, 0.25f));
                    p.Capsule(P(0.26f, 0.55f), P(0.26f, 0.80f), 0.13f, new Color(0.95f, 0.22f, 0.25f));
                    p.Capsule(P(0.74f, 0.55f), P(0.74f, 0.80f), 0.13f, new Color(0.95f, 0.22f, 0.25f));
                    p.Box(0.26f, 0.84f, 0.13f, 0.08f, 0.01f, Color.white);
                    p.Box(0.74f, 0.84f, 0.13f, 0.08f, 0.01f, Color.white);
                    break;
                case ItemType.Repair:
                    // The plus is one 12-vertex polygon with arms 0.22 wide spanning 0.20 to 0.80,
                    // painted over the white disc.
                    p.Circle(0.5f, 0.5f, 0.42f, Color.white);
                    // A plus sign on the white disc.
                    p.Polygon(new Color(0.25f, 0.85f, 0.40f),
                        P(0.39f, 0.80f), P(0.61f, 0.80f), P(0.61f, 0.61f), P(0.80f, 0.61f),
                        P(0.80f, 0.39f), P(0.61f, 0.39f), P(0.61f, 0.20f), P(0.39f, 0.20f),
                        P(0.39f, 0.39f), P(0.20f, 0.39f), P(0.20f, 0.61f), P(0.39f, 0.61f));
                    break;
            }
            return p;
        }

        /// <summary>
        /// The HUD's missile mark: a rocket flying along a diagonal axis, body in the given colour, white
        /// nose, darker fins either side, and a golden flame at the tail.
        /// </summary>
        private static void Missile(IconPainter canvas, float x, float y, float scale, Color color)
        {
            // (0.6, 0.8) has unit length, so offsets along the axis and the perpendicular side map
            // straight into texture units times scale. At scale 1 from (0.5, 0.5), the nose tip at
            // along 0.38 lands at (0.728, 0.804).
            var axis = new Vector2(0.6f, 0.8f);
            var side = new Vector2(-axis.y, axis.x);
            Vector2 Point(float along, float across) => P(x, y) + (axis * along + side * across) * scale;

            // The tail is painted first, then both fins, then the body over their inner edges,
            // then the nose.
            canvas.Polygon(new Color(1.00f, 0.75f, 0.20f), Point(-0.30f, 0f), Point(-0.44f, 0.06f), Point(-0.40f, 0f), Point(-0.44f, -0.06f));
            // Multiplying a Color also scales its alpha to 0.8, so adding 0.2 alpha makes the
            // darker fin colour opaque again when the body colour is opaque.
            canvas.Polygon(color * 0.8f + new Color(0, 0, 0, 0.2f), Point(-0.28f, 0.07f), Point(-0.32f, 0.17f), Point(-0.12f, 0.07f));
            canvas.Polygon(color * 0.8f + new Color(0, 0, 0, 0.2f), Point(-0.28f, -0.07f), Point(-0.32f, -0.17f), Point(-0.12f, -0.07f));
            canvas.Polygon(color, Point(-0.30f, 0.07f), Point(0.20f, 0.07f), Point(0.20f, -0.07f), Point(-0.30f, -0.07f));
            canvas.Polygon(Color.white, Point(0.20f, 0.07f), Point(0.38f, 0f), Point(0.20f, -0.07f));
        }

        private static Vector2 P(float x, float y) => new Vector2(x, y);
        private static Vector2 Rot(Vector2 v, float radians)
        {
            // Counterclockwise rotation of v by the given angle.
            float c = Mathf.Cos(radians), s = Mathf.Sin(radians);
            return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
        }
    }
}
