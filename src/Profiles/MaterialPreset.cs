namespace RhinoLaserGRBL.Profiles;

/// <summary>
/// A named set of process values copied into a colour rule on APPLY; the rule stays editable
/// afterwards, so the preset is a reference, not a link.
/// </summary>
internal sealed class MaterialPreset
{
    public string Name { get; set; }
    public double FeedMmMin { get; set; }
    public double PowerPercent { get; set; }
    public int Passes { get; set; }
    public double FillIntervalMm { get; set; }
}
