/*
 * Builds icon sprites in code on first use and caches each in a static field, so later reads
 * return the same Sprite. Most icons are signed distance functions over unit coordinates from 0 to
 * 1, with y pointing up. Strokes are the distance to line segments minus a half-width, and filled
 * shapes are polygons whose distance is negative inside. Get samples that function at every pixel
 * centre and converts distance to alpha with Coverage, giving white pixels with a one-pixel soft
 * edge. The guild crown goes through GetPainted instead, where a per-pixel function reuses the
 * same distance field to pick colour, bevel shading and the gem.
 */
using System;
using UnityEngine;

namespace SocialSystem.UI;

/// <summary>Vector-drawn action icons, white on transparent, tinted at the call site.</summary>
internal static class SocialIcons
{
    /// <summary>
    /// This is the default texture edge for stroked icons. Circle and the painted crown use 128
    /// instead.
    /// </summary>
    private const int Size = 64;
    private const int CircleSize = 128;
    /// <summary>
    /// Subtracting this from segment distance makes strokes 2 * 0.075 = 0.15 of the icon wide,
    /// about 9.6 pixels at 64.
    /// </summary>
    private const float Stroke = 0.075f;

    private const int PaintedSize = 128;
    private const float GuildCrownTipRadius = 0.052f;
    private const float PaintedRim = 0.034f;
    private const float PaintedBevel = 0.07f;
    private const float BandTop = 0.345f;

    private static Sprite? _plus;
    private static Sprite? _cross;
    private static Sprite? _promote;
    private static Sprite? _crown;
    private static Sprite? _guildCrown;
    private static Sprite? _leave;
    private static Sprite? _check;
    private static Sprite? _back;
    private static Sprite? _circle;
    private static Sprite? _rankMember;
    private static Sprite? _rankOfficer;
    private static Sprite? _rankJarl;

    /// <summary>
    /// The union of shapes is the minimum of their distances. Here it is a horizontal and a
    /// vertical segment through the centre, thickened by Stroke.
    /// </summary>
    public static Sprite Plus => Get(ref _plus, nameof(Plus), (x, y) =>
        Math.Min(Segment(x, y, 0.2f, 0.5f, 0.8f, 0.5f), Segment(x, y, 0.5f, 0.2f, 0.5f, 0.8f)) - Stroke);

    public static Sprite Cross => Get(ref _cross, nameof(Cross), (x, y) =>
        Math.Min(Segment(x, y, 0.24f, 0.24f, 0.76f, 0.76f), Segment(x, y, 0.24f, 0.76f, 0.76f, 0.24f)) - Stroke);

    public static Sprite Promote => Get(ref _promote, nameof(Promote), (x, y) =>
        Math.Min(Segment(x, y, 0.2f, 0.36f, 0.5f, 0.68f), Segment(x, y, 0.5f, 0.68f, 0.8f, 0.36f)) - Stroke);

    public static Sprite Crown => Get(ref _crown, nameof(Crown), (x, y) => Polygon(x, y, CrownOutline));

    public static Sprite GuildCrown => GetPainted(ref _guildCrown, nameof(GuildCrown), GuildCrownPixel, PaintedSize);

    public static Sprite Leave => Get(ref _leave, nameof(Leave), (x, y) =>
    {
        var door = Math.Min(Segment(x, y, 0.46f, 0.2f, 0.2f, 0.2f), Segment(x, y, 0.2f, 0.2f, 0.2f, 0.8f));
        door = Math.Min(door, Segment(x, y, 0.2f, 0.8f, 0.46f, 0.8f));
        var arrow = Math.Min(Segment(x, y, 0.4f, 0.5f, 0.82f, 0.5f), Segment(x, y, 0.64f, 0.32f, 0.82f, 0.5f));
        arrow = Math.Min(arrow, Segment(x, y, 0.64f, 0.68f, 0.82f, 0.5f));
        // Leave combines six segments and uses a thinner half-width, 0.85 * Stroke.
        return Math.Min(door, arrow) - Stroke * 0.85f;
    });

    public static Sprite Check => Get(ref _check, nameof(Check), (x, y) =>
        Math.Min(Segment(x, y, 0.2f, 0.5f, 0.42f, 0.28f), Segment(x, y, 0.42f, 0.28f, 0.8f, 0.72f)) - Stroke);

    public static Sprite Back => Get(ref _back, nameof(Back), (x, y) =>
        Math.Min(Segment(x, y, 0.62f, 0.2f, 0.34f, 0.5f), Segment(x, y, 0.34f, 0.5f, 0.62f, 0.8f)) - Stroke);

    public static Sprite RankMember => Get(ref _rankMember, nameof(RankMember), (x, y) => Chevron(x, y, 0.5f) - Stroke);

    public static Sprite RankOfficer => Get(ref _rankOfficer, nameof(RankOfficer), (x, y) =>
        Math.Min(Chevron(x, y, 0.34f), Chevron(x, y, 0.64f)) - Stroke);

    public static Sprite RankJarl => Get(ref _rankJarl, nameof(RankJarl), (x, y) => Polygon(x, y, ShieldOutline));

    /// <summary>Anti-aliased full disc.</summary>
    public static Sprite Circle => Get(ref _circle, nameof(Circle), (x, y) => CircleEdge(x, y, CircleSize), CircleSize);

    /// <summary>The same anti-aliased disc as raw alpha bytes, <paramref name="size"/> by <paramref name="size"/>, row by row from the bottom.</summary>
    internal static byte[] CircleAlpha(int size)
    {
        // This uses the same sampling as Get but stores only alpha, truncating coverage * 255 to a
        // byte, so 0.999 becomes 254.
        var alpha = new byte[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                var distance = CircleEdge((x + 0.5f) / size, (y + 0.5f) / size, size);
                alpha[y * size + x] = (byte)(Coverage(distance, size) * 255f);
            }
        }

        return alpha;
    }

    /// <summary>
    /// The radius is (size - 1) / 2 pixels in unit terms: at 128 that is 63.5 / 128 ≈ 0.496. The
    /// outermost pixel centres on each axis then land exactly on the edge and get half alpha.
    /// </summary>
    private static float CircleEdge(float x, float y, int size) => CircleDistance(x, y, 0.5f, 0.5f, (size - 1) * 0.5f / size);

    /// <summary>Turns a signed distance into anti-aliased alpha across about one pixel at the edge, opaque inside.</summary>
    private static float Coverage(float distance, int size) => Mathf.Clamp01(0.5f - distance * size);

    private static Sprite Get(ref Sprite? cache, string name, Func<float, float, float> signedDistance, int size = Size)
    {
        // Each icon's texture is built only on the first call. Later calls return the cached
        // sprite.
        if (cache != null)
        {
            return cache;
        }

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres are sampled at (x + 0.5) / size, so the grid is symmetric about
                // 0.5.
                float distance = signedDistance((x + 0.5f) / size, (y + 0.5f) / size);
                // Coverage is clamp(0.5 - distance * size). At 64 pixels, a point half a pixel
                // inside (distance -1/128) gives 1, the exact edge gives 0.5, and half a pixel
                // outside gives 0.
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, Coverage(distance, size)));
            }
        }

        // After Apply uploads the pixels, the CPU copy is released, so scripts can no longer read
        // or write this texture.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        cache = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        cache.name = "SocialSystem_" + name;
        return cache;
    }

    /// <summary>
    /// Two segments meet at x 0.5, 0.13 above centerY, forming an upward chevron 0.26 tall and 0.56
    /// wide.
    /// </summary>
    private static float Chevron(float x, float y, float centerY) =>
        Math.Min(Segment(x, y, 0.22f, centerY - 0.13f, 0.5f, centerY + 0.13f), Segment(x, y, 0.5f, centerY + 0.13f, 0.78f, centerY - 0.13f));

    private static float CircleDistance(float px, float py, float cx, float cy, float radius)
    {
        float dx = px - cx, dy = py - cy;
        return Mathf.Sqrt(dx * dx + dy * dy) - radius;
    }

    private static float Segment(float px, float py, float ax, float ay, float bx, float by)
    {
        float vx = bx - ax, vy = by - ay;
        // t projects the point onto the segment and clamps it to 0..1, so beyond the ends the
        // distance is to the nearer endpoint. The endpoints must differ, because vx * vx + vy * vy
        // is the divisor.
        float t = Mathf.Clamp01(((px - ax) * vx + (py - ay) * vy) / (vx * vx + vy * vy));
        float dx = px - (ax + t * vx), dy = py - (ay + t * vy);
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    private static float Polygon(float px, float py, float[] points)
    {
        int n = points.Length / 2;
        float min = float.MaxValue;
        bool inside = false;
        // j trails i by one, so each edge, including the closing edge from the last point back to
        // the first, is checked once. min tracks the distance to the nearest edge.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            float xi = points[i * 2], yi = points[i * 2 + 1];
            float xj = points[j * 2], yj = points[j * 2 + 1];
            min = Math.Min(min, Segment(px, py, xi, yi, xj, yj));
            // This is an even-odd test that counts crossings of a ray running right from the
            // point. The first condition guarantees yj differs from yi before dividing.
            if ((yi > py) != (yj > py) && px < (xj - xi) * (py - yi) / (yj - yi) + xi)
            {
                inside = !inside;
            }
        }

        // The sign flips inside, so with no offset subtracted the polygon fills exactly to its
        // outline.
        return inside ? -min : min;
    }

    /// <summary>
    /// These are x,y pairs in unit space with y pointing up, in drawing order.
    /// </summary>
    private static readonly float[] ShieldOutline = { 0.22f, 0.84f, 0.78f, 0.84f, 0.78f, 0.5f, 0.5f, 0.14f, 0.22f, 0.5f };

    private static readonly float[] CrownOutline = { 0.12f, 0.22f, 0.88f, 0.22f, 0.88f, 0.74f, 0.68f, 0.5f, 0.5f, 0.82f, 0.32f, 0.5f, 0.12f, 0.74f };

    private static readonly float[] GuildCrownBody = { 0.15f, 0.3f, 0.85f, 0.3f, 0.89f, 0.7f, 0.7f, 0.5f, 0.5f, 0.78f, 0.3f, 0.5f, 0.11f, 0.7f };

    private static readonly float[] GuildCrownBand = { 0.13f, 0.17f, 0.87f, 0.17f, 0.87f, 0.34f, 0.13f, 0.34f };

    /// <summary>
    /// The tip centres sit near the body's three upper points, rounding them off with circles of
    /// radius 0.052.
    /// </summary>
    private static readonly Vector2[] GuildCrownTips = { new(0.115f, 0.695f), new(0.5f, 0.775f), new(0.885f, 0.695f) };

    /// <summary>
    /// The light comes from the upper left and is not normalised; its length is about 0.996, so dot
    /// products stay within about ±1.
    /// </summary>
    private static readonly Vector2 PaintedLight = new(-0.55f, 0.83f);

    private static readonly Color PaintedDark = new(0.2f, 0.11f, 0.04f);
    private static readonly Color GoldTop = new(1f, 0.87f, 0.48f);
    private static readonly Color GoldBottom = new(0.78f, 0.52f, 0.17f);
    private static readonly Color GoldBand = new(0.7f, 0.45f, 0.14f);
    private static readonly Color GoldLit = new(1f, 0.97f, 0.82f);
    private static readonly Color GoldShade = new(0.45f, 0.27f, 0.08f);
    private static readonly Color StoneDark = new(0.35f, 0.05f, 0.05f);
    private static readonly Color StoneLight = new(0.85f, 0.2f, 0.15f);
    private static readonly Color StoneGlint = new(1f, 0.85f, 0.8f);

    /// <summary>Signed distance of the guild crown: body, band and three round tips.</summary>
    private static float GuildCrownShape(float x, float y)
    {
        // The body and band are unioned by taking the minimum, like the stroked icons.
        float shape = Math.Min(Polygon(x, y, GuildCrownBody), Polygon(x, y, GuildCrownBand));
        foreach (var tip in GuildCrownTips)
        {
            shape = Math.Min(shape, CircleDistance(x, y, tip.x, tip.y, GuildCrownTipRadius));
        }

        return shape;
    }

    private static Color GuildCrownPixel(float x, float y, int size)
    {
        float distance = GuildCrownShape(x, y);
        float fill = Coverage(distance, size);
        // Fully outside pixels return clear early and skip the gradient and shading work.
        if (fill <= 0f)
        {
            return Color.clear;
        }

        // Shape normal from the signed distance itself: it points away from whichever edge the pixel is nearest.
        float step = 0.5f / size;
        // A central difference with a half-pixel step, 0.5 / 128 ≈ 0.0039, estimates the gradient
        // of the distance field.
        var normal = new Vector2(
            GuildCrownShape(x + step, y) - GuildCrownShape(x - step, y),
            GuildCrownShape(x, y + step) - GuildCrownShape(x, y - step)).normalized;
        // depth is how far the pixel lies inward from the outline, and it is positive inside.
        float depth = -distance;

        // The gradient runs from GoldBottom at y 0.17, the band's bottom, to GoldTop at 0.83.
        // InverseLerp clamps values beyond those.
        var gold = Color.Lerp(GoldBottom, GoldTop, Mathf.InverseLerp(0.17f, 0.83f, y));
        if (y < BandTop)
        {
            gold = Color.Lerp(gold, GoldBand, 0.35f);
        }

        // Within 0.07 of the edge, sides facing the light brighten and the others darken, most
        // strongly at the outline. At depth 0.035 with facing 1, the blend is 1 * 0.5 * 0.75 =
        // 0.375.
        if (depth < PaintedBevel)
        {
            float facing = Vector2.Dot(normal, PaintedLight);
            gold = Color.Lerp(gold, facing > 0f ? GoldLit : GoldShade, Mathf.Min(1f, Mathf.Abs(facing)) * (1f - depth / PaintedBevel) * 0.75f);
        }

        // The red gem in the band, with a glint and a dark rim.
        float gem = CircleDistance(x, y, 0.5f, 0.255f, 0.05f);
        // Inside the gem, radius 0.05 around (0.5, 0.255), the stone grows lighter towards the
        // centre, except in the tiny glint disc. A ring 0.012 wide outside the gem is dark.
        if (gem < 0f)
        {
            gold = CircleDistance(x, y, 0.485f, 0.27f, 0.015f) < 0f
                ? StoneGlint
                : Color.Lerp(StoneDark, StoneLight, Mathf.Clamp01(-gem / 0.05f));
        }
        else if (gem < 0.012f)
        {
            gold = PaintedDark;
        }

        // Darker dividing line where the band meets the core, and the outline.
        if (Mathf.Abs(y - 0.335f) < 0.008f && x > 0.13f && x < 0.87f && depth > PaintedRim)
        {
            // Pixels within 0.008 of y 0.335 that are deeper than the rim get a 60% dark blend.
            gold = Color.Lerp(gold, PaintedDark, 0.6f);
        }

        // The rim is checked last so it overrides the bevel, gem and divider colours at the
        // outline.
        if (depth < PaintedRim)
        {
            gold = PaintedDark;
        }

        // Alpha comes from coverage, so the edge stays soft whatever colour was chosen.
        gold.a = fill;
        return gold;
    }

    private static Sprite GetPainted(ref Sprite? cache, string name, Func<float, float, int, Color> pixel, int size)
    {
        if (cache != null)
        {
            return cache;
        }

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Unlike Get, the pixel function receives size, so it can compute its own coverage
                // and gradient step.
                texture.SetPixel(x, y, pixel((x + 0.5f) / size, (y + 0.5f) / size, size));
            }
        }

        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        cache = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        cache.name = "SocialSystem_" + name;
        return cache;
    }
}
