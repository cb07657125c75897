/*
 * Lists the states tracked for the machine's position reference.
 */
namespace RhinoLaserGRBL
{
    internal enum MachineReferenceState
    {
        Unknown,
        Ready,
        MotorsReleased,
        ReArming,
        Homing
    }
}
