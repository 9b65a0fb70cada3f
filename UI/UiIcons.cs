/*
 * Paints the interface icons in code, turning each UiIcon value into a sprite or a raw pixel
 * array. For and Paint both go through Draw, which makes a fresh 128-pixel IconPainter and stacks
 * circles, arcs, rings, boxes, capsules and polygons on it, with positions mostly given as
 * fractions of the canvas. Small helpers build shared pieces such as rotated rectangles, cars,
 * trophies and stars, so several icons reuse them. For keeps each finished sprite in a static
 * per-icon cache, while Paint redraws on every call and caches nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using static ZaltaRel.UI.IconPainter;

namespace ZaltaRel.UI
{
    public static class UiIcons
    {
        /// <summary>
        /// Side length handed to each IconPainter that Draw creates; the shape calls never use it
        /// directly, only fractional coordinates.
        /// </summary>
        public const int Size = 128;

        public static Sprite For(UiIcon icon)
        {
            // None yields null rather than a sprite, so callers must cope with a null result.
            if (icon == UiIcon.None) return null;
            // The second test uses Unity's object truth check, which fails for a destroyed sprite,
            // so a destroyed cached entry is redrawn and replaced instead of returned.
            if (Cache.TryGetValue(icon, out var sprite) && sprite) return sprite;
            // Cache miss: draw the icon and convert it to a sprite named after the enum value, for
            // example "Icône Pause".
            sprite = Draw(icon).ToSprite($"Icône {icon}");
            // Assigning by index overwrites a destroyed entry where Add would throw on the
            // existing key.
            Cache[icon] = sprite;
            return sprite;
        }

        /// <summary>
        /// Redraws from scratch on every call and bypasses the cache, so each call costs a full
        /// paint.
        /// </summary>
        public static Color[] Paint(UiIcon icon) => Draw(icon).Pixels;

        private static IconPainter Draw(UiIcon icon)
        {
            // A new painter per call, so no icon can leave marks on another; inside each case the
            // call order is the layer order, with later shapes covering earlier ones.
            var c = new IconPainter(Size, true);
            switch (icon)
            {
                case UiIcon.Drift:
                    // Two translucent skid arcs centred just outside the canvas at (0.98, -0.02),
                    // so only part of each circle lands on it; then two puffs and the top-down car
                    // turned to 50 degrees.
                    c.Arc(0.98f, -0.02f, 0.66f, 0.06f, 112f, 168f, new Color(1, 1, 1, 0.5f));
                    c.Arc(0.98f, -0.02f, 0.50f, 0.060f, 118f, 172f, new Color(1, 1, 1, 0.5f));
                    c.Circle(0.24f, 0.24f, 0.08f, new Color(0.85f, 0.85f, 0.95f, 0.75f));
                    c.Circle(0.14f, 0.36f, 0.06f, new Color(0.85f, 0.85f, 0.95f, 0.6f));
                    TopCar(c, 0.60f, 0.62f, 50f, White, Cyan);
                    break;

                case UiIcon.Brake:
                    // A thick white ring with six dark holes, a white hub, and a red bar across it
                    // at -45 degrees.
                    c.Ring(0.46f, 0.46f, 0.30f, 0.13f, White);
                    for (int i = 0; i < 6; i++)
                    {
                        // Holes sit 60 degrees apart on the ring's own radius of 0.30; for i = 1,
                        // a = PI/3 puts the hole at (0.46 + 0.15, 0.46 + 0.26).
                        float a = i * Mathf.PI / 3f;
                        c.Circle(0.46f + Mathf.Cos(a) * 0.30f, 0.46f + Mathf.Sin(a) * 0.30f,
                            0.025f, Dark);
                    }
                    c.Circle(0.46f, 0.46f, 0.10f, White);
                    Rotated(c, 0.72f, 0.72f, 0.30f, 0.16f, -45f, Red);
                    break;

                case UiIcon.LookBack:
                    // A mirror frame, its glass and mount, then a stem and a cyan arrow whose head
                    // points toward x 0.12.
                    c.Box(0.5f, 0.62f, 0.40f, 0.20f, 0.09f, White);
                    c.Box(0.5f, 0.62f, 0.33f, 0.13f, 0.05f, new Color(0.25f, 0.45f, 0.7f));
                    c.Polygon(new Color(0.2f, 0.2f, 0.25f),
                        P(0.38f, 0.49f), P(0.62f, 0.49f), P(0.53f, 0.70f), P(0.47f, 0.70f));
                    c.Capsule(P(0.5f, 0.42f), P(0.5f, 0.30f), 0.07f, White);
                    c.Capsule(P(0.24f, 0.20f), P(0.76f, 0.20f), 0.070f, Cyan);
                    c.Polygon(Cyan, P(0.12f, 0.20f), P(0.28f, 0.30f), P(0.28f, 0.10f));
                    break;

                case UiIcon.Pause:
                    // Two upright bars 0.28 apart, centred on x 0.5.
                    c.Capsule(P(0.36f, 0.25f), P(0.36f, 0.75f), 0.16f, White);
                    c.Capsule(P(0.64f, 0.25f), P(0.64f, 0.75f), 0.16f, White);
                    break;

                case UiIcon.Respawn:
                    // An arc from -10 to 200 degrees, a gold arrowhead spanning x 0.60 to 0.90 and
                    // a white stem at x 0.25.
                    c.Arc(0.5f, 0.52f, 0.27f, 0.110f, -10f, 200f, White);
                    c.Polygon(Gold, P(0.60f, 0.47f), P(0.90f, 0.47f), P(0.75f, 0.24f));
                    c.Capsule(P(0.25f, 0.42f), P(0.25f, 0.18f), 0.110f, White);
                    break;

                case UiIcon.ItemEmpty:
                    // Translucent tile with a question mark built from an arc, a short hook and a
                    // dot.
                    c.Box(0.5f, 0.5f, 0.36f, 0.36f, 0.1f, new Color(1, 1, 1, 0.3f));
                    c.Arc(0.5f, 0.6f, 0.13f, 0.08f, -60f, 180f, White);
                    c.Capsule(P(0.56f, 0.49f), P(0.5f, 0.42f), 0.08f, White);
                    c.Circle(0.5f, 0.26f, 0.05f, White);
                    break;

                case UiIcon.Back:
                    // The shaft starts at x 0.30, so its rounded end sits under the arrowhead,
                    // whose base is at x 0.42.
                    c.Capsule(P(0.30f, 0.50f), P(0.82f, 0.50f), 0.13f, White);
                    c.Polygon(White, P(0.12f, 0.50f), P(0.42f, 0.78f), P(0.42f, 0.22f));
                    break;

                case UiIcon.Play:
                    c.Polygon(White, P(0.28f, 0.18f), P(0.28f, 0.82f), P(0.84f, 0.50f));
                    break;

                case UiIcon.Restart:
                    // The sweep runs past 360: 70 to 380 is 310 degrees, leaving a 50 degree gap
                    // for the gold arrowhead at y 0.65 to 0.95.
                    c.Arc(0.5f, 0.5f, 0.30f, 0.110f, 70f, 380f, White);
                    c.Polygon(Gold, P(0.42f, 0.95f), P(0.42f, 0.65f), P(0.70f, 0.80f));
                    break;

                case UiIcon.Home:
                    // Roof triangle, walls, and a pink door drawn last over the walls.
                    c.Polygon(White, P(0.5f, 0.88f), P(0.12f, 0.5f), P(0.88f, 0.5f));
                    c.Box(0.5f, 0.33f, 0.28f, 0.22f, 0.03f, White);
                    c.Box(0.5f, 0.24f, 0.070f, 0.13f, 0.02f, Pink);
                    break;

                case UiIcon.QuickRace:
                    // A pole and a slanted flag, then a 3 by 5 checker on the flag.
                    c.Capsule(P(0.22f, 0.10f), P(0.22f, 0.90f), 0.07f, White);
                    c.Polygon(White, P(0.25f, 0.88f), P(0.88f, 0.82f), P(0.88f, 0.45f), P(0.25f, 0.50f));
                    // Only cells where i + j is even are filled, giving 8 dark squares: 3, 2 and 3
                    // per row.
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 5; j++)
                            if ((i + j) % 2 == 0)
                            {
                                // Columns are 0.126 apart, the first half a step in from the pole
                                // side at x 0.25.
                                float x = 0.25f + (j + 0.5f) * 0.126f;
                                // Each row drops 0.08 per unit of x to follow the flag's slant;
                                // for i = 0, j = 4: x = 0.817, y = 0.5625 - 0.045 = 0.517.
                                float y = 0.50f + (i + 0.5f) * 0.125f - (x - 0.25f) * 0.08f;
                                c.Box(x, y, 0.063f, 0.063f, 0f, Dark);
                            }
                    break;

                case UiIcon.Campaign:
                    // Gold variant of the shared trophy helper.
                    Trophy(c, Gold);
                    break;

                case UiIcon.Host:
                    // A pink dot with two pairs of mirrored arcs, the inner ones 90 degrees wide
                    // at radius 0.20, the outer ones 80 degrees at 0.36, and a mast down to y
                    // 0.10.
                    c.Circle(0.5f, 0.55f, 0.08f, Pink);
                    c.Arc(0.5f, 0.55f, 0.20f, 0.070f, -45f, 45f, White);
                    c.Arc(0.5f, 0.55f, 0.20f, 0.070f, 135f, 225f, White);
                    c.Arc(0.5f, 0.55f, 0.36f, 0.070f, -40f, 40f, White);
                    c.Arc(0.5f, 0.55f, 0.36f, 0.070f, 140f, 220f, White);
                    c.Capsule(P(0.5f, 0.45f), P(0.5f, 0.10f), 0.070f, White);
                    break;

                case UiIcon.Join:
                    // Three capsules form a bracket open toward the left, and a cyan arrow points
                    // into it.
                    c.Capsule(P(0.62f, 0.15f), P(0.85f, 0.15f), 0.08f, White);
                    c.Capsule(P(0.85f, 0.15f), P(0.85f, 0.85f), 0.08f, White);
                    c.Capsule(P(0.85f, 0.85f), P(0.62f, 0.85f), 0.08f, White);
                    c.Capsule(P(0.12f, 0.50f), P(0.50f, 0.50f), 0.11f, Cyan);
                    c.Polygon(Cyan, P(0.7f, 0.5f), P(0.45f, 0.72f), P(0.45f, 0.28f));
                    break;

                case UiIcon.LeaveOnline:
                    // Mirror of Join: the bracket opens to the right and a pink arrow points out
                    // of it, reaching x 0.9.
                    c.Capsule(P(0.38f, 0.15f), P(0.15f, 0.15f), 0.08f, White);
                    c.Capsule(P(0.15f, 0.15f), P(0.15f, 0.85f), 0.08f, White);
                    c.Capsule(P(0.15f, 0.85f), P(0.38f, 0.85f), 0.08f, White);
                    c.Capsule(P(0.35f, 0.50f), P(0.68f, 0.50f), 0.11f, Pink);
                    c.Polygon(Pink, P(0.9f, 0.5f), P(0.65f, 0.72f), P(0.65f, 0.28f));
                    break;

                case UiIcon.Quit:
                    // 120 to 420 is a 300 degree sweep with a 60 degree opening between 60 and
                    // 120, crossed by the pink bar from the centre up to y 0.88.
                    c.Arc(0.5f, 0.45f, 0.30f, 0.100f, 120f, 420f, White);
                    c.Capsule(P(0.5f, 0.45f), P(0.5f, 0.88f), 0.100f, Pink);
                    break;

                case UiIcon.Car:
                    CarSide(c, White, Pink);
                    break;

                case UiIcon.Paint:
                    // The triangle's base at y 0.45 lies inside the circle, so the two merge into
                    // one drop shape, then a translucent highlight.
                    c.Polygon(Pink, P(0.5f, 0.92f), P(0.25f, 0.45f), P(0.75f, 0.45f));
                    c.Circle(0.5f, 0.38f, 0.270f, Pink);
                    c.Circle(0.40f, 0.40f, 0.07f, new Color(1, 1, 1, 0.6f));
                    break;

                case UiIcon.Name:
                    // Head, then shoulders as an arc from 20 to 160 degrees with a rounded box
                    // filling its base.
                    c.Circle(0.5f, 0.66f, 0.17f, White);
                    c.Arc(0.5f, 0.12f, 0.3f, 0.12f, 20f, 160f, White);
                    c.Box(0.5f, 0.20f, 0.27f, 0.10f, 0.06f, White);
                    break;

                case UiIcon.Ready:
                    // Check mark from two capsules sharing the joint (0.40, 0.28), so the corner
                    // is rounded.
                    c.Capsule(P(0.18f, 0.52f), P(0.40f, 0.28f), 0.14f, Green);
                    c.Capsule(P(0.40f, 0.28f), P(0.84f, 0.76f), 0.14f, Green);
                    break;

                case UiIcon.Theme:
                    // Eight rays at 45 degree steps from radius 0.21 to 0.30 around (0.38, 0.60),
                    // then the disc they surround.
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        c.Capsule(P(0.38f + Mathf.Cos(a) * 0.21f, 0.6f + Mathf.Sin(a) * 0.21f),
                            P(0.38f + Mathf.Cos(a) * 0.30f, 0.6f + Mathf.Sin(a) * 0.30f), 0.05f, Gold);
                    }
                    c.Circle(0.38f, 0.60f, 0.15f, Gold);
                    c.Circle(0.68f, 0.32f, 0.20f, new Color(0.75f, 0.80f, 1f));
                    // The lambda is a circle's signed distance: negative within 0.15 of (0.78,
                    // 0.40), zero on its edge, positive outside; that disc overlaps the pale
                    // circle, which Erase leaves crescent-shaped.
                    c.Erase((x, y) => Mathf.Sqrt((x - 0.78f) * (x - 0.78f) + (y - 0.40f) * (y - 0.40f)) - 0.15f);
                    break;

                case UiIcon.Track:
                    // A thick white loop, a thin dark line along its centre radius, and a pink
                    // mark at x 0.82, which is 0.5 plus the 0.32 radius, so it sits on the loop.
                    c.Ring(0.5f, 0.5f, 0.32f, 0.12f, White);
                    c.Ring(0.5f, 0.5f, 0.32f, 0.020f, new Color(0.2f, 0.2f, 0.25f));
                    c.Box(0.82f, 0.5f, 0.080f, 0.025f, 0f, Pink);
                    break;

                case UiIcon.Difficulty:
                    // Bar centres climb by 0.10 as their height values grow by 0.10, going from
                    // green to gold to red.
                    c.Box(0.25f, 0.30f, 0.08f, 0.14f, 0.03f, Green);
                    c.Box(0.50f, 0.40f, 0.08f, 0.24f, 0.03f, Gold);
                    c.Box(0.75f, 0.50f, 0.08f, 0.34f, 0.03f, Red);
                    break;

                case UiIcon.CatchUp:
                    // A red half-ring from 180 to 360 degrees and two upright arms, capped with
                    // white boxes at y 0.82.
                    c.Arc(0.5f, 0.5f, 0.24f, 0.15f, 180f, 360f, Red);
                    c.Capsule(P(0.26f, 0.50f), P(0.26f, 0.78f), 0.15f, Red);
                    c.Capsule(P(0.74f, 0.50f), P(0.74f, 0.78f), 0.15f, Red);
                    c.Box(0.26f, 0.82f, 0.075f, 0.06f, 0.02f, White);
                    c.Box(0.74f, 0.82f, 0.075f, 0.06f, 0.02f, White);
                    break;

                case UiIcon.Laps:
                    // The same 300 degree sweep as Quit, starting at 100, with a cyan arrowhead at
                    // the opening and a square at the centre.
                    c.Arc(0.5f, 0.5f, 0.30f, 0.100f, 100f, 400f, White);
                    c.Polygon(Cyan, P(0.36f, 0.94f), P(0.36f, 0.66f), P(0.62f, 0.80f));
                    c.Box(0.50f, 0.50f, 0.07f, 0.07f, 0f, Cyan);
                    break;

                case UiIcon.Power:
                    // Dial ending on the red bar.
                    c.Arc(0.5f, 0.4f, 0.34f, 0.100f, -20f, 200f, White);
                    // Drawn after the white arc, the red one covers its first 50 of 220 degrees;
                    // the needle then runs from the pivot toward it.
                    c.Arc(0.5f, 0.4f, 0.34f, 0.100f, -20f, 30f, Red);
                    c.Capsule(P(0.5f, 0.4f), P(0.74f, 0.62f), 0.07f, Pink);
                    c.Circle(0.5f, 0.4f, 0.07f, White);
                    break;

                case UiIcon.Lock:
                    // Shackle arc from 0 to 180 degrees at radius 0.18, with legs at x 0.32 and
                    // 0.68, which are 0.5 minus and plus that radius, so they meet its ends.
                    c.Arc(0.5f, 0.55f, 0.18f, 0.090f, 0f, 180f, White);
                    c.Capsule(P(0.32f, 0.55f), P(0.32f, 0.45f), 0.090f, White);
                    c.Capsule(P(0.68f, 0.55f), P(0.68f, 0.45f), 0.090f, White);
                    // Gold body, then the dark keyhole drawn over it.
                    c.Box(0.5f, 0.32f, 0.30f, 0.20f, 0.05f, Gold);
                    c.Circle(0.5f, 0.35f, 0.05f, Dark);
                    c.Capsule(P(0.5f, 0.33f), P(0.5f, 0.22f), 0.04f, Dark);
                    break;

                case UiIcon.Star:
                    // Five-point star through the public helper, at radius 0.42.
                    Star(c, 0.5f, 0.48f, 0.42f, Gold);
                    break;

                case UiIcon.Workshop:
                    // Gear: eight teeth at 45 degree steps from radius 0.28 to 0.40, a ring at
                    // 0.24 joining them, and a pink hub.
                    for (int i = 0; i < 8; i++)
                    {
                        float a = i * Mathf.PI / 4f;
                        c.Capsule(P(0.5f + Mathf.Cos(a) * 0.28f, 0.5f + Mathf.Sin(a) * 0.28f),
                            P(0.5f + Mathf.Cos(a) * 0.40f, 0.5f + Mathf.Sin(a) * 0.40f), 0.07f, Gold);
                    }
                    c.Ring(0.5f, 0.5f, 0.24f, 0.100f, Gold);
                    c.Circle(0.5f, 0.5f, 0.10f, Pink);
                    break;

                case UiIcon.Bug:
                    // Three leg pairs, drawn first so the body covers their inner ends; the outer
                    // ends spread wider, so for i = 1 a leg runs from y 0.55 at the body to 0.59
                    // at its tip.
                    for (int i = -1; i <= 1; i++)
                    {
                        c.Capsule(P(0.5f, 0.42f + i * 0.13f), P(0.16f, 0.42f + i * 0.17f), 0.035f, White);
                        c.Capsule(P(0.5f, 0.42f + i * 0.13f), P(0.84f, 0.42f + i * 0.17f), 0.035f, White);
                    }
                    // Head, then body, centre seam and four dark spots on top.
                    c.Circle(0.5f, 0.72f, 0.13f, White);
                    c.Circle(0.5f, 0.42f, 0.27f, Red);
                    c.Box(0.5f, 0.42f, 0.018f, 0.27f, 0.01f, Dark);
                    c.Circle(0.38f, 0.5f, 0.055f, Dark);
                    c.Circle(0.62f, 0.5f, 0.055f, Dark);
                    c.Circle(0.40f, 0.31f, 0.050f, Dark);
                    c.Circle(0.60f, 0.31f, 0.050f, Dark);
                    break;

                case UiIcon.Trophy:
                    // White, so the cup card tints it gold, silver or bronze.
                    Trophy(c, White);
                    break;

                case UiIcon.PlayQuiet:
                    // The play triangle, dimmed, in a thin ring: a step back rather than a start.
                    c.Ring(0.5f, 0.5f, 0.40f, 0.05f, new Color(1, 1, 1, 0.5f));
                    c.Polygon(new Color(1, 1, 1, 0.7f), P(0.38f, 0.30f), P(0.38f, 0.70f), P(0.72f, 0.50f));
                    break;

                case UiIcon.Nitro:
                    // A flame: orange tongue, gold heart, pale core.
                    c.Polygon(Orange, P(0.50f, 0.95f), P(0.75f, 0.45f), P(0.68f, 0.22f), P(0.50f, 0.10f), P(0.32f, 0.22f), P(0.25f, 0.45f));
                    c.Circle(0.5f, 0.32f, 0.22f, Orange);
                    c.Polygon(Gold, P(0.5f, 0.68f), P(0.63f, 0.35f), P(0.5f, 0.17f), P(0.37f, 0.35f));
                    c.Circle(0.5f, 0.30f, 0.12f, new Color(1.00f, 0.95f, 0.60f));
                    break;

                case UiIcon.Copy:
                    // Two sheets, the copy in front and lower right.
                    c.Box(0.40f, 0.60f, 0.20f, 0.25f, 0.04f, new Color(1, 1, 1, 0.55f));
                    c.Box(0.60f, 0.40f, 0.20f, 0.25f, 0.04f, White);
                    c.Box(0.60f, 0.46f, 0.11f, 0.025f, 0.01f, Cyan);
                    c.Box(0.60f, 0.34f, 0.11f, 0.025f, 0.01f, Cyan);
                    break;

                case UiIcon.Search:
                    // Handle first, so the ring and translucent lens overlap its inner end at
                    // (0.60, 0.40).
                    c.Capsule(P(0.60f, 0.40f), P(0.84f, 0.16f), 0.12f, White);
                    c.Ring(0.42f, 0.58f, 0.22f, 0.08f, White);
                    c.Circle(0.42f, 0.58f, 0.18f, new Color(0.30f, 0.88f, 1f, 0.35f));
                    break;

                case UiIcon.Refresh:
                    // Two half turns, each ending on an arrowhead.
                    c.Arc(0.5f, 0.5f, 0.30f, 0.100f, 30f, 150f, White);
                    c.Arc(0.5f, 0.5f, 0.30f, 0.100f, 210f, 330f, White);
                    c.Polygon(Cyan, P(0.10f, 0.62f), P(0.38f, 0.62f), P(0.24f, 0.40f));
                    c.Polygon(Cyan, P(0.90f, 0.38f), P(0.62f, 0.38f), P(0.76f, 0.60f));
                    break;

                case UiIcon.Find:
                    // Someone to add: a figure and a plus.
                    c.Circle(0.40f, 0.62f, 0.15f, White);
                    c.Arc(0.40f, 0.10f, 0.27f, 0.11f, 20f, 160f, White);
                    c.Box(0.40f, 0.18f, 0.24f, 0.09f, 0.05f, White);
                    c.Capsule(P(0.78f, 0.58f), P(0.78f, 0.86f), 0.08f, Cyan);
                    c.Capsule(P(0.64f, 0.72f), P(0.92f, 0.72f), 0.08f, Cyan);
                    break;

                case UiIcon.Key:
                    c.Ring(0.30f, 0.62f, 0.15f, 0.09f, Gold);
                    c.Capsule(P(0.42f, 0.52f), P(0.84f, 0.20f), 0.09f, Gold);
                    // Teeth are tilted -37 degrees to match the shaft, which drops 0.32 over 0.42
                    // from (0.42, 0.52) to (0.84, 0.20), an angle of about 37 degrees.
                    Rotated(c, 0.70f, 0.24f, 0.07f, 0.16f, -37f, Gold);
                    Rotated(c, 0.80f, 0.16f, 0.07f, 0.14f, -37f, Gold);
                    break;

                case UiIcon.Trash:
                    // Lid bar, handle, and a bin that narrows from 0.46 wide at the top to 0.34 at
                    // the bottom.
                    c.Capsule(P(0.22f, 0.78f), P(0.78f, 0.78f), 0.07f, White);
                    c.Box(0.5f, 0.85f, 0.09f, 0.05f, 0.02f, White);
                    c.Polygon(White, P(0.27f, 0.70f), P(0.73f, 0.70f), P(0.67f, 0.12f), P(0.33f, 0.12f));
                    // Three dark grooves whose x offsets shrink from 0.11 to 0.09 going down, so
                    // they converge with the bin's tapering sides.
                    for (int i = -1; i <= 1; i++)
                        c.Capsule(P(0.5f + i * 0.11f, 0.60f), P(0.5f + i * 0.09f, 0.22f), 0.035f, Dark);
                    break;

                case UiIcon.Next:
                    // Two arrowheads: further along the list.
                    c.Polygon(White, P(0.16f, 0.22f), P(0.16f, 0.78f), P(0.50f, 0.50f));
                    c.Polygon(Cyan, P(0.50f, 0.22f), P(0.50f, 0.78f), P(0.84f, 0.50f));
                    break;
            }
            // Values with no case, including None when reached through Paint, fall through to here
            // with nothing drawn on the painter.
            return c;
        }

        // A RECTANGLE rotated by `degrees`.
        private static void Rotated(IconPainter c, float cx, float cy,
            float width, float height, float degrees, Color color)
        {
            // u spans half the width along the angle and v half the height at right angles; the
            // corners p ± u ± v are emitted in order around the rectangle, so at 0 degrees u =
            // (width/2, 0) and v = (0, height/2) give an axis-aligned box.
            float a = degrees * Mathf.Deg2Rad;
            Vector2 u = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (width * 0.5f);
            Vector2 v = new Vector2(-Mathf.Sin(a), Mathf.Cos(a)) * (height * 0.5f);
            Vector2 p = IconPainter.P(cx, cy);
            c.Polygon(color, p - u - v, p + u - v, p + u + v, p - u + v);
        }

        // The CAR played by the game, seen from the top: wide body, tinted windshield
        // and the four TIRES sticking out at the corners.
        private static void TopCar(IconPainter c, float cx, float cy, float degrees,
            Color body, Color glass)
        {
            // Builds a local frame, forward from the angle and a second axis turned 90 degrees
            // counterclockwise from it, so At(fwd, lat) maps car-space offsets onto the canvas.
            float a = degrees * Mathf.Deg2Rad;
            Vector2 forward = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            Vector2 right = new Vector2(-forward.y, forward.x);
            Vector2 origin = P(cx, cy);
            Vector2 At(float fwd, float lat) => origin + forward * fwd + right * lat;

            // Tires go down first so the body covers their inner parts; each spans lateral 0.13 ±
            // 0.035, that is 0.095 to 0.165, while the body reaches 0.12, leaving 0.045 showing on
            // each side.
            foreach (var t in new[]
            {
                (0.15f, 0.13f), (0.15f, -0.13f), (-0.15f, 0.13f), (-0.15f, -0.13f),
            })
                c.Polygon(Dark,
                    At(t.Item1 + 0.060f, t.Item2 + 0.035f), At(t.Item1 - 0.060f, t.Item2 + 0.035f),
                    At(t.Item1 - 0.060f, t.Item2 - 0.035f), At(t.Item1 + 0.060f, t.Item2 - 0.035f));

            // Long, low body with the nose slightly squared off.
            c.Polygon(body,
                At(0.27f, 0.080f), At(0.220f, 0.120f), At(-0.25f, 0.120f), At(-0.270f, 0.090f),
                At(-0.270f, -0.090f), At(-0.25f, -0.120f), At(0.22f, -0.120f), At(0.27f, -0.080f));
            // Tinted WINDOW, inset on the body.
            c.Polygon(glass, At(0.12f, 0.085f), At(-0.04f, 0.085f), At(-0.04f, -0.085f), At(0.12f, -0.085f));
            // A pink band near the rear, from -0.17 to -0.24 along the car's length.
            c.Polygon(Pink, At(-0.17f, 0.10f), At(-0.24f, 0.10f), At(-0.24f, -0.10f), At(-0.17f, -0.10f));
        }

        private static void Trophy(IconPainter c, Color color)
        {
            // The handles are two arcs around (0.5, 0.66), drawn before the bowl so the bowl sits
            // over them.
            c.Arc(0.5f, 0.66f, 0.30f, 0.070f, 100f, 260f, color); // two handles
            c.Arc(0.5f, 0.66f, 0.30f, 0.070f, -80f, 80f, color);
            // Six-point bowl: a rim 0.50 wide at y 0.88 narrowing to a base 0.12 wide at y 0.44.
            c.Polygon(color, P(0.25f, 0.88f), P(0.75f, 0.88f), P(0.68f, 0.55f), P(0.56f, 0.44f), P(0.44f, 0.44f), P(0.32f, 0.55f));
            c.Box(0.5f, 0.33f, 0.06f, 0.10f, 0.01f, color); // stem
            c.Box(0.5f, 0.17f, 0.22f, 0.07f, 0.03f, color);  // foot
            c.Circle(0.42f, 0.74f, 0.05f, new Color(1f, 1f, 1f, 0.6f)); // shine
        }

        private static void CarSide(IconPainter c, Color body, Color window)
        {
            // Eight points trace a low body with a raised cabin from x 0.40 to 0.68, then the
            // window inside it.
            c.Polygon(body, P(0.080f, 0.32f), P(0.080f, 0.48f), P(0.28f, 0.52f), P(0.40f, 0.70f), P(0.68f, 0.70f), P(0.80f, 0.52f), P(0.92f, 0.48f), P(0.92f, 0.32f));
            c.Polygon(window, P(0.36f, 0.53f), P(0.44f, 0.65f), P(0.64f, 0.65f), P(0.72f, 0.53f));
            // Dark wheels, then smaller hubs in the body colour drawn over their centres.
            c.Circle(0.28f, 0.30f, 0.11f, Dark);
            c.Circle(0.72f, 0.30f, 0.11f, Dark);
            c.Circle(0.28f, 0.30f, 0.045f, body);
            c.Circle(0.72f, 0.30f, 0.045f, body);
        }

        public static void Star(IconPainter c, float cx, float cy, float r, Color color)
        {
            // Ten points alternate between the outer radius r and 0.45 r, 36 degrees apart,
            // starting at 90 degrees so the first tip is at (cx, cy + r); with r = 0.42 the inner
            // points lie at 0.189.
            Vector2[] points = new Vector2[10];
            for (int i = 0; i < 10; i++)
            {
                float a = Mathf.PI / 2f + i * Mathf.PI / 5f;
                float rr = (i % 2 == 0) ? r : r * 0.45f;
                points[i] = P(cx + Mathf.Cos(a) * rr, cy + Mathf.Sin(a) * rr);
            }
            c.Polygon(color, points);
        }

        /// <summary>
        /// One sprite per icon for the whole run; entries are only added or replaced by For, never
        /// removed.
        /// </summary>
        private static readonly Dictionary<UiIcon, Sprite> Cache = new Dictionary<UiIcon, Sprite>();

        /// <summary>
        /// Shared palette, so changing one value recolours every icon that uses it.
        /// </summary>
        private static readonly Color White = Color.white;
        private static readonly Color Pink = new Color(1f, 0.32f, 0.62f);
        private static readonly Color Cyan = new Color(0.30f, 0.88f, 1f);
        private static readonly Color Gold = new Color(1f, 0.80f, 0.20f);
        private static readonly Color Orange = new Color(1f, 0.55f, 0.15f);
        private static readonly Color Red = new Color(1f, 0.30f, 0.30f);
        private static readonly Color Green = new Color(0.35f, 0.95f, 0.50f);
        private static readonly Color Dark = new Color(0.12f, 0.10f, 0.20f);
    }
}
