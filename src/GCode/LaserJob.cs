/*
 * Holds the result of building one laser job: two G-code line lists, the Rhino object ids it came
 * from, cut settings with their defaults, and counters and bounds for raster, curve and fill work.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RhinoLaserGRBL.GCode
{
    internal sealed class LaserJob
    {
        public List<string> Lines { get; } = new List<string>();
        public List<string> FrameLines { get; } = new List<string>();
        public List<Guid> SourceObjectIds { get; } = new List<Guid>();
        public double FeedMmMin { get; set; } = 1200.0;
        public int PowerS { get; set; } = 300;
        public double PowerPercent { get; set; } = 30.0;
        public int Passes { get; set; } = 1;
        public double ToleranceMm { get; set; } = 0.1;
        public int RasterRows { get; set; }
        public int RasterColumns { get; set; }
        public int RasterEngravedRows { get; set; }
        public int RasterSkippedRows { get; set; }
        public int CurveCount { get; set; }
        public int SourceCurveCount { get; set; }
        public int JoinedPathCount { get; set; }
        public int SourcePointCount { get; set; }
        public int OptimizedPointCount { get; set; }
        public int LinePathCount { get; set; }
        public int FillRegionCount { get; set; }
        public int FillSegmentCount { get; set; }
        public int OpenCurveSkippedCount { get; set; }
        /// <summary>
        /// Starts as BoundingBox.Empty, which RhinoCommon treats as an invalid box, until a build
        /// assigns it.
        /// </summary>
        public BoundingBox Bounds { get; set; } = BoundingBox.Empty;
    }
}
