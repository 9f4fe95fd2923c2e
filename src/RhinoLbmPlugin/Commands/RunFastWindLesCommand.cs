/*
 * Runs a two-dimensional lattice Boltzmann wind study on selected building Breps as one long
 * interactive Rhino command. The command asks for language and export folder, checks the license,
 * then builds a wind tunnel rectangle on the world XY plane from the buildings' extents along the
 * flow and side axes, with an orange preview that is redrawn while the user tunes the upstream,
 * downstream and side multipliers. Wind speed is converted through a terrain power law and scaled
 * into lattice units. The solve runs either on one background grid or on a composite grid with
 * refined blocks, pumping the UI for progress and triple-Escape cancellation. Results come back as
 * a coloured velocity mesh, a legend, optional streamlines, solid boundary curves and exported
 * files.
 */
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using LbmCore.Export;
using LbmCore.Model;
using LbmCore.Solver;
using RhinoLbmPlugin.Geometry;
using RhinoLbmPlugin.Licensing;
using RhinoLbmPlugin.Visualization;

namespace RhinoLbmPlugin.Commands;

/// <summary>
/// Rhino command that owns the whole wind study workflow, from prompts to solver to document
/// output; nested helper types supply text, cancellation, diagnostics and the domain preview.
/// </summary>
public sealed class RunFastWindLesCommand : Command
{
    /// <summary>
    /// Name under which Rhino registers the command; it is also passed to the license gate, so the
    /// license check is tied to this exact string.
    /// </summary>
    public override string EnglishName => "FastWindLES";

    /// <summary>
    /// Integer clamp used to bound progress values, the thread count shown in the report and grid
    /// indices in TrySampleSpeed; for example Clamp(12, 0, 10) gives 10 and Clamp(-3, 0, 10) gives
    /// 0.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
        {
            return min;
        }

        if (value > max)
        {
            return max;
        }

        return value;
    }

    /// <summary>
    /// Drives every step in a fixed order: language, export folder, license, selection, wind
    /// direction, domain sizing, wind profile, solver settings, projection, grid build, solve, then
    /// visualization and export. A cancel at any prompt returns that prompt's result straight away,
    /// so nothing after that point runs.
    /// </summary>
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Each later prompt and message is rendered through this preference, so it has to be
        // settled before any other text is shown.
        var languagePreference = UiLanguage.RhinoDefault;
        var languageOption = new GetOption();
        languageOption.SetCommandPrompt(CommandText.LanguagePrompt(languagePreference));
        languageOption.AddOption(CommandText.FollowRhino(languagePreference));
        var chineseLanguageOptionIndex = languageOption.AddOption(CommandText.Chinese(languagePreference));
        var englishLanguageOptionIndex = languageOption.AddOption(CommandText.English(languagePreference));
        languageOption.AcceptNothing(true);
        _ = languageOption.Get();

        if (languageOption.CommandResult() != Result.Success)
        {
            return languageOption.CommandResult();
        }

        // Enter or the follow-Rhino entry matches neither index, so both fall through to
        // RhinoDefault.
        languagePreference = languageOption.OptionIndex() == chineseLanguageOptionIndex
            ? UiLanguage.Chinese
            : languageOption.OptionIndex() == englishLanguageOptionIndex
                ? UiLanguage.English
                : UiLanguage.RhinoDefault;
        // Starts from the plugin's default base folder; a typed path replaces it only if the
        // directory can be created.
        var exportDirectory = ResultExportPaths.GetBaseDirectory();
        var exportDirectoryPrompt = new GetString();
        exportDirectoryPrompt.SetCommandPrompt(CommandText.ExportDirectoryPrompt(languagePreference));
        exportDirectoryPrompt.SetDefaultString(exportDirectory);
        _ = exportDirectoryPrompt.Get();
        if (exportDirectoryPrompt.CommandResult() == Result.Success)
        {
            var enteredDirectory = exportDirectoryPrompt.StringResult()?.Trim();
            if (!string.IsNullOrWhiteSpace(enteredDirectory))
            {
                try
                {
                    // CreateDirectory also succeeds on a folder that already exists; if it throws,
                    // the default chosen above stays in effect and no message is printed.
                    Directory.CreateDirectory(enteredDirectory);
                    exportDirectory = enteredDirectory;
                }
                catch (Exception)
                {
                }
            }
        }

        RhinoApp.WriteLine(CommandText.ExportDirectoryHint(languagePreference, exportDirectory));

        // Without the plugin singleton there is no license gate to ask, so the command stops here
        // with Failure.
        var plugin = Plugin.Instance;
        if (plugin == null)
        {
            RhinoApp.WriteLine(CommandText.PluginNotInitialized(languagePreference));
            return Result.Failure;
        }

        // The asynchronous license check is waited on synchronously, because RunCommand has to
        // return a Result on the calling thread.
        var licenseDecision = plugin.LicenseGate.ValidateForCommandAsync(EnglishName, CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        // A denied license returns Cancel rather than Failure. Only the no-local-license case
        // prints the machine code, which the user needs for activation.
        if (!licenseDecision.IsAllowed)
        {
            RhinoApp.WriteLine($"[License] {licenseDecision.Message}");
            if (licenseDecision.Status == ValidationStatus.NoLocalLicense)
            {
                RhinoApp.WriteLine(CommandText.NoLocalLicenseHint(languagePreference, plugin.LicenseGate.GetMachineCode()));
                RhinoApp.WriteLine(CommandText.ActivateLicenseHint(languagePreference));
            }
            else
            {
                RhinoApp.WriteLine(CommandText.StatusLicenseHint(languagePreference));
            }

            return Result.Cancel;
        }

        // GetMultiple(1, 0) requires at least one object and sets no upper limit; the filter
        // restricts picks to Brep objects.
        var buildings = new GetObject();
        buildings.SetCommandPrompt(CommandText.SelectBuildings(languagePreference));
        buildings.GeometryFilter = Rhino.DocObjects.ObjectType.Brep;
        buildings.GetMultiple(1, 0);
        if (buildings.CommandResult() != Result.Success)
        {
            return buildings.CommandResult();
        }

        // Any reference that does not yield a Brep is skipped, so an empty list after a successful
        // pick is reported as its own failure.
        var breps = new List<Brep>();
        for (var i = 0; i < buildings.ObjectCount; i++)
        {
            var brep = buildings.Object(i).Brep();
            if (brep != null)
            {
                breps.Add(brep);
            }
        }

        if (breps.Count == 0)
        {
            RhinoApp.WriteLine(CommandText.NoValidBreps(languagePreference));
            return Result.Failure;
        }

        // Enter takes the preset branch, because only the explicit Angle option index leads to the
        // numeric prompt.
        var windDirectionInput = new GetOption();
        windDirectionInput.SetCommandPrompt(CommandText.WindDirectionPrompt(languagePreference));
        windDirectionInput.AddOption(CommandText.PresetDirection(languagePreference));
        var angleInputOptionIndex = windDirectionInput.AddOption(CommandText.Angle(languagePreference));
        windDirectionInput.AcceptNothing(true);
        _ = windDirectionInput.Get();
        if (windDirectionInput.CommandResult() != Result.Success)
        {
            return windDirectionInput.CommandResult();
        }

        // Stays Unset only if neither branch assigns it; both branches below always assign a
        // horizontal vector.
        var windFromDir = Vector3d.Unset;
        if (windDirectionInput.OptionIndex() == angleInputOptionIndex)
        {
            var windAngleDeg = 0.0;
            var windAngleNumber = new GetNumber();
            windAngleNumber.SetCommandPrompt(CommandText.WindAnglePrompt(languagePreference));
            windAngleNumber.SetDefaultNumber(windAngleDeg);
            _ = windAngleNumber.Get();
            if (windAngleNumber.CommandResult() != Result.Success)
            {
                return windAngleNumber.CommandResult();
            }

            windAngleDeg = windAngleNumber.Number();
            var headingRadians = RhinoMath.ToRadians(windAngleDeg);
            // Meteorological angle, measured clockwise from north, is turned into a world XY
            // vector pointing toward where the wind comes from. Sin goes to X and cos goes to Y,
            // so 0 gives (0, 1) for north and 90 gives (1, 0) for east.
            windFromDir = new Vector3d(Math.Sin(headingRadians), Math.Cos(headingRadians), 0.0);
        }
        else
        {
            var directionOption = new GetOption();
            directionOption.SetCommandPrompt(CommandText.PresetDirectionPrompt(languagePreference));
            var dirNIndex = directionOption.AddOption("N");
            var dirNNEIndex = directionOption.AddOption("NNE");
            var dirNEIndex = directionOption.AddOption("NE");
            var dirENEIndex = directionOption.AddOption("ENE");
            var dirEIndex = directionOption.AddOption("E");
            var dirESEIndex = directionOption.AddOption("ESE");
            var dirSEIndex = directionOption.AddOption("SE");
            var dirSSEIndex = directionOption.AddOption("SSE");
            var dirSIndex = directionOption.AddOption("S");
            var dirSSWIndex = directionOption.AddOption("SSW");
            var dirSWIndex = directionOption.AddOption("SW");
            var dirWSWIndex = directionOption.AddOption("WSW");
            var dirWIndex = directionOption.AddOption("W");
            var dirWNWIndex = directionOption.AddOption("WNW");
            var dirNWIndex = directionOption.AddOption("NW");
            var dirNNWIndex = directionOption.AddOption("NNW");
            directionOption.AcceptNothing(true);
            _ = directionOption.Get();
            if (directionOption.CommandResult() != Result.Success)
            {
                return directionOption.CommandResult();
            }

            var selectedIndex = directionOption.OptionIndex();
            // Preset headings use the mathematical convention, counterclockwise from +X, which is
            // why the vector below uses cos for X. N is 90, giving (0, 1), and E is 0, giving (1,
            // 0), so both branches agree. Enter or an unmatched index falls back to 90, which is
            // north.
            var selectedHeadingDeg = selectedIndex == dirNIndex
                ? 90.0
                : selectedIndex == dirNNEIndex
                    ? 67.5
                    : selectedIndex == dirNEIndex
                        ? 45.0
                        : selectedIndex == dirENEIndex
                            ? 22.5
                            : selectedIndex == dirEIndex
                                ? 0.0
                                : selectedIndex == dirESEIndex
                                    ? 337.5
                                    : selectedIndex == dirSEIndex
                                        ? 315.0
                                        : selectedIndex == dirSSEIndex
                                            ? 292.5
                                            : selectedIndex == dirSIndex
                                                ? 270.0
                                                : selectedIndex == dirSSWIndex
                                                    ? 247.5
                                                    : selectedIndex == dirSWIndex
                                                        ? 225.0
                                                        : selectedIndex == dirWSWIndex
                                                            ? 202.5
                                                            : selectedIndex == dirWIndex
                                                                ? 180.0
                                                                : selectedIndex == dirWNWIndex
                                                                    ? 157.5
                                                                    : selectedIndex == dirNWIndex
                                                                        ? 135.0
                                                                        : selectedIndex == dirNNWIndex
                                                                            ? 112.5
                                                                            : 90.0;
            var selectedHeadingRadians = RhinoMath.ToRadians(selectedHeadingDeg);
            windFromDir = new Vector3d(Math.Cos(selectedHeadingRadians), Math.Sin(selectedHeadingRadians), 0.0);
        }
        // Unitize fails only on a zero-length vector, which the two branches above cannot produce
        // for finite input.
        if (!windFromDir.Unitize())
        {
            RhinoApp.WriteLine(CommandText.InvalidWindDirection(languagePreference));
            return Result.Failure;
        }

        // The flow runs opposite to the from-direction. Z cross flow turns the flow 90 degrees
        // counterclockwise in plan; for a north wind the flow is (0, -1, 0) and the side axis is
        // (1, 0, 0). Because the flow is horizontal and unit length, the side axis is unit length
        // too.
        var flowDir = -windFromDir;
        var sideDir = Vector3d.CrossProduct(Vector3d.ZAxis, flowDir);
        if (!sideDir.Unitize())
        {
            RhinoApp.WriteLine(CommandText.InvalidSideDirection(languagePreference));
            return Result.Failure;
        }

        // The union of the tight boxes of all Breps gives the overall vertical extent used as the
        // reference height H.
        var totalBounds = BoundingBox.Empty;
        foreach (var brep in breps)
        {
            totalBounds.Union(brep.GetBoundingBox(true));
        }

        if (!totalBounds.IsValid)
        {
            RhinoApp.WriteLine(CommandText.BoundingBoxFailed(languagePreference));
            return Result.Failure;
        }

        // A flat selection falls back to half of the larger plan span, with a floor of 100 model
        // tolerances. A 40 by 10 footprint with no height gives H = 20.
        var buildingHeight = totalBounds.Max.Z - totalBounds.Min.Z;
        if (buildingHeight <= doc.ModelAbsoluteTolerance)
        {
            var spanX = totalBounds.Diagonal.X;
            var spanY = totalBounds.Diagonal.Y;
            buildingHeight = Math.Max(Math.Max(spanX, spanY) * 0.5, doc.ModelAbsoluteTolerance * 100.0);
        }

        // Builds the footprint extents in the rotated frame: s runs along the flow and t along the
        // side axis. Each world-aligned box corner is flattened to Z = 0 and dotted with both
        // axes, so for oblique winds the range covers the box corners and not only the true Brep
        // outline.
        var sMin = double.PositiveInfinity;
        var sMax = double.NegativeInfinity;
        var tMin = double.PositiveInfinity;
        var tMax = double.NegativeInfinity;
        foreach (var brep in breps)
        {
            var bounds = brep.GetBoundingBox(true);
            if (!bounds.IsValid)
            {
                continue;
            }

            var corners = bounds.GetCorners();
            foreach (var corner in corners)
            {
                var planar = new Vector3d(corner.X, corner.Y, 0.0);
                var sCoord = planar * flowDir;
                var tCoord = planar * sideDir;
                if (sCoord < sMin)
                {
                    sMin = sCoord;
                }
                if (sCoord > sMax)
                {
                    sMax = sCoord;
                }
                if (tCoord < tMin)
                {
                    tMin = tCoord;
                }
                if (tCoord > tMax)
                {
                    tMax = tCoord;
                }
            }
        }

        // Invalid boxes are skipped in the loop above, so if every Brep was skipped the infinities
        // survive and are caught here.
        if (!RuntimeCompat.IsFinite(sMin) || !RuntimeCompat.IsFinite(sMax) || !RuntimeCompat.IsFinite(tMin) || !RuntimeCompat.IsFinite(tMax))
        {
            RhinoApp.WriteLine(CommandText.BuildingExtentsFailed(languagePreference));
            return Result.Failure;
        }

        // Default multipliers of H for clearance upstream, downstream and to each side of the
        // buildings.
        const double defaultUpstreamH = 5.0;
        const double defaultDownstreamH = 15.0;
        const double defaultSideH = 5.0;

        var upstreamH = defaultUpstreamH;
        var downstreamH = defaultDownstreamH;
        var sideH = defaultSideH;

        // Each multiplier is limited to the 0 to 100 range on the command line.
        var upstreamOption = new OptionDouble(upstreamH, 0.0, 100.0);
        var downstreamOption = new OptionDouble(downstreamH, 0.0, 100.0);
        var sideOption = new OptionDouble(sideH, 0.0, 100.0);

        // The first domain is built from the defaults so the preview has something to show before
        // the user edits anything; failure here ends the command.
        if (!TryCreateAijRectangle(
            sMin,
            sMax,
            tMin,
            tMax,
            buildingHeight,
            flowDir,
            sideDir,
            upstreamOption.CurrentValue,
            downstreamOption.CurrentValue,
            sideOption.CurrentValue,
            doc.ModelAbsoluteTolerance,
            out var rectangle,
            out var width,
            out var height))
        {
            RhinoApp.WriteLine(CommandText.InitialDomainFailed(languagePreference));
            return Result.Failure;
        }

        var adjustOption = new GetOption();
        adjustOption.SetCommandPrompt(CommandText.AdjustTunnelPrompt(languagePreference));
        adjustOption.AddOptionDouble("UpstreamH", ref upstreamOption);
        adjustOption.AddOptionDouble("DownstreamH", ref downstreamOption);
        adjustOption.AddOptionDouble("SideH", ref sideOption);
        adjustOption.AcceptNothing(true);
        // The conduit draws the current domain outline while the adjust prompt is open; it is
        // switched off in the finally block below.
        var tunnelPreview = new AijTunnelPreviewConduit(rectangle)
        {
            Enabled = true
        };
        doc.Views.Redraw();
        try
        {
            // Each round rebuilds the domain from the current multipliers. An invalid combination
            // clears the preview and keeps asking, even when Enter was pressed; Enter only exits
            // once the rectangle is valid. A cancel returns right away, and the finally block
            // still hides the preview.
            while (true)
            {
                var optionResult = adjustOption.Get();
                if (adjustOption.CommandResult() != Result.Success)
                {
                    return adjustOption.CommandResult();
                }

                if (!TryCreateAijRectangle(
                    sMin,
                    sMax,
                    tMin,
                    tMax,
                    buildingHeight,
                    flowDir,
                    sideDir,
                    upstreamOption.CurrentValue,
                    downstreamOption.CurrentValue,
                    sideOption.CurrentValue,
                    doc.ModelAbsoluteTolerance,
                    out var previewRectangle,
                    out var previewWidth,
                    out var previewHeight))
                {
                    tunnelPreview.ClearRectangle();
                    doc.Views.Redraw();
                    RhinoApp.WriteLine(CommandText.InvalidDomainHint(languagePreference));
                }
                else
                {
                    // Only a valid rectangle replaces the previous one, so rectangle, width and
                    // height always describe the last valid domain.
                    rectangle = previewRectangle;
                    width = previewWidth;
                    height = previewHeight;
                    tunnelPreview.SetRectangle(rectangle);
                    doc.Views.Redraw();
                    // Option clicks return Option and keep the loop running; only Enter (Nothing)
                    // confirms the domain.
                    if (optionResult == GetResult.Nothing)
                    {
                        break;
                    }
                }
            }

            // Copied back only after a confirmed exit, so the values reported later match the
            // confirmed rectangle.
            upstreamH = upstreamOption.CurrentValue;
            downstreamH = downstreamOption.CurrentValue;
            sideH = sideOption.CurrentValue;
        }
        finally
        {
            // Turning the conduit off on every exit path, cancel included, keeps a stale outline
            // out of the viewports.
            tunnelPreview.Enabled = false;
            doc.Views.Redraw();
        }

        // 保留最终风洞域边界，方便检查求解域是否合理。
        using (var domainCurve = rectangle.ToNurbsCurve())
        {
            // The domain outline is added before any solver prompt, so it stays in the document
            // even if a later prompt is canceled.
            if (domainCurve != null)
            {
                var domainAttributes = new ObjectAttributes
                {
                    Name = "AIJ_WindTunnelDomain"
                };
                doc.Objects.AddCurve(domainCurve, domainAttributes);
            }
        }

        RhinoApp.WriteLine(CommandText.DomainGenerated(languagePreference, buildingHeight, upstreamH, downstreamH, sideH));

        // The default analysis height never goes below 10, so a 6-unit building still defaults to
        // an analysis height of 10.
        var windSpeedAt10m = 5.0;
        var analysisHeight = Math.Max(buildingHeight, 10.0);
        const double defaultTerrainExponent = 0.16;
        var terrainCategory = AshraeTerrainCategory.C;
        var terrainExponent = defaultTerrainExponent;

        var speedInput = new GetNumber();
        speedInput.SetCommandPrompt(CommandText.WindSpeedAt10m(languagePreference));
        speedInput.SetDefaultNumber(windSpeedAt10m);
        // The strict lower limit rejects zero and negative speeds, which the power-law conversion
        // cannot use.
        speedInput.SetLowerLimit(1e-4, true);
        _ = speedInput.Get();
        if (speedInput.CommandResult() != Result.Success)
        {
            return speedInput.CommandResult();
        }

        windSpeedAt10m = speedInput.Number();

        var analysisHeightInput = new GetNumber();
        analysisHeightInput.SetCommandPrompt(CommandText.AnalysisHeight(languagePreference));
        analysisHeightInput.SetDefaultNumber(analysisHeight);
        analysisHeightInput.SetLowerLimit(1e-4, true);
        _ = analysisHeightInput.Get();
        if (analysisHeightInput.CommandResult() != Result.Success)
        {
            return analysisHeightInput.CommandResult();
        }

        analysisHeight = analysisHeightInput.Number();

        var terrainInput = new GetOption();
        terrainInput.SetCommandPrompt(CommandText.TerrainMode(languagePreference));
        terrainInput.AddOption(CommandText.TerrainModeAshrae(languagePreference));
        var terrainCustomOptionIndex = terrainInput.AddOption(CommandText.TerrainModeCustom(languagePreference));
        terrainInput.AcceptNothing(true);
        _ = terrainInput.Get();
        if (terrainInput.CommandResult() != Result.Success)
        {
            return terrainInput.CommandResult();
        }

        string terrainLabel;
        // Enter or the ASHRAE option both lead to the category prompt; only the Custom option asks
        // for an exponent directly.
        if (terrainInput.OptionIndex() != terrainCustomOptionIndex)
        {
            var ashraeInput = new GetOption();
            ashraeInput.SetCommandPrompt(CommandText.AshraeTerrainPrompt(languagePreference));
            var optionAIndex = ashraeInput.AddOption("A", CommandText.TerrainCategoryA(languagePreference));
            var optionBIndex = ashraeInput.AddOption("B", CommandText.TerrainCategoryB(languagePreference));
            _ = ashraeInput.AddOption("C", CommandText.TerrainCategoryC(languagePreference));
            var optionDIndex = ashraeInput.AddOption("D", CommandText.TerrainCategoryD(languagePreference));
            ashraeInput.AcceptNothing(true);
            _ = ashraeInput.Get();
            if (ashraeInput.CommandResult() != Result.Success)
            {
                return ashraeInput.CommandResult();
            }

            var selectedAshraeIndex = ashraeInput.OptionIndex();
            // Category C is the fallback for Enter or any unmatched index, matching the default
            // category set above.
            terrainCategory = selectedAshraeIndex == optionAIndex
                ? AshraeTerrainCategory.A
                : selectedAshraeIndex == optionBIndex
                    ? AshraeTerrainCategory.B
                    : selectedAshraeIndex == optionDIndex
                        ? AshraeTerrainCategory.D
                        : AshraeTerrainCategory.C;
            // The exponent for the chosen category comes from the profile helper, which replaces
            // the 0.16 default.
            terrainExponent = GradientWindProfile.GetExponent(terrainCategory);
            terrainLabel = terrainCategory switch
            {
                AshraeTerrainCategory.A => CommandText.TerrainCategoryA(languagePreference),
                AshraeTerrainCategory.B => CommandText.TerrainCategoryB(languagePreference),
                AshraeTerrainCategory.C => CommandText.TerrainCategoryC(languagePreference),
                AshraeTerrainCategory.D => CommandText.TerrainCategoryD(languagePreference),
                _ => CommandText.TerrainCategoryC(languagePreference)
            };
        }
        else
        {
            var customExponentInput = new GetNumber();
            customExponentInput.SetCommandPrompt(CommandText.CustomTerrainExponent(languagePreference));
            customExponentInput.SetDefaultNumber(terrainExponent);
            // The custom exponent must be strictly above 0.01.
            customExponentInput.SetLowerLimit(1e-2, true);
            _ = customExponentInput.Get();
            if (customExponentInput.CommandResult() != Result.Success)
            {
                return customExponentInput.CommandResult();
            }

            terrainExponent = customExponentInput.Number();
            terrainLabel = CommandText.TerrainModeCustom(languagePreference);
        }

        // Derives the free-stream speed at the analysis height from the 10 m speed and the
        // exponent; this value sets the lattice velocity scaling below.
        var derivedFreeStreamSpeed = GradientWindProfile.EvaluateSpeed(windSpeedAt10m, analysisHeight, terrainExponent);

        RhinoApp.WriteLine(
            CommandText.GradientWindDiagnostics(
                languagePreference,
                windSpeedAt10m,
                analysisHeight,
                terrainLabel,
                terrainExponent,
                derivedFreeStreamSpeed));

        // Default cell size resolves the longer domain side in about 120 cells: a 450 by 240
        // domain gives 3.75, and refinement distance defaults to six of those cells, 22.5.
        var targetCellSize = Math.Max(width, height) / 120.0;
        var iterations = 12000;
        var residualThreshold = 1e-6;
        // Starting values for the prompts below; sampled, smooth and the on/off flags are all
        // overwritten by the user's choices.
        var sampled = false;
        var smooth = true;
        var sampleStep = 4;
        var refinementEnabled = true;
        var refinementLevel = 1;
        var refinementDistance = targetCellSize * 6.0;
        var streamlinesEnabled = true;
        var streamlineSeedSpacing = 4;
        var streamlineMaxSteps = 350;
        var parallelEnabled = false;
        var parallelThreadCount = Environment.ProcessorCount;
        var colorMapPreset = ColorMapPreset.Velocity2;

        var targetCellSizeInput = new GetNumber();
        targetCellSizeInput.SetCommandPrompt(CommandText.TargetCellSize(languagePreference));
        targetCellSizeInput.SetDefaultNumber(targetCellSize);
        // The smallest accepted cell size is ten model tolerances, exclusive.
        targetCellSizeInput.SetLowerLimit(doc.ModelAbsoluteTolerance * 10.0, true);
        _ = targetCellSizeInput.Get();
        if (targetCellSizeInput.CommandResult() != Result.Success)
        {
            return targetCellSizeInput.CommandResult();
        }

        targetCellSize = targetCellSizeInput.Number();

        var iterationInput = new GetInteger();
        iterationInput.SetCommandPrompt(CommandText.MaxIterations(languagePreference));
        iterationInput.SetDefaultInteger(iterations);
        iterationInput.SetLowerLimit(1, true);
        _ = iterationInput.Get();
        if (iterationInput.CommandResult() != Result.Success)
        {
            return iterationInput.CommandResult();
        }

        iterations = iterationInput.Number();

        var residualInput = new GetNumber();
        residualInput.SetCommandPrompt(CommandText.ResidualThreshold(languagePreference));
        residualInput.SetDefaultNumber(residualThreshold);
        residualInput.SetLowerLimit(1e-12, true);
        _ = residualInput.Get();
        if (residualInput.CommandResult() != Result.Success)
        {
            return residualInput.CommandResult();
        }

        residualThreshold = residualInput.Number();

        var colorMapInput = new GetOption();
        colorMapInput.SetCommandPrompt(CommandText.ColorMapPreset(languagePreference));
        var colorMapVelocity2Index = colorMapInput.AddOption(ColorMapPreset.Velocity2.ToString());
        var colorMapViridisIndex = colorMapInput.AddOption(ColorMapPreset.Viridis.ToString());
        var colorMapCividisIndex = colorMapInput.AddOption(ColorMapPreset.Cividis.ToString());
        var colorMapTurboIndex = colorMapInput.AddOption(ColorMapPreset.Turbo.ToString());
        var colorMapBuPuIndex = colorMapInput.AddOption(ColorMapPreset.BuPu.ToString());
        colorMapInput.AcceptNothing(true);
        _ = colorMapInput.Get();
        if (colorMapInput.CommandResult() != Result.Success)
        {
            return colorMapInput.CommandResult();
        }

        // The options are checked in an order that differs from how they were added, but each maps
        // to its own preset, and Enter falls back to Velocity2.
        colorMapPreset = colorMapInput.OptionIndex() == colorMapVelocity2Index
            ? ColorMapPreset.Velocity2
            : colorMapInput.OptionIndex() == colorMapCividisIndex
                ? ColorMapPreset.Cividis
                : colorMapInput.OptionIndex() == colorMapTurboIndex
                    ? ColorMapPreset.Turbo
                    : colorMapInput.OptionIndex() == colorMapBuPuIndex
                        ? ColorMapPreset.BuPu
                        : colorMapInput.OptionIndex() == colorMapViridisIndex
                            ? ColorMapPreset.Viridis
                            : ColorMapPreset.Velocity2;

        var computeModeInput = new GetOption();
        computeModeInput.SetCommandPrompt(CommandText.ComputeMode(languagePreference));
        computeModeInput.AddOption(CommandText.Serial(languagePreference));
        var parallelOptionIndex = computeModeInput.AddOption(CommandText.Parallel(languagePreference));
        computeModeInput.AcceptNothing(true);
        _ = computeModeInput.Get();
        if (computeModeInput.CommandResult() != Result.Success)
        {
            return computeModeInput.CommandResult();
        }

        // Serial is the default on Enter; the thread prompt appears only for Parallel and defaults
        // to the processor count.
        parallelEnabled = computeModeInput.OptionIndex() == parallelOptionIndex;
        if (parallelEnabled)
        {
            var threadInput = new GetInteger();
            threadInput.SetCommandPrompt(CommandText.ThreadCount(languagePreference));
            threadInput.SetDefaultInteger(parallelThreadCount);
            threadInput.SetLowerLimit(1, true);
            _ = threadInput.Get();
            if (threadInput.CommandResult() != Result.Success)
            {
                return threadInput.CommandResult();
            }

            parallelThreadCount = threadInput.Number();
        }

        var outputInput = new GetOption();
        outputInput.SetCommandPrompt(CommandText.OutputMode(languagePreference));
        outputInput.AddOption(CommandText.Full(languagePreference));
        var sampledIndex = outputInput.AddOption(CommandText.Sampled(languagePreference));
        var smoothIndex = outputInput.AddOption(CommandText.Smooth(languagePreference));
        outputInput.AcceptNothing(true);
        _ = outputInput.Get();
        if (outputInput.CommandResult() != Result.Success)
        {
            return outputInput.CommandResult();
        }

        // Full, Sampled and Smooth are mutually exclusive here, and Enter leaves both flags false,
        // which means Full output. The sample step is asked for only in Sampled mode.
        sampled = outputInput.OptionIndex() == sampledIndex;
        smooth = outputInput.OptionIndex() == smoothIndex;
        if (sampled)
        {
            var stepInput = new GetInteger();
            stepInput.SetCommandPrompt(CommandText.SampleStep(languagePreference));
            stepInput.SetDefaultInteger(sampleStep);
            stepInput.SetLowerLimit(1, true);
            _ = stepInput.Get();
            if (stepInput.CommandResult() != Result.Success)
            {
                return stepInput.CommandResult();
            }

            sampleStep = stepInput.Number();
        }

        var refinementInput = new GetOption();
        refinementInput.SetCommandPrompt(CommandText.Refinement(languagePreference));
        refinementInput.AddOption(CommandText.RefinementOff(languagePreference));
        var refinementOnIndex = refinementInput.AddOption(CommandText.RefinementOn(languagePreference));
        refinementInput.AcceptNothing(true);
        _ = refinementInput.Get();
        if (refinementInput.CommandResult() != Result.Success)
        {
            return refinementInput.CommandResult();
        }

        // Refinement is off on Enter; the level and distance prompts appear only when it is
        // switched on, and the distance may not be negative.
        refinementEnabled = refinementInput.OptionIndex() == refinementOnIndex;
        if (refinementEnabled)
        {
            var levelInput = new GetInteger();
            levelInput.SetCommandPrompt(CommandText.RefinementLevel(languagePreference));
            levelInput.SetDefaultInteger(refinementLevel);
            levelInput.SetLowerLimit(1, true);
            _ = levelInput.Get();
            if (levelInput.CommandResult() != Result.Success)
            {
                return levelInput.CommandResult();
            }

            refinementLevel = levelInput.Number();

            var distanceInput = new GetNumber();
            distanceInput.SetCommandPrompt(CommandText.RefinementDistance(languagePreference));
            distanceInput.SetDefaultNumber(refinementDistance);
            distanceInput.SetLowerLimit(0.0, false);
            _ = distanceInput.Get();
            if (distanceInput.CommandResult() != Result.Success)
            {
                return distanceInput.CommandResult();
            }

            refinementDistance = distanceInput.Number();
        }

        var streamlineInput = new GetOption();
        streamlineInput.SetCommandPrompt(CommandText.StreamlineOutput(languagePreference));
        var streamlineYesIndex = streamlineInput.AddOption(CommandText.Yes(languagePreference));
        streamlineInput.AddOption(CommandText.No(languagePreference));
        streamlineInput.AcceptNothing(true);
        _ = streamlineInput.Get();
        if (streamlineInput.CommandResult() != Result.Success)
        {
            return streamlineInput.CommandResult();
        }

        // An option index of 0 counts as yes in addition to the explicit Yes entry.
        streamlinesEnabled = streamlineInput.OptionIndex() == streamlineYesIndex
            || streamlineInput.OptionIndex() == 0;

        if (streamlinesEnabled)
        {
            var seedInput = new GetInteger();
            seedInput.SetCommandPrompt(CommandText.StreamlineSeedSpacing(languagePreference));
            seedInput.SetDefaultInteger(streamlineSeedSpacing);
            seedInput.SetLowerLimit(1, true);
            _ = seedInput.Get();
            if (seedInput.CommandResult() != Result.Success)
            {
                return seedInput.CommandResult();
            }

            streamlineSeedSpacing = seedInput.Number();

            var streamlineMaxStepsInput = new GetInteger();
            streamlineMaxStepsInput.SetCommandPrompt(CommandText.StreamlineMaxSteps(languagePreference));
            streamlineMaxStepsInput.SetDefaultInteger(streamlineMaxSteps);
            streamlineMaxStepsInput.SetLowerLimit(8, true);
            _ = streamlineMaxStepsInput.Get();
            if (streamlineMaxStepsInput.CommandResult() != Result.Success)
            {
                return streamlineMaxStepsInput.CommandResult();
            }

            streamlineMaxSteps = streamlineMaxStepsInput.Number();
        }

        // Cuts the Breps into closed section curves in the domain plane; these curves mark the
        // solid cells of every grid and are added to the document after the solve.
        IReadOnlyList<Curve> projected = BrepProjector.ProjectToClosedCurves(breps, rectangle.Plane, doc, out var projectionWarnings);
        foreach (var warning in projectionWarnings)
        {
            RhinoApp.WriteLine(CommandText.ProjectionWarning(languagePreference, warning));
        }

        // Background grid covering the whole domain rectangle at the chosen cell size, with solids
        // taken from the projected curves.
        var grid = GridBuilder.Build(rectangle, targetCellSize, projected, doc);
        // Components of the flow in the domain plane's axes; since that plane's X axis is the flow
        // direction, dotX is about 1 and dotY about 0, and the boundary mapper picks inlet and
        // outlet sides from them.
        var dotX = flowDir * rectangle.Plane.XAxis;
        var dotY = flowDir * rectangle.Plane.YAxis;
        var boundaryMapping = BoundaryMapper.FromWind(dotX, dotY);

        // Maps physical speed to lattice units so the free stream becomes 0.06. With a 6.2 m/s
        // free stream the factor is 0.06 / 6.2, about 0.00968, and the clamp to 1e-9 keeps a
        // near-zero speed from dividing by zero.
        var speedToLatticeVelocity = 0.06 / Math.Max(derivedFreeStreamSpeed, 1e-9);
        var velX = dotX * derivedFreeStreamSpeed * speedToLatticeVelocity;
        var velY = dotY * derivedFreeStreamSpeed * speedToLatticeVelocity;
        var targetMagnitude = Math.Sqrt(velX * velX + velY * velY);
        // Caps the inlet lattice speed at 0.08. The conversion factor is scaled by the same amount
        // so that display speeds in m/s stay consistent: a magnitude of 0.1 would be scaled by
        // 0.8.
        if (targetMagnitude > 0.08 && targetMagnitude > 1e-12)
        {
            var scale = 0.08 / targetMagnitude;
            velX *= scale;
            velY *= scale;
            speedToLatticeVelocity *= scale;
        }

        // Inverse of the lattice factor, turning solver speeds back into m/s for meshes,
        // streamlines and the report; with the factor 0.00968 this is about 103.3.
        var speedToDisplayScale = 1.0 / Math.Max(speedToLatticeVelocity, 1e-12);
        var solver = new D2Q9Solver();
        // Subscribes to Escape presses as soon as it is created; the outer finally disposes it so
        // the handler does not stay attached after the command ends.
        var cancelTracker = new SolveCancellationTracker();
        try
        {
            // Shared settings for both the single-grid and the composite solver. Diagnostics and
            // snapshots fire every 100 iterations, and ShouldCancel lets the solver poll the
            // Escape tracker.
            var parameters = new LbmParameters
            {
                MaxIterations = iterations,
                ResidualThreshold = residualThreshold,
                RelaxationTime = 0.505,
                CollisionModel = CollisionModel.RegularizedBgk,
                InletVelocityX = velX,
                InletVelocityY = velY,
                OutflowBoundary = OutflowBoundaryModel.ConvectiveRelaxation,
                EnableDiagnostics = true,
                DiagnosticsStride = 100,
                DiagnosticsCallback = diag =>
                {
                    // Prints one diagnostics line per report with density bounds, speeds and the
                    // residual terms.
                    RhinoApp.WriteLine(CommandText.Diagnostics(
                        languagePreference,
                        diag.Iteration,
                        diag.MinRho,
                        diag.MaxRho,
                        diag.MaxSpeed,
                        diag.AvgSpeed,
                        diag.CompositeResidual,
                        diag.CoarseResidual,
                        diag.FineResidual,
                        diag.InterfaceMismatch));
                },
                ShouldCancel = () => cancelTracker.ShouldCancel,
                SnapshotStride = 100,
                SnapshotCallback = (intermediateResult, iter) =>
                {
                    // Each snapshot builds a preview mesh and writes it to the export folder under
                    // its iteration number; nothing from it is added to the document, and the
                    // export outcome is discarded.
                    var preview = VelocityMeshBuilder.Create(grid, rectangle.Plane, intermediateResult, sampled, sampleStep, smooth, speedToDisplayScale, doc.ModelAbsoluteTolerance, projected, colorMapPreset);
                    _ = new ResultExportService(exportDirectory).Export(preview.ExportDataset, iter);
                },
                EnableParallel = parallelEnabled,
                ParallelThreadCount = parallelEnabled ? parallelThreadCount : 0
            };

            // Stays null unless the composite solver actually runs, and later chooses which
            // visualization path is taken.
            CompositeSolveResult? compositeSolveResult = null;
            var solveStopwatch = Stopwatch.StartNew();
            LbmResult stitchedResult;
            // The progress meter runs from 0 to the iteration limit; it is hidden in the finally
            // block whether the solve finishes, is canceled or throws.
            Rhino.UI.StatusBar.ShowProgressMeter(0, iterations, CommandText.SolveProgress(languagePreference), true, true);
            var progressWatch = Stopwatch.StartNew();
            var lastShown = -1;
            var lastCancelPromptCount = 0;
            // Prints the Escape countdown at most once per press count: after the first press it
            // reports 1 of 3 and asks for 2 more, and repeated pumps at the same count stay
            // silent.
            void OnUiPumped()
            {
                cancelTracker.OnUiPumped();
                if (cancelTracker.ShouldReportPrompt(out var cancelRequestCount, out var cancelRequiredCount) && cancelRequestCount != lastCancelPromptCount)
                {
                    lastCancelPromptCount = cancelRequestCount;
                    RhinoApp.WriteLine(CommandText.CancelPrompt(
                        languagePreference,
                        cancelRequestCount,
                        cancelRequiredCount));
                }
            }
            // Shared progress callback for both solvers. It throttles updates to one every 40 ms,
            // except on the final iteration, and moves the meter only when the clamped value
            // changes.
            void ReportSolveProgress(int iter, int total)
            {
                if (progressWatch.ElapsedMilliseconds < 40 && iter < total)
                {
                    return;
                }

                progressWatch.Restart();
                var clamped = Clamp(iter, 0, total);
                if (clamped != lastShown)
                {
                    lastShown = clamped;
                    Rhino.UI.StatusBar.UpdateProgressMeter(clamped, true);
                }

                // Pumping the message queue is what lets Escape presses reach the tracker during a
                // long solve, so cancellation depends on this call being reached.
                RhinoApp.Wait();
                OnUiPumped();
            }

            try
            {
                if (refinementEnabled)
                {
                    // Plans refinement blocks around the projected solids in background grid
                    // terms, using the chosen level and distance.
                    var refinementPlan = AdaptiveGridPlanner.Create(
                        rectangle.Plane,
                        grid,
                        projected,
                        refinementLevel,
                        2,
                        refinementDistance);
                    // With no blocks the command falls back to a plain background solve; the
                    // composite snapshot hook is cleared so only the single-grid snapshot path
                    // stays active.
                    if (refinementPlan.Blocks.Count == 0)
                    {
                        RhinoApp.WriteLine(CommandText.NoRefinementBlocks(languagePreference));
                        parameters.CompositeSnapshotCallback = null;
                        stitchedResult = solver.Solve(
                            grid,
                            parameters,
                            boundaryMapping,
                            (iter, total, _) =>
                            {
                                ReportSolveProgress(iter, total);
                            });
                    }
                    else
                    {
                        var realizedBlocks = new List<RefinementBlock>(refinementPlan.Blocks.Count);
                        for (var i = 0; i < refinementPlan.Blocks.Count; i++)
                        {
                            var planBlock = refinementPlan.Blocks[i];
                            // Child resolution is the parent cell span times the ratio, with a
                            // floor of 8: parent columns 10 to 19 at ratio 2 give 20 cells, while
                            // a 3-cell span at ratio 2 gives 6, raised to 8.
                            var refinedNx = Math.Max(8, (planBlock.ParentMaxI - planBlock.ParentMinI + 1) * planBlock.RefinementRatio);
                            var refinedNy = Math.Max(8, (planBlock.ParentMaxJ - planBlock.ParentMinJ + 1) * planBlock.RefinementRatio);
                            var childGrid = GridBuilder.Build(
                                rectangle.Plane,
                                planBlock.MinX,
                                planBlock.MinY,
                                planBlock.MaxX,
                                planBlock.MaxY,
                                refinedNx,
                                refinedNy,
                                projected,
                                doc);

                            // Each realized block keeps the planned bounds, level, ratio and
                            // parent index range, and adds its own child grid built on the same
                            // plane and solid curves.
                            realizedBlocks.Add(new RefinementBlock(
                                planBlock.MinX,
                                planBlock.MinY,
                                planBlock.MaxX,
                                planBlock.MaxY,
                                planBlock.Level,
                                planBlock.RefinementRatio,
                                planBlock.ParentMinI,
                                planBlock.ParentMinJ,
                                planBlock.ParentMaxI,
                                planBlock.ParentMaxJ,
                                childGrid));
                        }

                        // Wraps the background grid and its blocks in a composite grid for the
                        // composite solver.
                        var compositeGrid = new CompositeGrid(grid, realizedBlocks);
                        var compositeSolver = new CompositeLbmSolver();
                        // Composite snapshots are built from the background and per-block results
                        // and exported in the same way as single-grid snapshots.
                        parameters.CompositeSnapshotCallback = (snapshot, iter) =>
                        {
                            var preview = VelocityMeshBuilder.CreateComposite(
                                snapshot.CompositeGrid,
                                snapshot.BackgroundResult,
                                snapshot.RefinementResults,
                                rectangle.Plane,
                                sampled,
                                sampleStep,
                                smooth,
                                speedToDisplayScale,
                                doc.ModelAbsoluteTolerance,
                                projected,
                                colorMapPreset);
                            _ = new ResultExportService(exportDirectory).Export(preview.ExportDataset, iter);
                        };
                        compositeSolveResult = compositeSolver.Solve(
                            compositeGrid,
                            parameters,
                            boundaryMapping,
                            (iter, total, _) =>
                            {
                                ReportSolveProgress(iter, total);
                            });
                        // Downstream code reads the stitched result for speeds and residual
                        // whichever solver ran.
                        stitchedResult = compositeSolveResult.StitchedResult;
                        RhinoApp.WriteLine(CommandText.RefinementDiagnostics(
                            languagePreference,
                            realizedBlocks.Count,
                            compositeSolveResult.StitchedGrid.Nx,
                            compositeSolveResult.StitchedGrid.Ny));
                        // Coverage and difference diagnostics are logged after the solve; they
                        // only read the results and change nothing.
                        var coverage = ComputeRefinementCoverageDiagnostics(compositeSolveResult.CompositeGrid);
                        RhinoApp.WriteLine(CommandText.RefinementCoverageDiagnostics(
                            languagePreference,
                            coverage.CoveredBackgroundCells,
                            coverage.TotalBackgroundCells,
                            coverage.CoveredRatio,
                            coverage.MaxRefinementRatio));
                        var difference = ComputeRefinementDifferenceDiagnostics(compositeSolveResult);
                        RhinoApp.WriteLine(CommandText.RefinementDifferenceDiagnostics(
                            languagePreference,
                            difference.BlockAverageDelta,
                            difference.BlockMaxDelta,
                            difference.StitchedAverageDelta,
                            difference.StitchedMaxDelta));
                    }
                }
                else
                {
                    parameters.CompositeSnapshotCallback = null;
                    stitchedResult = solver.Solve(
                        grid,
                        parameters,
                        boundaryMapping,
                        (iter, total, _) =>
                        {
                            ReportSolveProgress(iter, total);
                        });
                }
            }
            catch (OperationCanceledException)
            {
                // A canceled solve returns Cancel before any mesh, streamline or export is
                // produced; the domain curve added earlier remains.
                RhinoApp.WriteLine(CommandText.Canceled(languagePreference));
                return Result.Cancel;
            }
            finally
            {
                Rhino.UI.StatusBar.HideProgressMeter();
            }

            // Non-finite speed bounds are replaced with 0 and the range is widened by 1e-12 when
            // empty, so the report always shows an ordered range.
            var safeMinSpeed = RuntimeCompat.IsFinite(stitchedResult.MinSpeed) ? stitchedResult.MinSpeed : 0.0;
            var safeMaxSpeed = RuntimeCompat.IsFinite(stitchedResult.MaxSpeed) ? stitchedResult.MaxSpeed : 0.0;
            var displayMinSpeed = safeMinSpeed * speedToDisplayScale;
            var displayMaxSpeed = safeMaxSpeed * speedToDisplayScale;
            if (displayMaxSpeed <= displayMinSpeed)
            {
                displayMaxSpeed = displayMinSpeed + 1e-12;
            }

            // Smooth is checked first, then Sampled; since both were set from one option, at most
            // one of them is true.
            var outputModeLabel = smooth
                ? CommandText.Smooth(languagePreference)
                : sampled
                    ? CommandText.Sampled(languagePreference)
                    : CommandText.Full(languagePreference);
            VelocityMeshBuildResult outputMesh;
            int added;
            // The composite branch builds the mesh and streamlines from block results; the other
            // branch uses the single grid result.
            if (compositeSolveResult is not null)
            {
                outputMesh = VelocityMeshBuilder.CreateComposite(compositeSolveResult.CompositeGrid, compositeSolveResult.BackgroundResult, compositeSolveResult.RefinementResults, rectangle.Plane, sampled, sampleStep, smooth, speedToDisplayScale, doc.ModelAbsoluteTolerance, projected, colorMapPreset);
                // Added is the count of objects placed in the document; zero is reported as a
                // failed visualization, and a legend is built only when something was added.
                added = VelocityMeshBuilder.Add(doc, outputMesh);
                RhinoApp.WriteLine(CommandText.VisualizationDiagnostics(
                    languagePreference,
                    outputModeLabel,
                    sampleStep,
                    compositeSolveResult.StitchedGrid.Nx,
                    compositeSolveResult.StitchedGrid.Ny,
                    added));
                if (added == 0)
                {
                    RhinoApp.WriteLine(CommandText.VisualizationFailed(languagePreference));
                }
                else if (VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out var latestMeshObject, out _))
                {
                    if (latestMeshObject != null)
                    {
                        BuildLegend(doc, latestMeshObject.Attributes, colorMapPreset);
                    }
                }

                // Old streamline objects are removed even when streamlines are off, so a rerun
                // without streamlines does not leave stale ones behind.
                VisualizationObjectLocator.DeleteStreamlineObjects(doc);
                if (streamlinesEnabled)
                {
                    var streamlineCount = StreamlineBuilder.BuildComposite(
                        doc,
                        compositeSolveResult.CompositeGrid,
                        compositeSolveResult.BackgroundResult,
                        compositeSolveResult.RefinementResults,
                        rectangle.Plane,
                        speedToDisplayScale,
                        streamlineSeedSpacing,
                        streamlineMaxSteps);
                    RhinoApp.WriteLine(CommandText.StreamlineDiagnostics(languagePreference, streamlineCount, streamlineSeedSpacing, streamlineMaxSteps));
                    if (streamlineCount == 0)
                    {
                        RhinoApp.WriteLine(CommandText.StreamlineFailed(languagePreference));
                    }
                }
            }
            else
            {
                // The single-grid path passes the background grid and the stitched result, which
                // here is the plain solver output.
                outputMesh = VelocityMeshBuilder.Create(grid, rectangle.Plane, stitchedResult, sampled, sampleStep, smooth, speedToDisplayScale, doc.ModelAbsoluteTolerance, projected, colorMapPreset);
                added = VelocityMeshBuilder.Add(doc, outputMesh);
                RhinoApp.WriteLine(CommandText.VisualizationDiagnostics(
                    languagePreference,
                    outputModeLabel,
                    sampleStep,
                    grid.Nx,
                    grid.Ny,
                    added));
                if (added == 0)
                {
                    RhinoApp.WriteLine(CommandText.VisualizationFailed(languagePreference));
                }
                else if (VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out var latestMeshObject, out _))
                {
                    if (latestMeshObject != null)
                    {
                        BuildLegend(doc, latestMeshObject.Attributes, colorMapPreset);
                    }
                }

                // Same streamline clean-up as the composite branch.
                VisualizationObjectLocator.DeleteStreamlineObjects(doc);
                if (streamlinesEnabled)
                {
                    var streamlineCount = StreamlineBuilder.Build(
                        doc,
                        grid,
                        rectangle.Plane,
                        stitchedResult,
                        speedToDisplayScale,
                        streamlineSeedSpacing,
                        streamlineMaxSteps);
                    RhinoApp.WriteLine(CommandText.StreamlineDiagnostics(languagePreference, streamlineCount, streamlineSeedSpacing, streamlineMaxSteps));
                    if (streamlineCount == 0)
                    {
                        RhinoApp.WriteLine(CommandText.StreamlineFailed(languagePreference));
                    }
                }
            }
            // Section curves are stored with a name and a ResultType user string so they can be
            // found later as solid boundaries.
            if (projected.Count > 0)
            {
                var projectionAttributes = new ObjectAttributes
                {
                    Name = "FastWind_SolidBoundary"
                };
                projectionAttributes.SetUserString("ResultType", "SolidBoundary");
                foreach (var curve in projected)
                {
                    doc.Objects.AddCurve(curve, projectionAttributes);
                }
            }

            doc.Views.Redraw();
            // A non-finite residual is reported as 0.
            var safeResidual = RuntimeCompat.IsFinite(stitchedResult.Residual) ? stitchedResult.Residual : 0.0;
            solveStopwatch.Stop();
            var elapsed = solveStopwatch.Elapsed;
            var modeLabel = parallelEnabled ? "Parallel" : "Serial";
            if (UiText.ResolveLanguage(languagePreference) == UiLanguage.Chinese)
            {
                modeLabel = parallelEnabled ? "并行" : "串行";
            }

            // Threads shown in the report are clamped to the processor count; the solver itself
            // received the entered value.
            var threadUsage = parallelEnabled
                ? Clamp(parallelThreadCount, 1, Environment.ProcessorCount)
                : 1;
            var colorMapLabel = ColorMap.GetDisplayName(colorMapPreset);
            RhinoApp.WriteLine(CommandText.Finished(
                languagePreference,
                stitchedResult.Iterations,
                safeResidual,
                displayMinSpeed,
                displayMaxSpeed,
                added,
                elapsed.TotalSeconds,
                modeLabel,
                threadUsage,
                colorMapLabel));
            RhinoApp.WriteLine(CommandText.VelocityMapping(
                languagePreference,
                speedToLatticeVelocity,
                speedToDisplayScale));

            // The final export writes the displayed mesh's dataset without an iteration number,
            // and the reporter prints its lines and returns Success.
            var exportService = new ResultExportService(exportDirectory);
            var exportOutcome = exportService.Export(outputMesh.ExportDataset);
            return CommandExportReporter.Report(languagePreference, exportOutcome, RhinoApp.WriteLine);
        }
        finally
        {
            // Unhooks the Escape handler on every exit from the solve section, cancel included.
            cancelTracker.Dispose();
        }
    }

    /// <summary>
    /// Builds the wind tunnel rectangle in the flow/side frame from the footprint extents and
    /// multiples of H. With H = 20, s from 0 to 50, t from -10 to 30 and the defaults 5, 15 and 5,
    /// the domain spans s from -100 to 350 and t from -110 to 130, a 450 by 240 rectangle. It
    /// returns false for non-finite or too small spans or an invalid plane, leaving the outputs at
    /// Unset and 0.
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

        // Upstream clearance extends against the flow and downstream clearance along it; side
        // clearance is added on both sides.
        var xMin = sMin - upstreamH * buildingHeight;
        var xMax = sMax + downstreamH * buildingHeight;
        var yMin = tMin - sideH * buildingHeight;
        var yMax = tMax + sideH * buildingHeight;

        width = xMax - xMin;
        height = yMax - yMin;
        // The smallest accepted span is the larger of the model tolerance and a fixed small
        // constant.
        var minimumSpan = Math.Max(modelTolerance, 2.3283064365386963E-10);
        if (!RuntimeCompat.IsFinite(width) || !RuntimeCompat.IsFinite(height) || width <= minimumSpan || height <= minimumSpan)
        {
            return false;
        }

        // The origin is the upstream, minus-side corner. The plane's X axis is the flow and its Y
        // axis the side axis, so its normal is +Z and the rectangle lies on world Z = 0.
        var origin = Point3d.Origin + flowDir * xMin + sideDir * yMin;
        var plane = new Plane(origin, flowDir, sideDir);
        if (!plane.IsValid)
        {
            return false;
        }

        rectangle = new Rectangle3d(plane, new Interval(0.0, width), new Interval(0.0, height));
        return rectangle.IsValid;
    }

    /// <summary>
    /// Holds the counts behind the coverage diagnostics line: covered and total background cells,
    /// their ratio and the largest block ratio.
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
    /// Holds the mean and maximum speed differences between block and background results, and
    /// between stitched and background results.
    /// </summary>
    private sealed class RefinementDifferenceDiagnostics
    {
        public RefinementDifferenceDiagnostics(double blockAverageDelta, double blockMaxDelta, double stitchedAverageDelta, double stitchedMaxDelta)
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
    /// Counts how many background cell centres fall inside any refinement block; 150 of 1200 cells
    /// gives a ratio of 0.125.
    /// </summary>
    private static RefinementCoverageDiagnostics ComputeRefinementCoverageDiagnostics(CompositeGrid compositeGrid)
    {
        var background = compositeGrid.BackgroundGrid;
        var coveredCells = 0;
        var totalCells = background.Nx * background.Ny;
        // Starts at 1, so a grid with no blocks reports a maximum ratio of 1.
        var maxRefinementRatio = 1;
        for (var i = 0; i < compositeGrid.RefinementBlocks.Count; i++)
        {
            maxRefinementRatio = Math.Max(maxRefinementRatio, compositeGrid.RefinementBlocks[i].RefinementRatio);
        }

        for (var i = 0; i < background.Nx; i++)
        {
            for (var j = 0; j < background.Ny; j++)
            {
                var center = background.CellCenter(i, j);
                if (compositeGrid.TryGetCoveringBlock(center.x, center.y, out _))
                {
                    coveredCells++;
                }
            }
        }

        // An empty background grid gives a ratio of 0 instead of a division by zero.
        var ratio = totalCells > 0 ? (double)coveredCells / totalCells : 0.0;
        return new RefinementCoverageDiagnostics(coveredCells, totalCells, ratio, maxRefinementRatio);
    }

    /// <summary>
    /// Compares raw result speeds, with no display scaling, at each covered background cell centre.
    /// Block and stitched differences are each taken against the background and are averaged only
    /// over cells where both samples succeed.
    /// </summary>
    private static RefinementDifferenceDiagnostics ComputeRefinementDifferenceDiagnostics(CompositeSolveResult compositeSolveResult)
    {
        var composite = compositeSolveResult.CompositeGrid;
        var background = composite.BackgroundGrid;
        var blockSum = 0.0;
        var blockMax = 0.0;
        var blockCount = 0;
        var stitchedSum = 0.0;
        var stitchedMax = 0.0;
        var stitchedCount = 0;

        for (var i = 0; i < background.Nx; i++)
        {
            for (var j = 0; j < background.Ny; j++)
            {
                var center = background.CellCenter(i, j);
                // Uncovered cells are skipped, so the averages describe only refined regions.
                if (!composite.TryGetCoveringBlock(center.x, center.y, out var block) || block == null)
                {
                    continue;
                }

                // Uses the block's position in the block list to pick the matching entry in
                // RefinementResults; the bounds check skips any block without a result.
                var blockIndex = IndexOfBlock(composite.RefinementBlocks, block);
                if (blockIndex < 0 || blockIndex >= compositeSolveResult.RefinementResults.Count)
                {
                    continue;
                }

                // Either sample fails on solid or out-of-range points, and then the cell adds
                // nothing to the block sums.
                if (TrySampleSpeed(background, compositeSolveResult.BackgroundResult, center.x, center.y, out var backgroundSpeed)
                    && TrySampleSpeed(block.Grid, compositeSolveResult.RefinementResults[blockIndex], center.x, center.y, out var blockSpeed))
                {
                    var delta = Math.Abs(blockSpeed - backgroundSpeed);
                    blockSum += delta;
                    blockMax = Math.Max(blockMax, delta);
                    blockCount++;
                }

                // The stitched comparison resamples the background on its own, so it can count
                // cells the block comparison skipped, and the other way round.
                if (TrySampleSpeed(compositeSolveResult.StitchedGrid, compositeSolveResult.StitchedResult, center.x, center.y, out var stitchedSpeed)
                    && TrySampleSpeed(background, compositeSolveResult.BackgroundResult, center.x, center.y, out backgroundSpeed))
                {
                    var delta = Math.Abs(stitchedSpeed - backgroundSpeed);
                    stitchedSum += delta;
                    stitchedMax = Math.Max(stitchedMax, delta);
                    stitchedCount++;
                }
            }
        }

        var blockAverageDelta = blockCount > 0 ? blockSum / blockCount : 0.0;
        var stitchedAverageDelta = stitchedCount > 0 ? stitchedSum / stitchedCount : 0.0;
        return new RefinementDifferenceDiagnostics(blockAverageDelta, blockMax, stitchedAverageDelta, stitchedMax);
    }

    /// <summary>
    /// Nearest-cell lookup with no interpolation. It fails outside the grid bounds, on solid cells
    /// of the grid or the result, on cells at least half solid, and on non-finite speeds.
    /// </summary>
    private static bool TrySampleSpeed(SimulationGrid grid, LbmResult result, double x, double y, out double speed)
    {
        speed = 0.0;
        if (x < grid.MinX || x > grid.MaxX || y < grid.MinY || y > grid.MaxY)
        {
            return false;
        }

        // Clamping covers a point exactly on the max edge: with MinX = 0, Dx = 2 and Nx = 50, x =
        // 100 floors to 50 and is clamped to 49.
        var i = Clamp((int)Math.Floor((x - grid.MinX) / grid.Dx), 0, grid.Nx - 1);
        var j = Clamp((int)Math.Floor((y - grid.MinY) / grid.Dy), 0, grid.Ny - 1);
        if (result.IsSolid[i, j] || grid.IsSolid[i, j] || grid.SolidFraction[i, j] >= 0.5)
        {
            return false;
        }

        speed = result.Speed[i, j];
        return RuntimeCompat.IsFinite(speed);
    }

    /// <summary>
    /// Finds a block by reference identity, not by value, so it returns the index of that exact
    /// block instance, or -1 if it is absent.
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
    /// Replaces the legend next to the newest velocity mesh. Old legend objects are deleted first,
    /// and nothing is drawn if no mesh or no valid bounds can be found.
    /// </summary>
    private static void BuildLegend(RhinoDoc doc, ObjectAttributes attributes, ColorMapPreset fallbackPreset)
    {
        VisualizationObjectLocator.DeleteLegendObjects(doc);
        if (!VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out var meshObject, out _)
            || meshObject == null)
        {
            return;
        }

        var visualizationBounds = VisualizationObjectLocator.GetVisualizationBounds(doc, meshObject);
        if (!visualizationBounds.IsValid)
        {
            return;
        }

        var legendOptions = CreateLegendOptions(attributes, fallbackPreset);
        // Sizes the legend from the mesh bounds in world X and Y. For 450 by 240 bounds the height
        // is 196.8, the width is about 10.9, the gap is max(27.3, 18) = 27.3 and the vertical
        // offset is 21.6, so the bar is centred beside the +X edge.
        var legendHeight = Math.Max((visualizationBounds.Max.Y - visualizationBounds.Min.Y) * 0.82, doc.ModelAbsoluteTolerance * 80.0);
        var legendWidth = Math.Max(legendHeight / 18.0, doc.ModelAbsoluteTolerance * 20.0);
        var legendGap = Math.Max(
            legendWidth * 2.5,
            Math.Max(visualizationBounds.Max.X - visualizationBounds.Min.X, doc.ModelAbsoluteTolerance * 100.0) * 0.04);
        var verticalOffset = Math.Max((visualizationBounds.Max.Y - visualizationBounds.Min.Y - legendHeight) * 0.5, 0.0);
        var legendOrigin = new Point3d(
            visualizationBounds.Max.X + legendGap,
            visualizationBounds.Min.Y + verticalOffset,
            visualizationBounds.Min.Z);
        LegendBuilder.Build(doc, legendOrigin, legendWidth, legendHeight, legendOptions);
    }

    /// <summary>
    /// Reads legend settings from user strings on the mesh attributes, falling back to defaults for
    /// missing or unusable values.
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

        // A flat or inverted range is widened by 1e-12 so the legend never has a zero span.
        if (options.MaxValue <= options.MinValue)
        {
            options.MaxValue = options.MinValue + 1e-12;
        }

        // An unparseable or missing ColorMap string falls back to the preset chosen at the prompt.
        options.ColorMapPreset = ColorMap.TryParseDisplayName(attributes.GetUserString("ColorMap"), out var parsedPreset)
            ? parsedPreset
            : fallbackPreset;
        return options;
    }

    /// <summary>
    /// Missing or blank values return the fallback, and everything else is trimmed.
    /// </summary>
    private static string ReadString(ObjectAttributes attributes, string key, string fallback)
    {
        var value = attributes.GetUserString(key);
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Values that fail to parse or are below 2 return the fallback, so tick and segment counts are
    /// always at least 2.
    /// </summary>
    private static int ReadInt(ObjectAttributes attributes, string key, int fallback)
    {
        return int.TryParse(attributes.GetUserString(key), out var value) && value >= 2 ? value : fallback;
    }

    /// <summary>
    /// Unparseable or non-finite values return the fallback.
    /// </summary>
    private static double ReadDouble(ObjectAttributes attributes, string key, double fallback)
    {
        return double.TryParse(attributes.GetUserString(key), out var value) && RuntimeCompat.IsFinite(value) ? value : fallback;
    }

    /// <summary>
    /// Bilingual text table: each entry passes a Chinese and an English string to Pick, and some
    /// entries forward to UiText for the language option labels.
    /// </summary>
    private static class CommandText
    {
        public static string LanguagePrompt(UiLanguage language) => Pick(language, "命令语言", "Command language");
        public static string FollowRhino(UiLanguage language) => UiText.LanguageOptionAuto(language);
        public static string Chinese(UiLanguage language) => UiText.LanguageOptionChinese(language);
        public static string English(UiLanguage language) => UiText.LanguageOptionEnglish(language);
        public static string PluginNotInitialized(UiLanguage language) => Pick(language, "插件尚未初始化。", "Plugin is not initialized.");
        public static string NoLocalLicenseHint(UiLanguage language, string machineCode) => Pick(language, $"[License] 机器码: {machineCode}", $"[License] MachineCode: {machineCode}");
        public static string ActivateLicenseHint(UiLanguage language) => Pick(language, "[License] 请运行 FastWindLicense 查看机器码并导入授权。", "[License] Run FastWindLicense to view the machine code and activate a license.");
        public static string StatusLicenseHint(UiLanguage language) => Pick(language, "[License] 请运行 FastWindLicense 查看当前授权状态。", "[License] Run FastWindLicense to inspect the current license state.");
        public static string SelectBuildings(UiLanguage language) => Pick(language, "选择用于 AIJ 风洞域的建筑 Brep", "Select building Breps for AIJ wind tunnel domain");
        public static string NoValidBreps(UiLanguage language) => Pick(language, "未选中有效的 Brep。", "No valid Breps selected.");
        public static string WindDirectionPrompt(UiLanguage language) => Pick(language, "输入来风方向", "Wind direction input (from direction)");
        public static string PresetDirection(UiLanguage language) => Pick(language, "16方位", "16 Wind direction");
        public static string Angle(UiLanguage language) => Pick(language, "角度", "Angle");
        public static string WindAnglePrompt(UiLanguage language) => Pick(language, "输入来风角度（deg，气象定义：0=N，90=E，顺时针）", "Input wind-from angle (deg, meteorological: 0=N, 90=E, clockwise)");
        public static string PresetDirectionPrompt(UiLanguage language) => Pick(language, "选择预设来风方向", "Select preset wind-from direction");
        public static string InvalidWindDirection(UiLanguage language) => Pick(language, "来风方向无效。", "Invalid wind direction.");
        public static string InvalidSideDirection(UiLanguage language) => Pick(language, "侧向方向无效。", "Invalid side direction.");
        public static string BoundingBoxFailed(UiLanguage language) => Pick(language, "无法计算建筑包围盒。", "Failed to compute building bounding box.");
        public static string BuildingExtentsFailed(UiLanguage language) => Pick(language, "无法计算建筑范围。", "Failed to compute building extents.");
        public static string InitialDomainFailed(UiLanguage language) => Pick(language, "无法生成初始 AIJ 风洞域。", "Failed to compute initial AIJ wind tunnel domain.");
        public static string AdjustTunnelPrompt(UiLanguage language) => Pick(language, "调整 AIJ 风洞倍率（回车确认）", "Adjust AIJ tunnel multipliers (Enter to confirm)");
        public static string InvalidDomainHint(UiLanguage language) => Pick(language, "当前 AIJ 倍率导致风洞域无效，请调整后回车确认。", "Current AIJ multipliers produce an invalid domain. Adjust values and press Enter to confirm.");
        public static string DomainGenerated(UiLanguage language, double h, double upstreamH, double downstreamH, double sideH) => Pick(language, $"AIJ 风洞域已生成。H={h:G4}, 上游={upstreamH:G4}H, 下游={downstreamH:G4}H, 侧向={sideH:G4}H。", $"AIJ wind tunnel domain generated. H={h:G4}, Upstream={upstreamH:G4}H, Downstream={downstreamH:G4}H, Side={sideH:G4}H.");
        public static string WindSpeedAt10m(UiLanguage language) => Pick(language, "输入10m高度风速", "Input wind speed at 10m");
        public static string AnalysisHeight(UiLanguage language) => Pick(language, "输入分析平面高度", "Input analysis height");
        public static string TerrainMode(UiLanguage language) => Pick(language, "选择地形模式", "Select terrain mode");
        public static string TerrainModeAshrae(UiLanguage language) => Pick(language, "ASHRAE", "ASHRAE");
        public static string TerrainModeCustom(UiLanguage language) => Pick(language, "自定义", "Custom");
        public static string AshraeTerrainPrompt(UiLanguage language) => Pick(language, "选择ASHRAE地形类别", "Select ASHRAE terrain category");
        public static string TerrainCategoryA(UiLanguage language) => Pick(language, "大城市中心", "Large city center");
        public static string TerrainCategoryB(UiLanguage language) => Pick(language, "城市/郊区", "Urban/suburban");
        public static string TerrainCategoryC(UiLanguage language) => Pick(language, "开阔地形", "Open terrain");
        public static string TerrainCategoryD(UiLanguage language) => Pick(language, "平坦空旷/水面", "Flat unobstructed/water");
        public static string CustomTerrainExponent(UiLanguage language) => Pick(language, "输入自定义地形幂律指数", "Input custom terrain power-law exponent");
        public static string GradientWindDiagnostics(UiLanguage language, double speedAt10m, double analysisHeight, string terrainLabel, double exponent, double derivedSpeed) => Pick(language,
            $"[GradientWind] 10m风速={speedAt10m:G4} m/s, 分析高度={analysisHeight:G4} m, 地形={terrainLabel}, 指数={exponent:G4}, 换算风速={derivedSpeed:G4} m/s",
            $"[GradientWind] Speed@10m={speedAt10m:G4} m/s, AnalysisHeight={analysisHeight:G4} m, Terrain={terrainLabel}, Exponent={exponent:G4}, DerivedSpeed={derivedSpeed:G4} m/s");
        public static string WindSpeed(UiLanguage language) => Pick(language, "输入风速", "Input wind speed");
        public static string TargetCellSize(UiLanguage language) => Pick(language, "目标网格尺寸", "Target cell size");
        public static string MaxIterations(UiLanguage language) => Pick(language, "最大迭代次数", "Max iterations");
        public static string ResidualThreshold(UiLanguage language) => Pick(language, "残差阈值", "Residual threshold");
        public static string ColorMapPreset(UiLanguage language)
        {
            return Pick(language, "配色预设", "Color map preset");
        }

        public static string ComputeMode(UiLanguage language) => Pick(language, "计算模式", "Compute mode");
        public static string Serial(UiLanguage language) => Pick(language, "串行", "Serial");
        public static string Parallel(UiLanguage language) => Pick(language, "并行", "Parallel");
        public static string ThreadCount(UiLanguage language) => Pick(language, "并行线程数", "Parallel thread count");
        public static string OutputMode(UiLanguage language) => Pick(language, "输出模式", "Output mode");
        public static string Full(UiLanguage language) => Pick(language, "完整", "Full");
        public static string Sampled(UiLanguage language) => Pick(language, "采样", "Sampled");
        public static string Smooth(UiLanguage language) => Pick(language, "平滑", "Smooth");
        public static string SampleStep(UiLanguage language) => Pick(language, "采样步长", "Sample step");
        public static string Refinement(UiLanguage language) => Pick(language, "局部加密", "Local refinement");
        public static string RefinementOff(UiLanguage language) => Pick(language, "关闭", "Off");
        public static string RefinementOn(UiLanguage language) => Pick(language, "开启", "On");
        public static string RefinementLevel(UiLanguage language) => Pick(language, "加密层级", "Refinement level");
        public static string RefinementDistance(UiLanguage language) => Pick(language, "加密距离", "Refinement distance");
        public static string RefinementDiagnostics(UiLanguage language, int blockCount, int stitchedNx, int stitchedNy) =>
            Pick(language, $"[Refinement] Blocks={blockCount}, StitchedGrid={stitchedNx}x{stitchedNy}", $"[Refinement] Blocks={blockCount}, StitchedGrid={stitchedNx}x{stitchedNy}");
        public static string RefinementCoverageDiagnostics(UiLanguage language, int coveredBackgroundCells, int totalBackgroundCells, double coveredRatio, int maxRefinementRatio) =>
            Pick(language,
                $"[Refinement] CoveredCells={coveredBackgroundCells}/{totalBackgroundCells} ({coveredRatio:P1}), MaxRatio={maxRefinementRatio}",
                $"[Refinement] CoveredCells={coveredBackgroundCells}/{totalBackgroundCells} ({coveredRatio:P1}), MaxRatio={maxRefinementRatio}");
        public static string RefinementDifferenceDiagnostics(UiLanguage language, double blockAvgDelta, double blockMaxDelta, double stitchedAvgDelta, double stitchedMaxDelta) =>
            Pick(language,
                $"[RefinementDiff] BlockAvgΔ|u|={blockAvgDelta:E3}, BlockMaxΔ|u|={blockMaxDelta:E3}, StitchedAvgΔ|u|={stitchedAvgDelta:E3}, StitchedMaxΔ|u|={stitchedMaxDelta:E3}",
                $"[RefinementDiff] BlockAvgΔ|u|={blockAvgDelta:E3}, BlockMaxΔ|u|={blockMaxDelta:E3}, StitchedAvgΔ|u|={stitchedAvgDelta:E3}, StitchedMaxΔ|u|={stitchedMaxDelta:E3}");
        public static string NoRefinementBlocks(UiLanguage language) =>
            Pick(language, "[Refinement] 未生成局部加密块，回退到背景网格。", "[Refinement] No refinement blocks were generated; using the background grid.");
        public static string StreamlineOutput(UiLanguage language) => Pick(language, "输出流线", "Output streamlines");
        public static string Yes(UiLanguage language) => Pick(language, "是", "Yes");
        public static string No(UiLanguage language) => Pick(language, "否", "No");
        public static string StreamlineSeedSpacing(UiLanguage language) => Pick(language, "流线种子间距(格)", "Streamline seed spacing (cells)");
        public static string StreamlineMaxSteps(UiLanguage language) => Pick(language, "流线最大步数", "Streamline max steps");
        public static string ProjectionWarning(UiLanguage language, string warning) => Pick(language, "[Projection Warning] " + warning, "[Projection Warning] " + warning);
        public static string StreamlineDiagnostics(UiLanguage language, int count, int seedSpacing, int maxSteps) =>
            Pick(language, $"[Streamline] Added={count}, SeedSpacing={seedSpacing}, MaxSteps={maxSteps}", $"[Streamline] Added={count}, SeedSpacing={seedSpacing}, MaxSteps={maxSteps}");
        public static string StreamlineFailed(UiLanguage language) => Pick(language, "[Streamline] 未加入任何流线对象。", "[Streamline] No streamline objects were added.");
        public static string SolveProgress(UiLanguage language) => Pick(language, "LBM 求解中...", "LBM solving...");
        public static string Diagnostics(
            UiLanguage language,
            int iteration,
            double minRho,
            double maxRho,
            double maxSpeed,
            double avgSpeed,
            double compositeResidual,
            double coarseResidual,
            double fineResidual,
            double interfaceMismatch)
        {
            return Pick(language, $"[LBM] 迭代={iteration} minRho={minRho:F6} maxRho={maxRho:F6} max|u|={maxSpeed:F6} avg|u|={avgSpeed:F6} compRes={compositeResidual:E3} coarseRes={coarseResidual:E3} fineRes={fineResidual:E3} interface={interfaceMismatch:E3}",
                $"[LBM] iter={iteration} minRho={minRho:F6} maxRho={maxRho:F6} max|u|={maxSpeed:F6} avg|u|={avgSpeed:F6} compRes={compositeResidual:E3} coarseRes={coarseResidual:E3} fineRes={fineResidual:E3} interface={interfaceMismatch:E3}");
        }

        public static string Finished(
            UiLanguage language,
            int iterations,
            double residual,
            double minSpeed,
            double maxSpeed,
            int added,
            double seconds,
            string computeModeLabel,
            int threads,
            string colorMapLabel)
        {
            return Pick(language, $"LBM 已完成。Iterations={iterations}, Residual={residual:E3}, SpeedRange=[{minSpeed:G4}, {maxSpeed:G4}] m/s, Output={added} 个 mesh 对象, Time={seconds:F2}s, ComputeMode={computeModeLabel}, Backend=CPU, Threads={threads}, ColorMap={colorMapLabel}。",
                $"LBM finished. Iterations={iterations}, Residual={residual:E3}, SpeedRange=[{minSpeed:G4}, {maxSpeed:G4}] m/s, Output={added} mesh object(s), Time={seconds:F2}s, ComputeMode={computeModeLabel}, Backend=CPU, Threads={threads}, ColorMap={colorMapLabel}.");
        }

        public static string VelocityMapping(UiLanguage language, double toLbm, double toDisplay) =>
            Pick(language, $"Velocity mapping: u_lbm = u_m/s * {toLbm:G6}, u_m/s = u_lbm * {toDisplay:G6}。", $"Velocity mapping: u_lbm = u_m/s * {toLbm:G6}, u_m/s = u_lbm * {toDisplay:G6}.");

        public static string VisualizationDiagnostics(UiLanguage language, string outputMode, int sampleStep, int nx, int ny, int added) =>
            Pick(language, $"[Visualization] 模式={outputMode}, SampleStep={sampleStep}, Grid={nx}x{ny}, Added={added}", $"[Visualization] Mode={outputMode}, SampleStep={sampleStep}, Grid={nx}x{ny}, Added={added}");
        public static string VisualizationFailed(UiLanguage language) =>
            Pick(language, "[Visualization] 速度云图未加入文档。生成的 mesh 可能为空或无效。", "[Visualization] Velocity mesh was not added to the document. The generated mesh may be empty or invalid.");
        public static string ExportDirectoryPrompt(UiLanguage language) => Pick(language, "选择结果保存目录", "Select result export directory");
        public static string ExportDirectoryHint(UiLanguage language, string path) => Pick(language, "结果将保存到: " + path, "Results will be saved to: " + path);
        public static string ExportCsvSaved(UiLanguage language, string path) => Pick(language, "结果 CSV 已保存：" + path, "Result CSV saved: " + path);
        public static string ExportVtkSaved(UiLanguage language, string path) => Pick(language, "结果 VTK 已保存：" + path, "Result VTK saved: " + path);
        public static string ExportFailed(UiLanguage language, string reason) => Pick(language, "结果导出失败：" + reason, "Result export failed: " + reason);
        public static string CancelPrompt(UiLanguage language, int current, int required) =>
            Pick(language,
                $"[Cancel] 已按 ESC {current}/{required} 次，再按 {required - current} 次将结束当前计算。",
                $"[Cancel] ESC pressed {current}/{required}; press {required - current} more time(s) to stop the current solve.");
        public static string Canceled(UiLanguage language) => Pick(language, "已结束当前计算。", "Current solve canceled.");

        /// <summary>
        /// Chinese is returned only when the preference resolves to Chinese; every other resolved
        /// language gets the English text.
        /// </summary>
        private static string Pick(UiLanguage language, string chinese, string english) => UiText.ResolveLanguage(language) == UiLanguage.Chinese ? chinese : english;
    }

    /// <summary>
    /// Counts Escape presses during the solve and reports cancellation only after the third one, so
    /// a single stray press does not stop a long run.
    /// </summary>
    private sealed class SolveCancellationTracker : IDisposable
    {
        /// <summary>
        /// Number of presses needed; the prompt text tells the user how many remain.
        /// </summary>
        private const int EscRequired = 3;
        private int escCount;
        private bool canceled;

        /// <summary>
        /// Subscribes to a static Rhino event, so every instance has to be disposed to release the
        /// handler.
        /// </summary>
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
        /// Returns true only while the count is between 1 and EscRequired - 1, that is, when a
        /// countdown message is useful.
        /// </summary>
        public bool ShouldReportPrompt(out int current, out int required)
        {
            current = escCount;
            required = EscRequired;
            return escCount > 0 && escCount < EscRequired;
        }

        /// <summary>
        /// The count stops at EscRequired, and reaching it sets the flag that ShouldCancel exposes
        /// to the solver; later presses change nothing.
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
    /// Writes the export report through the supplied line writer in the resolved language and
    /// always returns Success, whatever the export outcome.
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
    /// Display conduit that draws the candidate tunnel domain outline while the user is adjusting
    /// it.
    /// </summary>
    private sealed class AijTunnelPreviewConduit : DisplayConduit
    {
        private Rectangle3d _rectangle;
        private bool _hasRectangle;

        public AijTunnelPreviewConduit(Rectangle3d rectangle)
        {
            SetRectangle(rectangle);
        }

        /// <summary>
        /// An invalid rectangle is stored but marked as not drawable, so the conduit simply draws
        /// nothing.
        /// </summary>
        public void SetRectangle(Rectangle3d rectangle)
        {
            _rectangle = rectangle;
            _hasRectangle = rectangle.IsValid;
        }

        /// <summary>
        /// Used when the multipliers give an invalid domain, so no stale outline stays on screen.
        /// </summary>
        public void ClearRectangle()
        {
            _rectangle = Rectangle3d.Unset;
            _hasRectangle = false;
        }

        /// <summary>
        /// Builds a temporary NURBS curve on each draw, disposes it afterward, and draws it in
        /// orange-red at thickness 3 on top of the scene.
        /// </summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!_hasRectangle)
            {
                return;
            }

            using var curve = _rectangle.ToNurbsCurve();
            if (curve is null)
            {
                return;
            }

            e.Display.DrawCurve(curve, System.Drawing.Color.OrangeRed, thickness: 3);
        }
    }
}
