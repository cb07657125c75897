/*
 * Turns an image file into a laser raster job and provides the settings tab and colour-rule
 * editors for the laser panel. UpdateImagePreview processes the image into a temporary PNG and
 * shows it as a textured quad mesh in the active Rhino document. TryBuildImageJob reads that
 * mesh's corners back as the job placement, so a preview must exist before FrameImage or RunImage
 * can stream anything. The image code shares _imagePreviewId, _imagePreviewTempPath and
 * _imagePlacementUiDirty. In the rules code, every edit writes into the live ColorRules entry and
 * saves Settings at once, and _loadingProcessEditor stops programmatic selection changes from
 * reloading the process editor part-way through.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using RhinoLaserGRBL.Geometry;
using RhinoLaserGRBL.GCode;
using RhinoLaserGRBL.Settings;
using Rh = Rhino;
using Rg = Rhino.Geometry;

namespace RhinoLaserGRBL.UI;

    public sealed partial class LaserPanel : Panel
    {
        /// <summary>
        /// Rebuilds the preview plane from scratch on each call: it deletes the old mesh and temp
        /// texture, reprocesses the image, then adds a new textured mesh and records its id.
        /// </summary>
        private void UpdateImagePreview(object? sender, EventArgs e)
        {
            // A null path counts as empty, and a missing file makes the method return silently
            // with no message.
            string path = (_imagePath.Text ?? string.Empty).Trim();
            if (path.Length == 0 || !File.Exists(path)) return;
            try
            {
                Rh.RhinoDoc? doc = Rh.RhinoDoc.ActiveDoc; if (doc == null) return;

                Rg.Point3d oldP0 = Rg.Point3d.Unset, oldP1 = Rg.Point3d.Unset, oldP2 = Rg.Point3d.Unset;
                double oldW = 0, oldH = 0, oldRot = 0;
                // The old placement is read before the deletion below, so the old corners can be
                // reused for the new plane.
                bool hasOldPlacement = TryGetImagePreviewPlacement(out oldP0, out oldP1, out oldP2, out oldW, out oldH, out oldRot);

                // Delete only the temporary image plane and the temporary texture used to render it.
                // The source image file is not touched.
                if (_imagePreviewId != Guid.Empty)
                {
                    try { doc.Objects.Delete(_imagePreviewId, true); } catch { }
                    // The id is cleared even if the delete throws, so a stale id is not deleted
                    // again on the next call.
                    _imagePreviewId = Guid.Empty;
                }
                if (!string.IsNullOrWhiteSpace(_imagePreviewTempPath))
                {
                    // The path field itself is not cleared here because the next line always
                    // replaces it.
                    try { File.Delete(_imagePreviewTempPath); } catch { }
                }

                // Each update gets a unique file name. The "N" format gives 32 hex digits with no
                // hyphens.
                _imagePreviewTempPath = Path.Combine(Path.GetTempPath(), "RhinoLaserGRBL_preview_" + Guid.NewGuid().ToString("N") + ".png");
                // Mode index 2 and index 1 are passed as two separate flags. The previewAspect
                // output is used directly as the plane height in mm for the given width.
                RasterImageGenerator.SaveProcessedPreview(path, _imagePreviewTempPath,
                    _imageBrightness.Value, _imageContrast.Value, _imageGamma.Value,
                    _imageInvert.Checked == true, _imageMode.SelectedIndex == 2, _imageMode.SelectedIndex == 1, out double previewAspect, _imageWidth.Value);

                // The preview texture is processed with the same settings that are used for G-code generation.
                // Existing plane corners act as a snapshot of the last synchronized placement.
                Rg.Point3d p0, p1, p2; double planeW, planeH;
                if (hasOldPlacement)
                {
                    // Unit directions from the old corners keep the plane's rotation, so the new
                    // size can be applied by plain scaling.
                    Rg.Vector3d xDir = oldP1 - oldP0; xDir.Unitize();
                    Rg.Vector3d yDir = oldP2 - oldP0; yDir.Unitize();
                    // If the fields were edited but not synced, the plane takes the fields' origin
                    // and size while keeping the old rotation.
                    if (_imagePlacementUiDirty)
                    {
                        // The user changed X/Y/W/H but has not pressed Sync yet. Update only this temporary
                        // preview mesh.
                        planeW = _imageWidth.Value; planeH = previewAspect;
                        // Z is forced to 0. For example, if the old plane was turned 90° then xDir
                        // is (0,1,0), and a width of 100 gives p1 = (X, Y+100, 0).
                        p0 = new Rg.Point3d(_imageX.Value, _imageY.Value, 0);
                        p1 = p0 + xDir * planeW;
                        p2 = p0 + yDir * planeH;
                    }
                    else
                    {
                        // With no pending field edits, the last plane is kept exactly and the
                        // width field is ignored; only the texture is refreshed.
                        p0 = oldP0; p1 = oldP1; p2 = oldP2; planeW = oldW; planeH = oldH;
                    }
                }
                else
                {
                    // With no earlier plane, the new one is axis-aligned with its lower-left
                    // corner at the X/Y fields.
                    planeW = _imageWidth.Value; planeH = previewAspect;
                    p0 = new Rg.Point3d(_imageX.Value, _imageY.Value, 0);
                    p1 = new Rg.Point3d(p0.X + planeW, p0.Y, 0);
                    p2 = new Rg.Point3d(p0.X, p0.Y + planeH, 0);
                }
                // The fourth corner completes the parallelogram. For example, p0 (10,10), p1
                // (110,10) and p2 (10,60) give p3 (110,60).
                Rg.Point3d p3 = p1 + (p2 - p0);
                var mesh = new Rg.Mesh();
                // Vertices go around the quad as p0, p1, p3, p2, so the single quad face below
                // uses them in order.
                mesh.Vertices.Add(p0.X, p0.Y, p0.Z);
                mesh.Vertices.Add(p1.X, p1.Y, p1.Z);
                mesh.Vertices.Add(p3.X, p3.Y, p3.Z);
                mesh.Vertices.Add(p2.X, p2.Y, p2.Z);
                mesh.Faces.AddFace(0, 1, 2, 3);

                // Match common Rhino image-plane UVs, but force the texture image all the way to the plane corners.
                // This restores the full bitmap proportions instead of leaving edge bands or margins.
                mesh.TextureCoordinates.Add(0.0f, 1.0f); // p0 bottom-left
                mesh.TextureCoordinates.Add(1.0f, 1.0f); // p1 bottom-right
                mesh.TextureCoordinates.Add(1.0f, 0.0f); // p3 top-right
                mesh.TextureCoordinates.Add(0.0f, 0.0f); // p2 top-left
                // Normals are computed after the face and UVs are in place.
                mesh.Normals.ComputeNormals();
                mesh.Compact();

                // The material points at the temp PNG, so that file has to stay on disk while this
                // preview object exists.
                Rh.DocObjects.Material mat = new Rh.DocObjects.Material { Name = "RhinoLaserGRBL Image Preview" };
                mat.SetBitmapTexture(_imagePreviewTempPath);
                int matIndex = doc.Materials.Add(mat);
                var attr = new Rh.DocObjects.ObjectAttributes
                {
                    Name = "RHINO_LASER_IMAGE_PREVIEW",
                    MaterialSource = Rh.DocObjects.ObjectMaterialSource.MaterialFromObject,
                    MaterialIndex = matIndex
                };
                // The user strings tag the mesh as the image preview and record which source file
                // it shows.
                attr.SetUserString("RhinoLaserGRBL.Preview", "IMAGE");
                attr.SetUserString("RhinoLaserGRBL.ImagePath", path);
                _imagePreviewId = doc.Objects.AddMesh(mesh, attr);
                // The flag is cleared only after the new mesh is added, so the next update reuses
                // this plane's corners.
                _imagePlacementUiDirty = false;
                doc.Views.Redraw();
                // Called after the new mesh exists, so the fields are brought in line with the
                // plane that was just added.
                SyncImageUiFromPreview();

                // Estimate based on the currently visible mesh size.
                if (TryGetImagePreviewPlacement(out Rg.Point3d _, out Rg.Point3d _, out Rg.Point3d _, out double wNow, out double hNow, out double rotNow))
                {
                    _imageEstimate.Text = RasterImageGenerator.Estimate(path, wNow, hNow, _imageLine.Value, _imageScanAngle.Value, _imageBrightness.Value, _imageContrast.Value, _imageGamma.Value, _imageInvert.Checked == true, _imageMode.SelectedIndex == 2, _imageMode.SelectedIndex == 1, (int)_imageLevels.Value);
                }
            }
            catch (Exception ex)
            {
                // Errors only show in the info label, and anything done before the failure, such
                // as deleting the old preview, is not undone.
                _imageInfo.Text = "Preview: " + ex.Message;
            }
        }
        /// <summary>
        /// Each failure shows a message box and returns false with job left null. On success, job
        /// holds the built raster and summary holds a one-line description.
        /// </summary>
        private bool TryBuildImageJob(out LaserJob? job, out string summary)
        {
            job = null; summary = string.Empty;
            string path = (_imagePath.Text ?? string.Empty).Trim();
            if (path.Length == 0 || !File.Exists(path)) { Eto.Forms.MessageBox.Show("Import an image first.", "IMAGE", MessageBoxType.Information); return false; }
            try
            {
                // The placement always comes from the preview mesh and never straight from the
                // fields, so any rotation applied to the plane in Rhino is carried into the job.
                if (!TryGetImagePreviewPlacement(out Rg.Point3d p0, out Rg.Point3d p1, out Rg.Point3d p2, out double planeW, out double planeH, out double imageRot))
                {
                    Eto.Forms.MessageBox.Show("Image preview is missing. Use UPDATE / SYNC PREVIEW first.", "IMAGE", MessageBoxType.Information);
                    return false;
                }
                // Keeps the fields in line with the plane. The build below still uses p0–p2 from
                // the mesh.
                SyncImageUiFromPreview();
                // The image and mode settings match those used for the preview texture, so the
                // engraving follows what the preview showed. Settings.MaxSValue is passed along
                // with the min/max power values.
                job = RasterImageGenerator.Build(path, p0, p1, p2, _imageLine.Value, _imageScanAngle.Value, _imageFeed.Value, _imageMinPower.Value, _imageMaxPower.Value, Settings.MaxSValue, _imageInvert.Checked == true, _imageMode.SelectedIndex == 2, _imageMode.SelectedIndex == 1, _imageBrightness.Value, _imageContrast.Value, _imageGamma.Value, (int)_imageLevels.Value, _imageSkipBlankLines.Checked == true);
                // The job bounds must lie inside [0, bed size] on both axes, with a 0.001 mm
                // tolerance for rounding.
                if (!job.Bounds.IsValid || job.Bounds.Min.X < -0.001 || job.Bounds.Min.Y < -0.001 ||
                    job.Bounds.Max.X > Settings.BedWidthMm + 0.001 || job.Bounds.Max.Y > Settings.BedHeightMm + 0.001)
                {
                    Eto.Forms.MessageBox.Show($"Raster image does not fit inside the {Settings.BedWidthMm:0.#} × {Settings.BedHeightMm:0.#} workspace.", "IMAGE", MessageBoxType.Information);
                    job = null; return false;
                }
                // The combined angle is only folded down from above, so for example 150 + 45 = 195
                // becomes 15. A negative sum is left as it is.
                double effectiveRot = imageRot + _imageScanAngle.Value;
                while (effectiveRot >= 180.0) effectiveRot -= 180.0;
                // The summary is built only after the bounds check, so it always describes a job
                // that fits the bed.
                summary = $"{Path.GetFileName(path)} • {planeW:0.#}×{planeH:0.#} mm • image rot {imageRot:0.#}° • scan {_imageScanAngle.Value:0.#}° (world {effectiveRot:0.#}°) • {job.RasterEngravedRows}/{job.RasterRows} engraved lines • {job.RasterSkippedRows} blank skipped • optimized {job.Lines.Count} cmd";
                return true;
            }
            catch (Exception ex) { Eto.Forms.MessageBox.Show(ex.Message, "IMAGE", MessageBoxType.Information); return false; }
        }
        /// <summary>
        /// Streams only the job's frame outline, without confirmation, job timing or progress
        /// reset. The full raster is still built first so that the bounds are checked.
        /// </summary>
        private void FrameImage(object? s, EventArgs e)
        {
            if (!ReadyForMotion("Frame Image")) return;
            if (!TryBuildImageJob(out LaserJob? job, out string summary)) return;
            _jobInfo.Text = "FRAME IMAGE • " + summary;
            // job is non-null whenever TryBuildImageJob returned true.
            _streamer.Start(job!.FrameLines);
        }
        private void RunImage(object? s, EventArgs e)
        {
            if (!ReadyForMotion("Run Image")) return;
            // Shown before rasterizing starts, because the build below can take a while.
            _progressState.Text = "PREPARING IMAGE • rasterizing";
            if (!TryBuildImageJob(out LaserJob? job, out string summary)) return;
            // Nothing is sent unless the user answers Yes.
            if (Eto.Forms.MessageBox.Show(summary + "\n\nExecute raster engraving?", "IMAGE", MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) != DialogResult.Yes) return;
            // Pending ids are cleared and timing started before streaming begins, so progress
            // tracking starts from zero for this job.
            _pendingDoneIds.Clear(); BeginJobTiming(job!); _jobInfo.Text = "IMAGE RUNNING • " + summary; _progress.Value = 0; _streamer.Start(job!.Lines);
        }
        /// <summary>
        /// Builds the connection and workspace controls. Most handlers write straight to Settings
        /// and save at once.
        /// </summary>
        private Control BuildSettingsTab()
        {
            // Runs before the SelectedIndexChanged handler below is attached, so filling the list
            // the first time does not overwrite PreferredPort.
            RefreshPortList();
            _autoConnect.Checked = Settings.AutoConnect;
            _autoConnect.CheckedChanged += (_, _) => { Settings.AutoConnect = _autoConnect.Checked == true; Settings.Save(); };
            _portDrop.SelectedIndexChanged += (_, _) =>
            {
                if (_portDrop.SelectedIndex >= 0)
                {
                    Settings.PreferredPort = _portDrop.Items[_portDrop.SelectedIndex].Text;
                    Settings.Save();
                }
            };
            var refresh = Button("REFRESH", (_, _) => RefreshPortList());
            var connect = Button("CONNECT", (_, _) => ConnectPreferredPort());
            // Disconnect errors are ignored. The panel always shows offline and invalidates the
            // reference position.
            var disconnect = Button("DISCONNECT", (_, _) => { try { Connection.Disconnect(); } catch { } _machine.Text = "● OFFLINE  " + Settings.PreferredPort; InvalidateReference("Disconnected"); });
            var command = new TextBox { PlaceholderText = "GRBL command" };
            var send = Button("SEND", (_, _) =>
            {
                string text = (command.Text ?? string.Empty).Trim();
                if (text.Length == 0 || !Connection.IsConnected) return;
                // Raw console input is refused until controller detection reports GRBL
                // compatibility.
                if (!ControllerDetector.Identity.IsGrblCompatible)
                {
                    Eto.Forms.MessageBox.Show("Controller has not been verified as GRBL-compatible. Raw commands are disabled until detection succeeds.", "SEND", MessageBoxType.Information);
                    return;
                }
                // The box is cleared only if SendLine did not throw, and the exception itself is
                // dropped.
                try { Connection.SendLine(text); command.Text = string.Empty; } catch { }
            });
            var status = Button("STATUS", (_, _) => { try { Connection.RequestStatus(); } catch { } });
            var recreateBed = Button("RECREATE BED", (_, _) => RefreshWorkspaceFromSettings(true));

            // Bed dimensions are limited to 10–5000 mm, and the steppers start from the saved
            // values.
            var bedWidth = new NumericStepper { MinValue = 10, MaxValue = 5000, Value = Settings.BedWidthMm, DecimalPlaces = 1, Increment = 10, Width = 82 };
            var bedHeight = new NumericStepper { MinValue = 10, MaxValue = 5000, Value = Settings.BedHeightMm, DecimalPlaces = 1, Increment = 10, Width = 82 };
            var applyWorkspace = Button("APPLY WORKSPACE", (_, _) =>
            {
                // The workspace cannot change during a stream, because the running job was checked
                // against the old bounds.
                if (_streamer.IsRunning) { Eto.Forms.MessageBox.Show("Stop the current job before changing the workspace.", "Workspace", MessageBoxType.Information); return; }
                Settings.BedWidthMm = bedWidth.Value;
                Settings.BedHeightMm = bedHeight.Value;
                Settings.Save();
                // Settings are saved before the workspace is rebuilt, and the reference is
                // invalidated afterwards because the machine limits changed.
                RefreshWorkspaceFromSettings(true);
                InvalidateReference("Workspace dimensions changed");
            });
            // Travel feed ranges from 500 to 12000 mm/min and is saved on every change.
            var travel = new NumericStepper { MinValue = 500, MaxValue = 12000, Value = Settings.TravelFeedMmMin, DecimalPlaces = 0, Increment = 500, Width = 80 };
            travel.ValueChanged += (_, _) => { Settings.TravelFeedMmMin = travel.Value; Settings.Save(); };

            var layout = new DynamicLayout { Padding = new Padding(6), Spacing = new Eto.Drawing.Size(5, 5) };
            layout.AddRow(SectionHeader("LASER CONNECTION", "Connect only to the configured laser controller. Travel feed is used for laser-OFF positioning through the GRBL planner."));
            _portDrop.Width = 105;
            layout.AddRow(CompactField("Port", _portDrop, 58));
            layout.AddRow(refresh);
            layout.AddRow(_autoConnect);
            layout.AddRow(connect, disconnect);
            layout.AddRow(status, recreateBed);
            layout.AddRow(SectionHeader("WORKSPACE", "Width and height are the single machine workspace used by MOVE limits, FRAME/SEND validation, raster bounds, the viewport overlay and the Rhino workspace rectangle.", 8));
            layout.AddRow(CompactField("Width mm", bedWidth, 58), CompactField("Height mm", bedHeight, 68));
            layout.AddRow(applyWorkspace);
            layout.AddRow(CompactField("Travel", travel, 58));
            layout.AddRow(new Label { Text = "STREAM DIAGNOSTICS", Font = new Eto.Drawing.Font(SystemFont.Bold, 9) });
            layout.AddRow(_streamDiagnostics);
            layout.AddRow(command);
            layout.AddRow(send);
            layout.AddRow(Button("EXPORT DIAGNOSTIC LOG", ExportDiagnosticLog));
            _console.Height = 105;
            layout.AddRow(_console);
            return layout;
        }


        /// <summary>
        /// Shared factory for 30-pixel buttons with the click handler already attached. BigButton
        /// builds on it.
        /// </summary>
        private static Button Button(string text, EventHandler<EventArgs> handler)
        {
            var b = new Button { Text = text, Height = 30 }; b.Click += handler; return b;
        }

        private static Button IconButton(string icon, string text, string tooltip, EventHandler<EventArgs> handler)
        {
            // A blank icon leaves just the text; otherwise the icon comes first, followed by two
            // spaces.
            var b = new Button { Text = string.IsNullOrWhiteSpace(icon) ? text : icon + "  " + text, ToolTip = tooltip, Height = 32 };
            b.Click += handler;
            return b;
        }

        private static Control SectionHeader(string title, string helpText, int fontSize = 9)
        {
            // The title label takes the spare width, so the optional help button sits at the right
            // edge.
            var layout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4, VerticalContentAlignment = VerticalAlignment.Top };
            layout.Items.Add(new StackLayoutItem(new Label { Text = title, Font = new Eto.Drawing.Font(SystemFont.Bold, fontSize), VerticalAlignment = VerticalAlignment.Top }, true));
            // The ⓘ button is added only when help text is given. It shows the same text as its
            // tooltip in a dialog.
            if (!string.IsNullOrWhiteSpace(helpText))
            {
                var help = new Button { Text = UiSymbols.Info, ToolTip = helpText, Width = 25, Height = 23 };
                help.Click += (_, _) => Eto.Forms.MessageBox.Show(helpText, title, MessageBoxType.Information);
                layout.Items.Add(help);
            }
            return layout;
        }

        private static Button BigIconButton(string icon, string text, string tooltip, EventHandler<EventArgs> handler)
        {
            // Same as IconButton, only 6 px taller.
            var b = IconButton(icon, text, tooltip, handler);
            b.Height = 38;
            return b;
        }

        private static Button BigButton(string text, EventHandler<EventArgs> handler)
        {
            // Same as Button, only 6 px taller.
            var b = Button(text, handler);
            b.Height = 36;
            return b;
        }
        /// <summary>
        /// Rebuilds the summary rows and the editor rows from Settings.ColorRules. Each editor's
        /// handlers capture its own rule object r and change it in place.
        /// </summary>
        private void RefreshRules()
        {
            _jobRules.Clear();
            _colorEditor.Clear();
            foreach (var r in Settings.ColorRules)
            {
                // The swatch colour comes from the rule's RGB bytes at the time of the rebuild.
                var swatch = new Label { Text = "■", TextColor = Eto.Drawing.Color.FromArgb(r.R, r.G, r.B), Font = new Eto.Drawing.Font(SystemFont.Default, 15) };
                _jobRules.AddRow(swatch, new Label { Text = r.Name }, new Label { Text = ModeLabel(r.Mode) }, new Label { Text = $"{r.FeedMmMin:0} mm/min" }, new Label { Text = $"{r.PowerPercent:0}%" }, new Label { Text = $"{r.Passes}×" });

                var pick = new ColorPicker { Value = Eto.Drawing.Color.FromArgb(r.R, r.G, r.B), Width = 45 };
                var name = new TextBox { Text = r.Name, Width = 72 };
                var feed = new NumericStepper { MinValue = 10, MaxValue = 12000, Value = r.FeedMmMin, DecimalPlaces = 0, Increment = 100, Width = 62 };
                var power = new NumericStepper { MinValue = 0, MaxValue = 100, Value = r.PowerPercent, DecimalPlaces = 0, Increment = 5, Width = 48 };
                var passes = new NumericStepper { MinValue = 1, MaxValue = 100, Value = r.Passes, DecimalPlaces = 0, Increment = 1, Width = 38 };
                var apply = new Button { Text = "■", Width = 30, TextColor = Eto.Drawing.Color.FromArgb(r.R, r.G, r.B), ToolTip = "Apply " + r.Name + " to selected Rhino curves" };

                pick.ValueChanged += (_, _) =>
                {
                    var picked = pick.Value;
                    // The byte parts of the picked colour are stored in the rule, and the apply
                    // button is recoloured to match.
                    r.R = picked.Rb; r.G = picked.Gb; r.B = picked.Bb;
                    apply.TextColor = picked;
                    Settings.Save();
                    RefreshJobRuleTextOnly();
                };
                // Renaming also refreshes the process-rule dropdown, because that list shows rule
                // names.
                name.TextChanged += (_, _) => { r.Name = name.Text; apply.ToolTip = "Apply " + r.Name + " to selected Rhino curves"; Settings.Save(); RefreshJobRuleTextOnly(); RefreshProcessRuleNames(); };
                feed.ValueChanged += (_, _) => { r.FeedMmMin = feed.Value; Settings.Save(); RefreshJobRuleTextOnly(); };
                power.ValueChanged += (_, _) => { r.PowerPercent = power.Value; Settings.Save(); RefreshJobRuleTextOnly(); };
                // The stepper has no decimal places, so the cast to int loses nothing in normal
                // use.
                passes.ValueChanged += (_, _) => { r.Passes = (int)passes.Value; Settings.Save(); RefreshJobRuleTextOnly(); };
                // The apply button uses the captured rule, so it always applies the rule's current
                // values.
                apply.Click += (_, _) => ApplyRuleToSelectedCurves(r);

                var editor = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 2 };
                editor.Items.Add(apply); editor.Items.Add(pick); editor.Items.Add(name);
                editor.Items.Add(new Label { Text = "F", VerticalAlignment = VerticalAlignment.Top }); editor.Items.Add(feed);
                editor.Items.Add(new Label { Text = "%", VerticalAlignment = VerticalAlignment.Top }); editor.Items.Add(power);
                editor.Items.Add(new Label { Text = "×", VerticalAlignment = VerticalAlignment.Top }); editor.Items.Add(passes);
                _colorEditor.AddRow(editor);
            }
            // Both layouts are created once, after all rows have been added.
            _jobRules.Create();
            _colorEditor.Create();
            // Keeps the process dropdown in step with the rebuilt rule list.
            RefreshProcessRuleNames();
        }

        private static string ModeLabel(LaserProcessMode mode)
        {
            // Fill and FillOutline get their own labels, and every other mode shows as LINE.
            return mode == LaserProcessMode.Fill ? "FILL" : mode == LaserProcessMode.FillOutline ? "FILL+LINE" : "LINE";
        }

        /// <summary>
        /// Refills the process dropdown from the rule names while keeping the selected index. An
        /// index that is now out of range falls back to 0.
        /// </summary>
        private void RefreshProcessRuleNames()
        {
            int selected = _processRule.SelectedIndex;
            // The flag is raised while the list is refilled, so LoadProcessEditor returns early
            // during the programmatic SelectedIndex change.
            _loadingProcessEditor = true;
            _processRule.Items.Clear();
            // A null rule name is shown as "Process".
            foreach (ColorProcessRule r in Settings.ColorRules) _processRule.Items.Add(r.Name ?? "Process");
            if (Settings.ColorRules.Count > 0)
            {
                if (selected < 0 || selected >= Settings.ColorRules.Count) selected = 0;
                _processRule.SelectedIndex = selected;
            }
            _loadingProcessEditor = false;
            // Called once after the guard is cleared. With no rules, no item is selected and
            // LoadProcessEditor returns without changes.
            LoadProcessEditor();
        }

        private void LoadProcessEditor()
        {
            // Returns during a dropdown refill or while the editor is already being loaded.
            if (_loadingProcessEditor) return;
            int index = _processRule.SelectedIndex;
            if (index < 0 || index >= Settings.ColorRules.Count) return;
            ColorProcessRule r = Settings.ColorRules[index];
            // The flag stays set while the controls are filled, so handlers that check it can
            // ignore these programmatic changes.
            _loadingProcessEditor = true;
            // Mode and kerf enums are used directly as dropdown indices, so their order must match
            // the item order.
            _processMode.SelectedIndex = (int)r.Mode;
            // Loaded values are clamped: interval at least 0.03 mm, angle within ±180°, and kerf
            // and lead lengths at least 0.
            _fillInterval.Value = Math.Max(0.03, r.FillIntervalMm);
            _fillAngle.Value = Math.Max(-180, Math.Min(180, r.FillAngleDeg));
            _crossHatch.Checked = r.CrossHatch;
            _fillFirst.Checked = r.FillFirst;
            _kerfMode.SelectedIndex = (int)r.Kerf;
            _kerfMm.Value = Math.Max(0, r.KerfMm);
            _leadInMm.Value = Math.Max(0, r.LeadInMm);
            _leadOutMm.Value = Math.Max(0, r.LeadOutMm);
            _loadingProcessEditor = false;
        }
    }
