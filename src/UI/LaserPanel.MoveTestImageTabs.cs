/*
 * Builds the contents of the laser panel's Move, Test and Image tabs, wires their buttons and
 * editors to handlers in the rest of the class, and keeps the image editors in step with a Rhino
 * preview mesh. The jog buttons capture the local step and feed steppers, so each click reads
 * their current values. On the Image tab, X, Y and Width edits set _imagePlacementUiDirty, and
 * most image edits queue a preview refresh through ScheduleImagePreview. All of these handlers
 * return early while _suppressImagePreviewEvents is set. SyncImageUiFromPreview sets that flag
 * while it copies the mesh placement back into the editors, so this copy does not start another
 * preview.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;
using RhinoLaserGRBL;
using Rhino.Geometry;

namespace RhinoLaserGRBL.UI
{
    public sealed partial class LaserPanel : Panel
    {
        /// <summary>
        /// The step and feed steppers exist only inside this method and are reached only through
        /// the jog lambdas. Jog takes (dx, dy, feed), so each direction passes one signed axis and
        /// leaves the other at zero.
        /// </summary>
        private Control BuildMoveTab()
        {
            // The step runs from 0.1 to 100 mm with one decimal and starts at 10, and feed runs
            // from 100 to 5000 in hundreds and starts at 1000.
            var step = new NumericStepper { MinValue = .1, MaxValue = 100, Value = 10, DecimalPlaces = 1, Increment = 1, Width = 76 };
            var feed = new NumericStepper { MinValue = 100, MaxValue = 5000, Value = 1000, DecimalPlaces = 0, Increment = 100, Width = 82 };
            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(5, 5) };
            _moveState.Wrap = WrapMode.Word;
            layout.AddRow(new Label { Text="JOG / POSITION", Font=new Font(SystemFont.Bold,9) });
            layout.AddRow(new Control[]{ _moveState });
            layout.AddRow(new Control[] { CompactField("Step mm", step, 58), CompactField("Feed", feed, 42) });
            // The lambda reads step.Value and feed.Value when the button is clicked, not when the
            // tab is built. With a step of 10 and a feed of 1000, Y+ calls Jog(0, 10, 1000).
            var up = IconButton(UiSymbols.Up,"Y+","Jog positive Y by the selected step.", (s,e)=>Jog(0, step.Value,feed.Value));
            var down = IconButton(UiSymbols.Down,"Y-","Jog negative Y by the selected step.", (s,e)=>Jog(0,-step.Value,feed.Value));
            var left = IconButton(UiSymbols.Left,"X-","Jog negative X by the selected step.",(s,e)=>Jog(-step.Value,0,feed.Value));
            var right= IconButton(UiSymbols.Right,"X+","Jog positive X by the selected step.",(s,e)=>Jog(step.Value,0,feed.Value));
            var home = IconButton(UiSymbols.Home,"HOME 0,0","Return to the known work origin X0 Y0. This never performs automatic homing on a manual-origin profile.",GoHome);
            up.Width=down.Width=108; left.Width=right.Width=108; home.Width=120;
            // The null cells leave the corners empty, so the buttons form a cross with HOME in the
            // middle: Y+ on top, X-/HOME/X+ across, and Y- below.
            layout.AddRow(null,up,null); layout.AddRow(left,home,right); layout.AddRow(null,down,null);
            layout.AddRow(new Control[]{SectionHeader("WORKSPACE / VIEW", "Show or hide the configured laser bed and live head overlays. RECREATE BED updates the locked workspace rectangle in the Rhino document to the current machine dimensions.", 8)});
            // These two buttons go into fields, unlike the other buttons here, so other members of
            // the class can reach them after the layout is built.
            _showBedButton = IconButton(UiSymbols.Workspace, "HIDE BED", "Show or hide the configured laser workspace overlay in the Rhino viewport.", ToggleWorkspaceOverlay);
            _showHeadButton = IconButton(UiSymbols.Target, "HIDE HEAD", "Show or hide the live GRBL work-position marker in the Rhino viewport.", ToggleHeadOverlay);
            layout.AddRow(new Control[]{ _showBedButton, _showHeadButton });
            layout.AddRow(new Control[]{ IconButton(UiSymbols.Refresh, "RECREATE BED", "Create/update the locked workspace rectangle using the current configured width and height.", (s,e)=>RefreshWorkspaceFromSettings(true)) });
            layout.AddRow(new Control[]{SectionHeader("ORIGIN RECOVERY", "Manual machine: release motors, position the head physically, then set the work origin. Homing mode is only used when explicitly configured with switches.",8)});
            layout.AddRow(new Control[]{IconButton(UiSymbols.Home, "HOME MACHINE", "Run machine homing only when the active profile explicitly uses limit switches.", HomeMachine)});
            layout.AddRow(new Control[]{IconButton(UiSymbols.Unlock, "RELEASE MOTORS", "Force laser off, release motors and invalidate the current position reference.", ReleaseMotors), IconButton(UiSymbols.Target, "SET ORIGIN", "Set the current physical head position as work X0 Y0 and re-arm the manual-origin workflow.", SetHomeAndReady)});
            layout.AddRow(new Control[]{IconButton(UiSymbols.LaserOff, "LASER OFF", "Immediately request M5 / S0 without changing the work origin.", LaserOffNow), IconButton(UiSymbols.EStop, "E-STOP", "Emergency stop: laser off, soft reset, clear the job and invalidate position.", EmergencyStopNow)});
            return layout;
        }

        /// <summary>
        /// Places a fixed-width, vertically centred label to the left of the editor in a horizontal
        /// row. Unlike CompactPairField, it leaves the editor's width unchanged.
        /// </summary>
        private static Control CompactField(string label, Control editor, int labelWidth = 92)
        {
            var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6 };
            row.Items.Add(new Label { Text = label, Width = labelWidth, VerticalAlignment = VerticalAlignment.Center });
            row.Items.Add(editor);
            return row;
        }

        /// <summary>
        /// Lays out the shared test-matrix fields. The labelled sections only group the editors and
        /// don't change their values.
        /// </summary>
        private Control BuildTestTab()
        {
            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Size(3, 3) };

            layout.AddRow(new Control[]{ SectionHeader("MATERIAL TEST MATRIX", "Create a Power × Speed matrix for material calibration. Columns are power; rows are speed. From / To / Step values are editable.", 9) });
            layout.AddRow(new Control[]{ _testInfo });
            layout.AddRow(new Control[]{ new Label { Text = "Material", Font = new Font(SystemFont.Bold, 8) } });
            _materialName.Width = 180;
            layout.AddRow(new Control[]{ _materialName });
            layout.AddRow(new Control[]{ new Label { Text = "GEOMETRY", Font = new Font(SystemFont.Bold, 8) } });
            layout.AddRow(new Control[]{ CompactField("Square mm", _testSquare, 92) });
            layout.AddRow(new Control[]{ CompactField("Gap mm", _testGap, 92) });
            layout.AddRow(new Control[]{ CompactField("Passes", _testPasses, 92) });
            layout.AddRow(new Control[]{ new Label { Text = "POWER %", Font = new Font(SystemFont.Bold, 8) } });
            layout.AddRow(new Control[]{ CompactField("From", _powerFrom, 92) });
            layout.AddRow(new Control[]{ CompactField("To", _powerTo, 92) });
            layout.AddRow(new Control[]{ CompactField("Step", _powerStep, 92) });
            layout.AddRow(new Control[]{ new Label { Text = "SPEED mm/min", Font = new Font(SystemFont.Bold, 8) } });
            layout.AddRow(new Control[]{ CompactField("From", _speedFrom, 92) });
            layout.AddRow(new Control[]{ CompactField("To", _speedTo, 92) });
            layout.AddRow(new Control[]{ CompactField("Step", _speedStep, 92) });
            layout.AddRow(new Control[]{ new Label { Text = "LABEL / LIGHT MARK", Font = new Font(SystemFont.Bold, 8) } });
            layout.AddRow(new Control[]{ CompactField("Power %", _labelPower, 92) });
            layout.AddRow(new Control[]{ CompactField("Speed mm/min", _labelSpeed, 92) });
            layout.AddRow(new Control[]{ Button("CREATE / UPDATE MATRIX", CreateMaterialTest) });
            layout.AddRow(new Control[]{ Button("FRAME TEST", FrameMaterialTest) });
            layout.AddRow(new Control[]{ Button("RUN TEST", RunMaterialTest) });

            // Only the power range, the speed range, the square size and the gap refresh the
            // preview. Edits to passes, material name, label power or label speed do not call
            // UpdateTestPreview.
            _powerFrom.ValueChanged += (s,e) => UpdateTestPreview();
            _powerTo.ValueChanged += (s,e) => UpdateTestPreview();
            _powerStep.ValueChanged += (s,e) => UpdateTestPreview();
            _speedFrom.ValueChanged += (s,e) => UpdateTestPreview();
            _speedTo.ValueChanged += (s,e) => UpdateTestPreview();
            _speedStep.ValueChanged += (s,e) => UpdateTestPreview();
            _testSquare.ValueChanged += (s,e) => UpdateTestPreview();
            _testGap.ValueChanged += (s,e) => UpdateTestPreview();
            // Runs once at build time so _testInfo reflects the starting values before the user
            // edits anything.
            UpdateTestPreview();
            return layout;
        }

        /// <summary>
        /// Lays out the image import, setup and summary controls, fills the mode list, and then
        /// attaches the change handlers.
        /// </summary>
        private Control BuildImageTab()
        {
            var layout = new DynamicLayout { Padding = new Padding(4), Spacing = new Size(4, 4) };
            layout.AddRow(new Control[]{ SectionHeader("RASTER IMAGE ENGRAVING", "Import PNG/JPG/BMP images for bidirectional raster engraving. Move, rotate or scale the preview in Rhino; the global FRAME and SEND controls use its live placement while the IMAGE tab is active." , 9) });
            layout.AddRow(new Control[]{ _imageInfo });
            layout.AddRow(new Control[]{ _imagePath });
            layout.AddRow(new Control[]{ Button("IMPORT IMAGE", ChooseImage) });

            layout.AddRow(new Control[]{ new Label { Text = "IMAGE SETUP", Font = new Font(SystemFont.Bold, 8) } });
            layout.AddRow(new Control[]{ CompactPairField("X mm", _imageX, "Brightness", _imageBrightness) });
            layout.AddRow(new Control[]{ CompactPairField("Y mm", _imageY, "Contrast", _imageContrast) });
            layout.AddRow(new Control[]{ CompactPairField("Width", _imageWidth, "Gamma", _imageGamma) });
            layout.AddRow(new Control[]{ CompactPairField("Line mm", _imageLine, "Gray levels", _imageLevels) });
            // This row passes its own widths so the mode drop-down is 112 wide instead of the
            // default 86, which fits the longest item, FLOYD-STEINBERG.
            layout.AddRow(new Control[]{ CompactPairField("Scan °", _imageScanAngle, "Mode", _imageMode, 58, 64, 74, 112) });
            // The blank label text and the empty Label editor fill the second pair, so Speed lines
            // up with the rows above. CompactPairField does not resize a Label editor.
            layout.AddRow(new Control[]{ CompactPairField("Speed", _imageFeed, "", new Label { Text = "" }) });
            layout.AddRow(new Control[]{ CompactPairField("Min %", _imageMinPower, "", _imageInvert) });
            layout.AddRow(new Control[]{ CompactPairField("Max %", _imageMaxPower, "", _imageSkipBlankLines) });
            // Items are added in a fixed order, giving index 0 GRAYSCALE, 1 THRESHOLD and 2
            // FLOYD-STEINBERG. SelectedIndex is set before the SelectedIndexChanged handler is
            // attached, so building the tab doesn't queue a preview.
            _imageMode.Items.Add("GRAYSCALE");
            _imageMode.Items.Add("THRESHOLD");
            _imageMode.Items.Add("FLOYD-STEINBERG");
            _imageMode.SelectedIndex = 0;

            var summaryBox = new DynamicLayout { Padding = new Padding(4,2), Spacing = new Size(2,2) };
            summaryBox.AddRow(new Control[]{ new Label { Text="RASTER SUMMARY", Font = new Font(SystemFont.Bold,8) } });
            summaryBox.AddRow(new Control[]{ _imageEstimate });
            layout.AddRow(new Control[]{ summaryBox });
            layout.AddRow(new Control[]{ Button("UPDATE / SYNC PREVIEW", UpdateImagePreview) });

            // Only X, Y and Width mark _imagePlacementUiDirty, because they change where the image
            // sits. The other editors below only queue a preview refresh.
            _imageX.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; _imagePlacementUiDirty = true; ScheduleImagePreview(); };
            _imageY.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; _imagePlacementUiDirty = true; ScheduleImagePreview(); };
            _imageWidth.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; _imagePlacementUiDirty = true; ScheduleImagePreview(); };
            // Brightness, contrast, gamma, scan angle, line spacing, gray levels, invert and mode
            // refresh the preview. Feed, the min/max power and skip-blank-lines have no handler
            // here, so changing them does not queue a preview.
            _imageBrightness.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            _imageContrast.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            _imageGamma.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            _imageScanAngle.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            _imageLine.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            _imageLevels.ValueChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            _imageInvert.CheckedChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            _imageMode.SelectedIndexChanged += (s,e) => { if (_suppressImagePreviewEvents) return; ScheduleImagePreview(); };
            return layout;
        }

        /// <summary>
        /// Sets the width of each editor it is given, so callers' controls are resized in place. A
        /// Label passed as editor2 keeps its own width, which lets blank placeholders and captions
        /// stay unstretched.
        /// </summary>
        private static Control CompactPairField(string label1, Control editor1, string label2, Control editor2,
            int label1Width = 58, int editor1Width = 64, int label2Width = 74, int editor2Width = 86)
        {
            editor1.Width = editor1Width;
            if (!(editor2 is Label))
                editor2.Width = editor2Width;
            var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5 };
            row.Items.Add(new Label { Text = label1, Width = label1Width, VerticalAlignment = VerticalAlignment.Center });
            row.Items.Add(editor1);
            row.Items.Add(new Label { Text = label2, Width = label2Width, VerticalAlignment = VerticalAlignment.Center });
            row.Items.Add(editor2);
            return row;
        }

        /// <summary>
        /// Puts two Buttons side by side, each fixed at 165 wide, with 6 px between them.
        /// </summary>
        private static Control CompactButtonPair(string text1, EventHandler<EventArgs> handler1, string text2, EventHandler<EventArgs> handler2)
        {
            var b1 = Button(text1, handler1); b1.Width = 165;
            var b2 = Button(text2, handler2); b2.Width = 165;
            return new StackLayout { Orientation = Orientation.Horizontal, Spacing = 6, Items = { b1, b2 } };
        }

        /// <summary>
        /// Cancelling the dialog, or ending up with an empty or blank name, leaves the path, flags
        /// and info text unchanged. After a file is chosen, the preview is updated straight away
        /// rather than queued through ScheduleImagePreview.
        /// </summary>
        private void ChooseImage(object sender, EventArgs e)
        {
            var dialog = new Eto.Forms.OpenFileDialog { MultiSelect = false, Title = "Import image for laser engraving" };
            dialog.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".bmp"));
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                string selected = null;
                // Takes the first returned name and stops. If the list is empty, selected stays
                // null and the blank-name check below returns.
                foreach (var file in dialog.Filenames) { selected = file; break; }
                if (string.IsNullOrWhiteSpace(selected))
                    return;

                _imagePath.Text = selected;
                // A new image marks the placement as dirty, like an edit to X, Y or Width.
                _imagePlacementUiDirty = true;
                _imageInfo.Text = System.IO.Path.GetFileName(selected) + " • preparing preview";
                UpdateImagePreview(null, EventArgs.Empty);
                return;
            }
        }

        /// <summary>
        /// Does nothing while no path is set or the file is missing, so editing values before an
        /// import is harmless. AsyncInvoke queues the update to run after the current event handler
        /// returns. Each edit queues its own call, so a quick run of edits produces several
        /// updates.
        /// </summary>
        private void ScheduleImagePreview()
        {
            if (string.IsNullOrWhiteSpace(_imagePath.Text) || !System.IO.File.Exists(_imagePath.Text))
                return;
            Application.Instance.AsyncInvoke(() => UpdateImagePreview(null, EventArgs.Empty));
        }

        /// <summary>
        /// Reads the preview mesh's corners: vertex 0 is the origin corner, vertex 1 lies along the
        /// width edge and vertex 3 along the height edge. Every out value is set before the first
        /// return, so on failure callers get Unset points and zeros. It fails when there is no
        /// active document, no preview id, no mesh for that id, fewer than four vertices, or a side
        /// of 0.001 or less.
        /// </summary>
        private bool TryGetImagePreviewPlacement(out Rhino.Geometry.Point3d p00, out Rhino.Geometry.Point3d p10, out Rhino.Geometry.Point3d p01,
            out double widthMm, out double heightMm, out double rotationDeg)
        {
            p00 = Rhino.Geometry.Point3d.Unset;
            p10 = Rhino.Geometry.Point3d.Unset;
            p01 = Rhino.Geometry.Point3d.Unset;
            widthMm = heightMm = rotationDeg = 0;
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null || _imagePreviewId == Guid.Empty)
                return false;
            var obj = doc.Objects.FindId(_imagePreviewId);
            var mesh = obj?.Geometry as Rhino.Geometry.Mesh;
            if (mesh == null || mesh.Vertices.Count < 4)
                return false;
            p00 = mesh.Vertices.Point3dAt(0);
            p10 = mesh.Vertices.Point3dAt(1);
            p01 = mesh.Vertices.Point3dAt(3);
            widthMm = p00.DistanceTo(p10);
            heightMm = p00.DistanceTo(p01);
            if (widthMm <= 0.001 || heightMm <= 0.001)
                return false;
            // The angle of the width edge is wrapped into the range 0 to 360. For p00 (0,0) and
            // p10 (0,10), Atan2(10,0) gives 90°. For p10 (0,-10), the result is -90°, which
            // becomes 270°.
            rotationDeg = Math.Atan2(p10.Y - p00.Y, p10.X - p00.X) * 180.0 / Math.PI;
            if (rotationDeg < 0) rotationDeg += 360.0;
            return true;
        }

        /// <summary>
        /// Only X, Y and Width are written back, each clamped to its stepper's MinValue..MaxValue.
        /// Height and rotation appear only in the info text. Because the writes run while events
        /// are suppressed, they neither set _imagePlacementUiDirty nor queue a preview.
        /// </summary>
        private void SyncImageUiFromPreview()
        {
            if (!TryGetImagePreviewPlacement(out var p00, out var p10, out var p01, out var widthMm, out var heightMm, out var rotationDeg))
                return;
            // The finally block clears the suppression flag even if a write throws, so later user
            // edits still refresh the preview.
            try
            {
                _suppressImagePreviewEvents = true;
                _imageX.Value = Math.Max(_imageX.MinValue, Math.Min(_imageX.MaxValue, p00.X));
                _imageY.Value = Math.Max(_imageY.MinValue, Math.Min(_imageY.MaxValue, p00.Y));
                _imageWidth.Value = Math.Max(_imageWidth.MinValue, Math.Min(_imageWidth.MaxValue, widthMm));
            }
            finally
            {
                _suppressImagePreviewEvents = false;
            }
            // The "0.#" format shows at most one decimal place, so 12.34 mm appears as 12.3. The
            // text is rebuilt from the mesh values, not from the clamped editor values.
            _imageInfo.Text = $"{System.IO.Path.GetFileName(_imagePath.Text)} • Rhino placement X{p00.X:0.#} Y{p00.Y:0.#} • {widthMm:0.#}×{heightMm:0.#} mm • rotation {rotationDeg:0.#}°";
        }
    }
}
