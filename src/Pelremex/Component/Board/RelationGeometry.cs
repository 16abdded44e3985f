/*
 * Computes relation geometry in board units, with no shared state. Points builds a route of at
 * least two points: the two box endpoints around the waypoints sorted by Order. Callers pass that
 * list to Handles for the drag handles, to Curve for cubic Béziers that leave and enter box faces
 * perpendicularly, and to LabelPoint for the midpoint by length. PathOf turns segments into SVG
 * path data, multiplying by scale only at that step. SelfLoop covers a box related to itself.
 */
using System.Text;
using Pelremex.Entities.Basic.UI.Board;

namespace Pelremex.Component.Board;

internal static class RelationGeometry
{
    /// <summary>
    /// Straight pieces per Bézier when measuring length in LabelPoint; n segments yield 16n + 1
    /// samples.
    /// </summary>
    private const int CurveSamples = 16;
    /// <summary>
    /// End tangent length as a multiple of the first or last chord; after the division by 3 in
    /// Curve, the end control point sits half a chord out from its endpoint.
    /// </summary>
    private const float CurveStrength = 1.5f;

    public static bool HasStartArrow(RelationArrow arrow) => arrow is RelationArrow.Start or RelationArrow.Both;
    public static bool HasEndArrow(RelationArrow arrow) => arrow is RelationArrow.End or RelationArrow.Both;

    public static List<(float X, float Y)> Points(RelationSettings relation, BoxSettings boxA, BoxSettings boxB, RelationAnchor mode, RelationArrow arrow = RelationArrow.None)
    {
        var waypoints = relation.Vertices is { Count: > 0 }
            ? relation.Vertices.OrderBy(v => v.Order).Select(v => (v.X, v.Y)).ToList()
            : [];
        // Each free end aims at the nearest waypoint, or, with none, at the other end's anchor or
        // box center.
        var toward = waypoints.Count > 0 ? waypoints[0] : Reference(boxB, relation.AnchorB);
        var fromAxis = waypoints.Count > 0 ? waypoints[^1] : Reference(boxA, relation.AnchorA);
        // An arrowhead forces Side at its end, so the tip lands on the border rather than at the
        // center.
        var modeA = HasStartArrow(arrow) ? RelationAnchor.Side : mode;
        var modeB = HasEndArrow(arrow) ? RelationAnchor.Side : mode;
        var endpointA = Endpoint(boxA, relation.AnchorA, modeA, toward);
        var endpointB = Endpoint(boxB, relation.AnchorB, modeB, fromAxis);
        var points = new List<(float X, float Y)>(waypoints.Count + 2) { endpointA };
        points.AddRange(waypoints);
        points.Add(endpointB);
        return points;
    }

    // The point the other end aims at: its fixed anchor, or else the center of its box.
    private static (float X, float Y) Reference(BoxSettings box, BoxAnchor? anchor) =>
        anchor == null ? (box.X + box.Width / 2f, box.Y + box.Height / 2f) : Fixed(box, anchor);

    /// <summary>
    /// Anchor coordinates are fractions of the box size, clamped to 0..1: anchor (1, 0.5) on a
    /// 100×40 box at (10, 20) gives (110, 40).
    /// </summary>
    private static (float X, float Y) Fixed(BoxSettings box, BoxAnchor anchor) =>
        (box.X + Math.Clamp(anchor.X, 0f, 1f) * box.Width, box.Y + Math.Clamp(anchor.Y, 0f, 1f) * box.Height);

    /// <summary>
    /// Side mode shrinks the ray from the center toward the target until it meets the border: box
    /// (0,0) 100×40, center (50,20), target (250,20) gives scaleX 50/200 = 0.25 and the point
    /// (100,20). A target inside the box or at its center gives scale ≥ 1 and returns the center.
    /// </summary>
    public static (float X, float Y) Endpoint(BoxSettings box, BoxAnchor? anchor, RelationAnchor mode, (float X, float Y) toward)
    {
        if (anchor != null) return Fixed(box, anchor);
        var cx = box.X + box.Width / 2f;
        var cy = box.Y + box.Height / 2f;
        if (mode == RelationAnchor.Axis) return (cx, cy);
        var dx = toward.X - cx;
        var dy = toward.Y - cy;
        // A zero delta puts no limit on that axis, so the other axis decides.
        var scaleX = dx != 0 ? box.Width / 2f / Math.Abs(dx) : float.MaxValue;
        var scaleY = dy != 0 ? box.Height / 2f / Math.Abs(dy) : float.MaxValue;
        var scale = Math.Min(scaleX, scaleY);
        return scale >= 1 ? (cx, cy) : (cx + dx * scale, cy + dy * scale);
    }

    // The draggable end of a line, one per end box: an anchored end or a Side-mode end sits where
    // Points() put it; any other free end sits on the border toward the next point.
    public static ((float X, float Y) A, (float X, float Y) B) Handles(RelationSettings relation, BoxSettings boxA, BoxSettings boxB, RelationAnchor mode, List<(float X, float Y)> points)
    {
        // A Side or anchored end already sits where it should in points; a free Axis end sits at
        // the center, so its handle is projected onto the border toward the next point.
        var a = mode == RelationAnchor.Side || relation.AnchorA != null ? points[0] : Endpoint(boxA, null, RelationAnchor.Side, points[1]);
        var b = mode == RelationAnchor.Side || relation.AnchorB != null ? points[^1] : Endpoint(boxB, null, RelationAnchor.Side, points[^2]);
        return (a, b);
    }

    // Each curve leaves and enters perpendicular to the face it meets, whatever the shape of the route.
    public static List<Bezier> Curve(List<(float X, float Y)> points, BoxSettings boxA, BoxSettings boxB)
    {
        var count = points.Count;
        var tangents = new (float X, float Y)[count];

        // Interior tangents are half the difference of the two neighbors, e.g. neighbors (0,0) and
        // (100,40) give (50,20).
        for (var i = 1; i < count - 1; i++)
            tangents[i] = ((points[i + 1].X - points[i - 1].X) / 2, (points[i + 1].Y - points[i - 1].Y) / 2);

        var (normalX, normalY) = Normal(boxA, points[0], points[1]);
        var (normalXEnd, normalYEnd) = Normal(boxB, points[^1], points[^2]);
        var startReach = Length(points[0], points[1]) * CurveStrength;
        var endReach = Length(points[^2], points[^1]) * CurveStrength;

        tangents[0] = (normalX * startReach, normalY * startReach);
        // The end tangent is negated so the curve arrives moving into box B's face rather than out
        // of it.
        tangents[^1] = (-normalXEnd * endReach, -normalYEnd * endReach);

        var beziers = new List<Bezier>(count - 1);

        for (var i = 0; i < count - 1; i++)
        {
            // Control points at a third of each tangent turn the Hermite form into Bézier form; a
            // start on a right face with a 100-long chord gives tangent (150,0) and C1 50 to the
            // right.
            beziers.Add(new Bezier(
                points[i],
                (points[i].X + tangents[i].X / 3, points[i].Y + tangents[i].Y / 3),
                (points[i + 1].X - tangents[i + 1].X / 3, points[i + 1].Y - tangents[i + 1].Y / 3),
                points[i + 1]
            ));
        }

        return beziers;
    }

    public static string CurvePath(List<(float X, float Y)> points, BoxSettings boxA, BoxSettings boxB, float scale) =>
        PathOf(Curve(points, boxA, boxB), scale);

    /// <summary>
    /// Needs at least one segment; writes one move to the first start, then one C command per
    /// segment.
    /// </summary>
    public static string PathOf(List<Bezier> segments, float scale)
    {
        var path = new StringBuilder();
        path.Append("M ").Append(Point(segments[0].P0, scale));
        foreach (var segment in segments)
            path.Append(" C ").Append(Point(segment.C1, scale)).Append(' ').Append(Point(segment.C2, scale)).Append(' ').Append(Point(segment.P1, scale));
        return path.ToString();
    }

    // A relation from a box to itself: one cubic looping around the bottom-right corner.
    public static Bezier SelfLoop(BoxSettings box)
    {
        var radius = SelfLoopRadius(box);
        var right = box.X + box.Width;
        var bottom = box.Y + box.Height;

        // Radius 24 on a 100×60 box starts the loop 24 above the bottom-right corner on the right
        // edge, ends it 24 left of that corner on the bottom edge, and pushes the controls 43.2
        // outward.
        return new Bezier((right, bottom - radius), (right + radius * 1.8f, bottom - radius), (right - radius, bottom + radius * 1.8f), (right - radius, bottom));
    }

    public static string SelfLoopPath(BoxSettings box, float scale) =>
        PathOf([SelfLoop(box)], scale);

    // How far out the loop bulges, bounded by the box it starts from
    public static float SelfLoopRadius(BoxSettings box) =>
        Math.Clamp(Math.Min(box.Width, box.Height) * 0.4f, 16, 48);

    public readonly record struct Bezier((float X, float Y) P0, (float X, float Y) C1, (float X, float Y) C2, (float X, float Y) P1);

    // Halfway by length, not index: a Bézier bows between its points, so the middle vertex
    // by itself could sit far from the curve that's actually drawn.
    public static (float X, float Y) LabelPoint(List<(float X, float Y)> points, List<Bezier>? curve)
    {
        var samples = curve == null ? points : Sample(curve);
        var total = 0f;
        for (var i = 1; i < samples.Count; i++) total += Length(samples[i - 1], samples[i]);

        // Samples (0,0), (10,0), (10,30): total 40, half 20; the first step leaves 10, the second
        // has t = 1/3, giving (10,10).
        var remaining = total / 2;
        for (var i = 1; i < samples.Count; i++)
        {
            var step = Length(samples[i - 1], samples[i]);
            // Zero-length steps are skipped so t never divides by zero.
            if (step > 0 && remaining <= step)
            {
                var t = remaining / step;
                return (samples[i - 1].X + (samples[i].X - samples[i - 1].X) * t, samples[i - 1].Y + (samples[i].Y - samples[i - 1].Y) * t);
            }
            remaining -= step;
        }
        // Reached when every step has zero length or rounding leaves a remainder past the last
        // step.
        return samples[^1];
    }

    private static List<(float X, float Y)> Sample(List<Bezier> curve)
    {
        // Each segment adds samples for t = 1/16 to 1 only, so shared joints are not repeated.
        var samples = new List<(float X, float Y)> { curve[0].P0 };
        foreach (var (p0, c1, c2, p1) in curve)
        {
            for (var step = 1; step <= CurveSamples; step++)
            {
                var t = step / (float)CurveSamples;
                var u = 1 - t;
                // Cubic Bernstein weights; together they sum to 1.
                var b0 = u * u * u;
                var b1 = 3 * u * u * t;
                var b2 = 3 * u * t * t;
                var b3 = t * t * t;

                samples.Add((b0 * p0.X + b1 * c1.X + b2 * c2.X + b3 * p1.X,
                    b0 * p0.Y + b1 * c1.Y + b2 * c2.Y + b3 * p1.Y));
            }
        }
        return samples;
    }

    private static (float X, float Y) Normal(BoxSettings box, (float X, float Y) p, (float X, float Y) toward)
    {
        // Within half a unit of a face picks that face's outward normal; faces are tested left,
        // right, top, then bottom, so a corner counts as a side face.
        if (Math.Abs(p.X - box.X) < 0.5f) return (-1, 0);
        if (Math.Abs(p.X - (box.X + box.Width)) < 0.5f) return (1, 0);
        if (Math.Abs(p.Y - box.Y) < 0.5f) return (0, -1);
        if (Math.Abs(p.Y - (box.Y + box.Height)) < 0.5f) return (0, 1);

        // The point lies inside the box, not on its border, so the direction toward the next point decides which face the curve leaves through.
        var dx = toward.X - p.X;
        var dy = toward.Y - p.Y;
        // Ties go horizontal; if toward equals p, both signs are 0 and the tangent is zero.
        return Math.Abs(dx) >= Math.Abs(dy) ? (Math.Sign(dx), 0) : (0, Math.Sign(dy));
    }

    private static float Length((float X, float Y) a, (float X, float Y) b) =>
        MathF.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static string Point((float X, float Y) p, float scale) => $"{(p.X * scale).N()} {(p.Y * scale).N()}";
}
