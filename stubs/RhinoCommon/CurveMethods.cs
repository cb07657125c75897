// Stand-in for Rhino's RhinoCommon API: Curve.ToPolyline and Curve.Offset, which Rhino3dm lacks,
// as extension methods computed from Rhino3dm's curve evaluation.
namespace Rhino.Geometry
{
    public static class RhinoCommonCurveMethods
    {
        /// <summary>
        /// Approximates the curve by a polyline: each span is split until the curve stays within
        /// tolerance of every segment, the turn between neighbouring segments stays within
        /// angleTolerance (radians, 0 = ignore), and segments are no longer than maximumLength
        /// (0 = no limit); segments shorter than minimumLength are not split further.
        /// Returns null for an invalid curve.
        /// </summary>
        public static PolylineCurve ToPolyline(this Curve curve, double tolerance, double angleTolerance,
            double minimumLength, double maximumLength)
        {
            if (curve == null || !curve.IsValid)
                return null;
            tolerance = Math.Max(tolerance, 1e-6);

            var points = new List<Point3d> { curve.PointAtStart };
            int spans = Math.Max(1, curve.SpanCount);
            for (int s = 0; s < spans; s++)
            {
                Interval span = curve.SpanCount > 0 ? curve.SpanDomain(s) : curve.Domain;
                // A few even steps per span first, so a span that returns to its start is not
                // mistaken for a straight one.
                const int steps = 4;
                for (int k = 0; k < steps; k++)
                {
                    double t0 = span.ParameterAt((double)k / steps);
                    double t1 = span.ParameterAt((double)(k + 1) / steps);
                    Refine(curve, t0, points[^1], t1, curve.PointAt(t1), 0, points);
                }
            }
            return new PolylineCurve(points);

            void Refine(Curve c, double t0, Point3d p0, double t1, Point3d p1, int depth, List<Point3d> result)
            {
                double tm = 0.5 * (t0 + t1);
                Point3d pm = c.PointAt(tm);
                double length = p0.DistanceTo(p1);
                var segment = new Line(p0, p1);
                bool split = depth < 24 && (minimumLength <= 0 || length > minimumLength) &&
                    ((maximumLength > 0 && length > maximumLength) ||
                     segment.DistanceTo(pm, true) > tolerance ||
                     segment.DistanceTo(c.PointAt(0.5 * (t0 + tm)), true) > tolerance ||
                     segment.DistanceTo(c.PointAt(0.5 * (tm + t1)), true) > tolerance ||
                     (angleTolerance > 0 && length > tolerance && Vector3d.VectorAngle(pm - p0, p1 - pm) > angleTolerance));
                if (!split)
                {
                    result.Add(p1);
                    return;
                }
                Refine(c, t0, p0, tm, pm, depth + 1, result);
                Refine(c, tm, pm, t1, p1, depth + 1, result);
            }
        }

        /// <summary>
        /// Offsets a closed curve by distance in plane with sharp (mitred) corners: positive
        /// distance moves to the left of the curve's direction seen from the plane normal, negative
        /// to the right. The curve is first turned into a polyline within tolerance. Edges that an
        /// inward offset shrinks away are dropped; when nothing remains, or for an open curve, the
        /// result is empty. Every corner style gives sharp corners.
        /// </summary>
        public static Curve[] Offset(this Curve curve, Plane plane, double distance, double tolerance,
            CurveOffsetCornerStyle cornerStyle)
        {
            if (curve == null || !curve.IsValid || !curve.IsClosed || !plane.IsValid)
                return Array.Empty<Curve>();

            List<Point3d> source;
            if (curve.TryGetPolyline(out Polyline polyline))
                source = new List<Point3d>(polyline);
            else
            {
                using PolylineCurve approximation = curve.ToPolyline(tolerance, RhinoMath.ToRadians(2.0), 0, 0);
                source = new List<Point3d>();
                for (int i = 0; approximation != null && i < approximation.PointCount; i++)
                    source.Add(approximation.Point(i));
            }

            // Plane coordinates; the height above the plane is kept as it is.
            var pts = new List<(double X, double Y)>();
            double height = 0;
            foreach (Point3d p in source)
            {
                Vector3d v = p - plane.Origin;
                (double X, double Y) q = (v * plane.XAxis, v * plane.YAxis);
                height = v * plane.ZAxis;
                if (pts.Count == 0 || Math.Abs(q.X - pts[^1].X) + Math.Abs(q.Y - pts[^1].Y) > 1e-9)
                    pts.Add(q);
            }
            if (pts.Count > 1 && Math.Abs(pts[0].X - pts[^1].X) + Math.Abs(pts[0].Y - pts[^1].Y) <= 1e-9)
                pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3)
                return Array.Empty<Curve>();

            // One offset line per edge: a point on it and the edge direction.
            var lines = new List<(double X, double Y, double Dx, double Dy)>();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                dx /= len; dy /= len;
                lines.Add((a.X - dy * distance, a.Y + dx * distance, dx, dy));
            }

            // Corner i is where line i-1 meets line i. An edge whose corners come out in reverse
            // order has been offset past nothing; it is removed and the corners found again.
            while (true)
            {
                int n = lines.Count;
                if (n < 3)
                    return Array.Empty<Curve>();
                var corners = new (double X, double Y)[n];
                for (int i = 0; i < n; i++)
                {
                    var c = Intersect(lines[(i + n - 1) % n], lines[i]);
                    if (c == null)
                        return Array.Empty<Curve>();
                    corners[i] = c.Value;
                }

                int reversed = -1;
                double worst = 0;
                for (int i = 0; i < n; i++)
                {
                    var next = corners[(i + 1) % n];
                    double along = (next.X - corners[i].X) * lines[i].Dx + (next.Y - corners[i].Y) * lines[i].Dy;
                    if (along < worst - 1e-12)
                    {
                        worst = along;
                        reversed = i;
                    }
                }
                if (reversed >= 0)
                {
                    lines.RemoveAt(reversed);
                    continue;
                }

                var result = new List<Point3d>();
                foreach (var c in corners)
                    result.Add(plane.PointAt(c.X, c.Y, height));
                result.Add(result[0]);
                return new Curve[] { new PolylineCurve(result) };
            }
        }

        private static (double X, double Y)? Intersect((double X, double Y, double Dx, double Dy) a,
            (double X, double Y, double Dx, double Dy) b)
        {
            double cross = a.Dx * b.Dy - a.Dy * b.Dx;
            if (Math.Abs(cross) < 1e-12)
            {
                // Parallel: the same direction continues a straight run (corner at b's start);
                // opposite directions meet nowhere.
                return a.Dx * b.Dx + a.Dy * b.Dy > 0 ? (b.X, b.Y) : null;
            }
            double s = ((b.X - a.X) * b.Dy - (b.Y - a.Y) * b.Dx) / cross;
            return (a.X + s * a.Dx, a.Y + s * a.Dy);
        }
    }
}
