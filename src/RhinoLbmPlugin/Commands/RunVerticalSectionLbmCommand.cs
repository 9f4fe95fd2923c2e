/*
 * Runs a two-dimensional lattice Boltzmann wind simulation on a vertical slice through selected
 * building Breps, entirely inside one Rhino command. RunCommand asks a fixed chain of prompts in
 * order: language, export folder, license check, Breps, section baseline, tunnel size with a live
 * preview, wind profile, and then solver and output settings. Most prompts end the command with
 * their own result when they do not return Success. The section contours become a simulation grid,
 * solved either on a single background grid or on a composite grid with refined blocks, while a
 * cancel tracker and a throttled progress function watch the solve. The result becomes a coloured
 * velocity mesh, a legend, streamlines and boundary curves, and is exported to the chosen folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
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

namespace RhinoLbmPlugin.Commands
{
    public sealed class RunVerticalSectionLbmCommand : Command
    {
        /// <summary>
        /// Console strings for this command. Most entries hand a Chinese and an English text to
        /// Pick, so the language choice made at the first prompt decides every later message.
        /// </summary>
        private static class CommandText
        {
            /// <summary>
            /// Called before any language is chosen, so RunCommand passes RhinoDefault here and
            /// Pick resolves it to whatever UiText reports for the running Rhino.
            /// </summary>
            public static string LanguagePrompt(UiLanguage language) => Pick(language, "命令语言", "Command language");
            public static string FollowRhino(UiLanguage language) => UiText.LanguageOptionAuto(language);
            public static string Chinese(UiLanguage language) => UiText.LanguageOptionChinese(language);
            public static string English(UiLanguage language) => UiText.LanguageOptionEnglish(language);
            public static string PluginNotInitialized(UiLanguage language) =>
                Pick(language, "插件尚未初始化。", "Plugin is not initialized.");
            public static string NoLocalLicenseHint(UiLanguage language, string machineCode) =>
                Pick(language, "[License] 机器码: " + machineCode, "[License] MachineCode: " + machineCode);
            public static string ActivateLicenseHint(UiLanguage language) =>
                Pick(language, "[License] 请运行 FastWindLicense 查看机器码并导入授权。", "[License] Run FastWindLicense to view the machine code and activate a license.");
            public static string StatusLicenseHint(UiLanguage language) =>
                Pick(language, "[License] 请运行 FastWindLicense 查看当前授权状态。", "[License] Run FastWindLicense to inspect the current license state.");
            public static string SelectBuildings(UiLanguage language) =>
                Pick(language, "选择用于垂直剖面分析的建筑 Brep", "Select building Breps for vertical section analysis");
            public static string NoValidBreps(UiLanguage language) =>
                Pick(language, "未选中有效的 Brep。", "No valid Breps selected.");
            public static string SelectSectionStart(UiLanguage language) =>
                Pick(language, "选择剖面基线起点", "Pick section baseline start point");
            public static string SelectSectionEnd(UiLanguage language) =>
                Pick(language, "选择剖面基线终点", "Pick section baseline end point");
            public static string InvalidSectionPlane(UiLanguage language) =>
                Pick(language, "无法生成有效的垂直剖面。", "Failed to create a valid vertical section plane.");
            public static string NoSectionContours(UiLanguage language) =>
                Pick(language, "剖面未切到有效闭合轮廓。", "The section did not produce valid closed contours.");
            public static string DomainFailed(UiLanguage language) =>
                Pick(language, "无法生成垂直剖面计算域。", "Failed to create the vertical section domain.");
            public static string AdjustTunnelPrompt(UiLanguage language) =>
                Pick(language, "调整剖面风洞倍率（回车确认）", "Adjust section tunnel multipliers (Enter to confirm)");
            public static string InvalidDomainHint(UiLanguage language) =>
                Pick(language, "当前倍率导致计算域无效，请调整后回车确认。", "Current multipliers produce an invalid domain. Adjust values and press Enter to confirm.");
            /// <summary>
            /// The three multipliers are printed as factors of H, the building height, not as model
            /// lengths. For example, 5 upstream means five building heights in front of the
            /// contours.
            /// </summary>
            public static string DomainGenerated(UiLanguage language, double h, double upstreamH, double downstreamH, double topH) =>
                Pick(language, $"剖面域已生成。H={h:G4}, 上游={upstreamH:G4}H, 下游={downstreamH:G4}H, 顶部={topH:G4}H。", $"Section domain generated. H={h:G4}, Upstream={upstreamH:G4}H, Downstream={downstreamH:G4}H, Top={topH:G4}H.");
            public static string WindSpeedAt10m(UiLanguage language) =>
                Pick(language, "输入10m高度风速", "Input wind speed at 10m");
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
            /// Reports the inlet wind profile. TopSpeed is the power-law speed evaluated at the
            /// domain top and is shown for information only.
            /// </summary>
            public static string GradientWindDiagnostics(UiLanguage language, double speedAt10m, string terrainLabel, double exponent, double domainTopHeight, double topSpeed) =>
                Pick(language,
                    $"[GradientWind] 10m风速={speedAt10m:G4} m/s, 地形={terrainLabel}, 指数={exponent:G4}, 域顶高度={domainTopHeight:G4} m, 域顶风速={topSpeed:G4} m/s",
                    $"[GradientWind] Speed@10m={speedAt10m:G4} m/s, Terrain={terrainLabel}, Exponent={exponent:G4}, DomainTopHeight={domainTopHeight:G4} m, TopSpeed={topSpeed:G4} m/s");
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
            public static string Full(UiLanguage language) => Pick(language, "完整", "Full");
            public static string Sampled(UiLanguage language) => Pick(language, "采样", "Sampled");
            public static string Smooth(UiLanguage language) => Pick(language, "平滑", "Smooth");
            public static string SampleStep(UiLanguage language) =>
                Pick(language, "采样步长", "Sample step");
            public static string Refinement(UiLanguage language) =>
                Pick(language, "局部加密", "Local refinement");
            public static string RefinementOff(UiLanguage language) => Pick(language, "关闭", "Off");
            public static string RefinementOn(UiLanguage language) => Pick(language, "开启", "On");
            public static string RefinementLevel(UiLanguage language) =>
                Pick(language, "加密层级", "Refinement level");
            public static string RefinementDistance(UiLanguage language) =>
                Pick(language, "加密距离", "Refinement distance");
            public static string NoRefinementBlocks(UiLanguage language) =>
                Pick(language, "[Refinement] 未生成局部加密块，回退到背景网格。", "[Refinement] No refinement blocks were generated; using the background grid.");
            /// <summary>
            /// The stitched size is the grid the composite solver returns after merging the refined
            /// blocks back into one field.
            /// </summary>
            public static string RefinementDiagnostics(UiLanguage language, int blockCount, int stitchedNx, int stitchedNy) =>
                Pick(language, $"[Refinement] Blocks={blockCount}, StitchedGrid={stitchedNx}x{stitchedNy}", $"[Refinement] Blocks={blockCount}, StitchedGrid={stitchedNx}x{stitchedNy}");
            public static string StreamlineOutput(UiLanguage language) =>
                Pick(language, "输出流线", "Output streamlines");
            public static string Yes(UiLanguage language) => Pick(language, "是", "Yes");
            public static string No(UiLanguage language) => Pick(language, "否", "No");
            public static string StreamlineSeedSpacing(UiLanguage language) =>
                Pick(language, "流线种子间距(格)", "Streamline seed spacing (cells)");
            public static string StreamlineMaxSteps(UiLanguage language) =>
                Pick(language, "流线最大步数", "Streamline max steps");
            public static string SectionWarning(UiLanguage language, string warning) =>
                Pick(language, "[Section Warning] " + warning, "[Section Warning] " + warning);
            public static string StreamlineDiagnostics(UiLanguage language, int count, int seedSpacing, int maxSteps) =>
                Pick(language, $"[Streamline] Added={count}, SeedSpacing={seedSpacing}, MaxSteps={maxSteps}", $"[Streamline] Added={count}, SeedSpacing={seedSpacing}, MaxSteps={maxSteps}");
            public static string StreamlineFailed(UiLanguage language) =>
                Pick(language, "[Streamline] 未加入任何流线对象。", "[Streamline] No streamline objects were added.");
            public static string SolveProgress(UiLanguage language) =>
                Pick(language, "LBM 求解中...", "LBM solving...");
            /// <summary>
            /// Fired through DiagnosticsCallback every DiagnosticsStride iterations, which
            /// RunCommand sets to 100. The residual columns separate the composite, coarse and fine
            /// parts and the mismatch at block interfaces.
            /// </summary>
            public static string Diagnostics(UiLanguage language, int iteration, double minRho, double maxRho,
                double maxSpeed, double avgSpeed, double compositeResidual, double coarseResidual,
                double fineResidual, double interfaceMismatch) =>
                Pick(language,
                    $"[LBM] 迭代={iteration} minRho={minRho:F6} maxRho={maxRho:F6} max|u|={maxSpeed:F6} avg|u|={avgSpeed:F6} compRes={compositeResidual:E3} coarseRes={coarseResidual:E3} fineRes={fineResidual:E3} interface={interfaceMismatch:E3}",
                    $"[LBM] iter={iteration} minRho={minRho:F6} maxRho={maxRho:F6} max|u|={maxSpeed:F6} avg|u|={avgSpeed:F6} compRes={compositeResidual:E3} coarseRes={coarseResidual:E3} fineRes={fineResidual:E3} interface={interfaceMismatch:E3}");
            /// <summary>
            /// Speeds arrive here already converted to m/s with speedToDisplayScale. Threads is the
            /// clamped count from RunCommand, not the raw prompt value.
            /// </summary>
            public static string Finished(UiLanguage language, int iterations, double residual,
                double minSpeed, double maxSpeed, int added, double seconds, string computeModeLabel,
                int threads, string colorMapLabel) =>
                Pick(language,
                    $"垂直剖面 LBM 已完成。Iterations={iterations}, Residual={residual:E3}, SpeedRange=[{minSpeed:G4}, {maxSpeed:G4}] m/s, Output={added} 个 mesh 对象, Time={seconds:F2}s, ComputeMode={computeModeLabel}, Backend=CPU, Threads={threads}, ColorMap={colorMapLabel}。",
                    $"Vertical-section LBM finished. Iterations={iterations}, Residual={residual:E3}, SpeedRange=[{minSpeed:G4}, {maxSpeed:G4}] m/s, Output={added} mesh object(s), Time={seconds:F2}s, ComputeMode={computeModeLabel}, Backend=CPU, Threads={threads}, ColorMap={colorMapLabel}.");
            /// <summary>
            /// Prints both factors of the velocity conversion so a user can move values between
            /// lattice units and m/s. The two factors are reciprocals of each other.
            /// </summary>
            public static string VelocityMapping(UiLanguage language, double toLbm, double toDisplay) =>
                Pick(language,
                    $"Velocity mapping: u_lbm = u_m/s * {toLbm:G6}, u_m/s = u_lbm * {toDisplay:G6}。",
                    $"Velocity mapping: u_lbm = u_m/s * {toLbm:G6}, u_m/s = u_lbm * {toDisplay:G6}.");
            public static string VisualizationDiagnostics(UiLanguage language, string outputMode, int sampleStep, int nx, int ny, int added) =>
                Pick(language,
                    $"[Visualization] 模式={outputMode}, SampleStep={sampleStep}, Grid={nx}x{ny}, Added={added}",
                    $"[Visualization] Mode={outputMode}, SampleStep={sampleStep}, Grid={nx}x{ny}, Added={added}");
            public static string VisualizationFailed(UiLanguage language) =>
                Pick(language,
                    "[Visualization] 速度云图未加入文档。生成的 mesh 可能为空或无效。",
                    "[Visualization] Velocity mesh was not added to the document. The generated mesh may be empty or invalid.");
            public static string ExportDirectoryPrompt(UiLanguage language) =>
                Pick(language, "选择结果保存目录", "Select result export directory");
            public static string ExportDirectoryHint(UiLanguage language, string path) =>
                Pick(language, "结果将保存到: " + path, "Results will be saved to: " + path);
            /// <summary>
            /// The remaining count is required minus current. For example, after the first Escape
            /// with three required, the message says 1/3 and asks for 2 more presses.
            /// </summary>
            public static string CancelPrompt(UiLanguage language, int current, int required) =>
                Pick(language, $"[Cancel] 已按 ESC {current}/{required} 次，再按 {required - current} 次将结束当前计算。", $"[Cancel] ESC pressed {current}/{required}; press {required - current} more time(s) to stop the current solve.");
            public static string Canceled(UiLanguage language) =>
                Pick(language, "已结束当前计算。", "Current solve canceled.");
            /// <summary>
            /// UiText.ResolveLanguage turns RhinoDefault into a concrete language. Only a result of
            /// Chinese picks the first text; every other result falls back to English.
            /// </summary>
            private static string Pick(UiLanguage language, string chinese, string english) =>
                UiText.ResolveLanguage(language) == UiLanguage.Chinese ? chinese : english;
        }

        /// <summary>
        /// Counts Escape presses during a solve and asks for several presses to stop, so a single
        /// stray press does not discard a long run. It hooks a static Rhino event, so it must be
        /// disposed; RunCommand does this in its outer finally.
        /// </summary>
        private sealed class SolveCancellationTracker : IDisposable
        {
            /// <summary>
            /// Number of Escape presses that turns the cancel flag on.
            /// </summary>
            private const int EscRequired = 3;
            /// <summary>
            /// Press count. It stops growing at EscRequired because the handler returns early once
            /// that count is reached.
            /// </summary>
            private int escCount;
            private bool canceled;

            /// <summary>
            /// Subscribing to a static event keeps this instance reachable from RhinoApp until
            /// Dispose removes the handler.
            /// </summary>
            public SolveCancellationTracker()
            {
                RhinoApp.EscapeKeyPressed += OnEscapeKeyPressed;
            }

            /// <summary>
            /// The solver polls this through LbmParameters.ShouldCancel. It stays true once set.
            /// </summary>
            public bool ShouldCancel => canceled;

            public void Dispose()
            {
                RhinoApp.EscapeKeyPressed -= OnEscapeKeyPressed;
            }

            public void OnUiPumped()
            {
            }

            /// <summary>
            /// True only while the count is 1 or 2. After the third press cancellation takes over
            /// and no further prompt is needed. The out values feed CommandText.CancelPrompt.
            /// </summary>
            public bool ShouldReportPrompt(out int current, out int required)
            {
                current = escCount;
                required = EscRequired;
                return escCount > 0 && escCount < EscRequired;
            }

            /// <summary>
            /// Runs when Rhino raises EscapeKeyPressed, which can happen while RhinoApp.Wait pumps
            /// messages inside the progress callback. The third press sets canceled; later presses
            /// are ignored.
            /// </summary>
            private void OnEscapeKeyPressed(object sender, EventArgs e)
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
        /// Draws the candidate wind-tunnel outline in the viewport while the user adjusts
        /// multipliers. Nothing is added to the document until the user confirms.
        /// </summary>
        private sealed class SectionPreviewConduit : DisplayConduit
        {
            private Rectangle3d _rectangle;
            /// <summary>
            /// Gates drawing, so an invalid or cleared rectangle draws nothing instead of a broken
            /// curve.
            /// </summary>
            private bool _hasRectangle;

            public SectionPreviewConduit(Rectangle3d rectangle)
            {
                SetRectangle(rectangle);
            }

            /// <summary>
            /// An invalid rectangle is stored but hidden, because the flag takes the rectangle's
            /// IsValid.
            /// </summary>
            public void SetRectangle(Rectangle3d rectangle)
            {
                _rectangle = rectangle;
                _hasRectangle = rectangle.IsValid;
            }

            /// <summary>
            /// Used when the current multipliers give no valid domain, so the viewport does not
            /// keep showing an outline that will not be used.
            /// </summary>
            public void ClearRectangle()
            {
                _rectangle = Rectangle3d.Unset;
                _hasRectangle = false;
            }

            /// <summary>
            /// Rebuilds a NURBS curve on every redraw and disposes it after drawing. Drawing in the
            /// foreground puts the outline in orange-red at width 3 over shaded geometry.
            /// </summary>
            protected override void DrawForeground(DrawEventArgs e)
            {
                if (!_hasRectangle)
                {
                    return;
                }

                using NurbsCurve domainCurve = _rectangle.ToNurbsCurve();
                // A rectangle that cannot convert to a curve is skipped for this frame instead of
                // throwing.
                if (domainCurve == null)
                {
                    return;
                }
                e.Display.DrawCurve(domainCurve, Color.OrangeRed, 3);
            }
        }

        /// <summary>
        /// Also passed to the license gate as the command identifier, so renaming the command
        /// changes what license validation sees.
        /// </summary>
        public override string EnglishName => "FastWindSection";

        /// <summary>
        /// The minimum is tested first, so when min exceeds max the result is min. For example,
        /// Clamp(7, 0, 5) gives 5 and Clamp(-2, 0, 5) gives 0.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Everything runs synchronously on Rhino's command thread. The tunnel size, wind profile
        /// and settings gathered by the prompts are captured by the solver callbacks, so their
        /// values must be final before the parameters are built.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            UiLanguage languagePreference = UiLanguage.RhinoDefault;
            GetOption languageOption = new GetOption();
            // No language has been chosen yet, so this prompt uses RhinoDefault wording.
            languageOption.SetCommandPrompt(CommandText.LanguagePrompt(languagePreference));
            languageOption.AddOption(CommandText.FollowRhino(languagePreference));
            int chineseOption = languageOption.AddOption(CommandText.Chinese(languagePreference));
            int englishOption = languageOption.AddOption(CommandText.English(languagePreference));
            // Enter is allowed, so Get can succeed with no option picked.
            languageOption.AcceptNothing(true);
            languageOption.Get();
            if (languageOption.CommandResult() != Result.Success)
            {
                return languageOption.CommandResult();
            }
            // Any index other than the Chinese or English option, including the result when Enter
            // is pressed, falls back to RhinoDefault.
            int languageIndex = languageOption.OptionIndex();
            languagePreference = languageIndex == chineseOption
                ? UiLanguage.Chinese
                : (languageIndex == englishOption ? UiLanguage.English : UiLanguage.RhinoDefault);

            // Starts from the base export directory. A cancelled or blank answer leaves this value
            // unchanged.
            string exportDirectory = ResultExportPaths.GetBaseDirectory();
            GetString exportDirectoryPrompt = new GetString();
            exportDirectoryPrompt.SetCommandPrompt(CommandText.ExportDirectoryPrompt(languagePreference));
            exportDirectoryPrompt.SetDefaultString(exportDirectory);
            exportDirectoryPrompt.Get();
            // A non-Success result here does not end the command. It only skips the folder change,
            // so Escape at this prompt still continues with the default folder.
            if (exportDirectoryPrompt.CommandResult() == Result.Success)
            {
                string selectedDirectory = exportDirectoryPrompt.StringResult()?.Trim();
                if (!string.IsNullOrWhiteSpace(selectedDirectory))
                {
                    // CreateDirectory also succeeds when the folder already exists. Any exception
                    // leaves exportDirectory at its previous value with no message, and the line
                    // after this block shows which folder is actually used.
                    try
                    {
                        Directory.CreateDirectory(selectedDirectory);
                        exportDirectory = selectedDirectory;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            RhinoApp.WriteLine(CommandText.ExportDirectoryHint(languagePreference, exportDirectory));

            var plugin = Plugin.Instance;
            // Licensing and later helpers rely on the plugin singleton, so a missing instance ends
            // the command with Failure before any geometry is selected.
            if (plugin == null)
            {
                RhinoApp.WriteLine(CommandText.PluginNotInitialized(languagePreference));
                return Result.Failure;
            }
            // The asynchronous validation is waited on synchronously, so the command thread blocks
            // until the license decision returns.
            var licenseDecision = plugin.LicenseGate.ValidateForCommandAsync(EnglishName).GetAwaiter().GetResult();
            if (!licenseDecision.IsAllowed)
            {
                RhinoApp.WriteLine("[License] " + licenseDecision.Message);
                // Only the no-local-license case prints the machine code. Every other rejection
                // points the user to the license status instead.
                if (licenseDecision.Status == Licensing.ValidationStatus.NoLocalLicense)
                {
                    RhinoApp.WriteLine(CommandText.NoLocalLicenseHint(languagePreference, plugin.LicenseGate.GetMachineCode()));
                    RhinoApp.WriteLine(CommandText.ActivateLicenseHint(languagePreference));
                }
                else
                {
                    RhinoApp.WriteLine(CommandText.StatusLicenseHint(languagePreference));
                }

                // A license rejection returns Cancel rather than Failure.
                return Result.Cancel;
            }

            GetObject getBuildings = new GetObject();
            getBuildings.SetCommandPrompt(CommandText.SelectBuildings(languagePreference));
            getBuildings.GeometryFilter = ObjectType.Brep;
            // At least one object is required. An upper limit of 0 means there is no maximum
            // number of objects.
            getBuildings.GetMultiple(1, 0);
            if (getBuildings.CommandResult() != Result.Success)
            {
                return getBuildings.CommandResult();
            }

            // The helper may drop references that do not yield usable Breps, so an empty list is
            // possible even after a successful selection.
            IReadOnlyList<Brep> buildings = BrepProjector.ExtractBreps(EnumerateObjRefs(getBuildings));
            if (buildings.Count == 0)
            {
                RhinoApp.WriteLine(CommandText.NoValidBreps(languagePreference));
                return Result.Failure;
            }

            GetPoint getStart = new GetPoint();
            getStart.SetCommandPrompt(CommandText.SelectSectionStart(languagePreference));
            getStart.Get();
            if (getStart.CommandResult() != Result.Success)
            {
                return getStart.CommandResult();
            }

            GetPoint getEnd = new GetPoint();
            getEnd.SetCommandPrompt(CommandText.SelectSectionEnd(languagePreference));
            // Draws a rubber-band line from the first point while the second point is picked.
            getEnd.SetBasePoint(getStart.Point(), true);
            getEnd.DrawLineFromPoint(getStart.Point(), true);
            getEnd.Get();
            if (getEnd.CommandResult() != Result.Success)
            {
                return getEnd.CommandResult();
            }

            // The plane takes the baseline's horizontal direction as its X axis and world Z as its
            // Y axis. Two points that coincide in plan view give no direction and fail here.
            if (!TryCreateVerticalSectionPlane(getStart.Point(), getEnd.Point(), out Plane sectionPlane))
            {
                RhinoApp.WriteLine(CommandText.InvalidSectionPlane(languagePreference));
                return Result.Failure;
            }

            // Warnings are printed before the empty check, so the user sees why contours may have
            // been lost.
            IReadOnlyList<Curve> sectioned = BrepProjector.SectionToClosedCurves(
                buildings, sectionPlane, doc, out List<string> sectionWarnings);
            foreach (string warning in sectionWarnings)
            {
                RhinoApp.WriteLine(CommandText.SectionWarning(languagePreference, warning));
            }

            if (sectioned.Count == 0)
            {
                RhinoApp.WriteLine(CommandText.NoSectionContours(languagePreference));
                return Result.Failure;
            }

            // The minimum section height is discarded because the tunnel floor is fixed at height
            // 0 in TryCreateSectionRectangle.
            if (!TryGetSectionBounds(sectionPlane, sectioned, out double contourMinX, out _, out double contourMaxX, out double contourMaxY))
            {
                RhinoApp.WriteLine(CommandText.NoSectionContours(languagePreference));
                return Result.Failure;
            }

            // Keeps H above zero for flat or buried contours. For example, with a tolerance of
            // 0.001 the floor is 0.1, so the multipliers below never collapse to zero length.
            double buildingHeight = Math.Max(contourMaxY, doc.ModelAbsoluteTolerance * 100.0);
            // The defaults are 5H upstream, 15H downstream and 5H above the tallest contour.
            double upstreamH = 5.0;
            double downstreamH = 15.0;
            double topH = 5.0;
            // Each multiplier is limited to the range 0 to 100 by the option itself.
            OptionDouble upstreamOption = new OptionDouble(upstreamH, 0.0, 100.0);
            OptionDouble downstreamOption = new OptionDouble(downstreamH, 0.0, 100.0);
            OptionDouble topOption = new OptionDouble(topH, 0.0, 100.0);

            // Builds the starting tunnel. For example, contours spanning x 0 to 20 with top 30
            // give H = 30, x0 = -150, x1 = 470 and y1 = 180, so width is 620 and height is 180.
            if (!TryCreateSectionRectangle(
                    contourMinX,
                    contourMaxX,
                    contourMaxY,
                    buildingHeight,
                    upstreamOption.CurrentValue,
                    downstreamOption.CurrentValue,
                    topOption.CurrentValue,
                    doc.ModelAbsoluteTolerance,
                    sectionPlane,
                    out Rectangle3d rectangle,
                    out double width,
                    out double height))
            {
                RhinoApp.WriteLine(CommandText.DomainFailed(languagePreference));
                return Result.Failure;
            }

            GetOption adjustTunnelOption = new GetOption();
            adjustTunnelOption.SetCommandPrompt(CommandText.AdjustTunnelPrompt(languagePreference));
            adjustTunnelOption.AddOptionDouble("UpstreamH", ref upstreamOption);
            adjustTunnelOption.AddOptionDouble("DownstreamH", ref downstreamOption);
            adjustTunnelOption.AddOptionDouble("TopH", ref topOption);
            adjustTunnelOption.AcceptNothing(true);

            // The preview starts enabled with the initial rectangle, and the redraw shows it
            // before the first option prompt.
            SectionPreviewConduit previewConduit = new SectionPreviewConduit(rectangle)
            {
                Enabled = true,
            };
            doc.Views.Redraw();
            // The finally block turns the preview off on every exit, including a cancelled prompt
            // inside the loop.
            try
            {
                while (true)
                {
                    // Each click on a multiplier updates the OptionDouble and returns an Option
                    // result. Enter returns Nothing. Escape returns a non-Success command result
                    // and leaves the command.
                    GetResult tunnelResult = adjustTunnelOption.Get();
                    if (adjustTunnelOption.CommandResult() != Result.Success)
                    {
                        return adjustTunnelOption.CommandResult();
                    }

                    // Rebuilds the tunnel after every change, so the preview always follows the
                    // current multipliers.
                    if (!TryCreateSectionRectangle(
                            contourMinX,
                            contourMaxX,
                            contourMaxY,
                            buildingHeight,
                            upstreamOption.CurrentValue,
                            downstreamOption.CurrentValue,
                            topOption.CurrentValue,
                            doc.ModelAbsoluteTolerance,
                            sectionPlane,
                            out Rectangle3d adjustedRectangle,
                            out double adjustedWidth,
                            out double adjustedHeight))
                    {
                        // For an invalid domain the preview is cleared and the loop continues.
                        // Width, height and rectangle keep their last valid values, and Enter does
                        // not exit until a valid rebuild happens.
                        previewConduit.ClearRectangle();
                        doc.Views.Redraw();
                        RhinoApp.WriteLine(CommandText.InvalidDomainHint(languagePreference));
                        continue;
                    }

                    rectangle = adjustedRectangle;
                    width = adjustedWidth;
                    height = adjustedHeight;
                    previewConduit.SetRectangle(rectangle);
                    doc.Views.Redraw();

                    // The loop exits only after a successful rebuild on an Enter press, so the
                    // rectangle used from here on always matches the confirmed multipliers.
                    if (tunnelResult == GetResult.Nothing)
                    {
                        break;
                    }
                }

                // These copies are used only for the DomainGenerated message. The rectangle itself
                // was already rebuilt from the option values.
                upstreamH = upstreamOption.CurrentValue;
                downstreamH = downstreamOption.CurrentValue;
                topH = topOption.CurrentValue;
            }
            finally
            {
                previewConduit.Enabled = false;
                doc.Views.Redraw();
            }

            using NurbsCurve domainCurve = rectangle.ToNurbsCurve();
            // The confirmed tunnel outline is added as a named curve. If the rectangle fails to
            // convert, the outline is skipped but the command continues.
            if (domainCurve != null)
            {
                var domainAttributes = new ObjectAttributes
                {
                    Name = "FastWindSection_Domain",
                };
                doc.Objects.AddCurve(domainCurve, domainAttributes);
            }
            RhinoApp.WriteLine(CommandText.DomainGenerated(languagePreference, buildingHeight, upstreamH, downstreamH, topH));

            // Defaults are 5 m/s at 10 m, terrain category C, and 0.16 for the custom exponent.
            // The ASHRAE branch replaces terrainExponent with the category's exponent.
            double windSpeedAt10m = 5.0;
            AshraeTerrainCategory terrainCategory = AshraeTerrainCategory.C;
            double terrainExponent = 0.0;
            string terrainLabel = string.Empty;
            double customTerrainExponent = 0.16;
            GetNumber windSpeedPrompt = new GetNumber();
            windSpeedPrompt.SetCommandPrompt(CommandText.WindSpeedAt10m(languagePreference));
            windSpeedPrompt.SetDefaultNumber(windSpeedAt10m);
            // The limit is strict, so the speed must be greater than 0.0001.
            windSpeedPrompt.SetLowerLimit(0.0001, true);
            windSpeedPrompt.Get();
            if (windSpeedPrompt.CommandResult() != Result.Success)
            {
                return windSpeedPrompt.CommandResult();
            }
            windSpeedAt10m = windSpeedPrompt.Number();

            GetOption terrainModeOption = new GetOption();
            terrainModeOption.SetCommandPrompt(CommandText.TerrainMode(languagePreference));
            terrainModeOption.AddOption(CommandText.TerrainModeAshrae(languagePreference));
            int customTerrainModeOptionIndex = terrainModeOption.AddOption(CommandText.TerrainModeCustom(languagePreference));
            terrainModeOption.AcceptNothing(true);
            terrainModeOption.Get();
            if (terrainModeOption.CommandResult() != Result.Success)
            {
                return terrainModeOption.CommandResult();
            }

            // Any result other than the Custom option, including Enter, selects the category path.
            bool useAshraeTerrain = terrainModeOption.OptionIndex() != customTerrainModeOptionIndex;
            if (useAshraeTerrain)
            {
                GetOption terrainPrompt = new GetOption();
                terrainPrompt.SetCommandPrompt(CommandText.AshraeTerrainPrompt(languagePreference));
                int terrainAOption = terrainPrompt.AddOption("A", CommandText.TerrainCategoryA(languagePreference));
                int terrainBOption = terrainPrompt.AddOption("B", CommandText.TerrainCategoryB(languagePreference));
                int terrainCOption = terrainPrompt.AddOption("C", CommandText.TerrainCategoryC(languagePreference));
                int terrainDOption = terrainPrompt.AddOption("D", CommandText.TerrainCategoryD(languagePreference));
                terrainPrompt.AcceptNothing(true);
                terrainPrompt.Get();
                if (terrainPrompt.CommandResult() != Result.Success)
                {
                    return terrainPrompt.CommandResult();
                }

                // Options A, B and D are tested explicitly. Anything else, including Enter, gives
                // category C.
                int terrainIndex = terrainPrompt.OptionIndex();
                if (terrainIndex == terrainAOption)
                {
                    terrainCategory = AshraeTerrainCategory.A;
                }
                else if (terrainIndex == terrainBOption)
                {
                    terrainCategory = AshraeTerrainCategory.B;
                }
                else if (terrainIndex == terrainDOption)
                {
                    terrainCategory = AshraeTerrainCategory.D;
                }
                else
                {
                    terrainCategory = AshraeTerrainCategory.C;
                }
                terrainExponent = GradientWindProfile.GetExponent(terrainCategory);
            }
            else
            {
                GetNumber terrainExponentPrompt = new GetNumber();
                terrainExponentPrompt.SetCommandPrompt(CommandText.CustomTerrainExponent(languagePreference));
                terrainExponentPrompt.SetDefaultNumber(customTerrainExponent);
                // A strict limit, so the exponent must exceed 0.01.
                terrainExponentPrompt.SetLowerLimit(0.01, true);
                terrainExponentPrompt.Get();
                if (terrainExponentPrompt.CommandResult() != Result.Success)
                {
                    return terrainExponentPrompt.CommandResult();
                }
                customTerrainExponent = terrainExponentPrompt.Number();
                terrainExponent = customTerrainExponent;
            }

            // The fallback arm returns the category C label for any enum value outside the four
            // listed.
            terrainLabel = useAshraeTerrain
                ? terrainCategory switch
                {
                    AshraeTerrainCategory.A => CommandText.TerrainCategoryA(languagePreference),
                    AshraeTerrainCategory.B => CommandText.TerrainCategoryB(languagePreference),
                    AshraeTerrainCategory.C => CommandText.TerrainCategoryC(languagePreference),
                    AshraeTerrainCategory.D => CommandText.TerrainCategoryD(languagePreference),
                    _ => CommandText.TerrainCategoryC(languagePreference)
                }
                : CommandText.TerrainModeCustom(languagePreference);

            // Evaluates at least at 10 m. For example, a 6 m tall tunnel still reports the speed
            // at 10 m, which equals the entered reference speed.
            double domainTopHeight = Math.Max(rectangle.Height, 10.0);
            // This value is used only in the diagnostic line below. The solver's inlet speeds come
            // from the per-cell loop and InletProfile further down.
            double speedAtTopInlet = GradientWindProfile.EvaluateSpeedAtHeight(
                windSpeedAt10m,
                domainTopHeight,
                terrainExponent);
            RhinoApp.WriteLine(
                CommandText.GradientWindDiagnostics(
                    languagePreference,
                    windSpeedAt10m,
                    terrainLabel,
                    terrainExponent,
                    domainTopHeight,
                    speedAtTopInlet));

            // Aims for about 120 cells along the longer side. For example, a 620 by 180 tunnel
            // gives about 5.17 per cell.
            double targetCellSize = Math.Max(width, height) / 120.0;
            int maxIter = 12000;
            double residualThreshold = 1e-6;
            // The option prompts below overwrite the output mode, refinement, compute mode and
            // streamline flags even when Enter is pressed. For those flags, these initial values
            // are not what the prompts show as defaults.
            bool useSampledOutput = false;
            bool useSmoothOutput = true;
            int sampleStep = 4;
            bool useRefinement = true;
            int refinementLevel = 1;
            // Six default cells, computed before the user edits the cell size. For example, 5.17
            // gives about 31, and the refinement prompt offers that value as its default.
            double refinementDistance = targetCellSize * 6.0;
            bool enableStreamlines = true;
            int streamlineSeedSpacing = 4;
            int streamlineMaxSteps = 350;
            bool useParallel = false;
            int threadCount = Environment.ProcessorCount;

            ColorMapPreset colorMapPreset = ColorMapPreset.Velocity2;

            var targetCellSizeInput = new GetNumber();
            targetCellSizeInput.SetCommandPrompt(CommandText.TargetCellSize(languagePreference));
            targetCellSizeInput.SetDefaultNumber(targetCellSize);
            // The cell size must exceed ten times the model tolerance.
            targetCellSizeInput.SetLowerLimit(doc.ModelAbsoluteTolerance * 10.0, true);
            targetCellSizeInput.Get();
            if (targetCellSizeInput.CommandResult() != Result.Success)
                return targetCellSizeInput.CommandResult();
            targetCellSize = targetCellSizeInput.Number();

            var maxIterationsInput = new GetInteger();
            maxIterationsInput.SetCommandPrompt(CommandText.MaxIterations(languagePreference));
            maxIterationsInput.SetDefaultInteger(maxIter);
            maxIterationsInput.SetLowerLimit(1, true);
            maxIterationsInput.Get();
            if (maxIterationsInput.CommandResult() != Result.Success)
                return maxIterationsInput.CommandResult();
            maxIter = maxIterationsInput.Number();

            var residualThresholdInput = new GetNumber();
            residualThresholdInput.SetCommandPrompt(CommandText.ResidualThreshold(languagePreference));
            residualThresholdInput.SetDefaultNumber(residualThreshold);
            residualThresholdInput.SetLowerLimit(1e-12, true);
            residualThresholdInput.Get();
            if (residualThresholdInput.CommandResult() != Result.Success)
                return residualThresholdInput.CommandResult();
            residualThreshold = residualThresholdInput.Number();

            var colorMapOption = new GetOption();
            colorMapOption.SetCommandPrompt(CommandText.ColorMapPreset(languagePreference));
            int velocity2OptionIndex = colorMapOption.AddOption("Velocity2");
            int viridisOptionIndex = colorMapOption.AddOption("Viridis");
            int cividisOptionIndex = colorMapOption.AddOption("Cividis");
            int turboOptionIndex = colorMapOption.AddOption("Turbo");
            int bupuOptionIndex = colorMapOption.AddOption("BuPu");
            colorMapOption.AcceptNothing(true);
            colorMapOption.Get();
            if (colorMapOption.CommandResult() != Result.Success)
                return colorMapOption.CommandResult();
            // Any unmatched index, including Enter, falls back to Velocity2.
            int colorMapIndex = colorMapOption.OptionIndex();
            if (colorMapIndex == velocity2OptionIndex)
                colorMapPreset = ColorMapPreset.Velocity2;
            else if (colorMapIndex == viridisOptionIndex)
                colorMapPreset = ColorMapPreset.Viridis;
            else if (colorMapIndex == cividisOptionIndex)
                colorMapPreset = ColorMapPreset.Cividis;
            else if (colorMapIndex == turboOptionIndex)
                colorMapPreset = ColorMapPreset.Turbo;
            else if (colorMapIndex == bupuOptionIndex)
                colorMapPreset = ColorMapPreset.BuPu;
            else
                colorMapPreset = ColorMapPreset.Velocity2;

            var computeModeOption = new GetOption();
            computeModeOption.SetCommandPrompt(CommandText.ComputeMode(languagePreference));
            computeModeOption.AddOption(CommandText.Serial(languagePreference));
            int parallelComputeModeIndex = computeModeOption.AddOption(CommandText.Parallel(languagePreference));
            computeModeOption.AcceptNothing(true);
            computeModeOption.Get();
            if (computeModeOption.CommandResult() != Result.Success)
                return computeModeOption.CommandResult();
            // Enter, or picking Serial, leaves parallel mode off.
            useParallel = computeModeOption.OptionIndex() == parallelComputeModeIndex;

            if (useParallel)
            {
                var threadCountInput = new GetInteger();
                threadCountInput.SetCommandPrompt(CommandText.ThreadCount(languagePreference));
                threadCountInput.SetDefaultInteger(threadCount);
                threadCountInput.SetLowerLimit(1, true);
                threadCountInput.Get();
                if (threadCountInput.CommandResult() != Result.Success)
                    return threadCountInput.CommandResult();
                // The thread count is not capped here. It is passed to the solver as entered and
                // is clamped only for the final summary.
                threadCount = threadCountInput.Number();
            }

            var outputModeOption = new GetOption();
            outputModeOption.SetCommandPrompt(CommandText.OutputMode(languagePreference));
            outputModeOption.AddOption(CommandText.Full(languagePreference));
            int sampledOutputOptionIndex = outputModeOption.AddOption(CommandText.Sampled(languagePreference));
            int smoothOutputOptionIndex = outputModeOption.AddOption(CommandText.Smooth(languagePreference));
            outputModeOption.AcceptNothing(true);
            outputModeOption.Get();
            if (outputModeOption.CommandResult() != Result.Success)
                return outputModeOption.CommandResult();
            // Both flags compare against their own option index, so at most one can be true. Enter
            // or Full leaves both false, which means full output.
            useSampledOutput = outputModeOption.OptionIndex() == sampledOutputOptionIndex;
            useSmoothOutput = outputModeOption.OptionIndex() == smoothOutputOptionIndex;

            if (useSampledOutput)
            {
                var sampleStepInput = new GetInteger();
                sampleStepInput.SetCommandPrompt(CommandText.SampleStep(languagePreference));
                sampleStepInput.SetDefaultInteger(sampleStep);
                sampleStepInput.SetLowerLimit(1, true);
                sampleStepInput.Get();
                if (sampleStepInput.CommandResult() != Result.Success)
                    return sampleStepInput.CommandResult();
                sampleStep = sampleStepInput.Number();
            }

            var refinementOption = new GetOption();
            refinementOption.SetCommandPrompt(CommandText.Refinement(languagePreference));
            refinementOption.AddOption(CommandText.RefinementOff(languagePreference));
            int refinementOnOptionIndex = refinementOption.AddOption(CommandText.RefinementOn(languagePreference));
            refinementOption.AcceptNothing(true);
            refinementOption.Get();
            if (refinementOption.CommandResult() != Result.Success)
                return refinementOption.CommandResult();
            // Enter, or picking Off, turns refinement off even though the initial value was true.
            useRefinement = refinementOption.OptionIndex() == refinementOnOptionIndex;

            if (useRefinement)
            {
                var refinementLevelInput = new GetInteger();
                refinementLevelInput.SetCommandPrompt(CommandText.RefinementLevel(languagePreference));
                refinementLevelInput.SetDefaultInteger(refinementLevel);
                refinementLevelInput.SetLowerLimit(1, true);
                refinementLevelInput.Get();
                if (refinementLevelInput.CommandResult() != Result.Success)
                    return refinementLevelInput.CommandResult();
                refinementLevel = refinementLevelInput.Number();

                var refinementDistanceInput = new GetNumber();
                refinementDistanceInput.SetCommandPrompt(CommandText.RefinementDistance(languagePreference));
                refinementDistanceInput.SetDefaultNumber(refinementDistance);
                // The second argument is false, so a distance of exactly 0 is accepted.
                refinementDistanceInput.SetLowerLimit(0.0, false);
                refinementDistanceInput.Get();
                if (refinementDistanceInput.CommandResult() != Result.Success)
                    return refinementDistanceInput.CommandResult();
                refinementDistance = refinementDistanceInput.Number();
            }

            var streamlineOption = new GetOption();
            streamlineOption.SetCommandPrompt(CommandText.StreamlineOutput(languagePreference));
            int streamlineYesOptionIndex = streamlineOption.AddOption(CommandText.Yes(languagePreference));
            streamlineOption.AddOption(CommandText.No(languagePreference));
            streamlineOption.AcceptNothing(true);
            streamlineOption.Get();
            if (streamlineOption.CommandResult() != Result.Success)
                return streamlineOption.CommandResult();
            // An option index of 0 is also treated as Yes, in addition to the Yes option itself.
            enableStreamlines = streamlineOption.OptionIndex() == streamlineYesOptionIndex || streamlineOption.OptionIndex() == 0;

            if (enableStreamlines)
            {
                var streamlineSeedInput = new GetInteger();
                streamlineSeedInput.SetCommandPrompt(CommandText.StreamlineSeedSpacing(languagePreference));
                streamlineSeedInput.SetDefaultInteger(streamlineSeedSpacing);
                streamlineSeedInput.SetLowerLimit(1, true);
                streamlineSeedInput.Get();
                if (streamlineSeedInput.CommandResult() != Result.Success)
                    return streamlineSeedInput.CommandResult();
                streamlineSeedSpacing = streamlineSeedInput.Number();

                var streamlineStepsInput = new GetInteger();
                streamlineStepsInput.SetCommandPrompt(CommandText.StreamlineMaxSteps(languagePreference));
                streamlineStepsInput.SetDefaultInteger(streamlineMaxSteps);
                // Streamlines need at least 8 integration steps.
                streamlineStepsInput.SetLowerLimit(8, true);
                streamlineStepsInput.Get();
                if (streamlineStepsInput.CommandResult() != Result.Success)
                    return streamlineStepsInput.CommandResult();
                streamlineMaxSteps = streamlineStepsInput.Number();
            }

            // Rasterises the confirmed tunnel with the section contours as solids at the chosen
            // cell size. Refinement blocks reuse this grid as their parent.
            SimulationGrid grid = GridBuilder.Build(rectangle, targetCellSize, sectioned, doc);
            // The sides are passed in the order left, right, bottom, top, followed by the
            // velocity-inlet and pressure-outlet behaviours.
            var boundaryMapping = new BoundaryMapping(
                DomainSide.Left,
                DomainSide.Right,
                DomainSide.Bottom,
                DomainSide.Top,
                BoundarySideBehavior.VelocityInlet,
                BoundarySideBehavior.PressureOutlet
            );

            // Scans column 0 for the fastest inlet speed. The section plane's Y axis is world Z
            // and its origin sits at Z = 0, so each cell's height is its grid y, clamped at 0 for
            // cells below ground.
            double inletMaxSpeed = 0.0;
            for (int j = 0; j < grid.Ny; j++)
            {
                double yModel = grid.CellCenter(0, j).y;
                double zModel = Math.Max(0.0, sectionPlane.PointAt(0.0, yModel).Z);
                double speed = GradientWindProfile.EvaluateSpeedAtHeight(windSpeedAt10m, zModel, terrainExponent);
                inletMaxSpeed = Math.Max(inletMaxSpeed, speed);
            }

            // Maps the fastest inlet speed to 0.08 lattice units. For example, a 10 m/s peak gives
            // a scale of 0.008. The 1e-9 guard avoids dividing by zero.
            double speedToLbmScale = 0.08 / Math.Max(inletMaxSpeed, 1e-9);
            double inletMaxSpeedLbm = inletMaxSpeed * speedToLbmScale;
            if (inletMaxSpeedLbm > 0.12)
            {
                speedToLbmScale *= 0.12 / inletMaxSpeedLbm;
            }

            // Converts lattice speeds back to m/s. A scale of 0.008 gives 125. The 1e-12 floor
            // keeps the result finite.
            double speedToDisplayScale = 1.0 / Math.Max(speedToLbmScale, 1e-12);
            var solver = new D2Q9Solver();
            // Created right before the try so that its finally always unhooks the Escape handler,
            // whatever path the solve takes.
            var cancelTracker = new SolveCancellationTracker();

            try
            {
                // The relaxation time sits just above 0.5, which gives a very low lattice
                // viscosity. InletVelocityX repeats the 0.08 peak so that the uniform value
                // matches the profile's maximum.
                var parameters = new LbmParameters
                {
                    MaxIterations = maxIter,
                    ResidualThreshold = residualThreshold,
                    RelaxationTime = 0.505,
                    CollisionModel = CollisionModel.Mrt,
                    InletVelocityX = 0.08,
                    InletVelocityY = 0.0,
                    InletBoundary = InletBoundaryModel.PowerLawProfile,
                    InletProfile = (side, i, j) =>
                    {
                        // Uses the same height mapping and scale as the scan above, so the fastest
                        // inlet cell receives exactly 0.08 and cells nearer the ground receive
                        // less. The returned vertical component is always 0.
                        double yModel = grid.CellCenter(i, j).y;
                        double zModel = Math.Max(0.0, sectionPlane.PointAt(0.0, yModel).Z);
                        double speed = GradientWindProfile.EvaluateSpeedAtHeight(
                                windSpeedAt10m,
                                zModel,
                                terrainExponent) * speedToLbmScale;
                        return (speed, 0.0);
                    },
                    OutflowBoundary = OutflowBoundaryModel.ConvectiveOutflow,
                    EnableDiagnostics = true,
                    DiagnosticsStride = 100,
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
                    SnapshotStride = 100,
                    SnapshotCallback = (intermediateResult, iter) =>
                    {
                        // Every 100 iterations, builds a mesh from the intermediate field and
                        // exports its dataset tagged with the iteration number. Nothing is added
                        // to the document here.
                        VelocityMeshBuildResult intermediateMesh = VelocityMeshBuilder.Create(
                            grid, rectangle.Plane, intermediateResult,
                            useSampledOutput, sampleStep, useSmoothOutput,
                            speedToDisplayScale, doc.ModelAbsoluteTolerance, sectioned, colorMapPreset);
                        var intermediateExporter = new ResultExportService(exportDirectory);
                        intermediateExporter.Export(intermediateMesh.ExportDataset, iter);
                    },
                    EnableParallel = useParallel,
                    ParallelThreadCount = useParallel ? threadCount : 0,
                };
                // Stays null on the background-grid path. The visualization branch below uses it
                // to choose between composite and single-grid output.
                CompositeSolveResult compositeSolveResult = null;

                // Timing starts here and stops only after the document objects are built, so the
                // reported time includes meshing, streamlines and legend, but not the final
                // export.
                var swSolve = Stopwatch.StartNew();
                StatusBar.ShowProgressMeter(0, maxIter, CommandText.SolveProgress(languagePreference), true, true);
                var progressWatch = Stopwatch.StartNew();
                // Starts at -1 so the first update that passes the throttle always moves the
                // meter.
                int lastShown = -1;
                // Remembers the last Escape count already printed, so each press is reported once.
                int lastCancelPromptCount = 0;

                // Shared by all three solve paths. It captures the watch, the counters and the
                // tracker, and it is the only place the UI is pumped during a solve.
                void UpdateProgress(int iter, int total)
                {
                    // Skips updates that arrive within 40 ms of the last shown one, but the final
                    // iteration always passes, so the meter reaches its end.
                    if (progressWatch.ElapsedMilliseconds < 40 && iter < total)
                    {
                        return;
                    }
                    progressWatch.Restart();

                    // Keeps the meter inside 0 to total even if a solver reports a value outside
                    // that range.
                    int shownIter = Clamp(iter, 0, total);
                    if (shownIter != lastShown)
                    {
                        lastShown = shownIter;
                        StatusBar.UpdateProgressMeter(shownIter, true);
                    }
                    // Pumping messages repaints the meter and lets Rhino raise EscapeKeyPressed.
                    // Without this call the tracker would never see a press during the solve.
                    RhinoApp.Wait();
                    cancelTracker.OnUiPumped();
                    // Prints on the first and second press only, and only once per press.
                    if (cancelTracker.ShouldReportPrompt(out int escCount, out int requiredEscCount) && escCount != lastCancelPromptCount)
                    {
                        lastCancelPromptCount = escCount;
                        RhinoApp.WriteLine(CommandText.CancelPrompt(languagePreference, escCount, requiredEscCount));
                    }
                }
                LbmResult result;
                try
                {
                    if (useRefinement)
                    {
                        // Plans refinement blocks around the contours at a 2:1 ratio within the
                        // buffer distance. Level and distance come from the prompts.
                        AdaptiveGridPlan plan = AdaptiveGridPlanner.Create(
                            rectangle.Plane,
                            grid,
                            sectioned,
                            refinementLevel,
                            refinementRatio: 2,
                            bufferDistance: refinementDistance);

                        // When no blocks are planned, the background solver runs instead.
                        // compositeSolveResult stays null, so output follows the single-grid path.
                        if (plan.Blocks.Count == 0)
                        {
                            RhinoApp.WriteLine(CommandText.NoRefinementBlocks(languagePreference));
                            parameters.CompositeSnapshotCallback = null;
                            result = solver.Solve(grid, parameters, boundaryMapping,
                                (iter, total, _) => UpdateProgress(iter, total));
                        }
                        else
                        {
                            var compositeBlocks = new List<RefinementBlock>(plan.Blocks.Count);
                            for (int index = 0; index < plan.Blocks.Count; index++)
                            {
                                PlannedRefinementBlock planned = plan.Blocks[index];
                                // The fine resolution is the parent cell span times the ratio,
                                // with at least 8 cells. For example, parent columns 10 to 19 give
                                // 20 cells, while a single parent column gives 2, which is raised
                                // to 8.
                                int blockNx = Math.Max(8, (planned.ParentMaxI - planned.ParentMinI + 1) * planned.RefinementRatio);
                                int blockNy = Math.Max(8, (planned.ParentMaxJ - planned.ParentMinJ + 1) * planned.RefinementRatio);
                                // Each block is its own grid over the planned model extent on the
                                // tunnel plane, rasterised against the same contours.
                                SimulationGrid fineGrid = GridBuilder.Build(
                                    rectangle.Plane,
                                    planned.MinX,
                                    planned.MinY,
                                    planned.MaxX,
                                    planned.MaxY,
                                    blockNx,
                                    blockNy,
                                    sectioned,
                                    doc);
                                compositeBlocks.Add(new RefinementBlock(
                                    planned.MinX,
                                    planned.MinY,
                                    planned.MaxX,
                                    planned.MaxY,
                                    planned.Level,
                                    planned.RefinementRatio,
                                    planned.ParentMinI,
                                    planned.ParentMinJ,
                                    planned.ParentMaxI,
                                    planned.ParentMaxJ,
                                    fineGrid));
                            }

                            var compositeGrid = new CompositeGrid(grid, compositeBlocks);
                            var compositeSolver = new CompositeLbmSolver();
                            // Exports background and refined fields together at each snapshot,
                            // using the same display settings as the final mesh.
                            parameters.CompositeSnapshotCallback = (snapshot, iter) =>
                            {
                                VelocityMeshBuildResult snapshotMesh = VelocityMeshBuilder.CreateComposite(
                                    snapshot.CompositeGrid,
                                    snapshot.BackgroundResult,
                                    snapshot.RefinementResults,
                                    rectangle.Plane,
                                    useSampledOutput,
                                    sampleStep,
                                    useSmoothOutput,
                                    speedToDisplayScale,
                                    doc.ModelAbsoluteTolerance,
                                    sectioned,
                                    colorMapPreset);
                                var snapshotExporter = new ResultExportService(exportDirectory);
                                snapshotExporter.Export(snapshotMesh.ExportDataset, iter);
                            };
                            compositeSolveResult = compositeSolver.Solve(compositeGrid, parameters, boundaryMapping,
                                (iter, total, _) => UpdateProgress(iter, total));
                            // The stitched field acts as the single result for the speed range,
                            // residual and iteration count in the summary.
                            result = compositeSolveResult.StitchedResult;
                            RhinoApp.WriteLine(CommandText.RefinementDiagnostics(
                                languagePreference,
                                compositeBlocks.Count,
                                compositeSolveResult.StitchedGrid.Nx,
                                compositeSolveResult.StitchedGrid.Ny));
                        }
                    }
                    else
                    {
                        parameters.CompositeSnapshotCallback = null;
                        result = solver.Solve(grid, parameters, boundaryMapping,
                            (iter, total, _) => UpdateProgress(iter, total));
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled solve surfaces as OperationCanceledException. The command
                    // reports it and returns Cancel without adding meshes, streamlines or boundary
                    // curves. The domain outline added earlier stays in the document.
                    RhinoApp.WriteLine(CommandText.Canceled(languagePreference));
                    return Result.Cancel;
                }
                finally
                {
                    // Runs on success, cancellation and any other exception, so the status bar
                    // never keeps a stale meter.
                    StatusBar.HideProgressMeter();
                }

                // Non-finite extremes count as 0 before scaling to m/s. If the range is empty or
                // reversed, the maximum is raised by 1e-12 so the summary shows a nonzero span.
                double displayMin = (double.IsFinite(result.MinSpeed) ? result.MinSpeed : 0.0) * speedToDisplayScale;
                double displayMax = (double.IsFinite(result.MaxSpeed) ? result.MaxSpeed : 0.0) * speedToDisplayScale;
                if (displayMax <= displayMin)
                {
                    displayMax = displayMin + 1e-12;
                }

                // Smooth is checked first. Because the sampled and smooth flags cannot both be
                // true, the order only matters for readability.
                string outputMode = useSmoothOutput
                    ? CommandText.Smooth(languagePreference)
                    : (useSampledOutput ? CommandText.Sampled(languagePreference) : CommandText.Full(languagePreference));

                VelocityMeshBuildResult mesh;
                int added;
                // The composite path meshes background and refined fields together. The grid size
                // reported for it is the stitched grid's size, not the background grid's.
                if (compositeSolveResult != null)
                {
                    mesh = VelocityMeshBuilder.CreateComposite(
                        compositeSolveResult.CompositeGrid,
                        compositeSolveResult.BackgroundResult,
                        compositeSolveResult.RefinementResults,
                        rectangle.Plane,
                        useSampledOutput,
                        sampleStep,
                        useSmoothOutput,
                        speedToDisplayScale,
                        doc.ModelAbsoluteTolerance,
                        sectioned,
                        colorMapPreset);
                    // Add returns how many objects reached the document. Zero means the mesh was
                    // empty or rejected, and then no legend is built.
                    added = VelocityMeshBuilder.Add(doc, mesh);
                    RhinoApp.WriteLine(CommandText.VisualizationDiagnostics(
                        languagePreference,
                        outputMode,
                        sampleStep,
                        compositeSolveResult.StitchedGrid.Nx,
                        compositeSolveResult.StitchedGrid.Ny,
                        added));
                    if (added == 0)
                    {
                        RhinoApp.WriteLine(CommandText.VisualizationFailed(languagePreference));
                    }
                    else if (VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out RhinoObject velocityMeshObject, out _)
                             && velocityMeshObject != null)
                    {
                        // The legend reads its range, units and colour map back from the user
                        // strings on the mesh that was just added.
                        BuildLegend(doc, velocityMeshObject.Attributes, colorMapPreset);
                    }

                    // Earlier streamlines are removed even when streamlines are off, so stale
                    // curves never sit beside a new field.
                    VisualizationObjectLocator.DeleteStreamlineObjects(doc);
                    if (enableStreamlines)
                    {
                        int streamlineCount = StreamlineBuilder.BuildComposite(
                            doc,
                            compositeSolveResult.CompositeGrid,
                            compositeSolveResult.BackgroundResult,
                            compositeSolveResult.RefinementResults,
                            rectangle.Plane,
                            speedToDisplayScale,
                            streamlineSeedSpacing,
                            streamlineMaxSteps);
                        RhinoApp.WriteLine(CommandText.StreamlineDiagnostics(
                            languagePreference,
                            streamlineCount,
                            streamlineSeedSpacing,
                            streamlineMaxSteps));
                        // A zero count is reported separately so the user can tell that no curves
                        // were produced, not just that few were.
                        if (streamlineCount == 0)
                        {
                            RhinoApp.WriteLine(CommandText.StreamlineFailed(languagePreference));
                        }
                    }
                }
                else
                {
                    // The single-grid path, used when refinement is off or no blocks were planned.
                    mesh = VelocityMeshBuilder.Create(
                        grid, rectangle.Plane,
                        result,
                        useSampledOutput, sampleStep, useSmoothOutput,
                        speedToDisplayScale, doc.ModelAbsoluteTolerance, sectioned, colorMapPreset);
                    added = VelocityMeshBuilder.Add(doc, mesh);
                    RhinoApp.WriteLine(CommandText.VisualizationDiagnostics(
                        languagePreference,
                        outputMode,
                        sampleStep,
                        grid.Nx,
                        grid.Ny,
                        added));
                    if (added == 0)
                    {
                        RhinoApp.WriteLine(CommandText.VisualizationFailed(languagePreference));
                    }
                    else if (VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out RhinoObject velocityMeshObject, out _)
                             && velocityMeshObject != null)
                    {
                        BuildLegend(doc, velocityMeshObject.Attributes, colorMapPreset);
                    }

                    VisualizationObjectLocator.DeleteStreamlineObjects(doc);
                    if (enableStreamlines)
                    {
                        int streamlineCount = StreamlineBuilder.Build(
                            doc,
                            grid,
                            rectangle.Plane,
                            result,
                            speedToDisplayScale,
                            streamlineSeedSpacing,
                            streamlineMaxSteps);
                        RhinoApp.WriteLine(CommandText.StreamlineDiagnostics(
                            languagePreference,
                            streamlineCount,
                            streamlineSeedSpacing,
                            streamlineMaxSteps));
                        if (streamlineCount == 0)
                        {
                            RhinoApp.WriteLine(CommandText.StreamlineFailed(languagePreference));
                        }
                    }
                }

                // Adds each section contour as a tagged solid-boundary curve. All the curves share
                // one attributes object with the same name and ResultType.
                if (sectioned.Count > 0)
                {
                    var solidBoundaryAttributes = new ObjectAttributes
                    {
                        Name = "FastWindSection_SolidBoundary",
                    };
                    solidBoundaryAttributes.SetUserString("ResultType", "SolidBoundary");
                    foreach (Curve planarContour in sectioned)
                    {
                        doc.Objects.AddCurve(planarContour, solidBoundaryAttributes);
                    }
                }
                doc.Views.Redraw();

                // A non-finite residual is shown as 0 in the summary.
                double residualDisplay = double.IsFinite(result.Residual) ? result.Residual : 0.0;
                swSolve.Stop();
                TimeSpan solveElapsed = swSolve.Elapsed;
                string computeModeLabel = useParallel ? "Parallel" : "Serial";
                if (UiText.ResolveLanguage(languagePreference) == UiLanguage.Chinese)
                {
                    computeModeLabel = useParallel ? "并行" : "串行";
                }
                // For reporting only. For example, 64 threads requested on a 16-core machine are
                // shown as 16, and serial mode always shows 1.
                int effectiveThreads = useParallel ? Clamp(threadCount, 1, Environment.ProcessorCount) : 1;
                string colorMapLabel = ColorMap.GetDisplayName(colorMapPreset);
                RhinoApp.WriteLine(CommandText.Finished(
                    languagePreference,
                    result.Iterations, residualDisplay,
                    displayMin, displayMax,
                    added, solveElapsed.TotalSeconds,
                    computeModeLabel, effectiveThreads, colorMapLabel));
                RhinoApp.WriteLine(CommandText.VelocityMapping(
                    languagePreference, speedToLbmScale, speedToDisplayScale));

                // The final export omits the iteration number, unlike the snapshot exports. The
                // reporter turns the outcome into the command's return value.
                var exporter = new ResultExportService(exportDirectory);
                ResultExportOutcome exportOutcome = exporter.Export(mesh.ExportDataset);
                return Run2dLbmCommand.CommandExportReporter.Report(languagePreference, exportOutcome, RhinoApp.WriteLine);
            }
            finally
            {
                // Removes the static Escape handler on every exit from the solve section,
                // including cancellation and exceptions.
                cancelTracker.Dispose();
            }
        }

        /// <summary>
        /// Yields the picked references lazily in selection order, so the Brep extractor sees them
        /// without an intermediate list.
        /// </summary>
        private static IEnumerable<ObjRef> EnumerateObjRefs(GetObject getObject)
        {
            for (int i = 0; i < getObject.ObjectCount; i++)
            {
                yield return getObject.Object(i);
            }
        }

        /// <summary>
        /// Builds a plane whose X axis is the horizontal direction of the baseline and whose Y axis
        /// is world Z, so plane coordinates are distance along the baseline and height above Z = 0.
        /// </summary>
        private static bool TryCreateVerticalSectionPlane(Point3d start, Point3d end, out Plane plane)
        {
            Vector3d normal = end - start;
            // Removing the vertical component keeps the plane vertical even when the two picked
            // points differ in height.
            normal.Z = 0.0;
            // Unitize fails for a zero-length vector, which happens when both points share the
            // same X and Y.
            if (!normal.Unitize())
            {
                plane = Plane.Unset;
                return false;
            }

            // The origin is projected to Z = 0, so plane Y equals world height. The inlet profile
            // relies on this.
            Point3d origin = new Point3d(start.X, start.Y, 0.0);
            plane = new Plane(origin, normal, Vector3d.ZAxis);
            return plane.IsValid;
        }

        /// <summary>
        /// Finds the contours' extent in section-plane coordinates by projecting the corners of
        /// each contour's bounding box onto the plane.
        /// </summary>
        private static bool TryGetSectionBounds(
            Plane plane,
            IReadOnlyList<Curve> contours,
            out double minX,
            out double minY,
            out double maxX,
            out double maxY)
        {
            // Starts at opposite infinities, so any projected corner replaces them. If none is
            // accepted, the finite check below fails.
            minX = double.PositiveInfinity;
            minY = double.PositiveInfinity;
            maxX = double.NegativeInfinity;
            maxY = double.NegativeInfinity;

            for (int i = 0; i < contours.Count; i++)
            {
                // Contours with an invalid bounding box are skipped instead of failing the whole
                // call.
                BoundingBox bb = contours[i].GetBoundingBox(accurate: true);
                if (!bb.IsValid)
                {
                    continue;
                }

                Point3d[] corners = bb.GetCorners();
                for (int c = 0; c < corners.Length; c++)
                {
                    // Corners that cannot be projected are ignored. The returned u and v are the
                    // distance along the baseline and the height.
                    if (!plane.ClosestParameter(corners[c], out double u, out double v))
                    {
                        continue;
                    }

                    if (u < minX) minX = u;
                    if (u > maxX) maxX = u;
                    if (v < minY) minY = v;
                    if (v > maxY) maxY = v;
                }
            }

            // Still infinite means no corner was accepted at all.
            if (!RuntimeCompat.IsFinite(minX) || !RuntimeCompat.IsFinite(minY) || !RuntimeCompat.IsFinite(maxX) || !RuntimeCompat.IsFinite(maxY))
            {
                return false;
            }

            // A zero-width or zero-height extent is rejected, so the caller always gets a region
            // with positive area.
            if (maxX <= minX || maxY <= minY)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Converts height multipliers into a tunnel rectangle on a plane translated to the
        /// upstream corner. Local coordinates then run from 0 to width and from 0 to height.
        /// </summary>
        private static bool TryCreateSectionRectangle(
            double contourMinX,
            double contourMaxX,
            double contourMaxY,
            double buildingHeight,
            double upstreamH,
            double downstreamH,
            double topH,
            double modelTolerance,
            Plane plane,
            out Rectangle3d rectangle,
            out double width,
            out double height)
        {
            rectangle = Rectangle3d.Unset;
            width = height = 0.0;

            // Upstream and downstream lengths scale with H. For example, with H = 30, a multiplier
            // of 5 adds 150 in front of the contours.
            double x0 = contourMinX - upstreamH * buildingHeight;
            double x1 = contourMaxX + downstreamH * buildingHeight;
            // The floor is always at height 0, regardless of how low the contours reach.
            double y0 = 0.0;
            double y1 = contourMaxY + topH * buildingHeight;
            width = x1 - x0;
            height = y1 - y0;

            // The size floor is the model tolerance or the fixed constant, whichever is larger.
            double minSize = Math.Max(modelTolerance, 2.3283064365386963e-10);
            // Also catches a negative height, for example contours entirely below Z = 0 with TopH
            // set to 0.
            if (!RuntimeCompat.IsFinite(width) || !RuntimeCompat.IsFinite(height) || width <= minSize || height <= minSize)
            {
                return false;
            }

            // Moves the origin to the tunnel's lower upstream corner while keeping the section
            // axes, so the grid's first column is the inlet edge.
            Point3d origin = plane.PointAt(x0, y0);
            Plane localPlane = new Plane(origin, plane.XAxis, plane.YAxis);
            if (!localPlane.IsValid)
            {
                return false;
            }

            // Both intervals start at 0, so the rectangle's plane origin is the x0, y0 corner used
            // by the grid and the mesh builders.
            rectangle = new Rectangle3d(localPlane, new Interval(0.0, width), new Interval(0.0, height));
            return rectangle.IsValid;
        }

        /// <summary>
        /// Throttles meter updates in the same way as the local function in RunCommand. When the
        /// shown value has not changed, it returns before pumping messages.
        /// </summary>
        private static void UpdateProgress(int iter, int total, Stopwatch progressWatch, ref int lastShown)
        {
            if (progressWatch.ElapsedMilliseconds < 40 && iter < total)
            {
                return;
            }
            progressWatch.Restart();

            int shownIter = Clamp(iter, 0, total);
            if (shownIter == lastShown)
            {
                return;
            }
            lastShown = shownIter;
            StatusBar.UpdateProgressMeter(shownIter, true);
            RhinoApp.Wait();
        }

        /// <summary>
        /// Replaces any existing legend with a new one beside the latest velocity mesh. Every
        /// legend object is deleted first, so if the mesh lookup or its bounds fail, the document
        /// is left with no legend.
        /// </summary>
        private static void BuildLegend(
            RhinoDoc doc,
            ObjectAttributes attributes,
            ColorMapPreset fallbackPreset)
        {
            VisualizationObjectLocator.DeleteLegendObjects(doc);
            if (!VisualizationObjectLocator.TryGetLatestVelocityMesh(doc, out RhinoObject velocityMeshObject, out _)
                || velocityMeshObject == null)
            {
                return;
            }

            // A world-aligned bounding box of the visualization. Its X and Y spans size and place
            // the legend.
            BoundingBox velocityBounds = VisualizationObjectLocator.GetVisualizationBounds(doc, velocityMeshObject);
            if (!velocityBounds.IsValid)
            {
                return;
            }

            LegendOptions options = CreateLegendOptions(attributes, fallbackPreset);
            // For example, a Y span of 100 and an X span of 200 give a height of 82, a width of
            // about 4.56, a gap of max(11.4, 8) = 11.4 and a vertical offset of 9. The tolerance
            // floors apply when the spans are tiny.
            double legendHeight = Math.Max((velocityBounds.Max.Y - velocityBounds.Min.Y) * 0.82,
                doc.ModelAbsoluteTolerance * 80.0);
            double legendWidth = Math.Max(legendHeight / 18.0, doc.ModelAbsoluteTolerance * 20.0);
            double gap = Math.Max(legendWidth * 2.5,
                Math.Max(velocityBounds.Max.X - velocityBounds.Min.X, doc.ModelAbsoluteTolerance * 100.0) * 0.04);
            double yOffset = Math.Max(
                (velocityBounds.Max.Y - velocityBounds.Min.Y - legendHeight) * 0.5,
                0.0);
            // Places the legend to the right of the mesh's maximum X, centred in Y, at the mesh's
            // lowest Z.
            Point3d basePoint = new Point3d(
                velocityBounds.Max.X + gap,
                velocityBounds.Min.Y + yOffset,
                velocityBounds.Min.Z);

            LegendBuilder.Build(doc, basePoint, legendWidth, legendHeight, options);
        }

        /// <summary>
        /// Builds the legend settings from user strings stored on the mesh. Each missing or
        /// malformed entry falls back to the default given here.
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
                MaxValue = ReadDouble(attributes, "SpeedMax", 1.0),
            };
            // The same guard as the summary: an empty or reversed range is widened by 1e-12.
            if (options.MaxValue <= options.MinValue)
            {
                options.MaxValue = options.MinValue + 1e-12;
            }

            // The colour map is stored by its display name. A missing or unknown name uses the
            // preset chosen for this run.
            options.ColorMapPreset = ColorMap.TryParseDisplayName(
                attributes.GetUserString("ColorMap"),
                out ColorMapPreset parsedPreset)
                ? parsedPreset
                : fallbackPreset;
            return options;
        }

        private static string ReadString(ObjectAttributes attributes, string key, string fallback)
        {
            string value = attributes.GetUserString(key);
            // A blank or whitespace-only value uses the fallback. Other values are trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static int ReadInt(ObjectAttributes attributes, string key, int fallback)
        {
            // Values below 2 are rejected as well as unparsable text. For example, a tick count of
            // "1" becomes 5.
            return int.TryParse(attributes.GetUserString(key), out int value) && value >= 2
                ? value
                : fallback;
        }

        private static double ReadDouble(ObjectAttributes attributes, string key, double fallback)
        {
            // NaN and infinities are rejected even when they parse, so the legend range is always
            // finite.
            return double.TryParse(attributes.GetUserString(key), out double value) && RuntimeCompat.IsFinite(value)
                ? value
                : fallback;
        }
    }
}
