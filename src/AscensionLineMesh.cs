/*
 * Draws map lines as one UI mesh built from a list of Strips, turning each strip into a textured
 * ribbon of quads. OnPopulateMesh rebuilds the whole mesh from Strips whenever Unity asks for it,
 * so edits to Strips show only after the graphic's vertices are marked dirty. Halo only picks
 * which sprite's texture is sampled, with the built-in white texture as the fallback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace VikingsAscension;

/// <summary>
/// Constellation lines drawn as mesh, not UILineRenderer. A line is a RIBBON: two
/// vertices per point, offset along a miter normal. A mesh is a rectangle at zoom 1
/// whose local size never changes; the map moves and scales it as one transform.
/// </summary>
internal sealed class AscensionLineMesh : MaskableGraphic
{
    /// <summary>One strip of the map, in local map units: a centreline of points, a
    /// width along it, and a vertex colour. Strips with zero width are skipped.</summary>
    internal sealed class Strip
    {
        /// <summary>
        /// A strip needs at least two points; Ribbon draws nothing for fewer.
        /// </summary>
        internal Vector2[] Points;
        internal Color Color;
        internal float Width;
    }

    internal readonly List<Strip> Strips = new List<Strip>();
    internal bool Halo;

    public override Texture mainTexture
    {
        get
        {
            Sprite sprite = Halo ? AscensionArt.LineHalo : AscensionArt.LineBody;
            // The null test covers an unassigned sprite and the implicit bool test a destroyed
            // one; either way the white texture keeps the ribbon drawable.
            return sprite == null || !sprite ? s_WhiteTexture : sprite.texture;
        }
    }

    internal static AscensionLineMesh Create(Transform parent, string name, bool halo)
    {
        // Ribbon vertices are written in this object's local space, so the rect's size does not
        // move or scale them.
        AscensionLineMesh mesh = AscensionKit.Rect(parent, name, new Vector2(20000f, 20000f),
            Vector2.zero).gameObject.AddComponent<AscensionLineMesh>();
        mesh.Halo = halo;
        // Pointer events pass through the lines to whatever lies under them.
        mesh.raycastTarget = false;
        return mesh;
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        // Strips with alpha at or below 0.003 are skipped like zero-width ones.
        foreach (Strip strip in Strips)
            if (strip.Width > 0f && strip.Color.a > 0.003f)
                Ribbon(vh, strip.Points, strip.Width * 0.5f, strip.Color);
    }

    /// <summary>
    /// Scratch list shared by every Ribbon call, so no list is allocated per strip; its contents
    /// are valid only within one call.
    /// </summary>
    private static readonly List<Vector2> Normals = new List<Vector2>();

    /// <summary>A ribbon: for each point, the mean of the two segment directions gives
    /// the normal, and dividing by its own dot with the incoming segment gives the
    /// miter length. Without that factor every corner is chamfered by cos(θ/2).
    /// Capped so a near-reversal stays a line. Colour is shared along the strip, and
    /// uv.y runs across it.</summary>
    private static void Ribbon(VertexHelper vh, Vector2[] points, float half, Color color)
    {
        int n = points.Length;
        if (n < 2) return;
        Normals.Clear();
        for (int i = 0; i < n; i++)
        {
            // The first point borrows the first segment's direction as its incoming one, and the
            // last point reuses its incoming direction as outgoing, so both ends sit square to
            // their segment.
            Vector2 previous = (points[i > 0 ? i : 1] - points[i > 0 ? i - 1 : 0]).normalized;
            Vector2 next = i < n - 1 ? (points[i + 1] - points[i]).normalized : previous;
            Vector2 miter = previous + next;
            if (miter.sqrMagnitude < 1e-6f) miter = previous; // exactly doubling back
            miter.Normalize();
            Vector2 normal = new Vector2(-miter.y, miter.x);
            // Example: a right-angle turn gives a dot of cos 45° ≈ 0.707, widening the offset
            // about 1.41 times; the 0.4 floor caps sharp turns at 2.5 times the half-width.
            float length = Mathf.Max(0.4f, Vector2.Dot(normal,
                new Vector2(-previous.y, previous.x)));
            Normals.Add(normal / length);
        }
        Color32 tint = color;
        // Each segment is its own quad built from the shared corner offsets, so neighbouring quads
        // meet at the same mitred points without sharing vertices.
        for (int i = 0; i + 1 < n; i++)
        {
            int v = vh.currentVertCount;
            // u stays at the texture's middle column, so nothing repeats along the ribbon's
            // length.
            vh.AddVert(points[i] - Normals[i] * half, tint, new Vector4(0.5f, 0f, 0f, 0f));
            vh.AddVert(points[i] + Normals[i] * half, tint, new Vector4(0.5f, 1f, 0f, 0f));
            vh.AddVert(points[i + 1] + Normals[i + 1] * half, tint, new Vector4(0.5f, 1f, 0f, 0f));
            vh.AddVert(points[i + 1] - Normals[i + 1] * half, tint, new Vector4(0.5f, 0f, 0f, 0f));
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }
    }
}
