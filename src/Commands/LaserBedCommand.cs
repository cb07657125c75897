/*
 * Draws the laser bed outline in Rhino as a closed rectangle sized from the plugin's current
 * LaserSettings. RunCommand hands the work to SyncWorkspace and turns its boolean into a console
 * message and a command result. SyncWorkspace is internal static, so other code in the assembly
 * can call it directly. It unlocks the workspace layer, deletes earlier outlines, adds a new one,
 * and relocks the layer in a finally block, so the layer ends locked even if drawing throws.
 */
using System;
using System.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoLaserGRBL.Settings;

namespace RhinoLaserGRBL.Commands
{
    // Keep Rhino's workspace visual reference in sync with the laser machine profile.
    // Uses a locked layer so it doesn't interfere with object selection.
    public sealed class LaserBedCommand : Command
    {
        /// <summary>
        /// The layer is looked up by full path, so this must stay a top-level name; a nested layer
        /// with the same name would not match, and a new top-level layer would be created.
        /// </summary>
        private const string WorkspaceLayerName = "LASER_WORKSPACE";
        /// <summary>
        /// Tagging the outline by name lets a later sync find and remove it even if it was moved to
        /// another layer.
        /// </summary>
        private const string SafeAreaObjectName = "LASER_SAFE_AREA";

        public override string EnglishName => "LaserBedSafe";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            LaserSettings settings = RhinoLaserGRBLPlugin.Instance.LaserSettings;
            bool synchronized = SyncWorkspace(doc, settings);
            RhinoApp.WriteLine(synchronized
                ? $"Laser workspace {settings.BedWidthMm:0.#} x {settings.BedHeightMm:0.#} mm synchronized."
                : "Unable to synchronize laser workspace.");
            return synchronized ? Result.Success : Result.Failure;
        }

        // Finds or creates the workspace layer, removes the previous outline, and draws a new 5-point polyline that matches Bed Width / Bed Height (also locks the layer afterwards).
        internal static bool SyncWorkspace(RhinoDoc? doc, LaserSettings settings)
        {
            if (doc == null || settings == null) return false;

            // The -1 is the value returned when no layer matches, and the check below relies on
            // it.
            int layerIndex = doc.Layers.FindByFullPath(WorkspaceLayerName, -1);
            if (layerIndex < 0)
            {
                Layer layer = new() { Name = WorkspaceLayerName, Color = Color.DarkGray, IsLocked = false };
                layerIndex = doc.Layers.Add(layer);
                if (layerIndex < 0) return false;
            }

            Layer safeLayer = doc.Layers[layerIndex];
            // The layer is unlocked first so the outline on it can be deleted and replaced.
            if (safeLayer != null && safeLayer.IsLocked)
            {
                safeLayer.IsLocked = false;
                safeLayer.CommitChanges();
            }

            try
            {
                // Every curve on the workspace layer is deleted, not only the named outline, so
                // any other curve placed there is lost on each sync; a curve named LASER_SAFE_AREA
                // is deleted from any layer.
                foreach (RhinoObject? existing in doc.Objects.FindByObjectType(ObjectType.Curve))
                {
                    if (existing == null) continue;

                    if (existing.Attributes.Name == SafeAreaObjectName
                        || existing.Attributes.LayerIndex == layerIndex)
                    {
                        doc.Objects.Delete(existing, true);
                    }
                }

                // Each side is clamped to at least 10 mm. For example, a width setting of 0 or -5
                // still draws a 10 mm edge, while 400 stays 400.
                double width = Math.Max(10.0, settings.BedWidthMm);
                double height = Math.Max(10.0, settings.BedHeightMm);
                // The last point repeats the first to close the rectangle, which sits on the XY
                // plane with its lower-left corner at the world origin.
                Point3d[] points = new Point3d[]
                {
                    new Point3d(0.0, 0.0, 0.0),
                    new Point3d(width, 0.0, 0.0),
                    new Point3d(width, height, 0.0),
                    new Point3d(0.0, height, 0.0),
                    new Point3d(0.0, 0.0, 0.0)
                };

                ObjectAttributes attributes = new ObjectAttributes
                {
                    Name = SafeAreaObjectName,
                    LayerIndex = layerIndex,
                    ColorSource = ObjectColorSource.ColorFromLayer
                };

                Guid id = doc.Objects.AddPolyline(points, attributes);
                doc.Views.Redraw();
                // AddPolyline returns Guid.Empty when the object could not be added, and that
                // becomes a false result.
                return id != Guid.Empty;
            }
            finally
            {
                // The layer is read again from the table so the lock is applied to its current
                // state.
                Layer workspaceLayer = doc.Layers[layerIndex];
                if (workspaceLayer != null)
                {
                    workspaceLayer.IsLocked = true;
                    workspaceLayer.CommitChanges();
                }
            }
        }
    }
}
