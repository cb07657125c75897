/*
 * Holds one colour-keyed laser process rule: an RGB triple with feed, power, passes, mode, fill
 * hatching, kerf and lead settings. Color and Key are computed from R, G and B on each read.
 */
using System.Drawing;

namespace RhinoLaserGRBL.Settings;

internal sealed class ColorProcessRule
{
    public string Name { get; set; }
    public int R { get; set; }
    public int G { get; set; }
    public int B { get; set; }
    public double FeedMmMin { get; set; }
    public double PowerPercent { get; set; }
    public int Passes { get; set; }
    public LaserProcessMode Mode { get; set; }
    public double FillIntervalMm { get; set; } = 0.2;
    public double FillAngleDeg { get; set; }
    public bool CrossHatch { get; set; }
    public bool FillFirst { get; set; } = true;
    public KerfCompensation Kerf { get; set; }
    public double KerfMm { get; set; }
    public double LeadInMm { get; set; }
    public double LeadOutMm { get; set; }
    public Color Color => Color.FromArgb(R, G, B);
    /// <summary>
    /// Comma-joined with no spaces, e.g. 255,0,0.
    /// </summary>
    public string Key => R + "," + G + "," + B;
}
