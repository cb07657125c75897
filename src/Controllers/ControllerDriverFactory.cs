/*
 * Chooses the controller wrapper that matches a detected firmware family. GrblCompatible, Unknown,
 * any other family or a null identity all fall back to the generic GRBL controller. Every wrapper
 * returned shares the connection passed in.
 */
using RhinoLaserGRBL.GRBL;

namespace RhinoLaserGRBL.Controllers
{
    internal static class ControllerDriverFactory
    {
        public static IMachineController Create(ControllerIdentity identity, GrblConnection connection)
        {
            if (identity != null)
            {
                switch (identity.Family)
                {
                    case ControllerFamily.GrblHal:
                        return new GrblHalController(connection);
                    case ControllerFamily.FluidNC:
                        return new FluidNcController(connection);
                    case ControllerFamily.Grbl11:
                        return new Grbl11Controller(connection);
                }
            }
            return new GenericGrblController(connection);
        }
    }
}
