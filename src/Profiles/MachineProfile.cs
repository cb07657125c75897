namespace RhinoLaserGRBL.Profiles;

/// <summary>
/// The machine part of LaserSettings under a name, so several lasers can be switched between.
/// </summary>
internal sealed class MachineProfile
{
    public string Name { get; set; }
    public string Port { get; set; }
    public int Baud { get; set; }
    public double WidthMm { get; set; }
    public double HeightMm { get; set; }
    public int MaxS { get; set; }
    public double TravelFeed { get; set; }
    public bool Homing { get; set; }
}
