/*
 * Enumerates the kerf offset sides and the laser processing modes.
 */
namespace RhinoLaserGRBL.Settings
{
    internal enum KerfCompensation
    {
        Center,
        Inside,
        Outside
    }

    internal enum LaserProcessMode
    {
        Line,
        Fill,
        FillOutline
    }
}
