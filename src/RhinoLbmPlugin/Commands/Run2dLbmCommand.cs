/*
 * Runs an interactive 2D lattice Boltzmann wind simulation around selected Rhino Breps and writes
 * the results back into the document. RunCommand asks its questions in a fixed order: language,
 * export folder, license check, buildings, wind direction, tunnel margins with a live preview,
 * wind profile, then solver and output settings. It then builds a grid on a horizontal rectangle
 * aligned with the flow and solves on it, optionally with refinement blocks. Finally it adds a
 * velocity mesh, a legend, streamlines and obstacle outlines, and exports the mesh data to the
 * chosen folder. Speeds go into lattice units before the solve and come back for display through
 * one shared factor. A cancel after the tunnel step leaves the added domain outline in the
 * document.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using LbmCore.Export;
using LbmCore.Model;
using LbmCore.Solver;
using RhinoLbmPlugin.Geometry;
using RhinoLbmPlugin.Visualization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace RhinoLbmPlugin.Commands;

/// <summary>
/// Holds the whole workflow in RunCommand; the nested private types and static helpers exist to
/// serve it and share no state between runs.
/// </summary>
public sealed class Run2dLbmCommand : Command
{
    /// <summary>
    /// Name typed at the Rhino command line; it is also passed to the license gate, so validation
    /// is keyed to this command.
    /// </summary>
    public override string EnglishName => "FastWind";

    /// <summary>
    /// Integer clamp used for the progress meter value, the reported thread count and grid cell
    /// indices in TrySampleSpeed; min is tested first, then max.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    /// <summary>
    /// Each Get call blocks until the user answers, and almost every non-Success answer is returned
    /// as is, so Escape at a prompt ends the command with that result. The export-folder prompt and
    /// the tunnel-adjustment loop handle their answers differently, as noted where they occur.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The language is asked first, so this prompt is itself worded with RhinoDefault. Enter or
        // the follow-Rhino option matches neither the Chinese nor the English index, which leaves
        // RhinoDefault.
        var languagePreference = UiLanguage.RhinoDefault;
        var languageOption = new GetOption();
        languageOption.SetCommandPrompt(CommandText.LanguagePrompt(UiLanguage.RhinoDefault));
        languageOption.AddOption(CommandText.FollowRhino(UiLanguage.RhinoDefault));
        var chineseOption = languageOption.AddOption(CommandText.Chinese(UiLanguage.RhinoDefault));
        var englishOption = languageOption.AddOption(CommandText.English(UiLanguage.RhinoDefault));
        languageOption.AcceptNothing(true);
        languageOption.Get();
        if (languageOption.CommandResult() != Result.Success)
        {
            return languageOption.CommandResult();
        }

        var selectedLanguageOption = languageOption.OptionIndex();
        languagePreference = selectedLanguageOption == chineseOption
            ? UiLanguage.Chinese
            : selectedLanguageOption == englishOption
                ? UiLanguage.English
                : UiLanguage.RhinoDefault;

        // Prompt for export directory
        var exportDir = LbmCore.Export.ResultExportPaths.GetBaseDirectory();
        // Unlike the other prompts, a non-Success answer here does not abort: exportDir keeps the
        // default from ResultExportPaths and the command carries on.
        var dirInput = new GetString();
        dirInput.SetCommandPrompt(CommandText.ExportDirectoryPrompt(languagePreference));
        dirInput.SetDefaultString(exportDir);
        dirInput.Get();
        if (dirInput.CommandResult() == Result.Success)
        {
            var inputDir = dirInput.StringResult()?.Trim();
            if (!string.IsNullOrWhiteSpace(inputDir))
            {
                // Creating the directory up front also checks the path: if CreateDirectory throws,
                // the typed path is dropped and the default folder stays in use.
                try
                {
                    System.IO.Directory.CreateDirectory(inputDir);
                    exportDir = inputDir;
                }
                catch (Exception)
                {
                    // Invalid path — keep the default
                }
            }
        }

        // Prints the folder actually used, so the user can see when a typed path fell back to the
        // default.
        RhinoApp.WriteLine(CommandText.ExportDirectoryHint(languagePreference, exportDir));

        var plugin = Plugin.Instance;
        if (plugin is null)
        {
            RhinoApp.WriteLine(CommandText.PluginNotInitialized(languagePreference));
            return Result.Failure;
        }
        // The asynchronous license check is waited on synchronously, so the command blocks until
        // validation finishes. A denied decision prints its message and ends with Result.Cancel
        // rather than Failure.
        var licenseDecision = plugin.LicenseGate.ValidateForCommandAsync(EnglishName).GetAwaiter().GetResult();
        if (!licenseDecision.IsAllowed)
        {
            RhinoApp.WriteLine($"[License] {licenseDecision.Message}");
            // Only the missing-license case prints the machine code together with the activation
            // hint; every other denial just points to the status command.
            if (licenseDecision.Status == Licensing.ValidationStatus.NoLocalLicense)
            {
                RhinoApp.WriteLine(CommandText.NoLocalLicenseHint(
                    languagePreference,
                    plugin.LicenseGate.GetMachineCode()));
                RhinoApp.WriteLine(CommandText.ActivateLicenseHint(languagePreference));
            }
            else
            {
                RhinoApp.WriteLine(CommandText.StatusLicenseHint(languagePreference));
            }
            return Result.Cancel;
        }

        // GetMultiple(1, 0) requires at least one object and sets no upper limit; the geometry
        // filter limits picks to Breps.
        var buildingSelection = new GetObject();
        buildingSelection.SetCommandPrompt(CommandText.SelectBuildings(languagePreference));
        buildingSelection.GeometryFilter = ObjectType.Brep;
        buildingSelection.GetMultiple(1, 0);
        if (buildingSelection.CommandResult() != Result.Success)
        {
            return buildingSelection.CommandResult();
        }

        var buildingBreps = new List<Brep>();
        for (var i = 0; i < buildingSelection.ObjectCount; i++)
        {
            // Selections that yield no Brep are skipped; if none remain, the command fails before
            // any geometry is created.
            var brep = buildingSelection.Object(i).Brep();
            if (brep is not null)
            {
                buildingBreps.Add(brep);
            }
        }
        if (buildingBreps.Count == 0)
        {
            RhinoApp.WriteLine(CommandText.NoValidBreps(languagePreference));
            return Result.Failure;
        }

        // Direction input has two modes, a typed compass angle or one of 16 presets. Enter matches
        // neither index, so it leads to the preset prompt.
        var directionMode = new GetOption();
        directionMode.SetCommandPrompt(CommandText.WindDirectionPrompt(languagePreference));
        directionMode.AddOption(CommandText.PresetDirection(languagePreference));
        var angleMode = directionMode.AddOption(CommandText.Angle(languagePreference));
        directionMode.AcceptNothing(true);
        directionMode.Get();
        if (directionMode.CommandResult() != Result.Success)
        {
            return directionMode.CommandResult();
        }

        var windFrom = Vector3d.Unset;
        if (directionMode.OptionIndex() == angleMode)
        {
            // Angle is measured clockwise-from-north (meteorological wind-FROM direction).
            // 0 => wind FROM north (-Y), 90 => FROM east (-X), 180 => FROM south (+Y).
            var windAngleDeg = 0.0;
            // Example: 90° gives windFrom (1, 0, 0), pointing east toward where the wind comes
            // from; 225° gives about (-0.707, -0.707, 0). The flow direction is the opposite of
            // this vector.
            var windAngle = new GetNumber();
            windAngle.SetCommandPrompt(CommandText.WindAnglePrompt(languagePreference));
            windAngle.SetDefaultNumber(windAngleDeg);
            windAngle.Get();
            if (windAngle.CommandResult() != Result.Success)
            {
                return windAngle.CommandResult();
            }
            windAngleDeg = windAngle.Number();
            var windAngleRad = RhinoMath.ToRadians(windAngleDeg);
            windFrom = new Vector3d(Math.Sin(windAngleRad), Math.Cos(windAngleRad), 0.0);
        }
        else
        {
            // The presets use the mathematical convention, counter-clockwise from +X, with cos and
            // sin, while the angle branch uses compass bearings with sin and cos; both give the
            // same vector for the same compass point. NE maps to 45°, giving (0.707, 0.707), the
            // same as bearing 45° above.
            var preset = new GetOption();
            preset.SetCommandPrompt(CommandText.PresetDirectionPrompt(languagePreference));
            var nIdx = preset.AddOption("N");
            var nneIdx = preset.AddOption("NNE");
            var neIdx = preset.AddOption("NE");
            var eneIdx = preset.AddOption("ENE");
            var eIdx = preset.AddOption("E");
            var eseIdx = preset.AddOption("ESE");
            var seIdx = preset.AddOption("SE");
            var sseIdx = preset.AddOption("SSE");
            var sIdx = preset.AddOption("S");
            var sswIdx = preset.AddOption("SSW");
            var swIdx = preset.AddOption("SW");
            var wswIdx = preset.AddOption("WSW");
            var wIdx = preset.AddOption("W");
            var wnwIdx = preset.AddOption("WNW");
            var nwIdx = preset.AddOption("NW");
            var nnwIdx = preset.AddOption("NNW");
            preset.AcceptNothing(true);
            preset.Get();
            if (preset.CommandResult() != Result.Success)
            {
                return preset.CommandResult();
            }

            var selectedPreset = preset.OptionIndex();
            double presetAngleDeg;
            // Each value is 90° minus the compass bearing, wrapped into 0–360. Example: ESE has
            // bearing 112.5°, and 90 − 112.5 = −22.5 wraps to 337.5. An unmatched index, such as
            // Enter, falls back to 90°, wind from the north.
            if (selectedPreset == nIdx) presetAngleDeg = 90.0;
            else if (selectedPreset == nneIdx) presetAngleDeg = 67.5;
            else if (selectedPreset == neIdx) presetAngleDeg = 45.0;
            else if (selectedPreset == eneIdx) presetAngleDeg = 22.5;
            else if (selectedPreset == eIdx) presetAngleDeg = 0.0;
            else if (selectedPreset == eseIdx) presetAngleDeg = 337.5;
            else if (selectedPreset == seIdx) presetAngleDeg = 315.0;
            else if (selectedPreset == sseIdx) presetAngleDeg = 292.5;
            else if (selectedPreset == sIdx) presetAngleDeg = 270.0;
            else if (selectedPreset == sswIdx) presetAngleDeg = 247.5;
            else if (selectedPreset == swIdx) presetAngleDeg = 225.0;
            else if (selectedPreset == wswIdx) presetAngleDeg = 202.5;
            else if (selectedPreset == wIdx) presetAngleDeg = 180.0;
            else if (selectedPreset == wnwIdx) presetAngleDeg = 157.5;
            else if (selectedPreset == nwIdx) presetAngleDeg = 135.0;
            else if (selectedPreset == nnwIdx) presetAngleDeg = 112.5;
            else presetAngleDeg = 90.0;

            var presetAngleRad = RhinoMath.ToRadians(presetAngleDeg);
            windFrom = new Vector3d(Math.Cos(presetAngleRad), Math.Sin(presetAngleRad), 0.0);
        }

        // Unitize returns false for a zero-length or invalid vector, which stops the command
        // before any geometry is built.
        if (!windFrom.Unitize())
        {
            RhinoApp.WriteLine(CommandText.InvalidWindDirection(languagePreference));
            return Result.Failure;
        }
        // flowDirection points where the air moves, opposite the from-vector, and sideDirection is
        // that vector turned 90° counter-clockwise in plan by Z × flow. Example: wind from the
        // north gives flow (0, -1, 0) and side (1, 0, 0). Since flow is horizontal and unit
        // length, the cross product is unit length too.
        var flowDirection = -windFrom;
        var sideDirection = Vector3d.CrossProduct(Vector3d.ZAxis, flowDirection);
        if (!sideDirection.Unitize())
        {
            RhinoApp.WriteLine(CommandText.InvalidSideDirection(languagePreference));
            return Result.Failure;
        }

        // Union of the accurate bounding boxes of all selected Breps; it is used only to find the
        // building height H that scales the tunnel margins.
        var sourceBox = BoundingBox.Empty;
        foreach (var brep in buildingBreps)
        {
            sourceBox.Union(brep.GetBoundingBox(true));
        }
        if (!sourceBox.IsValid)
        {
            RhinoApp.WriteLine(CommandText.BoundingBoxFailed(languagePreference));
            return Result.Failure;
        }

        var buildingHeight = sourceBox.Max.Z - sourceBox.Min.Z;
        // For a flat selection, with height within tolerance, the margins would collapse to nearly
        // zero, so H becomes half the larger plan extent, at least 100 tolerances. Example: a flat
        // 40 × 20 footprint gives H = 20.
        if (buildingHeight <= doc.ModelAbsoluteTolerance)
        {
            var diagonal = sourceBox.Diagonal;
            buildingHeight = Math.Max(Math.Max(diagonal.X, diagonal.Y) * 0.5, doc.ModelAbsoluteTolerance * 100.0);
        }

        // Projects the plan corners of every Brep box onto the flow axis (s) and the side axis (t)
        // to get the building extent in the rotated frame. Z is dropped first so height does not
        // affect the dot products; invalid boxes are skipped.
        var sMin = double.PositiveInfinity;
        var sMax = double.NegativeInfinity;
        var tMin = double.PositiveInfinity;
        var tMax = double.NegativeInfinity;
        foreach (var brep in buildingBreps)
        {
            var bb = brep.GetBoundingBox(true);
            if (!bb.IsValid)
            {
                continue;
            }

            var corners = bb.GetCorners();
            foreach (var p in corners)
            {
                var point = new Vector3d(p.X, p.Y, 0.0);
                var s = Vector3d.Multiply(point, flowDirection);
                var t = Vector3d.Multiply(point, sideDirection);
                if (s < sMin) sMin = s;
                if (s > sMax) sMax = s;
                if (t < tMin) tMin = t;
                if (t > tMax) tMax = t;
            }
        }

        // If every box was skipped, the extents are still at ±infinity, and this check stops the
        // command.
        if (!double.IsFinite(sMin) || !double.IsFinite(sMax) || !double.IsFinite(tMin) || !double.IsFinite(tMax))
        {
            RhinoApp.WriteLine(CommandText.BuildingExtentsFailed(languagePreference));
            return Result.Failure;
        }
        // Margins are multiples of H: 5H upstream, 15H downstream and 5H on each side, each
        // adjustable from 0 to 100 in the prompt below.
        var upstreamH = 5.0;
        var downstreamH = 15.0;
        var sideH = 5.0;
        var upstreamOption = new OptionDouble(upstreamH, 0.0, 100.0);
        var downstreamOption = new OptionDouble(downstreamH, 0.0, 100.0);
        var sideOption = new OptionDouble(sideH, 0.0, 100.0);

        // Builds the first rectangle from the defaults so the preview has something to draw; lx
        // and ly are its lengths along the flow and side axes.
        if (!TryCreateAijRectangle(
                sMin, sMax, tMin, tMax, buildingHeight, flowDirection, sideDirection,
                upstreamOption.CurrentValue, downstreamOption.CurrentValue, sideOption.CurrentValue,
                doc.ModelAbsoluteTolerance,
                out var domainRectangle, out var lx, out var ly))
        {
            RhinoApp.WriteLine(CommandText.InitialDomainFailed(languagePreference));
            return Result.Failure;
        }

        var domainOption = new GetOption();
        domainOption.SetCommandPrompt(CommandText.AdjustTunnelPrompt(languagePreference));
        domainOption.AddOptionDouble("UpstreamH", ref upstreamOption);
        domainOption.AddOptionDouble("DownstreamH", ref downstreamOption);
        domainOption.AddOptionDouble("SideH", ref sideOption);
        domainOption.AcceptNothing(true);

        // The preview is enabled at once; the finally block turns it off and redraws on every
        // exit, including a cancel returned from inside the loop.
        var domainPreview = new AijTunnelPreviewConduit(domainRectangle) { Enabled = true };
        doc.Views.Redraw();
        try
        {
            // Get returns after each option edit or Enter. After any answer the rectangle is
            // rebuilt from the current option values; an invalid one clears the preview and keeps
            // prompting, so Enter only leaves the loop once a valid rectangle exists. A cancel
            // returns out of the command.
            while (true)
            {
                var getResult = domainOption.Get();
                if (domainOption.CommandResult() != Result.Success)
                {
                    return domainOption.CommandResult();
                }

                if (!TryCreateAijRectangle(
                        sMin, sMax, tMin, tMax, buildingHeight, flowDirection, sideDirection,
                        upstreamOption.CurrentValue, downstreamOption.CurrentValue, sideOption.CurrentValue,
                        doc.ModelAbsoluteTolerance,
                        out var updatedRectangle, out var updatedLx, out var updatedLy))
                {
                    domainPreview.ClearRectangle();
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(CommandText.InvalidDomainHint(languagePreference));
                    continue;
                }

                domainRectangle = updatedRectangle;
                lx = updatedLx;
                ly = updatedLy;
                domainPreview.SetRectangle(domainRectangle);
                doc.Views.Redraw();

                // Checked after the rebuild, so the confirmed rectangle, lx and ly reflect the
                // last edited values.
                if (getResult == GetResult.Nothing)
                {
                    break;
                }
            }

            // Copies the confirmed multipliers for the summary message; the rectangle already
            // holds their effect.
            upstreamH = upstreamOption.CurrentValue;
            downstreamH = downstreamOption.CurrentValue;
            sideH = sideOption.CurrentValue;
        }
        finally
        {
            domainPreview.Enabled = false;
            doc.Views.Redraw();
        }

        // The confirmed domain outline is added under a fixed name and stays in the document even
        // if a later prompt is cancelled.
        using (var finalDomain = domainRectangle.ToNurbsCurve())
        {
            if (finalDomain is not null)
            {
                var attributes = new ObjectAttributes { Name = "AIJ_WindTunnelDomain" };
                doc.Objects.AddCurve(finalDomain, attributes);
            }
        }

        RhinoApp.WriteLine(CommandText.DomainGenerated(languagePreference, buildingHeight, upstreamH, downstreamH, sideH));

        // Wind profile inputs: the speed at 10 m, the analysis height (default: the larger of H
        // and 10), and a terrain exponent taken from an ASHRAE category or typed in. The speed and
        // the height must be strictly greater than 1e-4.
        var wind10m = 5.0;
        var analysisHeight = Math.Max(buildingHeight, 10.0);
        var terrainCategory = AshraeTerrainCategory.C;
        var customExponent = 0.16;
        var wind10mAnswer = new GetNumber();
        wind10mAnswer.SetCommandPrompt(CommandText.WindSpeedAt10m(languagePreference));
        wind10mAnswer.SetDefaultNumber(wind10m);
        wind10mAnswer.SetLowerLimit(1e-4, true);
        wind10mAnswer.Get();
        if (wind10mAnswer.CommandResult() != Result.Success)
        {
            return wind10mAnswer.CommandResult();
        }
        wind10m = wind10mAnswer.Number();

        var analysisHeightAnswer = new GetNumber();
        analysisHeightAnswer.SetCommandPrompt(CommandText.AnalysisHeight(languagePreference));
        analysisHeightAnswer.SetDefaultNumber(analysisHeight);
        analysisHeightAnswer.SetLowerLimit(1e-4, true);
        analysisHeightAnswer.Get();
        if (analysisHeightAnswer.CommandResult() != Result.Success)
        {
            return analysisHeightAnswer.CommandResult();
        }
        analysisHeight = analysisHeightAnswer.Number();

        var terrainMode = new GetOption();
        terrainMode.SetCommandPrompt(CommandText.TerrainMode(languagePreference));
        terrainMode.AddOption(CommandText.TerrainModeAshrae(languagePreference));
        var terrainCustomIdx = terrainMode.AddOption(CommandText.TerrainModeCustom(languagePreference));
        terrainMode.AcceptNothing(true);
        terrainMode.Get();
        if (terrainMode.CommandResult() != Result.Success)
        {
            return terrainMode.CommandResult();
        }

        double exponent;
        string terrainLabel;
        // A custom exponent must be strictly greater than 0.01, and the label printed is the
        // Custom option text rather than a category name.
        if (terrainMode.OptionIndex() == terrainCustomIdx)
        {
            var customExp = new GetNumber();
            customExp.SetCommandPrompt(CommandText.CustomTerrainExponent(languagePreference));
            customExp.SetDefaultNumber(customExponent);
            customExp.SetLowerLimit(1e-2, true);
            customExp.Get();
            if (customExp.CommandResult() != Result.Success)
            {
                return customExp.CommandResult();
            }
            customExponent = customExp.Number();
            exponent = customExponent;
            terrainLabel = CommandText.TerrainModeCustom(languagePreference);
        }
        else
        {
            // Category C gets no index variable because it is the fallback: picking C or pressing
            // Enter both lead to C through the default arm of the switch.
            var ashraeOption = new GetOption();
            ashraeOption.SetCommandPrompt(CommandText.AshraeTerrainPrompt(languagePreference));
            var catAIdx = ashraeOption.AddOption("A", CommandText.TerrainCategoryA(languagePreference));
            var catBIdx = ashraeOption.AddOption("B", CommandText.TerrainCategoryB(languagePreference));
            ashraeOption.AddOption("C", CommandText.TerrainCategoryC(languagePreference));
            var catDIdx = ashraeOption.AddOption("D", CommandText.TerrainCategoryD(languagePreference));
            ashraeOption.AcceptNothing(true);
            ashraeOption.Get();
            if (ashraeOption.CommandResult() != Result.Success)
            {
                return ashraeOption.CommandResult();
            }

            var ashraeIndex = ashraeOption.OptionIndex();
            terrainCategory = ashraeIndex switch
            {
                var idx when idx == catAIdx => AshraeTerrainCategory.A,
                var idx when idx == catBIdx => AshraeTerrainCategory.B,
                var idx when idx == catDIdx => AshraeTerrainCategory.D,
                _ => AshraeTerrainCategory.C
            };
            // The category exponent comes from GradientWindProfile; the label switch repeats the
            // category names shown in the prompt so the diagnostics match what the user picked.
            exponent = GradientWindProfile.GetExponent(terrainCategory);
            terrainLabel = terrainCategory switch
            {
                AshraeTerrainCategory.A => CommandText.TerrainCategoryA(languagePreference),
                AshraeTerrainCategory.B => CommandText.TerrainCategoryB(languagePreference),
                AshraeTerrainCategory.C => CommandText.TerrainCategoryC(languagePreference),
                AshraeTerrainCategory.D => CommandText.TerrainCategoryD(languagePreference),
                _ => CommandText.TerrainCategoryC(languagePreference)
            };
        }

        // windSpeed is derived from the 10 m speed, the analysis height and the exponent. It is
        // the speed that sets the lattice scaling further down; the diagnostic line repeats all of
        // its inputs.
        var windSpeed = GradientWindProfile.EvaluateSpeed(wind10m, analysisHeight, exponent);
        RhinoApp.WriteLine(CommandText.GradientWindDiagnostics(
            languagePreference,
            wind10m,
            analysisHeight,
            terrainLabel,
            exponent,
            windSpeed));

        // Default settings. The cell size splits the longer tunnel side into 80 cells, so a 230 ×
        // 120 domain gives 2.875. The refinement distance default of four cells uses this default
        // cell size, before the user can change it, so it does not follow a typed cell size.
        var targetCellSize = Math.Max(lx, ly) / 80.0;
        var maxIterations = 5000;
        var residualThreshold = 1e-5;
        var enableSampledOutput = false;
        var enableSmoothedOutput = false;
        var sampleStep = 4;
        var enableRefinement = false;
        var refinementLevel = 1;
        var refinementDistance = targetCellSize * 4.0;
        var enableStreamlines = true;
        var streamlineSpacing = 6;
        var streamlineMaxSteps = 240;
        var enableParallel = false;
        var threadCount = Environment.ProcessorCount;
        var currentColorMap = ColorMapPreset.Velocity2;

        var targetCell = new GetNumber();
        targetCell.SetCommandPrompt(CommandText.TargetCellSize(languagePreference));
        targetCell.SetDefaultNumber(targetCellSize);
        // The cell size must be strictly greater than ten model tolerances, which keeps it above
        // zero for any positive tolerance.
        targetCell.SetLowerLimit(doc.ModelAbsoluteTolerance * 10.0, true);
        targetCell.Get();
        if (targetCell.CommandResult() != Result.Success)
        {
            return targetCell.CommandResult();
        }
        targetCellSize = targetCell.Number();

        var maxIter = new GetInteger();
        maxIter.SetCommandPrompt(CommandText.MaxIterations(languagePreference));
        maxIter.SetDefaultInteger(maxIterations);
        maxIter.SetLowerLimit(1, true);
        maxIter.Get();
        if (maxIter.CommandResult() != Result.Success)
        {
            return maxIter.CommandResult();
        }
        maxIterations = maxIter.Number();

        var residual = new GetNumber();
        residual.SetCommandPrompt(CommandText.ResidualThreshold(languagePreference));
        residual.SetDefaultNumber(residualThreshold);
        residual.SetLowerLimit(1e-12, true);
        residual.Get();
        if (residual.CommandResult() != Result.Success)
        {
            return residual.CommandResult();
        }
        residualThreshold = residual.Number();

        // Each preset is listed under its enum name, and the chained ternary maps the chosen index
        // back; Enter or an unmatched index gives Velocity2.
        var colorMapMode = new GetOption();
        colorMapMode.SetCommandPrompt(CommandText.ColorMapPreset(languagePreference));
        var velocity2Idx = colorMapMode.AddOption(ColorMapPreset.Velocity2.ToString());
        var viridisIdx = colorMapMode.AddOption(ColorMapPreset.Viridis.ToString());
        var cividisIdx = colorMapMode.AddOption(ColorMapPreset.Cividis.ToString());
        var turboIdx = colorMapMode.AddOption(ColorMapPreset.Turbo.ToString());
        var buPuIdx = colorMapMode.AddOption(ColorMapPreset.BuPu.ToString());
        colorMapMode.AcceptNothing(true);
        colorMapMode.Get();
        if (colorMapMode.CommandResult() != Result.Success)
        {
            return colorMapMode.CommandResult();
        }

        var selectedColorMapOption = colorMapMode.OptionIndex();
        currentColorMap = selectedColorMapOption == velocity2Idx
            ? ColorMapPreset.Velocity2
            : selectedColorMapOption == cividisIdx
                ? ColorMapPreset.Cividis
                : selectedColorMapOption == turboIdx
                    ? ColorMapPreset.Turbo
                    : selectedColorMapOption == buPuIdx
                        ? ColorMapPreset.BuPu
                        : selectedColorMapOption == viridisIdx
                            ? ColorMapPreset.Viridis
                            : ColorMapPreset.Velocity2;

        var computeMode = new GetOption();
        computeMode.SetCommandPrompt(CommandText.ComputeMode(languagePreference));
        computeMode.AddOption(CommandText.Serial(languagePreference));
        var parallelIdx = computeMode.AddOption(CommandText.Parallel(languagePreference));
        computeMode.AcceptNothing(true);
        computeMode.Get();
        if (computeMode.CommandResult() != Result.Success)
        {
            return computeMode.CommandResult();
        }
        // Serial is the first option and the result on Enter; only an explicit Parallel pick asks
        // for a thread count, which defaults to the processor count.
        enableParallel = computeMode.OptionIndex() == parallelIdx;

        if (enableParallel)
        {
            var parallelThreads = new GetInteger();
            parallelThreads.SetCommandPrompt(CommandText.ThreadCount(languagePreference));
            parallelThreads.SetDefaultInteger(threadCount);
            parallelThreads.SetLowerLimit(1, true);
            parallelThreads.Get();
            if (parallelThreads.CommandResult() != Result.Success)
            {
                return parallelThreads.CommandResult();
            }
            threadCount = parallelThreads.Number();
        }

        var outputMode = new GetOption();
        outputMode.SetCommandPrompt(CommandText.OutputMode(languagePreference));
        outputMode.AddOption(CommandText.Full(languagePreference));
        var sampledIdx = outputMode.AddOption(CommandText.Sampled(languagePreference));
        var smoothIdx = outputMode.AddOption(CommandText.Smooth(languagePreference));
        outputMode.AcceptNothing(true);
        outputMode.Get();
        if (outputMode.CommandResult() != Result.Success)
        {
            return outputMode.CommandResult();
        }
        // Full, Sampled and Smooth cannot combine because both flags come from the same index;
        // Enter leaves both false, which means Full. The sample step is asked only for Sampled.
        enableSampledOutput = outputMode.OptionIndex() == sampledIdx;
        enableSmoothedOutput = outputMode.OptionIndex() == smoothIdx;

        if (enableSampledOutput)
        {
            var sampledStepAnswer = new GetInteger();
            sampledStepAnswer.SetCommandPrompt(CommandText.SampleStep(languagePreference));
            sampledStepAnswer.SetDefaultInteger(sampleStep);
            sampledStepAnswer.SetLowerLimit(1, true);
            sampledStepAnswer.Get();
            if (sampledStepAnswer.CommandResult() != Result.Success)
            {
                return sampledStepAnswer.CommandResult();
            }
            sampleStep = sampledStepAnswer.Number();
        }

        var refinementMode = new GetOption();
        refinementMode.SetCommandPrompt(CommandText.Refinement(languagePreference));
        refinementMode.AddOption(CommandText.RefinementOff(languagePreference));
        var refinementOnIdx = refinementMode.AddOption(CommandText.RefinementOn(languagePreference));
        refinementMode.AcceptNothing(true);
        refinementMode.Get();
        if (refinementMode.CommandResult() != Result.Success)
        {
            return refinementMode.CommandResult();
        }
        // Refinement stays off unless chosen; the level and buffer distance are asked only then,
        // and the distance may be zero.
        enableRefinement = refinementMode.OptionIndex() == refinementOnIdx;

        if (enableRefinement)
        {
            var refinementLevelAnswer = new GetInteger();
            refinementLevelAnswer.SetCommandPrompt(CommandText.RefinementLevel(languagePreference));
            refinementLevelAnswer.SetDefaultInteger(refinementLevel);
            refinementLevelAnswer.SetLowerLimit(1, true);
            refinementLevelAnswer.Get();
            if (refinementLevelAnswer.CommandResult() != Result.Success)
            {
                return refinementLevelAnswer.CommandResult();
            }
            refinementLevel = refinementLevelAnswer.Number();

            var refinementDistanceAnswer = new GetNumber();
            refinementDistanceAnswer.SetCommandPrompt(CommandText.RefinementDistance(languagePreference));
            refinementDistanceAnswer.SetDefaultNumber(refinementDistance);
            refinementDistanceAnswer.SetLowerLimit(0.0, false);
            refinementDistanceAnswer.Get();
            if (refinementDistanceAnswer.CommandResult() != Result.Success)
            {
                return refinementDistanceAnswer.CommandResult();
            }
            refinementDistance = refinementDistanceAnswer.Number();
        }

        var streamlineMode = new GetOption();
        streamlineMode.SetCommandPrompt(CommandText.StreamlineOutput(languagePreference));
        var streamlineOnIdx = streamlineMode.AddOption(CommandText.Yes(languagePreference));
        streamlineMode.AddOption(CommandText.No(languagePreference));
        streamlineMode.AcceptNothing(true);
        streamlineMode.Get();
        if (streamlineMode.CommandResult() != Result.Success)
        {
            return streamlineMode.CommandResult();
        }
        // Yes is the first option added. An option index of 0 is also taken as Yes, so any other
        // answer than an explicit No turns streamlines on.
        enableStreamlines = streamlineMode.OptionIndex() == streamlineOnIdx || streamlineMode.OptionIndex() == 0;

        if (enableStreamlines)
        {
            var seedSpacingAnswer = new GetInteger();
            seedSpacingAnswer.SetCommandPrompt(CommandText.StreamlineSeedSpacing(languagePreference));
            seedSpacingAnswer.SetDefaultInteger(streamlineSpacing);
            seedSpacingAnswer.SetLowerLimit(1, true);
            seedSpacingAnswer.Get();
            if (seedSpacingAnswer.CommandResult() != Result.Success)
            {
                return seedSpacingAnswer.CommandResult();
            }
            streamlineSpacing = seedSpacingAnswer.Number();

            var maxStepsAnswer = new GetInteger();
            maxStepsAnswer.SetCommandPrompt(CommandText.StreamlineMaxSteps(languagePreference));
            maxStepsAnswer.SetDefaultInteger(streamlineMaxSteps);
            maxStepsAnswer.SetLowerLimit(8, true);
            maxStepsAnswer.Get();
            if (maxStepsAnswer.CommandResult() != Result.Success)
            {
                return maxStepsAnswer.CommandResult();
            }
            streamlineMaxSteps = maxStepsAnswer.Number();
        }

        // Projects the Breps into closed curves on the domain plane. These obstacles feed the grid
        // builder, the refinement planner and the mesh builders, and are later added as outlines.
        // Projection warnings are printed without stopping the command.
        var obstacles = BrepProjector.ProjectToClosedCurves(buildingBreps, domainRectangle.Plane, doc, out var projectionWarnings);
        foreach (var warning in projectionWarnings)
        {
            RhinoApp.WriteLine(CommandText.ProjectionWarning(languagePreference, warning));
        }
        // The background grid covers the whole domain rectangle at the chosen cell size; without
        // refinement, it is also the grid that is solved.
        var backgroundGrid = GridBuilder.Build(domainRectangle, targetCellSize, obstacles, doc);
        var simulationGrid = backgroundGrid;

        // Expresses the flow direction in the grid's own axes. The plane's X axis is flowDirection
        // itself, so dotX is about 1 and dotY about 0, and the boundary mapper and inlet both see
        // flow along +X.
        var xAxis = domainRectangle.Plane.XAxis;
        var yAxis = domainRectangle.Plane.YAxis;
        var dotX = Vector3d.Multiply(flowDirection, xAxis);
        var dotY = Vector3d.Multiply(flowDirection, yAxis);
        var boundary = BoundaryMapper.FromWind(dotX, dotY);

        // The solver works in lattice units: the derived wind speed maps to 0.06, so
        // speedToLatticeVelocity = 0.06 / windSpeed. Example: 8 m/s gives 0.0075 and an inlet of
        // about (0.06, 0). The 1e-9 floor prevents division by zero.
        var displayTargetSpeed = 0.06;
        var speedToLatticeVelocity = displayTargetSpeed / Math.Max(windSpeed, 1e-9);
        var lbmInletVelocityX = dotX * windSpeed * speedToLatticeVelocity;
        var lbmInletVelocityY = dotY * windSpeed * speedToLatticeVelocity;
        var lbmInletMagnitude = Math.Sqrt(
            (lbmInletVelocityX * lbmInletVelocityX) + (lbmInletVelocityY * lbmInletVelocityY));
        // If the lattice inlet speed exceeds 0.08, the inlet and the conversion factor are scaled
        // down together, so display speeds still convert back consistently. Example: a magnitude
        // of 0.1 gives a scale of 0.8.
        const double lbmMaxSafeInletSpeed = 0.08;
        if (lbmInletMagnitude > lbmMaxSafeInletSpeed && lbmInletMagnitude > 1e-12)
        {
            var safetyScale = lbmMaxSafeInletSpeed / lbmInletMagnitude;
            lbmInletVelocityX *= safetyScale;
            lbmInletVelocityY *= safetyScale;
            speedToLatticeVelocity *= safetyScale;
        }

        // displayScale turns lattice speeds back into m/s; with a factor of 0.0075 it is about
        // 133.3. The 1e-12 floor prevents division by zero.
        var displayScale = 1.0 / Math.Max(speedToLatticeVelocity, 1e-12);
        var solver = new D2Q9Solver();
        // The tracker listens for Escape for the rest of the command; the using declaration
        // unhooks it when RunCommand returns by any path.
        using var cancelTracker = new SolveCancellationTracker();

        // Solver settings: relaxation time 0.6, NeumannP0 outflow, and diagnostics with stride 20
        // printed in the chosen language. ShouldCancel lets the solver poll the Escape counter,
        // and the thread count is 0 when parallel mode is off.
        var parameters = new LbmParameters
        {
            MaxIterations = maxIterations,
            ResidualThreshold = residualThreshold,
            RelaxationTime = 0.6,
            InletVelocityX = lbmInletVelocityX,
            InletVelocityY = lbmInletVelocityY,
            OutflowBoundary = OutflowBoundaryModel.NeumannP0,
            EnableDiagnostics = true,
            DiagnosticsStride = 20,
            DiagnosticsCallback = diag => RhinoApp.WriteLine(CommandText.Diagnostics(
                languagePreference,
                diag.Iteration,
                diag.MinRho,
                diag.MaxRho,
                diag.MaxSpeed,
                diag.AvgSpeed,
                diag.CompositeResidual,
                diag.CoarseResidual,
                diag.FineResidual,
                diag.InterfaceMismatch)),
            ShouldCancel = () => cancelTracker.ShouldCancel,
            EnableParallel = enableParallel,
            ParallelThreadCount = enableParallel ? threadCount : 0
        };

        CompositeSolveResult? compositeResult = null;
        var sw = Stopwatch.StartNew();
        // The progress meter spans 0 to maxIterations and is hidden in the finally block after the
        // solve, whether it succeeds, is cancelled or throws.
        StatusBar.ShowProgressMeter(0, maxIterations, CommandText.SolveProgress(languagePreference), true, true);
        var progressWatch = Stopwatch.StartNew();
        var lastShown = -1;
        var lastCancelPromptCount = 0;

        // Passed to the solver as its per-iteration callback. It shares lastShown,
        // lastCancelPromptCount and progressWatch with this method, so its state lasts for the
        // whole solve.
        void UpdateProgress(int iter, int total)
        {
            // Throttles the work to once per 40 ms, except when iter has reached total, so the
            // last value is always shown.
            if (progressWatch.ElapsedMilliseconds < 40 && iter < total)
            {
                return;
            }
            progressWatch.Restart();

            var shown = Clamp(iter, 0, total);
            // Updates the meter only when the clamped value has changed since the last update.
            if (shown != lastShown)
            {
                lastShown = shown;
                StatusBar.UpdateProgressMeter(shown, true);
            }

            // RhinoApp.Wait lets Rhino process pending input, including the Escape presses the
            // tracker counts.
            RhinoApp.Wait();
            cancelTracker.OnUiPumped();
            // The hint is printed once for each new press count while one or two presses are
            // recorded.
            if (cancelTracker.ShouldReportPrompt(out var cancelCurrent, out var cancelRequired) && cancelCurrent != lastCancelPromptCount)
            {
                lastCancelPromptCount = cancelCurrent;
                RhinoApp.WriteLine(CommandText.CancelPrompt(languagePreference, cancelCurrent, cancelRequired));
            }
        }

        LbmResult result;
        try
        {
            // With refinement on, blocks are planned from the background grid and obstacles at
            // ratio 2 within the buffer distance. If the plan is empty, the command says so and
            // falls back to a plain solve on the background grid.
            if (enableRefinement)
            {
                var refinementPlan = AdaptiveGridPlanner.Create(
                    domainRectangle.Plane,
                    backgroundGrid,
                    obstacles,
                    refinementLevel,
                    refinementRatio: 2,
                    bufferDistance: refinementDistance);
                if (refinementPlan.Blocks.Count == 0)
                {
                    RhinoApp.WriteLine(CommandText.NoRefinementBlocks(languagePreference));
                    result = solver.Solve(
                        backgroundGrid,
                        parameters,
                        boundary,
                        onIteration: (iter, total, _) => UpdateProgress(iter, total));
                }
                else
                {
                    var blocks = new List<RefinementBlock>(refinementPlan.Blocks.Count);
                    for (var blockIndex = 0; blockIndex < refinementPlan.Blocks.Count; blockIndex++)
                    {
                        var plannedBlock = refinementPlan.Blocks[blockIndex];
                        // Each block grid subdivides its parent cells by the refinement ratio and
                        // has at least 8 cells per axis. Example: parent columns 10 to 19 at ratio
                        // 2 give 20 cells, while columns 0 to 2 would give 6, raised to 8.
                        var refinedNx = Math.Max(8, (plannedBlock.ParentMaxI - plannedBlock.ParentMinI + 1) * plannedBlock.RefinementRatio);
                        var refinedNy = Math.Max(8, (plannedBlock.ParentMaxJ - plannedBlock.ParentMinJ + 1) * plannedBlock.RefinementRatio);
                        var blockGrid = GridBuilder.Build(
                            domainRectangle.Plane,
                            plannedBlock.MinX,
                            plannedBlock.MinY,
                            plannedBlock.MaxX,
                            plannedBlock.MaxY,
                            refinedNx,
                            refinedNy,
                            obstacles,
                            doc);
                        blocks.Add(new RefinementBlock(
                            plannedBlock.MinX,
                            plannedBlock.MinY,
                            plannedBlock.MaxX,
                            plannedBlock.MaxY,
                            plannedBlock.Level,
                            plannedBlock.RefinementRatio,
                            plannedBlock.ParentMinI,
                            plannedBlock.ParentMinJ,
                            plannedBlock.ParentMaxI,
                            plannedBlock.ParentMaxJ,
                            blockGrid));
                    }

                    // The composite solver works on the background and the blocks together. Its
                    // stitched result becomes result, which supplies the speed range, residual and
                    // iteration count reported below.
                    var compositeGrid = new CompositeGrid(backgroundGrid, blocks);
                    var compositeSolver = new CompositeLbmSolver();
                    compositeResult = compositeSolver.Solve(
                        compositeGrid,
                        parameters,
                        boundary,
                        onIteration: (iter, total, _) => UpdateProgress(iter, total));
                    result = compositeResult.StitchedResult;

                    RhinoApp.WriteLine(CommandText.RefinementDiagnostics(languagePreference, blocks.Count, compositeResult.StitchedGrid.Nx, compositeResult.StitchedGrid.Ny));
                    // Coverage and difference diagnostics are computed and printed only for a
                    // refined solve with at least one block.
                    var coverageDiag = ComputeRefinementCoverageDiagnostics(compositeResult.CompositeGrid);
                    RhinoApp.WriteLine(CommandText.RefinementCoverageDiagnostics(
                        languagePreference,
                        coverageDiag.CoveredBackgroundCells,
                        coverageDiag.TotalBackgroundCells,
                        coverageDiag.CoveredRatio,
                        coverageDiag.MaxRefinementRatio));
                    var compareDiag = ComputeRefinementDifferenceDiagnostics(compositeResult);
                    RhinoApp.WriteLine(CommandText.RefinementDifferenceDiagnostics(
                        languagePreference,
                        compareDiag.BlockAverageDelta,
                        compareDiag.BlockMaxDelta,
                        compareDiag.StitchedAverageDelta,
                        compareDiag.StitchedMaxDelta));
                }
            }
            else
            {
                result = solver.Solve(
                    simulationGrid,
                    parameters,
                    boundary,
                    onIteration: (iter, total, _) => UpdateProgress(iter, total));
            }
        }
        catch (OperationCanceledException)
        {
            // If the solve throws OperationCanceledException, the command prints the cancel
            // message and returns Cancel. The finally block has already hidden the meter, and no
            // result objects are added.
            RhinoApp.WriteLine(CommandText.Canceled(languagePreference));
            return Result.Cancel;
        }
        finally
        {
            StatusBar.HideProgressMeter();
        }

        // Converts the speed range to m/s. Non-finite values become 0, and an empty range is
        // widened by 1e-12 so its width is never zero.
        var minSpeedDisplay = (double.IsFinite(result.MinSpeed) ? result.MinSpeed : 0.0) * displayScale;
        var maxSpeedDisplay = (double.IsFinite(result.MaxSpeed) ? result.MaxSpeed : 0.0) * displayScale;
        if (maxSpeedDisplay <= minSpeedDisplay)
        {
            maxSpeedDisplay = minSpeedDisplay + 1e-12;
        }

        // Smooth is tested before Sampled, though the two flags are never both set.
        var outputModeLabel = enableSmoothedOutput
            ? CommandText.Smooth(languagePreference)
            : enableSampledOutput
                ? CommandText.Sampled(languagePreference)
                : CommandText.Full(languagePreference);
        // outputMesh is kept beyond the branch below because its ExportDataset is exported at the
        // end.
        VelocityMeshBuildResult outputMesh;
        int added;
        // Refined results go to the composite mesh and streamline builders, which take the
        // background and block results separately. The single-grid builders use result directly;
        // both branches then run the same steps.
        if (compositeResult is not null)
        {
            outputMesh = VelocityMeshBuilder.CreateComposite(
                compositeResult.CompositeGrid,
                compositeResult.BackgroundResult,
                compositeResult.RefinementResults,
                domainRectangle.Plane,
                enableSampledOutput,
                sampleStep,
                enableSmoothedOutput,
                displayScale,
                doc.ModelAbsoluteTolerance,
                obstacles,
                currentColorMap);
            added = VelocityMeshBuilder.Add(doc, outputMesh);
            RhinoApp.WriteLine(CommandText.VisualizationDiagnostics(
                languagePreference,
                outputModeLabel,
                sampleStep,
                compositeResult.StitchedGrid.Nx,
                compositeResult.StitchedGrid.Ny,
                added));
            // The legend is built only when a mesh was added. It takes its range, title and color
            // map from the user strings of the latest velocity mesh.
            if (added == 0)
            {
                RhinoApp.WriteLine(CommandText.VisualizationFailed(languagePreference));
            }
            else if (VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out var latestCompositeObject, out _)
                     && latestCompositeObject is not null)
            {
                BuildLegend(doc, latestCompositeObject.Attributes, currentColorMap);
            }
            // Old streamline objects are deleted whether or not new ones are requested, so turning
            // streamlines off also clears those from earlier runs.
            VisualizationObjectLocator.DeleteStreamlineObjects(doc);
            if (enableStreamlines)
            {
                var addedStreamlines = StreamlineBuilder.BuildComposite(
                    doc,
                    compositeResult.CompositeGrid,
                    compositeResult.BackgroundResult,
                    compositeResult.RefinementResults,
                    domainRectangle.Plane,
                    displayScale,
                    streamlineSpacing,
                    streamlineMaxSteps);
                RhinoApp.WriteLine(CommandText.StreamlineDiagnostics(languagePreference, addedStreamlines, streamlineSpacing, streamlineMaxSteps));
                if (addedStreamlines == 0)
                {
                    RhinoApp.WriteLine(CommandText.StreamlineFailed(languagePreference));
                }
            }
        }
        else
        {
            outputMesh = VelocityMeshBuilder.Create(
                simulationGrid,
                domainRectangle.Plane,
                result,
                enableSampledOutput,
                sampleStep,
                enableSmoothedOutput,
                displayScale,
                doc.ModelAbsoluteTolerance,
                obstacles,
                currentColorMap);
            added = VelocityMeshBuilder.Add(doc, outputMesh);
            RhinoApp.WriteLine(CommandText.VisualizationDiagnostics(
                languagePreference,
                outputModeLabel,
                sampleStep,
                simulationGrid.Nx,
                simulationGrid.Ny,
                added));
            if (added == 0)
            {
                RhinoApp.WriteLine(CommandText.VisualizationFailed(languagePreference));
            }
            else if (VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out var latestSingleObject, out _)
                     && latestSingleObject is not null)
            {
                BuildLegend(doc, latestSingleObject.Attributes, currentColorMap);
            }
            VisualizationObjectLocator.DeleteStreamlineObjects(doc);
            if (enableStreamlines)
            {
                var addedStreamlines = StreamlineBuilder.Build(
                    doc,
                    simulationGrid,
                    domainRectangle.Plane,
                    result,
                    displayScale,
                    streamlineSpacing,
                    streamlineMaxSteps);
                RhinoApp.WriteLine(CommandText.StreamlineDiagnostics(languagePreference, addedStreamlines, streamlineSpacing, streamlineMaxSteps));
                if (addedStreamlines == 0)
                {
                    RhinoApp.WriteLine(CommandText.StreamlineFailed(languagePreference));
                }
            }
        }
        // Obstacle outlines are added as named curves tagged ResultType=SolidBoundary.
        if (obstacles.Count > 0)
        {
            var boundaryAttributes = new ObjectAttributes { Name = "FastWind_SolidBoundary" };
            boundaryAttributes.SetUserString("ResultType", "SolidBoundary");
            foreach (var solidBoundary in obstacles)
            {
                doc.Objects.AddCurve(solidBoundary, boundaryAttributes);
            }
        }
        doc.Views.Redraw();

        // A non-finite residual is reported as 0.
        var finalResidual = double.IsFinite(result.Residual) ? result.Residual : 0.0;
        sw.Stop();

        var elapsed = sw.Elapsed;
        // The compute-mode label is localised here directly, using the same language resolution as
        // CommandText.
        var computeModeLabel = enableParallel ? "Parallel" : "Serial";
        if (UiText.ResolveLanguage(languagePreference) == UiLanguage.Chinese)
        {
            computeModeLabel = enableParallel ? "并行" : "串行";
        }
        // The reported thread count is clamped to the range 1 to ProcessorCount; the solver itself
        // received threadCount as entered.
        var effectiveThreadCount = enableParallel ? Clamp(threadCount, 1, Environment.ProcessorCount) : 1;
        var colorMapLabel = ColorMap.GetDisplayName(currentColorMap);
        RhinoApp.WriteLine(CommandText.Finished(
            languagePreference,
            result.Iterations,
            finalResidual,
            minSpeedDisplay,
            maxSpeedDisplay,
            added,
            elapsed.TotalSeconds,
            computeModeLabel,
            effectiveThreadCount,
            colorMapLabel));
        RhinoApp.WriteLine(CommandText.VelocityMapping(languagePreference, speedToLatticeVelocity, displayScale));

        // Export result mesh to the export directory
        var exporter = new ResultExportService(exportDir);
        // Exports the mesh's dataset into the folder chosen at the start; the reporter's return
        // value becomes the command's result.
        var exportOutcome = exporter.Export(outputMesh.ExportDataset);
        return CommandExportReporter.Report(languagePreference, exportOutcome, RhinoApp.WriteLine);
    }

    /// <summary>
    /// Writes the export report lines through the given delegate, in Chinese when the language
    /// resolves to Chinese. It returns Success for every outcome, so a failed export still ends the
    /// command successfully.
    /// </summary>
    internal static class CommandExportReporter
    {
        public static Result Report(
            UiLanguage language,
            ResultExportOutcome exportOutcome,
            Action<string> writeLine)
        {
            var chinese = UiText.ResolveLanguage(language) == UiLanguage.Chinese;
            foreach (var line in ResultExportReportLines.Create(chinese, exportOutcome))
            {
                writeLine(line);
            }

            return Result.Success;
        }
    }

    /// <summary>
    /// Every prompt and message in Chinese and English. Each member goes through Pick, which
    /// resolves the preference, RhinoDefault included, at the moment of the call; some entries have
    /// the same text in both languages.
    /// </summary>
    private static class CommandText
    {
        public static string LanguagePrompt(UiLanguage language) =>
            Pick(language, "命令语言", "Command language");

        public static string FollowRhino(UiLanguage language) =>
            UiText.LanguageOptionAuto(language);

        public static string Chinese(UiLanguage language) =>
            UiText.LanguageOptionChinese(language);

        public static string English(UiLanguage language) =>
            UiText.LanguageOptionEnglish(language);

        public static string PluginNotInitialized(UiLanguage language) =>
            Pick(language, "插件尚未初始化。", "Plugin is not initialized.");

        /// <summary>
        /// The machine code is printed so the user can take it to the FastWindLicense command named
        /// in the next hint.
        /// </summary>
        public static string NoLocalLicenseHint(UiLanguage language, string machineCode) =>
            Pick(
                language,
                $"[License] 机器码: {machineCode}",
                $"[License] MachineCode: {machineCode}");

        public static string ActivateLicenseHint(UiLanguage language) =>
            Pick(
                language,
                "[License] 请运行 FastWindLicense 查看机器码并导入授权。",
                "[License] Run FastWindLicense to view the machine code and activate a license.");

        public static string StatusLicenseHint(UiLanguage language) =>
            Pick(
                language,
                "[License] 请运行 FastWindLicense 查看当前授权状态。",
                "[License] Run FastWindLicense to inspect the current license state.");

        public static string SelectBuildings(UiLanguage language) =>
            Pick(language, "选择用于 AIJ 风洞域的建筑 Brep", "Select building Breps for AIJ wind tunnel domain");

        public static string NoValidBreps(UiLanguage language) =>
            Pick(language, "未选中有效的 Brep。", "No valid Breps selected.");

        public static string WindDirectionPrompt(UiLanguage language) =>
            Pick(language, "输入来风方向", "Wind direction input (from direction)");

        public static string PresetDirection(UiLanguage language) =>
            Pick(language, "16方位", "16 Wind direction");

        public static string Angle(UiLanguage language) =>
            Pick(language, "角度", "Angle");

        public static string WindAnglePrompt(UiLanguage language) =>
            Pick(language, "输入来风角度（deg，气象定义：0=N，90=E，顺时针）", "Input wind-from angle (deg, meteorological: 0=N, 90=E, clockwise)");

        public static string PresetDirectionPrompt(UiLanguage language) =>
            Pick(language, "选择预设来风方向", "Select preset wind-from direction");

        public static string InvalidWindDirection(UiLanguage language) =>
            Pick(language, "来风方向无效。", "Invalid wind direction.");

        public static string InvalidSideDirection(UiLanguage language) =>
            Pick(language, "侧向方向无效。", "Invalid side direction.");

        public static string BoundingBoxFailed(UiLanguage language) =>
            Pick(language, "无法计算建筑包围盒。", "Failed to compute building bounding box.");

        public static string BuildingExtentsFailed(UiLanguage language) =>
            Pick(language, "无法计算建筑范围。", "Failed to compute building extents.");

        public static string InitialDomainFailed(UiLanguage language) =>
            Pick(language, "无法生成初始 AIJ 风洞域。", "Failed to compute initial AIJ wind tunnel domain.");

        public static string AdjustTunnelPrompt(UiLanguage language) =>
            Pick(language, "调整 AIJ 风洞倍率（回车确认）", "Adjust AIJ tunnel multipliers (Enter to confirm)");

        public static string InvalidDomainHint(UiLanguage language) =>
            Pick(language, "当前 AIJ 倍率导致风洞域无效，请调整后回车确认。", "Current AIJ multipliers produce an invalid domain. Adjust values and press Enter to confirm.");

        /// <summary>
        /// Formats H and the multipliers with G4; for example H = 10 with margins 5, 15 and 5 reads
        /// H=10, Upstream=5H, Downstream=15H, Side=5H.
        /// </summary>
        public static string DomainGenerated(UiLanguage language, double h, double upstreamH, double downstreamH, double sideH) =>
            Pick(
                language,
                $"AIJ 风洞域已生成。H={h:G4}, 上游={upstreamH:G4}H, 下游={downstreamH:G4}H, 侧向={sideH:G4}H。",
                $"AIJ wind tunnel domain generated. H={h:G4}, Upstream={upstreamH:G4}H, Downstream={downstreamH:G4}H, Side={sideH:G4}H.");

        public static string WindSpeedAt10m(UiLanguage language) =>
            Pick(language, "输入10m高度风速", "Input wind speed at 10m");

        public static string AnalysisHeight(UiLanguage language) =>
            Pick(language, "输入分析平面高度", "Input analysis height");

        public static string TerrainMode(UiLanguage language) =>
            Pick(language, "选择地形模式", "Select terrain mode");

        public static string TerrainModeAshrae(UiLanguage language) =>
            Pick(language, "ASHRAE", "ASHRAE");

        public static string TerrainModeCustom(UiLanguage language) =>
            Pick(language, "自定义", "Custom");

        public static string AshraeTerrainPrompt(UiLanguage language) =>
            Pick(language, "选择ASHRAE地形类别", "Select ASHRAE terrain category");

        public static string TerrainCategoryA(UiLanguage language) =>
            Pick(language, "大城市中心", "Large city center");

        public static string TerrainCategoryB(UiLanguage language) =>
            Pick(language, "城市/郊区", "Urban/suburban");

        public static string TerrainCategoryC(UiLanguage language) =>
            Pick(language, "开阔地形", "Open terrain");

        public static string TerrainCategoryD(UiLanguage language) =>
            Pick(language, "平坦空旷/水面", "Flat unobstructed/water");

        public static string CustomTerrainExponent(UiLanguage language) =>
            Pick(language, "输入自定义地形幂律指数", "Input custom terrain power-law exponent");

        /// <summary>
        /// Reports the inputs and the derived speed of the wind profile; the values are shown as
        /// given, with G4 formatting.
        /// </summary>
        public static string GradientWindDiagnostics(
            UiLanguage language,
            double speedAt10m,
            double analysisHeight,
            string terrainLabel,
            double exponent,
            double derivedSpeed) =>
            Pick(
                language,
                $"[GradientWind] 10m风速={speedAt10m:G4} m/s, 分析高度={analysisHeight:G4} m, 地形={terrainLabel}, 指数={exponent:G4}, 换算风速={derivedSpeed:G4} m/s",
                $"[GradientWind] Speed@10m={speedAt10m:G4} m/s, AnalysisHeight={analysisHeight:G4} m, Terrain={terrainLabel}, Exponent={exponent:G4}, DerivedSpeed={derivedSpeed:G4} m/s");

        public static string WindSpeed(UiLanguage language) =>
            Pick(language, "输入风速", "Input wind speed");

        public static string TargetCellSize(UiLanguage language) =>
            Pick(language, "目标网格尺寸", "Target cell size");

        public static string MaxIterations(UiLanguage language) =>
            Pick(language, "最大迭代次数", "Max iterations");

        public static string ResidualThreshold(UiLanguage language) =>
            Pick(language, "残差阈值", "Residual threshold");

        public static string ColorMapPreset(UiLanguage language) =>
            Pick(language, "配色预设", "Color map preset");

        public static string ComputeMode(UiLanguage language) =>
            Pick(language, "计算模式", "Compute mode");

        public static string Serial(UiLanguage language) =>
            Pick(language, "串行", "Serial");

        public static string Parallel(UiLanguage language) =>
            Pick(language, "并行", "Parallel");

        public static string ThreadCount(UiLanguage language) =>
            Pick(language, "并行线程数", "Parallel thread count");

        public static string OutputMode(UiLanguage language) =>
            Pick(language, "输出模式", "Output mode");

        public static string Full(UiLanguage language) =>
            Pick(language, "完整", "Full");

        public static string Sampled(UiLanguage language) =>
            Pick(language, "采样", "Sampled");

        public static string Smooth(UiLanguage language) =>
            Pick(language, "平滑", "Smooth");

        public static string SampleStep(UiLanguage language) =>
            Pick(language, "采样步长", "Sample step");

        public static string Refinement(UiLanguage language) =>
            Pick(language, "局部加密", "Local refinement");

        public static string RefinementOff(UiLanguage language) =>
            Pick(language, "关闭", "Off");

        public static string RefinementOn(UiLanguage language) =>
            Pick(language, "开启", "On");

        public static string RefinementLevel(UiLanguage language) =>
            Pick(language, "加密层级", "Refinement level");

        public static string RefinementDistance(UiLanguage language) =>
            Pick(language, "加密距离", "Refinement distance");

        public static string RefinementDiagnostics(UiLanguage language, int blockCount, int stitchedNx, int stitchedNy) =>
            Pick(
                language,
                $"[Refinement] Blocks={blockCount}, StitchedGrid={stitchedNx}x{stitchedNy}",
                $"[Refinement] Blocks={blockCount}, StitchedGrid={stitchedNx}x{stitchedNy}");

        public static string RefinementCoverageDiagnostics(UiLanguage language, int coveredBackgroundCells, int totalBackgroundCells, double coveredRatio, int maxRefinementRatio) =>
            Pick(
                language,
                $"[Refinement] CoveredCells={coveredBackgroundCells}/{totalBackgroundCells} ({coveredRatio:P1}), MaxRatio={maxRefinementRatio}",
                $"[Refinement] CoveredCells={coveredBackgroundCells}/{totalBackgroundCells} ({coveredRatio:P1}), MaxRatio={maxRefinementRatio}");

        public static string RefinementDifferenceDiagnostics(
            UiLanguage language,
            double blockAvgDelta,
            double blockMaxDelta,
            double stitchedAvgDelta,
            double stitchedMaxDelta) =>
            Pick(
                language,
                $"[RefinementDiff] BlockAvgΔ|u|={blockAvgDelta:E3}, BlockMaxΔ|u|={blockMaxDelta:E3}, StitchedAvgΔ|u|={stitchedAvgDelta:E3}, StitchedMaxΔ|u|={stitchedMaxDelta:E3}",
                $"[RefinementDiff] BlockAvgΔ|u|={blockAvgDelta:E3}, BlockMaxΔ|u|={blockMaxDelta:E3}, StitchedAvgΔ|u|={stitchedAvgDelta:E3}, StitchedMaxΔ|u|={stitchedMaxDelta:E3}");

        public static string NoRefinementBlocks(UiLanguage language) =>
            Pick(
                language,
                "[Refinement] 未生成局部加密块，回退到背景网格。",
                "[Refinement] No refinement blocks were generated; using the background grid.");

        public static string StreamlineOutput(UiLanguage language) =>
            Pick(language, "输出流线", "Output streamlines");

        public static string Yes(UiLanguage language) =>
            Pick(language, "是", "Yes");

        public static string No(UiLanguage language) =>
            Pick(language, "否", "No");

        public static string StreamlineSeedSpacing(UiLanguage language) =>
            Pick(language, "流线种子间距(格)", "Streamline seed spacing (cells)");

        public static string StreamlineMaxSteps(UiLanguage language) =>
            Pick(language, "流线最大步数", "Streamline max steps");

        public static string ProjectionWarning(UiLanguage language, string warning) =>
            Pick(language, "[Projection Warning] " + warning, "[Projection Warning] " + warning);

        public static string StreamlineDiagnostics(UiLanguage language, int count, int seedSpacing, int maxSteps) =>
            Pick(
                language,
                $"[Streamline] Added={count}, SeedSpacing={seedSpacing}, MaxSteps={maxSteps}",
                $"[Streamline] Added={count}, SeedSpacing={seedSpacing}, MaxSteps={maxSteps}");

        public static string StreamlineFailed(UiLanguage language) =>
            Pick(
                language,
                "[Streamline] 未加入任何流线对象。",
                "[Streamline] No streamline objects were added.");

        public static string SolveProgress(UiLanguage language) =>
            Pick(language, "LBM 求解中...", "LBM solving...");

        /// <summary>
        /// One line per diagnostics callback; densities and speeds use six decimals, and residuals
        /// use exponent form.
        /// </summary>
        public static string Diagnostics(UiLanguage language, int iteration, double minRho, double maxRho, double maxSpeed, double avgSpeed,
            double compositeResidual, double coarseResidual, double fineResidual, double interfaceMismatch) =>
            Pick(
                language,
                $"[LBM] 迭代={iteration} minRho={minRho:F6} maxRho={maxRho:F6} max|u|={maxSpeed:F6} avg|u|={avgSpeed:F6} compRes={compositeResidual:E3} coarseRes={coarseResidual:E3} fineRes={fineResidual:E3} interface={interfaceMismatch:E3}",
                $"[LBM] iter={iteration} minRho={minRho:F6} maxRho={maxRho:F6} max|u|={maxSpeed:F6} avg|u|={avgSpeed:F6} compRes={compositeResidual:E3} coarseRes={coarseResidual:E3} fineRes={fineResidual:E3} interface={interfaceMismatch:E3}");

        public static string Finished(UiLanguage language, int iterations, double residual, double minSpeed, double maxSpeed, int added,
            double seconds, string computeModeLabel, int threads, string colorMapLabel) =>
            Pick(
                language,
                $"LBM 已完成。Iterations={iterations}, Residual={residual:E3}, SpeedRange=[{minSpeed:G4}, {maxSpeed:G4}] m/s, Output={added} 个 mesh 对象, Time={seconds:F2}s, ComputeMode={computeModeLabel}, Backend=CPU, Threads={threads}, ColorMap={colorMapLabel}。",
                $"LBM finished. Iterations={iterations}, Residual={residual:E3}, SpeedRange=[{minSpeed:G4}, {maxSpeed:G4}] m/s, Output={added} mesh object(s), Time={seconds:F2}s, ComputeMode={computeModeLabel}, Backend=CPU, Threads={threads}, ColorMap={colorMapLabel}.");

        public static string VelocityMapping(UiLanguage language, double toLbm, double toDisplay) =>
            Pick(
                language,
                $"Velocity mapping: u_lbm = u_m/s * {toLbm:G6}, u_m/s = u_lbm * {toDisplay:G6}。",
                $"Velocity mapping: u_lbm = u_m/s * {toLbm:G6}, u_m/s = u_lbm * {toDisplay:G6}.");

        public static string VisualizationDiagnostics(UiLanguage language, string outputMode, int sampleStep, int nx, int ny, int added) =>
            Pick(
                language,
                $"[Visualization] 模式={outputMode}, SampleStep={sampleStep}, Grid={nx}x{ny}, Added={added}",
                $"[Visualization] Mode={outputMode}, SampleStep={sampleStep}, Grid={nx}x{ny}, Added={added}");

        public static string VisualizationFailed(UiLanguage language) =>
            Pick(
                language,
                "[Visualization] 速度云图未加入文档。生成的 mesh 可能为空或无效。",
                "[Visualization] Velocity mesh was not added to the document. The generated mesh may be empty or invalid.");

        public static string ExportDirectoryPrompt(UiLanguage language) =>
            Pick(language, "选择结果保存目录", "Select result export directory");

        public static string ExportDirectoryHint(UiLanguage language, string path) =>
            Pick(language, "结果将保存到: " + path, "Results will be saved to: " + path);

        public static string ExportCsvSaved(UiLanguage language, string path) =>
            Pick(language, "结果 CSV 已保存：" + path, "Result CSV saved: " + path);

        public static string ExportVtkSaved(UiLanguage language, string path) =>
            Pick(language, "结果 VTK 已保存：" + path, "Result VTK saved: " + path);

        public static string ExportFailed(UiLanguage language, string reason) =>
            Pick(language, "结果导出失败：" + reason, "Result export failed: " + reason);

        /// <summary>
        /// Remaining presses = required − current; for example, 1 of 3 presses reads press 2 more
        /// time(s).
        /// </summary>
        public static string CancelPrompt(UiLanguage language, int current, int required) =>
            Pick(
                language,
                $"[Cancel] 已按 ESC {current}/{required} 次，再按 {required - current} 次将结束当前计算。",
                $"[Cancel] ESC pressed {current}/{required}; press {required - current} more time(s) to stop the current solve.");

        public static string Canceled(UiLanguage language) =>
            Pick(language, "已结束当前计算。", "Current solve canceled.");

        /// <summary>
        /// Chinese is chosen only when the preference resolves to Chinese; any other resolution
        /// gives English.
        /// </summary>
        private static string Pick(UiLanguage language, string chinese, string english) =>
            UiText.ResolveLanguage(language) == UiLanguage.Chinese ? chinese : english;
    }

    /// <summary>
    /// Counts Escape presses from the moment it is constructed; the third press sets the flag read
    /// through ShouldCancel. Dispose must run to unhook the static RhinoApp event, since the event
    /// holds a reference to this tracker.
    /// </summary>
    private sealed class SolveCancellationTracker : IDisposable
    {
        /// <summary>
        /// Three presses are needed, so a single accidental Escape does not end a long solve.
        /// </summary>
        private const int EscRequired = 3;
        private int escCount;
        private bool canceled;

        public SolveCancellationTracker()
        {
            RhinoApp.EscapeKeyPressed += OnEscapeKeyPressed;
        }

        public bool ShouldCancel => canceled;

        public void Dispose()
        {
            RhinoApp.EscapeKeyPressed -= OnEscapeKeyPressed;
        }

        public void OnUiPumped()
        {
        }

        /// <summary>
        /// True only for one or two presses; at three, the cancel itself takes over and no hint is
        /// needed.
        /// </summary>
        public bool ShouldReportPrompt(out int current, out int required)
        {
            current = escCount;
            required = EscRequired;
            return escCount > 0 && escCount < EscRequired;
        }

        /// <summary>
        /// Presses after the third are ignored, so escCount never exceeds EscRequired.
        /// </summary>
        private void OnEscapeKeyPressed(object? sender, EventArgs e)
        {
            if (escCount >= EscRequired)
            {
                return;
            }

            escCount++;
            if (escCount >= EscRequired)
            {
                canceled = true;
            }
        }
    }

    /// <summary>
    /// Counts background cells whose centre lies inside some block. For example, 1,500 covered
    /// cells in a 200 × 100 grid give 7.5%. MaxRatio starts at 1, so an empty block list reports 1,
    /// and an empty grid reports a ratio of 0.
    /// </summary>
    private static RefinementCoverageDiagnostics ComputeRefinementCoverageDiagnostics(CompositeGrid compositeGrid)
    {
        var background = compositeGrid.BackgroundGrid;
        var covered = 0;
        var total = background.Nx * background.Ny;
        var maxRatio = 1;
        for (var b = 0; b < compositeGrid.RefinementBlocks.Count; b++)
        {
            maxRatio = Math.Max(maxRatio, compositeGrid.RefinementBlocks[b].RefinementRatio);
        }

        for (var i = 0; i < background.Nx; i++)
        {
            for (var j = 0; j < background.Ny; j++)
            {
                var (x, y) = background.CellCenter(i, j);
                if (compositeGrid.TryGetCoveringBlock(x, y, out _))
                {
                    covered++;
                }
            }
        }

        var ratio = total > 0 ? (double)covered / total : 0.0;
        return new RefinementCoverageDiagnostics(covered, total, ratio, maxRatio);
    }

    /// <summary>
    /// For each background cell centre inside a block, compares the background speed with that
    /// block's speed and with the stitched speed. The deltas are raw solver speeds, not multiplied
    /// by displayScale. Cells where a sample is solid, non-finite or out of bounds are skipped, and
    /// the averages are 0 when nothing was compared.
    /// </summary>
    private static RefinementDifferenceDiagnostics ComputeRefinementDifferenceDiagnostics(CompositeSolveResult compositeSolveResult)
    {
        var compositeGrid = compositeSolveResult.CompositeGrid;
        var background = compositeGrid.BackgroundGrid;

        double blockSum = 0.0;
        double blockMax = 0.0;
        var blockCount = 0;

        double stitchedSum = 0.0;
        double stitchedMax = 0.0;
        var stitchedCount = 0;

        for (var i = 0; i < background.Nx; i++)
        {
            for (var j = 0; j < background.Ny; j++)
            {
                var (x, y) = background.CellCenter(i, j);
                if (!compositeGrid.TryGetCoveringBlock(x, y, out var block) || block is null)
                {
                    continue;
                }

                // The block is found by reference, and its index is used to look up its result;
                // this assumes RefinementResults is in the same order as RefinementBlocks. Indices
                // past the end of the results are skipped.
                var blockIndex = IndexOfBlock(compositeGrid.RefinementBlocks, block);
                if (blockIndex < 0 || blockIndex >= compositeSolveResult.RefinementResults.Count)
                {
                    continue;
                }

                if (TrySampleSpeed(background, compositeSolveResult.BackgroundResult, x, y, out var speedBackground)
                    && TrySampleSpeed(block.Grid, compositeSolveResult.RefinementResults[blockIndex], x, y, out var speedBlock))
                {
                    var delta = Math.Abs(speedBlock - speedBackground);
                    blockSum += delta;
                    blockMax = Math.Max(blockMax, delta);
                    blockCount++;
                }

                // The stitched comparison reuses speedBackground from the first sampling call,
                // which always runs as the left operand. The repeat call only confirms that the
                // background sample is valid.
                if (TrySampleSpeed(compositeSolveResult.StitchedGrid, compositeSolveResult.StitchedResult, x, y, out var speedStitched)
                    && TrySampleSpeed(background, compositeSolveResult.BackgroundResult, x, y, out _))
                {
                    var delta = Math.Abs(speedStitched - speedBackground);
                    stitchedSum += delta;
                    stitchedMax = Math.Max(stitchedMax, delta);
                    stitchedCount++;
                }
            }
        }

        var blockAverage = blockCount > 0 ? blockSum / blockCount : 0.0;
        var stitchedAverage = stitchedCount > 0 ? stitchedSum / stitchedCount : 0.0;
        return new RefinementDifferenceDiagnostics(blockAverage, blockMax, stitchedAverage, stitchedMax);
    }

    /// <summary>
    /// Nearest-cell lookup. The bounds test is inclusive and the floored index is clamped, so a
    /// point exactly on MaxX maps to the last column. Example: MinX 0, Dx 2 and x 5 give i 2; x =
    /// MaxX 20 with Nx 10 floors to 10 and is clamped to 9. A cell marked solid in the result or in
    /// the grid, or at least half solid, is rejected, as is a non-finite speed.
    /// </summary>
    private static bool TrySampleSpeed(SimulationGrid grid, LbmResult result, double x, double y, out double speed)
    {
        speed = 0.0;
        if (x < grid.MinX || x > grid.MaxX || y < grid.MinY || y > grid.MaxY)
        {
            return false;
        }

        var i = Clamp((int)Math.Floor((x - grid.MinX) / grid.Dx), 0, grid.Nx - 1);
        var j = Clamp((int)Math.Floor((y - grid.MinY) / grid.Dy), 0, grid.Ny - 1);
        if (result.IsSolid[i, j] || grid.IsSolid[i, j] || grid.SolidFraction[i, j] >= 0.5)
        {
            return false;
        }

        speed = result.Speed[i, j];
        return double.IsFinite(speed);
    }

    /// <summary>
    /// Searches by reference identity, not equality, and returns -1 when the block is not in the
    /// list.
    /// </summary>
    private static int IndexOfBlock(IReadOnlyList<RefinementBlock> blocks, RefinementBlock target)
    {
        for (var i = 0; i < blocks.Count; i++)
        {
            if (ReferenceEquals(blocks[i], target))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Fixed values computed by ComputeRefinementCoverageDiagnostics and printed once after a
    /// refined solve.
    /// </summary>
    private sealed class RefinementCoverageDiagnostics
    {
        public RefinementCoverageDiagnostics(int coveredBackgroundCells, int totalBackgroundCells, double coveredRatio, int maxRefinementRatio)
        {
            CoveredBackgroundCells = coveredBackgroundCells;
            TotalBackgroundCells = totalBackgroundCells;
            CoveredRatio = coveredRatio;
            MaxRefinementRatio = maxRefinementRatio;
        }

        public int CoveredBackgroundCells { get; }

        public int TotalBackgroundCells { get; }

        public double CoveredRatio { get; }

        public int MaxRefinementRatio { get; }
    }

    /// <summary>
    /// Fixed mean and maximum speed differences, in solver units, between the background and the
    /// block and stitched results.
    /// </summary>
    private sealed class RefinementDifferenceDiagnostics
    {
        public RefinementDifferenceDiagnostics(
            double blockAverageDelta,
            double blockMaxDelta,
            double stitchedAverageDelta,
            double stitchedMaxDelta)
        {
            BlockAverageDelta = blockAverageDelta;
            BlockMaxDelta = blockMaxDelta;
            StitchedAverageDelta = stitchedAverageDelta;
            StitchedMaxDelta = stitchedMaxDelta;
        }

        public double BlockAverageDelta { get; }

        public double BlockMaxDelta { get; }

        public double StitchedAverageDelta { get; }

        public double StitchedMaxDelta { get; }
    }

    /// <summary>
    /// Replaces any existing legend. The bounds come from the latest velocity mesh found again
    /// here, while the range and colors come from the attributes passed in. Without a mesh or valid
    /// bounds, no legend is drawn.
    /// </summary>
    private static void BuildLegend(RhinoDoc doc, ObjectAttributes attributes, ColorMapPreset fallbackPreset)
    {
        VisualizationObjectLocator.DeleteLegendObjects(doc);
        if (!VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out var meshObject, out _) || meshObject is null)
        {
            return;
        }

        var bbox = VisualizationObjectLocator.GetVisualizationBounds(doc, meshObject);
        if (!bbox.IsValid)
        {
            return;
        }

        var options = CreateLegendOptions(attributes, fallbackPreset);
        // The legend is 82% of the bounds height and one eighteenth of that wide, placed right of
        // the bounds and centred vertically. The gap is the larger of 2.5 widths and 4% of the
        // bounds width. Example: bounds of 230 × 120 give a height of 98.4, a width of about 5.47,
        // a gap of about 13.7 and an offset of 10.8. The tolerance floors keep every size
        // positive.
        var legendHeight = Math.Max((bbox.Max.Y - bbox.Min.Y) * 0.82, doc.ModelAbsoluteTolerance * 80.0);
        var legendWidth = Math.Max(legendHeight / 18.0, doc.ModelAbsoluteTolerance * 20.0);
        var legendGap = Math.Max(legendWidth * 2.5, Math.Max(bbox.Max.X - bbox.Min.X, doc.ModelAbsoluteTolerance * 100.0) * 0.04);
        var verticalOffset = Math.Max(((bbox.Max.Y - bbox.Min.Y) - legendHeight) * 0.5, 0.0);
        var origin = new Point3d(bbox.Max.X + legendGap, bbox.Min.Y + verticalOffset, bbox.Min.Z);
        LegendBuilder.Build(doc, origin, legendWidth, legendHeight, options);
    }

    /// <summary>
    /// Defaults are an empty title, m/s, 5 ticks, 32 segments and a range of 0 to 1, each used when
    /// the matching user string is missing or rejected by the Read helpers.
    /// </summary>
    private static LegendOptions CreateLegendOptions(ObjectAttributes attributes, ColorMapPreset fallbackPreset)
    {
        var options = new LegendOptions
        {
            Title = ReadString(attributes, "LegendTitle", string.Empty),
            Unit = ReadString(attributes, "SpeedUnit", "m/s"),
            TickCount = ReadInt(attributes, "LegendTickCount", 5),
            SegmentCount = ReadInt(attributes, "LegendSegmentCount", 32),
            MinValue = ReadDouble(attributes, "SpeedMin", 0.0),
            MaxValue = ReadDouble(attributes, "SpeedMax", 1.0)
        };

        // A collapsed or inverted range is widened by 1e-12 so the legend never divides by a zero
        // span.
        if (options.MaxValue <= options.MinValue)
        {
            options.MaxValue = options.MinValue + 1e-12;
        }

        // An unknown or missing ColorMap name falls back to the preset chosen in this run.
        var colorMapName = attributes.GetUserString("ColorMap");
        options.ColorMapPreset = ColorMap.TryParseDisplayName(colorMapName, out var parsedPreset)
            ? parsedPreset
            : fallbackPreset;
        return options;
    }

    /// <summary>
    /// Blank or whitespace-only values give the fallback; other values are trimmed.
    /// </summary>
    private static string ReadString(ObjectAttributes attributes, string key, string fallback)
    {
        var value = attributes.GetUserString(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Accepts only integers of at least 2, so "1" or non-numeric text gives the fallback.
    /// </summary>
    private static int ReadInt(ObjectAttributes attributes, string key, int fallback)
    {
        return int.TryParse(attributes.GetUserString(key), out var parsed) && parsed >= 2
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Parsed with the current culture; NaN and infinities are rejected in favour of the fallback.
    /// </summary>
    private static double ReadDouble(ObjectAttributes attributes, string key, double fallback)
    {
        return double.TryParse(attributes.GetUserString(key), out var parsed) && double.IsFinite(parsed)
            ? parsed
            : fallback;
    }

    /// <summary>
    /// Grows the building extent by margins times H: upstream before sMin, downstream past sMax,
    /// and sideways on both sides of the t range. Example: H 10, s 0 to 30 and t −10 to 10 with
    /// margins 5, 15 and 5 give s −50 to 180 and t −60 to 60, a 230 × 120 rectangle. Returns false
    /// for non-finite, non-positive or sub-tolerance sizes or an invalid plane.
    /// </summary>
    private static bool TryCreateAijRectangle(
        double sMin,
        double sMax,
        double tMin,
        double tMax,
        double buildingHeight,
        Vector3d flowDir,
        Vector3d sideDir,
        double upstreamH,
        double downstreamH,
        double sideH,
        double modelTolerance,
        out Rectangle3d rectangle,
        out double width,
        out double height)
    {
        rectangle = Rectangle3d.Unset;
        width = 0.0;
        height = 0.0;

        var sStart = sMin - (upstreamH * buildingHeight);
        var sEnd = sMax + (downstreamH * buildingHeight);
        var tStart = tMin - (sideH * buildingHeight);
        var tEnd = tMax + (sideH * buildingHeight);

        width = sEnd - sStart;
        height = tEnd - tStart;
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0.0 || height <= 0.0)
        {
            return false;
        }

        // The 2^-32 floor means a zero model tolerance still rejects vanishingly small sizes.
        var tolerance = Math.Max(modelTolerance, Math.Pow(2.0, -32.0));
        if (width <= tolerance || height <= tolerance)
        {
            return false;
        }

        // Because flowDir and sideDir are horizontal and orthonormal, origin + s·flow + t·side is
        // the world point with those rotated coordinates, at z = 0. The plane normal is flow ×
        // side = +Z, so the rectangle lies in world XY with its local X axis pointing downstream.
        var corner = Point3d.Origin + (flowDir * sStart) + (sideDir * tStart);
        var plane = new Plane(corner, flowDir, sideDir);
        if (!plane.IsValid)
        {
            return false;
        }

        rectangle = new Rectangle3d(plane, new Interval(0.0, width), new Interval(0.0, height));
        return rectangle.IsValid;
    }

    /// <summary>
    /// Draws the candidate tunnel as a thick orange-red outline while the multipliers are tuned.
    /// The command changes the rectangle between prompts and calls Redraw after each change so the
    /// new state is drawn.
    /// </summary>
    private sealed class AijTunnelPreviewConduit : DisplayConduit
    {
        private Rectangle3d _rectangle;
        private bool _hasRectangle;

        public AijTunnelPreviewConduit(Rectangle3d rectangle)
        {
            SetRectangle(rectangle);
        }

        public void SetRectangle(Rectangle3d rectangle)
        {
            _rectangle = rectangle;
            // An invalid rectangle hides the preview rather than drawing it.
            _hasRectangle = rectangle.IsValid;
        }

        public void ClearRectangle()
        {
            _rectangle = Rectangle3d.Unset;
            _hasRectangle = false;
        }

        /// <summary>
        /// Runs on every redraw while the conduit is enabled; it does nothing while no rectangle is
        /// set.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!_hasRectangle)
            {
                return;
            }

            // A fresh NURBS curve is built for each frame and disposed after drawing.
            using var curve = _rectangle.ToNurbsCurve();
            if (curve is null)
            {
                return;
            }

            e.Display.DrawCurve(curve, Color.OrangeRed, 3);
        }
    }
}
