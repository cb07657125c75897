/*
 * Turns Rhino curves that carry per-color process rules, or a grid of material test cells, into
 * G-code text lines stored in a LaserJob, along with a separate set of frame lines that trace the
 * job's bounding rectangle with rapid moves. For curves, the pipeline groups them by rule, joins
 * them, may offset them for kerf, flattens them to points and simplifies those points. It then
 * orders the paths by nearest neighbour, builds scanline fill segments and emits each rule's moves
 * once per pass. A single BoundingBox is grown from every burned point, including lead-in and
 * lead-out ends, and that box drives the frame. Coordinates are written through N, and every burn
 * is wrapped in M5 (laser off), a G0 travel, M4 with an S power value, the G1 burn moves and a
 * final M5.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rhino.Geometry;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.GCode
{
    internal static class GCodeGenerator
    {
        /// <summary>
        /// Formats with at most three decimals and no trailing zeros, using the invariant culture
        /// so the decimal separator is always a dot whatever the machine locale; for example
        /// 12.34567 becomes "12.346" and 5.0 becomes "5".
        /// </summary>
        private static string N(double v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// maxS is the S value that corresponds to 100 % power. Any exception thrown inside a rule
        /// group still disposes that group's joined curves through the finally block before it
        /// propagates.
        /// </summary>
        public static LaserJob FromColorCurves(IEnumerable<ColorCurve> items, int maxS, double tolerance, double joinTolerance, double travelFeed, bool optimizePath = true)
        {
            // The tolerance is clamped to at least 0.01 mm, so a requested 0.001 becomes 0.01;
            // flattening, closure detection and simplification all read this clamped value.
            var job = new LaserJob { ToleranceMm = Math.Max(0.01, tolerance) };
            // The box starts out invalid, and the first point that is added seeds it, because a
            // union with an empty box would otherwise include the origin.
            BoundingBox bounds = BoundingBox.Empty;
            // Preamble: millimetre units, absolute coordinates, laser off and power zero before
            // any move is made.
            job.Lines.Add("G21");
            job.Lines.Add("G90");
            job.Lines.Add("M5");
            job.Lines.Add("S0");
            var cleaned = new List<ColorCurve>();
            foreach (ColorCurve item in items)
            {
                // Items that are null, have no curve, have an invalid curve or have no rule are
                // dropped here, so SourceCurveCount counts only the items that are actually
                // processed.
                if (item == null || item.Curve == null || !item.Curve.IsValid || item.Rule == null) continue;
                cleaned.Add(item);
            }
            job.SourceCurveCount = cleaned.Count;
            foreach (ColorCurve cc in cleaned)
            {
                // FILL is intentionally closed-curve only.
                if (cc.Rule.Mode == LaserProcessMode.Fill && !cc.Curve.IsClosed) continue;
                // Collects distinct non-empty object ids. Open curves under a Fill rule are not
                // recorded here, but they still go through the grouping below, where they are
                // counted as skipped.
                if (cc.ObjectId != Guid.Empty && !job.SourceObjectIds.Contains(cc.ObjectId)) job.SourceObjectIds.Add(cc.ObjectId);
            }

            // Curves are grouped by rule key using ColorProcessRule's own equality. Each group is
            // joined, ordered and emitted as a unit, and groups are processed in dictionary
            // enumeration order.
            var grouped = new Dictionary<ColorProcessRule, List<Curve>>();
            foreach (ColorCurve cc in cleaned)
            {
                if (!grouped.TryGetValue(cc.Rule, out List<Curve> list)) { list = new List<Curve>(); grouped[cc.Rule] = list; }
                list.Add(cc.Curve);
            }
            foreach (KeyValuePair<ColorProcessRule, List<Curve>> group in grouped)
            {
                ColorProcessRule rule = group.Key;
                List<Curve> source = group.Value;
                Curve[] joined = null;
                try
                {
                    // The join tolerance has a floor of 0.001. When joining yields nothing,
                    // duplicates of the sources are used instead, so every entry in joined is a
                    // new curve that the finally block can dispose.
                    joined = Curve.JoinCurves(source, Math.Max(0.001, joinTolerance));
                    if (joined == null || joined.Length == 0)
                    {
                        joined = new Curve[source.Count];
                        for (int i = 0; i < source.Count; i++) joined[i] = source[i].DuplicateCurve();
                    }
                    // This total is taken before invalid curves and curves with fewer than two
                    // points are filtered out, so it can exceed CurveCount.
                    job.JoinedPathCount += joined.Length;
                    var preparedPaths = new List<VectorPath>();
                    foreach (Curve curve in joined)
                    {
                        if (curve == null || !curve.IsValid) continue;
                        Curve vector = null;
                        try
                        {
                            // PrepareVectorCurve always hands back a new curve, which this loop
                            // owns and disposes in the inner finally block once its points have
                            // been copied out.
                            vector = PrepareVectorCurve(curve, rule, job.ToleranceMm);
                            List<Point3d> pts = CurvePoints(vector, job.ToleranceMm);
                            // SourcePointCount records the flattened point count before
                            // simplification and OptimizedPointCount records it after, so the two
                            // show how much the simplification removed.
                            job.SourcePointCount += pts.Count;
                            pts = OptimizePoints(pts, job.ToleranceMm);
                            job.OptimizedPointCount += pts.Count;
                            // Paths reduced to fewer than two points are dropped without being
                            // counted, so they never reach ordering, fill or bounds.
                            if (pts.Count < 2) continue;
                            // A path counts as closed if the curve is closed or if its ends lie
                            // within tolerance of each other. For example, with tolerance 0.05 and
                            // ends 0.03 apart it is closed, and because 0.03 > 0.001 the first
                            // point is appended to seal the loop exactly.
                            bool isClosed = vector.IsClosed || (pts[0].DistanceTo(pts[pts.Count - 1]) <= Math.Max(0.001, job.ToleranceMm));
                            if (isClosed && pts[0].DistanceTo(pts[pts.Count - 1]) > 0.001) pts.Add(pts[0]);
                            preparedPaths.Add(new VectorPath { Points = pts, IsClosed = isClosed });
                            job.CurveCount++;
                            foreach (Point3d p in pts)
                            {
                                // Bounds grow from every kept vertex, while lead points are added
                                // separately after ordering.
                                if (!bounds.IsValid) bounds = new BoundingBox(p, p);
                                else bounds.Union(p);
                            }
                        }
                        finally
                        {
                            vector?.Dispose();
                        }
                    }
                    if (optimizePath && preparedPaths.Count > 1)
                    {
                        // Ordering starts at the origin, which is where the job ends and where the
                        // frame returns. It happens separately inside each rule group, not across
                        // groups.
                        preparedPaths = OptimizeVectorPathOrder(preparedPaths, new Point3d(0, 0, 0));
                    }
                    // Lead-in and lead-out moves are burned too, so they belong in the bounds and
                    // the frame. They are taken after ordering, which may reverse an open path.
                    if (rule.Mode != LaserProcessMode.Fill)
                        foreach (VectorPath vectorPath in preparedPaths) AddLeadPoints(ref bounds, vectorPath.Points, rule.LeadInMm, rule.LeadOutMm);
                    // Power is clamped to 0–100 % and then scaled: 37.5 % with maxS 1000 gives
                    // 375, and 150 % gives 1000. Math.Round uses banker's rounding, so 62.5
                    // becomes 62.
                    int power = (int)Math.Round(Math.Max(0.0, Math.Min(100.0, rule.PowerPercent)) / 100.0 * maxS);
                    // A pass count of zero or less is treated as one pass.
                    int passes = Math.Max(1, rule.Passes);
                    var closedPaths = new List<VectorPath>();
                    var openPaths = new List<VectorPath>();
                    foreach (VectorPath vectorPath in preparedPaths)
                    {
                        if (vectorPath.IsClosed) closedPaths.Add(vectorPath);
                        else openPaths.Add(vectorPath);
                    }
                    // Fill uses only closed paths, so any open paths in a Fill group are reported
                    // as skipped.
                    if (rule.Mode == LaserProcessMode.Fill && openPaths.Count > 0) job.OpenCurveSkippedCount += openPaths.Count;
                    // Every mode other than Line hatches its closed paths, so each closed path
                    // counts as a fill region.
                    if (rule.Mode != LaserProcessMode.Line && closedPaths.Count > 0) job.FillRegionCount += closedPaths.Count;

                    List<Tuple<Point3d, Point3d>> fillSegments = null;
                    if (rule.Mode != LaserProcessMode.Line && closedPaths.Count > 0)
                    {
                        var polygons = new List<List<Point3d>>();
                        foreach (VectorPath vectorPath in closedPaths) polygons.Add(vectorPath.Points);
                        // All closed contours of the group go in together, so even-odd scanline
                        // pairing turns nested contours into holes. The interval has a floor of
                        // 0.03 mm.
                        fillSegments = BuildFillSegments(polygons, Math.Max(0.03, rule.FillIntervalMm), rule.FillAngleDeg);
                        // Cross-hatching adds a second full set of lines rotated a further 90
                        // degrees, which roughly doubles the segment count.
                        if (rule.CrossHatch) fillSegments.AddRange(BuildFillSegments(polygons, Math.Max(0.03, rule.FillIntervalMm), rule.FillAngleDeg + 90.0));
                        // The limit applies to one pass, including any cross-hatch, before passes
                        // multiply it. The exception aborts the whole job after this group's
                        // curves are disposed.
                        if (fillSegments.Count > 100000) throw new InvalidOperationException("Fill produced more than 100,000 laser segments. Increase Fill Interval or reduce the filled area.");
                        // The count is multiplied by the passes and includes segments shorter than
                        // 0.001 that AddFillSegments later skips.
                        job.FillSegmentCount += fillSegments.Count * passes;
                    }

                    // Each pass re-emits the whole group, and all of a group's passes finish
                    // before the next group starts.
                    for (int pass = 0; pass < passes; pass++)
                    {
                        // In Line mode no fill segments were built, so only the ordered outlines
                        // are traced.
                        if (rule.Mode == LaserProcessMode.Line)
                        {
                            foreach (VectorPath vectorPath in preparedPaths)
                            {
                                AddVectorPath(job.Lines, vectorPath.Points, power, rule.FeedMmMin, rule.LeadInMm, rule.LeadOutMm);
                                job.LinePathCount++;
                            }
                        }
                        else if (rule.Mode == LaserProcessMode.Fill)
                        {
                            // In Fill mode only the hatch is burned and the outlines themselves
                            // are not traced.
                            AddFillSegments(job.Lines, fillSegments, power, rule.FeedMmMin);
                        }
                        else if (rule.FillFirst)
                        {
                            // In the combined mode FillFirst chooses the order; this branch
                            // hatches first and then traces every outline, open ones included.
                            AddFillSegments(job.Lines, fillSegments, power, rule.FeedMmMin);
                            foreach (VectorPath vectorPath in preparedPaths)
                            {
                                AddVectorPath(job.Lines, vectorPath.Points, power, rule.FeedMmMin, rule.LeadInMm, rule.LeadOutMm);
                                job.LinePathCount++;
                            }
                        }
                        else
                        {
                            // In this branch the outlines are traced first and the hatch is burned
                            // afterwards.
                            foreach (VectorPath vectorPath in preparedPaths)
                            {
                                AddVectorPath(job.Lines, vectorPath.Points, power, rule.FeedMmMin, rule.LeadInMm, rule.LeadOutMm);
                                job.LinePathCount++;
                            }
                            AddFillSegments(job.Lines, fillSegments, power, rule.FeedMmMin);
                        }
                    }
                }
                finally
                {
                    // This disposes either the JoinCurves results or the duplicates made above,
                    // even when the group fails.
                    if (joined != null) foreach (Curve j in joined) j?.Dispose();
                }
            }
            // This is checked only after all groups have run; a job in which every curve was
            // filtered out or was open under Fill ends up here.
            if (job.LinePathCount == 0 && job.FillSegmentCount == 0) throw new InvalidOperationException("No executable laser paths were generated. FILL requires closed curves; use LINE for open geometry or close/join the contours first.");

            job.Bounds = bounds;
            // Trailer: laser off, rapid move back to the origin, then laser off again.
            job.Lines.Add("M5");
            job.Lines.Add("S0");
            job.Lines.Add("G0 X0 Y0");
            job.Lines.Add("M5");
            job.Lines.Add("S0");
            // The frame is written only when at least one point was burned. It traces min-min,
            // max-min, max-max, min-max and back to min-min with G0 moves and S0, then returns to
            // the origin.
            if (bounds.IsValid)
            {
                job.FrameLines.Add("G21");
                job.FrameLines.Add("G90");
                job.FrameLines.Add("M5");
                job.FrameLines.Add("S0");
                job.FrameLines.Add("G0 X" + N(bounds.Min.X) + " Y" + N(bounds.Min.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Max.X) + " Y" + N(bounds.Min.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Max.X) + " Y" + N(bounds.Max.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Min.X) + " Y" + N(bounds.Max.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Min.X) + " Y" + N(bounds.Min.Y));
                job.FrameLines.Add("G0 X0 Y0");
            }
            return job;
        }

        /// <summary>
        /// Greedy nearest-neighbour ordering, O(n²) over the paths. Open paths may be reversed in
        /// place, which mutates the caller's Points lists, and each pick moves the current position
        /// to the end of the chosen path.
        /// </summary>
        private static List<VectorPath> OptimizeVectorPathOrder(List<VectorPath> paths, Point3d start)
        {
            var remaining = new List<VectorPath>(paths);
            var ordered = new List<VectorPath>(paths.Count);
            Point3d current = start;
            while (remaining.Count > 0)
            {
                int bestIndex = 0;
                double bestDistance = double.PositiveInfinity;
                bool reverseBest = false;
                for (int i = 0; i < remaining.Count; i++)
                {
                    VectorPath candidate = remaining[i];
                    // Paths with fewer than two points are never scored. If none can be scored,
                    // bestIndex stays 0, so the loop still removes a path and always finishes.
                    if (candidate.Points == null || candidate.Points.Count < 2) continue;
                    double startDistance = current.DistanceTo(candidate.Points[0]);
                    double endDistance = current.DistanceTo(candidate.Points[candidate.Points.Count - 1]);
                    // An open path can be entered from either end, so its nearer end is the one
                    // scored.
                    double distance = Math.Min(startDistance, endDistance);
                    // This cheap pre-check skips computing the bounding box for candidates that
                    // are already farther than the current best.
                    if (distance < bestDistance)
                    {
                        double score = distance;
                        if (candidate.IsClosed)
                        {
                            // Closed contours are selected by their nearest point, but they cannot reverse.
                            // Add only a tiny deterministic cost so shape size does not dominate travel distance.
                            BoundingBox b = new BoundingBox(candidate.Points);
                            // The area comes from the bounding box: a 40×50 box gives 2000 ×
                            // 0.0005 = 1.0 mm of penalty, and boxes of 20000 mm² or more are
                            // capped at 10 mm.
                            double area = Math.Abs(b.Diagonal.X * b.Diagonal.Y);
                            score += Math.Min(10.0, area * 0.0005);
                        }
                        if (score < bestDistance)
                        {
                            bestDistance = score;
                            bestIndex = i;
                            // The reversal flag is also recorded for closed paths but is ignored
                            // for them when the chosen path is applied.
                            reverseBest = endDistance < startDistance;
                        }
                    }
                }
                VectorPath chosen = remaining[bestIndex];
                remaining.RemoveAt(bestIndex);
                // This reversal is the reason lead points are computed only after ordering, since
                // a reversed path leads in from its other end.
                if (reverseBest && !chosen.IsClosed) chosen.Points.Reverse();
                ordered.Add(chosen);
                if (chosen.Points.Count > 0) current = chosen.Points[chosen.Points.Count - 1];
            }
            return ordered;
        }

        /// <summary>
        /// The lead-in starts behind the first point along the first segment. For example, with
        /// first point (10,10), second point (20,10) and leadIn 2, travel goes to (8,10) and the
        /// burn starts there. The feed is written only on the first G1, and later G1 lines rely on
        /// it staying in effect.
        /// </summary>
        private static void AddVectorPath(List<string> lines, List<Point3d> pts, int power, double feed, double leadIn, double leadOut)
        {
            if (pts == null || pts.Count < 2) return;
            Point3d first = pts[0];
            Vector3d direction = pts[1] - pts[0];
            // A zero-length first segment falls back to the +X direction, so the lead-in still has
            // a direction.
            if (!direction.Unitize()) direction = Vector3d.XAxis;
            Point3d approach = leadIn > 0.001 ? first - direction * leadIn : first;
            lines.Add("M5");
            lines.Add("G0 X" + N(approach.X) + " Y" + N(approach.Y));
            lines.Add("M4 S" + power);
            // With no lead-in the laser turns on at the first point and the first G1 goes directly
            // to pts[1].
            if (leadIn > 0.001) lines.Add("G1 X" + N(first.X) + " Y" + N(first.Y) + " F" + N(feed));
            lines.Add("G1 X" + N(pts[1].X) + " Y" + N(pts[1].Y) + " F" + N(feed));
            for (int i = 2; i < pts.Count; i++) lines.Add("G1 X" + N(pts[i].X) + " Y" + N(pts[i].Y));
            if (leadOut > 0.001)
            {
                Vector3d outDirection = pts[pts.Count - 1] - pts[pts.Count - 2];
                // A zero-length last segment cannot be unitized, so in that case no lead-out is
                // emitted, unlike the +X fallback used for the lead-in.
                if (outDirection.Unitize())
                {
                    Point3d exit = pts[pts.Count - 1] + outDirection * leadOut;
                    lines.Add("G1 X" + N(exit.X) + " Y" + N(exit.Y));
                }
            }
            lines.Add("M5");
        }

        /// <summary>
        /// Adds the points where AddVectorPath starts its lead-in and ends its lead-out.
        /// </summary>
        private static void AddLeadPoints(ref BoundingBox bounds, List<Point3d> pts, double leadIn, double leadOut)
        {
            // This repeats AddVectorPath's geometry exactly, including the 0.001 thresholds and
            // the +X fallback, so the bounds match what is burned. The list must hold at least two
            // points.
            Vector3d direction = pts[1] - pts[0];
            if (!direction.Unitize()) direction = Vector3d.XAxis;
            if (leadIn > 0.001) bounds.Union(pts[0] - direction * leadIn);
            Vector3d outDirection = pts[pts.Count - 1] - pts[pts.Count - 2];
            if (leadOut > 0.001 && outDirection.Unitize()) bounds.Union(pts[pts.Count - 1] + outDirection * leadOut);
        }

        /// <summary>
        /// Offsetting applies only to closed curves in Line mode when the kerf setting is not
        /// Center and KerfMm &gt; 0.0001; every other case returns a duplicate. The result is
        /// always a new curve for the caller to dispose.
        /// </summary>
        private static Curve PrepareVectorCurve(Curve source, ColorProcessRule rule, double tolerance)
        {
            if (source == null) return null;
            if (rule == null || rule.Mode != LaserProcessMode.Line || rule.Kerf == KerfCompensation.Center || rule.KerfMm <= 0.0001 || !source.IsClosed)
                return source.DuplicateCurve();
            try
            {
                // Each side is offset by half the kerf, so a 0.2 mm kerf gives ±0.1 mm.
                double offset = Math.Abs(rule.KerfMm) * 0.5;
                Curve[] left = source.Offset(Plane.WorldXY, offset, Math.Max(0.001, tolerance), CurveOffsetCornerStyle.Sharp);
                Curve[] right = source.Offset(Plane.WorldXY, -offset, Math.Max(0.001, tolerance), CurveOffsetCornerStyle.Sharp);
                // Only the first curve of each offset result is used.
                Curve a = left != null && left.Length > 0 ? left[0] : null;
                Curve b = right != null && right.Length > 0 ? right[0] : null;
                if (a == null && b == null) return source.DuplicateCurve();
                if (a == null) return b.DuplicateCurve();
                if (b == null) return a.DuplicateCurve();
                BoundingBox ba = a.GetBoundingBox(true);
                BoundingBox bb = b.GetBoundingBox(true);
                double aa = Math.Abs(ba.Diagonal.X * ba.Diagonal.Y);
                double ab = Math.Abs(bb.Diagonal.X * bb.Diagonal.Y);
                // External: keep the outer path. Internal: keep the inner path.
                Curve selected = rule.Kerf == KerfCompensation.Inside ? (aa <= ab ? a : b) : (aa >= ab ? a : b);
                return selected.DuplicateCurve();
            }
            catch
            {
                // Any failure while offsetting falls back to the uncompensated curve rather than
                // dropping the path.
                return source.DuplicateCurve();
            }
        }

        /// <summary>
        /// Each segment is its own laser-off travel, laser-on burn and laser-off block, and spans
        /// shorter than 0.001 are skipped.
        /// </summary>
        private static void AddFillSegments(List<string> lines, List<Tuple<Point3d, Point3d>> segments, int power, double feed)
        {
            if (segments == null || segments.Count == 0) return;
            foreach (Tuple<Point3d, Point3d> seg in segments)
            {
                Point3d a = seg.Item1;
                Point3d b = seg.Item2;
                if (a.DistanceTo(b) < 0.001) continue;
                lines.Add("M5");
                lines.Add("G0 X" + N(a.X) + " Y" + N(a.Y));
                lines.Add("M4 S" + power);
                lines.Add("G1 X" + N(b.X) + " Y" + N(b.Y) + " F" + N(feed));
                lines.Add("M5");
            }
        }

        /// <summary>
        /// The polygons are rotated by minus the angle so that hatch lines become horizontal.
        /// Scanlines are intersected at the given spacing, crossings are paired even-odd, and each
        /// span is rotated back by the angle. Output points have Z set to 0.
        /// </summary>
        private static List<Tuple<Point3d, Point3d>> BuildFillSegments(List<List<Point3d>> polygons, double spacing, double angleDeg)
        {
            var result = new List<Tuple<Point3d, Point3d>>();
            if (polygons == null || polygons.Count == 0) return result;
            double rad = angleDeg * Math.PI / 180.0;
            double ca = Math.Cos(rad), sa = Math.Sin(rad);
            var rotated = new List<List<Point3d>>();
            double minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
            foreach (List<Point3d> poly in polygons)
            {
                // Polygons with fewer than three points cannot enclose an area and are ignored.
                if (poly == null || poly.Count < 3) continue;
                var rp = new List<Point3d>(poly.Count);
                foreach (Point3d p in poly)
                {
                    Point3d r = Rotate(p, ca, -sa);
                    rp.Add(r);
                    if (r.Y < minY) minY = r.Y;
                    if (r.Y > maxY) maxY = r.Y;
                }
                if (rp.Count >= 3) rotated.Add(rp);
            }
            if (rotated.Count == 0 || double.IsInfinity(minY)) return result;
            spacing = Math.Max(0.03, spacing);
            int direction = 0;
            // The first line sits half a spacing above the lowest point, and lines stop before a
            // quarter spacing below the top: minY 0, maxY 10 and spacing 1 give y = 0.5 through
            // 9.5, ten lines.
            for (double y = minY + spacing * 0.5; y < maxY - spacing * 0.25; y += spacing)
            {
                var xs = new List<double>();
                foreach (List<Point3d> poly in rotated)
                {
                    for (int i = 0; i < poly.Count - 1; i++) AddScanIntersection(poly[i], poly[i + 1], y, xs);
                    // The closing edge is added only when the polygon is not already sealed, so a
                    // sealed polygon's edge is not counted twice.
                    if (poly[0].DistanceTo(poly[poly.Count - 1]) > 0.001) AddScanIntersection(poly[poly.Count - 1], poly[0], y, xs);
                }
                // The direction counter still advances on empty scanlines, so alternation follows
                // the scanline index rather than the emitted rows.
                if (xs.Count < 2) { direction++; continue; }
                xs.Sort();
                var scan = new List<Tuple<Point3d, Point3d>>();
                // Sorted crossings are paired 0–1, 2–3 and so on, so the area between nested
                // contours is left unburned; an odd final crossing is left without a partner.
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    double x0 = xs[i], x1 = xs[i + 1];
                    if (x1 - x0 <= 0.001) continue;
                    Point3d a = new Point3d(x0, y, 0);
                    Point3d b = new Point3d(x1, y, 0);
                    Point3d ra = Rotate(a, ca, sa);
                    Point3d rb = Rotate(b, ca, sa);
                    scan.Add(Tuple.Create(ra, rb));
                }
                // Rows alternate: odd rows are reversed in both order and direction, so each row
                // starts near where the previous one ended.
                if ((direction & 1) == 0) result.AddRange(scan);
                else
                {
                    for (int i = scan.Count - 1; i >= 0; i--) result.Add(Tuple.Create(scan[i].Item2, scan[i].Item1));
                }
                direction++;
            }
            return result;
        }

        private static void AddScanIntersection(Point3d a, Point3d b, double y, List<double> xs)
        {
            // This half-open test counts an edge when one end is at or below y and the other is
            // above it. A vertex lying exactly on the scanline is therefore counted once across
            // its two edges, and horizontal edges never count.
            bool crosses = (a.Y <= y && b.Y > y) || (b.Y <= y && a.Y > y);
            if (!crosses) return;
            double dy = b.Y - a.Y;
            if (Math.Abs(dy) < 1e-12) return;
            double t = (y - a.Y) / dy;
            xs.Add(a.X + (b.X - a.X) * t);
        }

        private static Point3d Rotate(Point3d p, double cos, double sin)
        {
            // Standard 2D rotation from a given cosine and sine; passing the negated sine gives
            // the inverse rotation, and Z is kept.
            return new Point3d(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos, p.Z);
        }

        /// <summary>
        /// Cells need a positive size and feed. Layout values are taken from the first surviving
        /// cell. With no valid cells only the preamble is returned, without any trailer or frame.
        /// </summary>
        public static LaserJob FromMaterialTest(IEnumerable<MaterialTestCell> cells, int maxS, double travelFeed, double labelPowerPercent, double labelFeed)
        {
            var source = new List<MaterialTestCell>();
            foreach (MaterialTestCell c in cells) if (c != null && c.Size > 0 && c.FeedMmMin > 0) source.Add(c);
            var job = new LaserJob();
            BoundingBox bounds = BoundingBox.Empty;
            job.Lines.Add("G21");
            job.Lines.Add("G90");
            job.Lines.Add("M5");
            job.Lines.Add("S0");
            if (source.Count == 0) return job;
            int labelPower = (int)Math.Round(Math.Max(0.0, Math.Min(100.0, labelPowerPercent)) / 100.0 * maxS);
            var powers = new List<double>(); var speeds = new List<double>();
            // Distinct values are found by exact equality and sorted ascending, giving one label
            // per power column and one per feed row.
            foreach (MaterialTestCell c in source) { if (!powers.Contains(c.PowerPercent)) powers.Add(c.PowerPercent); if (!speeds.Contains(c.FeedMmMin)) speeds.Add(c.FeedMmMin); }
            powers.Sort(); speeds.Sort();
            double left = source[0].X, bottom = source[0].Y, size = source[0].Size;
            for (int i = 0; i < powers.Count; i++)
            {
                // The label position comes from the first cell with that power, within 0.001.
                MaterialTestCell col = source.Find(c => Math.Abs(c.PowerPercent - powers[i]) < 0.001);
                string label = powers[i].ToString("0", CultureInfo.InvariantCulture) + "%";
                // Power labels are centred on their column, 4 mm below the bottom edge, 2.4 mm
                // tall, and never lower than y = 0.5.
                AddVectorText(job.Lines, label, col.X + size / 2.0, Math.Max(0.5, bottom - 4.0), 2.4, true, labelPower, labelFeed, travelFeed, ref bounds);
            }
            for (int i = 0; i < speeds.Count; i++)
            {
                MaterialTestCell row = source.Find(c => Math.Abs(c.FeedMmMin - speeds[i]) < 0.001);
                string label = speeds[i].ToString("0", CultureInfo.InvariantCulture);
                // Feed labels end 1.5 mm left of the grid, with x no lower than 0.5. The −1.2
                // offset is half of the 2.4 glyph height, which centres the text on the row.
                AddVectorText(job.Lines, label, Math.Max(0.5, left - 1.5), row.Y + size / 2.0 - 1.2, 2.4, false, labelPower, labelFeed, travelFeed, ref bounds);
            }
            foreach (MaterialTestCell c in source)
            {
                double x0 = c.X, y0 = c.Y, x1 = c.X + c.Size, y1 = c.Y + c.Size;
                int power = (int)Math.Round(Math.Max(0.0, Math.Min(100.0, c.PowerPercent)) / 100.0 * maxS);
                int passes = Math.Max(1, c.Passes);
                // The bounds cover the square's opposite corners, and label strokes were already
                // added by Stroke.
                Union(ref bounds, x0, y0); Union(ref bounds, x1, y1);
                for (int pass = 0; pass < passes; pass++)
                {
                    job.Lines.Add("M5");
                    job.Lines.Add("G0 X" + N(x0) + " Y" + N(y0));
                    job.Lines.Add("M4 S" + power);
                    job.Lines.Add("G1 X" + N(x1) + " Y" + N(y0) + " F" + N(c.FeedMmMin));
                    job.Lines.Add("G1 X" + N(x1) + " Y" + N(y1) + " F" + N(c.FeedMmMin));
                    job.Lines.Add("G1 X" + N(x0) + " Y" + N(y1) + " F" + N(c.FeedMmMin));
                    job.Lines.Add("G1 X" + N(x0) + " Y" + N(y0) + " F" + N(c.FeedMmMin));
                    job.Lines.Add("M5");
                }
            }
            job.Bounds = bounds;
            job.Lines.Add("M5"); job.Lines.Add("S0"); job.Lines.Add("G0 X0 Y0");
            if (bounds.IsValid)
            {
                job.FrameLines.Add("G21"); job.FrameLines.Add("G90"); job.FrameLines.Add("M5"); job.FrameLines.Add("S0");
                job.FrameLines.Add("G0 X" + N(bounds.Min.X) + " Y" + N(bounds.Min.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Max.X) + " Y" + N(bounds.Min.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Max.X) + " Y" + N(bounds.Max.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Min.X) + " Y" + N(bounds.Max.Y));
                job.FrameLines.Add("G0 X" + N(bounds.Min.X) + " Y" + N(bounds.Min.Y));
                job.FrameLines.Add("G0 X0 Y0");
            }
            return job;
        }

        /// <summary>
        /// Seeds an invalid box with the first point and unions every later point, the same rule
        /// used for the curve job.
        /// </summary>
        private static void Union(ref BoundingBox b, double x, double y) { Point3d p = new Point3d(x, y, 0); if (!b.IsValid) b = new BoundingBox(p, p); else b.Union(p); }
        /// <summary>
        /// Characters are 0.55h wide with a 0.18h gap: "50%" at h = 2.4 is 3×1.32 + 2×0.432 = 4.824
        /// wide. Centred text starts at anchorX − 2.412, and right-aligned text ends at anchorX.
        /// </summary>
        private static void AddVectorText(List<string> lines, string text, double anchorX, double y, double h, bool centerX, int power, double feed, double travelFeed, ref BoundingBox bounds)
        {
            double width = h * 0.55, gap = h * 0.18;
            double total = text.Length * width + Math.Max(0, text.Length - 1) * gap;
            double x = centerX ? anchorX - total / 2.0 : anchorX - total;
            for (int i = 0; i < text.Length; i++) { AddGlyph(lines, text[i], x, y, width, h, power, feed, travelFeed, ref bounds); x += width + gap; }
        }
        /// <summary>
        /// Digits are drawn as seven segments: A top, B upper right, C lower right, D bottom, E
        /// lower left, F upper left and G middle. '%' is two short ticks and a diagonal, and every
        /// other character draws nothing.
        /// </summary>
        private static void AddGlyph(List<string> lines, char ch, double x, double y, double w, double h, int power, double feed, double travelFeed, ref BoundingBox bounds)
        {
            string seg = "";
            switch (ch)
            {
                case '0': seg = "ABCDEF"; break; case '1': seg = "BC"; break; case '2': seg = "ABDEG"; break; case '3': seg = "ABCDG"; break; case '4': seg = "BCFG"; break; case '5': seg = "ACDFG"; break; case '6': seg = "ACDEFG"; break; case '7': seg = "ABC"; break; case '8': seg = "ABCDEFG"; break; case '9': seg = "ABCDFG"; break;
                case '%': Stroke(lines, x, y + h * 0.85, x + w * 0.18, y + h, power, feed, travelFeed, ref bounds); Stroke(lines, x + w * 0.82, y, x + w, y + h * .15, power, feed, travelFeed, ref bounds); Stroke(lines, x + w * 0.15, y, x + w * 0.85, y + h, power, feed, travelFeed, ref bounds); return;
                default: return;
            }
            for (int i = 0; i < seg.Length; i++)
            {
                char s = seg[i]; double x0 = x, y0 = y, x1 = x, y1 = y;
                if (s == 'A') { x0 = x; y0 = y + h; x1 = x + w; y1 = y + h; }
                else if (s == 'B') { x0 = x + w; y0 = y + h; x1 = x + w; y1 = y + h / 2; }
                else if (s == 'C') { x0 = x + w; y0 = y + h / 2; x1 = x + w; y1 = y; }
                else if (s == 'D') { x0 = x; y0 = y; x1 = x + w; y1 = y; }
                else if (s == 'E') { x0 = x; y0 = y; x1 = x; y1 = y + h / 2; }
                else if (s == 'F') { x0 = x; y0 = y + h / 2; x1 = x; y1 = y + h; }
                else if (s == 'G') { x0 = x; y0 = y + h / 2; x1 = x + w; y1 = y + h / 2; }
                Stroke(lines, x0, y0, x1, y1, power, feed, travelFeed, ref bounds);
            }
        }
        private static void Stroke(List<string> lines, double x0, double y0, double x1, double y1, int power, double feed, double travelFeed, ref BoundingBox bounds)
        {
            // A stroke with any negative coordinate is dropped entirely and leaves the bounds
            // unchanged, so parts of labels that fall left of or below the origin disappear.
            if (x0 < 0 || y0 < 0 || x1 < 0 || y1 < 0) return;
            lines.Add("M5");
            lines.Add("G0 X" + N(x0) + " Y" + N(y0));
            lines.Add("M4 S" + power);
            lines.Add("G1 X" + N(x1) + " Y" + N(y1) + " F" + N(feed));
            lines.Add("M5");
            Union(ref bounds, x0, y0); Union(ref bounds, x1, y1);
        }

        /// <summary>
        /// Consecutive points within 0.001 are removed first, then RDP runs with epsilon =
        /// tolerance × 0.2 clamped to [0.003, 0.02]: tolerance 0.05 gives 0.01, while 0.01 gives
        /// 0.002, which is raised to 0.003.
        /// </summary>
        private static List<Point3d> OptimizePoints(List<Point3d> source, double tolerance)
        {
            if (source == null || source.Count < 3) return source ?? new List<Point3d>();
            var cleaned = new List<Point3d>(source.Count);
            foreach (Point3d p in source)
            {
                if (cleaned.Count == 0 || cleaned[cleaned.Count - 1].DistanceTo(p) > 0.001)
                    cleaned.Add(p);
            }
            if (cleaned.Count < 3) return cleaned;

            // Closed contours are processed as two arcs so the original start
            // point, lead-in/out ownership and direction do not change.
            bool closed = cleaned.Count > 3 && cleaned[0].DistanceTo(cleaned[cleaned.Count - 1]) <= Math.Max(0.001, tolerance);
            if (closed) cleaned.RemoveAt(cleaned.Count - 1);
            if (cleaned.Count < 3)
            {
                // Reseals a small closed loop so its caller still sees matching ends.
                if (closed && cleaned.Count > 0) cleaned.Add(cleaned[0]);
                return cleaned;
            }

            double epsilon = Math.Max(0.003, Math.Min(0.02, tolerance * 0.2));
            List<Point3d> result;
            if (closed)
            {
                // The split is the point farthest from the start. RDP always keeps endpoints, so
                // both the start point and the split point survive simplification.
                int split = 1;
                double bestSquared = 0;
                for (int i = 1; i < cleaned.Count; i++)
                {
                    double d = cleaned[0].DistanceToSquared(cleaned[i]);
                    if (d > bestSquared) { bestSquared = d; split = i; }
                }
                var firstArc = cleaned.GetRange(0, split + 1);
                var secondArc = new List<Point3d>();
                for (int i = split; i < cleaned.Count; i++) secondArc.Add(cleaned[i]);
                secondArc.Add(cleaned[0]);
                var simplifiedFirst = SimplifyRdp(firstArc, epsilon);
                var simplifiedSecond = SimplifyRdp(secondArc, epsilon);
                result = new List<Point3d>(simplifiedFirst);
                // Starting at 1 skips the split point, which already ends the first arc.
                for (int i = 1; i < simplifiedSecond.Count; i++) result.Add(simplifiedSecond[i]);
                if (result.Count > 0 && result[0].DistanceTo(result[result.Count - 1]) > 0.001) result.Add(result[0]);
            }
            else
            {
                result = SimplifyRdp(cleaned, epsilon);
            }
            // If simplification somehow leaves fewer than two points, the deduplicated list is
            // returned instead.
            return result.Count >= 2 ? result : cleaned;
        }

        /// <summary>
        /// An iterative, stack-based Ramer–Douglas–Peucker that avoids deep recursion on long
        /// polylines. The endpoints are always kept, each range keeps its farthest interior point
        /// when it lies beyond epsilon, and the output keeps the input order.
        /// </summary>
        private static List<Point3d> SimplifyRdp(List<Point3d> pts, double epsilon)
        {
            if (pts == null || pts.Count <= 2) return pts == null ? new List<Point3d>() : new List<Point3d>(pts);
            var keep = new bool[pts.Count];
            keep[0] = true;
            keep[pts.Count - 1] = true;
            var stack = new Stack<Tuple<int, int>>();
            stack.Push(Tuple.Create(0, pts.Count - 1));
            while (stack.Count > 0)
            {
                Tuple<int, int> range = stack.Pop();
                int first = range.Item1;
                int last = range.Item2;
                double maxDistance = -1.0;
                int index = -1;
                for (int i = first + 1; i < last; i++)
                {
                    double d = DistanceToSegment(pts[i], pts[first], pts[last]);
                    if (d > maxDistance) { maxDistance = d; index = i; }
                }
                // When the range has no interior points, index stays −1 and the range is simply
                // finished.
                if (index > first && index < last && maxDistance > epsilon)
                {
                    keep[index] = true;
                    stack.Push(Tuple.Create(first, index));
                    stack.Push(Tuple.Create(index, last));
                }
            }
            var result = new List<Point3d>();
            for (int i = 0; i < pts.Count; i++) if (keep[i]) result.Add(pts[i]);
            return result;
        }

        private static double DistanceToSegment(Point3d p, Point3d a, Point3d b)
        {
            Vector3d ab = b - a;
            double len2 = ab.SquareLength;
            if (len2 < 1e-15) return p.DistanceTo(a);
            // The projection is clamped to the segment: with a = (0,0), b = (10,0) and p = (15,3),
            // t = 1.5, so the distance to b, √34 ≈ 5.83, is used.
            double t = ((p - a) * ab) / len2;
            if (t <= 0) return p.DistanceTo(a);
            if (t >= 1) return p.DistanceTo(b);
            return p.DistanceTo(a + t * ab);
        }

        /// <summary>
        /// A curve that already is a polyline keeps its exact vertices. Any other curve is sampled
        /// at the given tolerance and a 2° angle tolerance, with no edge-length limits. The
        /// temporary curve is disposed, and an empty list is returned if conversion fails.
        /// </summary>
        private static List<Point3d> CurvePoints(Curve curve, double tolerance)
        {
            Polyline poly;
            if (curve.TryGetPolyline(out poly)) return new List<Point3d>(poly);
            PolylineCurve pl = curve.ToPolyline(tolerance, Rhino.RhinoMath.ToRadians(2.0), 0, 0);
            var pts = new List<Point3d>();
            if (pl != null)
            {
                for (int i = 0; i < pl.PointCount; i++) pts.Add(pl.Point(i));
                pl.Dispose();
            }
            return pts;
        }

        /// <summary>
        /// Mutable holder for a flattened path: ordering may reverse Points in place, while
        /// IsClosed is fixed when the path is created.
        /// </summary>
        private sealed class VectorPath
        {
            public List<Point3d> Points { get; set; }
            public bool IsClosed { get; set; }
        }
    }
}
