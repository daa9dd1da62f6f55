/*
 * Shows a per-station history chart of 1-minute RSAM readings and feeds the latest 1- and
 * 10-minute values into the main form's station list. Each new reading arrives through
 * UpdateRSAMData_1Minute or UpdateRSAMData_10Minute with a station index. On the 1-minute path the
 * sample is appended to that station's paired X/Y circular buffers, the fixed time window slides
 * forward, NaN gap markers are inserted, and the ScottPlot chart is redrawn with a Y range taken
 * from the visible points. Everything is held in parallel arrays indexed by that station index,
 * and these must be sized and filled before the first update. When the user closes the window, it
 * is hidden and its bounds are stored in the main form's settings instead of being disposed.
 */
using MathNet.Numerics;
using BelriFen.Model;
using static BelriFen.Model.RSAM;
using ScottPlot;
using ScottPlot.Plottable;
using System.Linq;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;

namespace BelriFen
{
    public partial class FormRSAMPlot : Form
    {
        /// <summary>
        /// Owner whose settings, log and station list this form reads and writes. Only the
        /// constructor and the close handler test it for null; the other methods dereference it
        /// directly.
        /// </summary>
        private readonly MainForm? mainForm;

        /// <summary>
        /// Only the two file name methods read this, and they refuse to build a name while it is
        /// null.
        /// </summary>
        public WaveServer_V.WaveServer_V? waveServer_V = null;
        /// <summary>
        /// Parallel per-station arrays: slot i of RSAMPlotter, RSAMPlotViewer, RSAMScatterPlot,
        /// PlotBufferList_1Minute and both LatestRSAMData arrays all belong to the same station and
        /// to row i of the main form's station list.
        /// </summary>
        public Plot[]? RSAMPlotter = new Plot[1];

        /// <summary>
        /// Each viewer hosts the formsPlot1 control that is refreshed after every change to the
        /// matching Plot.
        /// </summary>
        public FormsPlotViewer[]? RSAMPlotViewer = new FormsPlotViewer[1];
        /// <summary>
        /// The series whose Update(xs, ys) call replaces the drawn points on every render.
        /// </summary>
        public ScatterPlot[]? RSAMScatterPlot = new ScatterPlot[1];

        /// <summary>
        /// Starts with no elements, so both initialiser methods index out of range until the array
        /// is replaced by one with a slot per station.
        /// </summary>
        public WaveServerRequest[]? WaveServerRequestList_1Minute = [];

        public WaveServerRequest[]? WaveServerRequestList_10Minute = [];

        /// <summary>
        /// Every slot must already hold an RSAMData object, because the update methods copy each
        /// new reading into it field by field instead of replacing the reference.
        /// </summary>
        public RSAMData[] LatestRSAMData_1Minute = new RSAMData[1];
        public RSAMData[] LatestRSAMData_10Minute = new RSAMData[1];

        /// <summary>
        /// Starts empty and must be replaced by a filled array before UpdateRSAMData_1Minute runs,
        /// because every step of that method indexes into it.
        /// </summary>
        public PlotBuffer[]? PlotBufferList_1Minute = [];

        /// <summary>
        /// Uses the owner's icon when it has one, otherwise the icon associated with the running
        /// executable. If extraction throws, the icon loaded by InitializeComponent stays.
        /// </summary>
        public FormRSAMPlot(MainForm? _mainForm)
        {
            mainForm = _mainForm;
            // Runs before the icon choice so that the assignments below override the resource icon
            // set here.
            InitializeComponent();
            if (mainForm?.Icon != null)
            {
                this.Icon = mainForm.Icon;
            }
            else
            {
                try
                {
                    this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
                }
                catch
                {
                }
            }
        }

        public void InitializeWaveServerRequest_1Minute(long CurrentTime, int StationIndex)
        {
            // Rounds down to the enclosing 60-unit boundary: CurrentTime 125 gives startTime 120
            // and endTime 180. C# % keeps the sign of the dividend, so -5 rounds toward zero and
            // gives 0 to 60.
            long startTime = CurrentTime - CurrentTime % 60;
            long endTime = startTime + 60;

            // Replaces any earlier request for this station and resets RetryCount to 0.
            WaveServerRequestList_1Minute[StationIndex] = new WaveServerRequest
            {
                StartTime = startTime,
                EndTime = endTime,
                RetryCount = 0
            };
        }

        public void InitializeWaveServerRequest_10Minute(long CurrentTime, int StationIndex)
        {
            // Same alignment on 600-unit boundaries: CurrentTime 1234 gives 1200 to 1800.
            long startTime = CurrentTime - CurrentTime % 600;
            long endTime = startTime + 600;

            WaveServerRequestList_10Minute[StationIndex] = new WaveServerRequest
            {
                StartTime = startTime,
                EndTime = endTime,
                RetryCount = 0
            };
        }

        /// <summary>
        /// Turns a user close into a hide so that the chart and its buffers survive, and records
        /// the window's bounds and state in the owner's settings.
        /// </summary>
        private void FormRSAMPlot_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Allow actual application shutdown
            if ((mainForm != null && mainForm.IsExiting) ||
                e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.FormOwnerClosing ||
                e.CloseReason == CloseReason.ApplicationExitCall)
            {
                // The owner's own exit flag, a Windows shutdown, the owner closing, and
                // Application.Exit all skip the cancel, so in those cases the form is really
                // closed.
                return; // Let the form close normally
            }

            // For user-initiated close (X button), just hide the form
            e.Cancel = true;

            // Save position before hiding
            var fp = mainForm?.ApplicationSettings?.FormPosition;
            // Without a settings object to write to, the form is only hidden and no position is
            // saved.
            if (fp == null)
            {
                this.Hide();
                return;
            }

            // RestoreBounds gives the normal-state rectangle while the window is maximised or
            // minimised, so the saved size is a usable restore size rather than the whole screen.
            Rectangle currentBounds = (this.WindowState == FormWindowState.Normal) ? this.Bounds : this.RestoreBounds;
            fp.RSAM.Left = currentBounds.Left;
            fp.RSAM.Top = currentBounds.Top;
            fp.RSAM.Width = currentBounds.Width;
            fp.RSAM.Height = currentBounds.Height;
            // A minimised window is stored as Normal; only Maximized is kept as a distinct state.
            fp.RSAM.WindowState = (this.WindowState == FormWindowState.Maximized) ? "Maximized" : "Normal";
            // Records the window as not shown, matching the Hide that follows.
            fp.RSAM.Visible = false;
            this.Hide();
            // Written only after every fp.RSAM field is set, so the stored record holds bounds and
            // state together.
            mainForm?.ApplicationSettings?.WriteUIPosition(fp);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Redraws every chart so each plot renders at the new control size.
            RefreshAllPlots();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                // Only the change to visible triggers a redraw; hiding does not.
                RefreshAllPlots();
            }
        }

        /// <summary>
        /// Forces every station chart to re-render and repaint now. Called on resize and whenever
        /// the form becomes visible.
        /// </summary>
        public void RefreshAllPlots()
        {
            if (RSAMPlotViewer == null)
            {
                return;
            }

            for (int i = 0; i < RSAMPlotViewer.Length; i++)
            {
                if (i >= RSAMPlotViewer.Length)
                {
                    break;
                }
                FormsPlotViewer viewer = RSAMPlotViewer[i];
                // Skips empty or disposed slots, as well as any viewer whose formsPlot1 is missing
                // or disposed.
                if (viewer != null && !viewer.IsDisposed && viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                {
                    // Errors are swallowed per viewer, so one failing chart does not stop the
                    // others from refreshing.
                    try
                    {
                        // Refresh(false) re-renders the plot. Invalidate followed by Update then
                        // forces a synchronous repaint, which needs a window handle.
                        viewer.formsPlot1.Refresh(false);
                        if (viewer.formsPlot1.IsHandleCreated)
                        {
                            viewer.formsPlot1.Invalidate();
                            viewer.formsPlot1.Update();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        public string GenerateRSAMFileName_1Minute(DateTime FileTime, EarthwormSCNL scnl)
        {
            if (waveServer_V == null)
            {
                // While no wave server is set, this logs and returns an empty string, so callers
                // must treat an empty name as a failure.
                mainForm.Logit($"waveServer_V is empty!\nFailed to generate RSAM file name list!");
                return string.Empty;
            }

            // With UseLocalTime, a UTC time becomes local and Local or Unspecified times are used
            // as given. Otherwise, a Local time becomes UTC and UTC or Unspecified times are used
            // as given. An Unspecified time is never shifted in either case.
            DateTime zonedTime = mainForm.ApplicationSettings.settingParameters.General.UseLocalTime ?
                FileTime.Kind == DateTimeKind.Utc ? FileTime.ToLocalTime() : FileTime :
                FileTime.Kind == DateTimeKind.Local ? FileTime.ToUniversalTime() : FileTime;

            // Any RecordDuration other than the exact string Daily, including null, produces a
            // monthly name.
            if (mainForm.ApplicationSettings.settingParameters.General.RecordDuration == "Daily")
            {
                // The daily name has eight date digits, then network, station and channel joined
                // by underscores, with RSAM1Min.DAT directly after the channel code. The monthly
                // form drops the day digits, so a whole month shares one file.
                return $"{zonedTime:yyyyMMdd}_{scnl.NetworkCode}_{scnl.StationName}_{scnl.ChannelCode}RSAM1Min.DAT";
            }
            else
            {
                return $"{zonedTime:yyyyMM}_{scnl.NetworkCode}_{scnl.StationName}_{scnl.ChannelCode}RSAM1Min.DAT";
            }
        }

        /// <summary>
        /// Same zone handling and naming rules as the 1-minute version, differing only in the
        /// RSAM10Min.DAT suffix.
        /// </summary>
        public string GenerateRSAMFileName_10Minute(DateTime FileTime, EarthwormSCNL scnl)
        {
            if (waveServer_V == null)
            {
                mainForm.Logit($"waveServer_V is empty!\nFailed to generate RSAM file name list!");
                return string.Empty;
            }

            DateTime zonedTime = mainForm.ApplicationSettings.settingParameters.General.UseLocalTime ?
                FileTime.Kind == DateTimeKind.Utc ? FileTime.ToLocalTime() : FileTime :
                FileTime.Kind == DateTimeKind.Local ? FileTime.ToUniversalTime() : FileTime;

            if (mainForm.ApplicationSettings.settingParameters.General.RecordDuration == "Daily")
            {
                return $"{zonedTime:yyyyMMdd}_{scnl.NetworkCode}_{scnl.StationName}_{scnl.ChannelCode}RSAM10Min.DAT";
            }
            else
            {
                return $"{zonedTime:yyyyMM}_{scnl.NetworkCode}_{scnl.StationName}_{scnl.ChannelCode}RSAM10Min.DAT";
            }
        }

        /// <summary>
        /// Stores a 1-minute reading, updates the station list cell, advances the plot window and
        /// redraws the chart. Returns true once the buffers hold the new point, even if no chart is
        /// drawn. Returns false for a null reading or for any exception raised before the render.
        /// </summary>
        public bool UpdateRSAMData_1Minute(int BufferIndex, RSAMData NewRSAMData)
        {
            try
            {
                // A null reading still adds a point: the current wall-clock time in the configured
                // zone with a NaN value, so the chart shows a break at the moment the reading was
                // missing.
                if (NewRSAMData == null)
                {
                    mainForm.Logit($"RSAM data is null!\nFailed to update RSAM data!");

                    DateTime currentTime = mainForm.ApplicationSettings.settingParameters.General.UseLocalTime ?
                        DateTime.Now : DateTime.UtcNow;
                    PlotBufferList_1Minute[BufferIndex].DataXBuffer.Enqueue(currentTime.ToOADate());
                    PlotBufferList_1Minute[BufferIndex].DataYBuffer.Enqueue(double.NaN);
                    return false;
                }

                // The copy goes into the existing object, so anything holding
                // LatestRSAMData_1Minute[BufferIndex] sees the new values.
                LatestRSAMData_1Minute[BufferIndex].DateTimeMillisecond = NewRSAMData.DateTimeMillisecond;
                LatestRSAMData_1Minute[BufferIndex].RSAMValue = NewRSAMData.RSAMValue;
                LatestRSAMData_1Minute[BufferIndex].RSAM_Max = NewRSAMData.RSAM_Max;
                LatestRSAMData_1Minute[BufferIndex].SampleCount = NewRSAMData.SampleCount;
                LatestRSAMData_1Minute[BufferIndex].DCOffset = NewRSAMData.DCOffset;
                LatestRSAMData_1Minute[BufferIndex].RSAM_Min = NewRSAMData.RSAM_Min;

                // Update station list cell value for 1-minute RSAM on UI thread
                int bIdx = BufferIndex;
                // The index and value are captured in locals before BeginInvoke, so the queued UI
                // update writes this call's reading.
                double rsamVal = LatestRSAMData_1Minute[bIdx].RSAMValue;
                // Column 4 holds the 1-minute value. The row-count test skips the write when the
                // grid has no row for this index.
                if (mainForm.StationList.InvokeRequired)
                {
                    mainForm.StationList.BeginInvoke(new Action(() =>
                    {
                        if (!mainForm.StationList.IsDisposed && mainForm.StationList.Rows.Count > bIdx)
                        {
                            mainForm.StationList.Rows[bIdx].Cells[4].Value = rsamVal;
                        }
                    }));
                }
                else
                {
                    if (!mainForm.StationList.IsDisposed && mainForm.StationList.Rows.Count > bIdx)
                    {
                        mainForm.StationList.Rows[bIdx].Cells[4].Value = rsamVal;
                    }
                }

                // DateTimeOffset.DateTime has Unspecified kind, and ToLocalTime treats Unspecified
                // as UTC. So with UseLocalTime the Unix milliseconds become local time; otherwise
                // the UTC clock time is kept.
                DateTime currentDateTime = DateTimeOffset.FromUnixTimeMilliseconds(LatestRSAMData_1Minute[BufferIndex].DateTimeMillisecond).DateTime;
                DateTime currentDateTimeLocal = mainForm.ApplicationSettings.settingParameters.General.UseLocalTime ? 
                    currentDateTime.ToLocalTime() : currentDateTime;

                // Initialize plot flow control
                if (PlotBufferList_1Minute[BufferIndex].DataXBuffer.Count == 0)
                {
                    // First point: the window opens at this sample and ends PlotWindowSizeInMinute
                    // minutes later. For example, a 10:00 sample with a 60-minute window gives
                    // 10:00 to 11:00, and nothing slides until a sample reaches 11:00.
                    PlotBufferList_1Minute[BufferIndex].PlotStartTime = currentDateTimeLocal;
                    PlotBufferList_1Minute[BufferIndex].PlotEndTime = currentDateTimeLocal.AddMinutes(PlotBufferList_1Minute[BufferIndex].PlotWindowSizeInMinute);
                    PlotBufferList_1Minute[BufferIndex].StartDateTimeOA = PlotBufferList_1Minute[BufferIndex].PlotStartTime.ToOADate();
                    PlotBufferList_1Minute[BufferIndex].EndDateTimeOA = PlotBufferList_1Minute[BufferIndex].PlotEndTime.ToOADate();
                    // From a worker thread the render below sets the X limits on the UI thread.
                    if (!InvokeRequired) RSAMPlotter[BufferIndex].SetAxisLimitsX(PlotBufferList_1Minute[BufferIndex].StartDateTimeOA, PlotBufferList_1Minute[BufferIndex].EndDateTimeOA);
                    // Logged once per empty-buffer start, so each window opening appears in the
                    // log.
                    mainForm.Logit($"RSAM plot time range: {PlotBufferList_1Minute[BufferIndex].PlotStartTime:yyyy-MM-dd HH:mm:ss.fff} - {PlotBufferList_1Minute[BufferIndex].PlotEndTime:yyyy-MM-dd HH:mm:ss.fff}");
                }
                else
                {
                    // Maintain a fixed window: drop oldest when buffer is at capacity
                    if (PlotBufferList_1Minute[BufferIndex].DataXBuffer.Count >= PlotBufferList_1Minute[BufferIndex].DataXBuffer.Capacity)
                    {
                        // At capacity, both buffers drop their oldest element together, which
                        // keeps X and Y the same length and aligned by index.
                        PlotBufferList_1Minute[BufferIndex].DataXBuffer.Dequeue();
                        PlotBufferList_1Minute[BufferIndex].DataYBuffer.Dequeue();
                    }
                }

                // Slide window when new point arrives at or beyond current end
                if (currentDateTimeLocal >= PlotBufferList_1Minute[BufferIndex].PlotEndTime 
                    || currentDateTimeLocal.ToOADate() >= PlotBufferList_1Minute[BufferIndex].EndDateTimeOA)
                {
                    // Slide the window so that EndTime = current sample time
                    PlotBufferList_1Minute[BufferIndex].PlotEndTime = currentDateTimeLocal;
                    // The slide is triggered when either the DateTime end or the OADate end is
                    // reached. The new start lies window-minus-one minutes before the end: with 60
                    // minutes and a sample at 11:00, the window becomes 10:01 to 11:00.
                    PlotBufferList_1Minute[BufferIndex].PlotStartTime = PlotBufferList_1Minute[BufferIndex].PlotEndTime
                        .AddMinutes(-(PlotBufferList_1Minute[BufferIndex].PlotWindowSizeInMinute - 1));
                    PlotBufferList_1Minute[BufferIndex].StartDateTimeOA = PlotBufferList_1Minute[BufferIndex].PlotStartTime.ToOADate();
                    PlotBufferList_1Minute[BufferIndex].EndDateTimeOA = PlotBufferList_1Minute[BufferIndex].PlotEndTime.ToOADate();

                    // Trim any points that slid out of the left side
                    while (true)
                    {
                        // Drops front points older than the new start, X and Y together. It stops
                        // at the first point inside the window or when the buffer is empty.
                        if (PlotBufferList_1Minute[BufferIndex].DataXBuffer.TryPeek(out double front))
                        {
                            if (front < PlotBufferList_1Minute[BufferIndex].StartDateTimeOA)
                            {
                                PlotBufferList_1Minute[BufferIndex].DataXBuffer.Dequeue();
                                PlotBufferList_1Minute[BufferIndex].DataYBuffer.Dequeue();
                                continue;
                            }
                        }
                        break;
                    }

                    // Axis limits are set directly only on the UI thread. Off it, the render
                    // lambda below applies the same limits.
                    if (!InvokeRequired) RSAMPlotter[BufferIndex].SetAxisLimitsX(PlotBufferList_1Minute[BufferIndex].StartDateTimeOA, PlotBufferList_1Minute[BufferIndex].EndDateTimeOA);
                }

                // Compute minute delta using OADate and enqueue NaN if > 1.5 minutes
                if (PlotBufferList_1Minute[BufferIndex].DataXBuffer.TryPeekLast(out double lastX))
                {
                    // A gap is judged against the last X only, and a NaN X is skipped so it never
                    // reaches DateTime.FromOADate.
                    if (!double.IsNaN(lastX))
                    {
                        DateTime lastTime = DateTime.FromOADate(lastX);
                        double deltaSeconds = (currentDateTimeLocal - lastTime).TotalSeconds;
                        // More than 90 seconds since the last point means at least one reading was
                        // missed. For example, last at 10:00 and new at 10:03 gives 180 s, so a
                        // NaN goes in at 10:01 ahead of the 10:03 sample and breaks the line
                        // across the gap.
                        if (deltaSeconds > 90)
                        {
                            // Insert gap marker ~60s after the last good sample using OADate domain
                            PlotBufferList_1Minute[BufferIndex].DataXBuffer.Enqueue(lastTime.AddSeconds(60).ToOADate());
                            PlotBufferList_1Minute[BufferIndex].DataYBuffer.Enqueue(double.NaN);
                        }
                    }
                }

                // Enqueue the actual sample (not normalized)
                PlotBufferList_1Minute[BufferIndex].DataXBuffer.Enqueue(currentDateTimeLocal.ToOADate());
                // Y is the raw RSAMValue; X is the sample time in the configured zone, as OADate
                // days.
                PlotBufferList_1Minute[BufferIndex].DataYBuffer.Enqueue(LatestRSAMData_1Minute[BufferIndex].RSAMValue);

                // These arrays are built on the calling thread and captured by the render lambda,
                // so a queued draw uses the point set of this call.
                double[] xs = PlotBufferList_1Minute[BufferIndex].DataXBuffer.ToArray();
                double[] ys = PlotBufferList_1Minute[BufferIndex].DataYBuffer.ToArray();

                // Without a live viewer the call still succeeds, because the buffers and station
                // list are already updated.
                if (BufferIndex >= RSAMPlotViewer.Length || RSAMPlotViewer[BufferIndex] == null || RSAMPlotViewer[BufferIndex].IsDisposed)
                {
                    return true;
                }

                FormsPlotViewer viewer = RSAMPlotViewer[BufferIndex];
                // There are three render paths. A worker thread hands the draw to the viewer with
                // BeginInvoke and returns at once. The UI thread draws inline. Without a handle,
                // where InvokeRequired reports false, the draw also runs inline.
                if (viewer.IsHandleCreated)
                {
                    if (viewer.InvokeRequired)
                    {
                        viewer.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                // Rechecked inside the lambda because the arrays can change
                                // between queueing and running.
                                if (BufferIndex >= RSAMScatterPlot.Length || RSAMScatterPlot[BufferIndex] == null)
                                {
                                    return;
                                }
                                if (BufferIndex >= RSAMPlotter.Length || RSAMPlotter[BufferIndex] == null)
                                {
                                    return;
                                }
                                if (xs.Length > 0)
                                {
                                    RSAMScatterPlot[BufferIndex].Update(xs, ys);
                                    // Setting MaxRenderIndex to the last index draws every point
                                    // in the arrays just passed in.
                                    RSAMScatterPlot[BufferIndex].MaxRenderIndex = Math.Max(0, xs.Length - 1);
                                }

                                // Compute visible Y range within the visible X window for deterministic vertical scaling
                                double startX = PlotBufferList_1Minute[BufferIndex].StartDateTimeOA;
                                double endX = PlotBufferList_1Minute[BufferIndex].EndDateTimeOA;
                                double minY = double.PositiveInfinity;
                                double maxY = double.NegativeInfinity;
                                // 1e-5 days is about 0.86 s, so points that land just outside an
                                // edge through OADate rounding still count.
                                const double edgeTolerance = 1e-5; // small OADate tolerance
                                for (int i = 0; i < ys.Length; i++)
                                {
                                    double x = xs[i];
                                    double y = ys[i];
                                    // Only finite Y values inside the visible X window feed the
                                    // range, so NaN gap markers and points outside the window
                                    // never stretch the axis.
                                    if (x < startX - edgeTolerance || x > endX + edgeTolerance)
                                    {
                                        continue;
                                    }
                                    if (double.IsNaN(y) || double.IsInfinity(y))
                                    {
                                        continue;
                                    }
                                    if (y < minY)
                                    {
                                        minY = y;
                                    }
                                    if (y > maxY)
                                    {
                                        maxY = y;
                                    }
                                }

                                double targetMin;
                                double targetMax;
                                // If either bound is still at its infinity, no finite point was
                                // visible, so a fixed range of 0 to 1 is used.
                                if (minY == double.PositiveInfinity || maxY == double.NegativeInfinity)
                                {
                                    // No data in visible window; default range
                                    targetMin = 0;
                                    targetMax = 1;
                                }
                                else
                                {
                                    // Add 50% padding on top and bottom of the visible range
                                    double padTop = Math.Max(1.0, Math.Abs(maxY) / 2.0);
                                    // Worked example: min 200 and max 800 give padTop 400 and
                                    // targetMax 1200, and targetMin 0 because min is not negative.
                                    // Min -10 and max 4 give padTop max(1, 2) = 2 and padBottom
                                    // max(1, 5) = 5, for a range of -15 to 6. Neither pad drops
                                    // below 1.
                                    double padBottom = minY >= 0 ? 0.0 : Math.Max(1.0, Math.Abs(minY) / 2.0);
                                    targetMax = maxY + padTop;
                                    targetMin = minY >= 0 ? 0.0 : minY - padBottom;
                                    if (targetMax <= targetMin)
                                    {
                                        targetMax = targetMin + 1.0;
                                    }
                                }
                                // Tick spacing is a third of the range with a floor of 1: 0 to
                                // 1200 gives ticks every 400, and 0 to 1.2 gives spacing 1.
                                RSAMPlotter[BufferIndex].YAxis.ManualTickSpacing(Math.Max(1.0, (targetMax - targetMin) / 3.0));
                                RSAMPlotter[BufferIndex].SetAxisLimitsY(targetMin, targetMax);
                                // X limits are reapplied on every draw, so a window computed on a
                                // worker thread reaches the plot here.
                                RSAMPlotter[BufferIndex].SetAxisLimitsX(startX, endX);

                                if (viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                                {
                                    viewer.formsPlot1.Refresh(false);
                                    if (viewer.formsPlot1.IsHandleCreated)
                                    {
                                        viewer.formsPlot1.Invalidate();
                                        viewer.formsPlot1.Update();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }));
                    }
                    else
                    {
                        try
                        {
                            // Runs the same checks and range calculation as the queued lambda, but
                            // finishes before the method returns. A missing plot or series still
                            // returns true.
                            if (BufferIndex >= RSAMScatterPlot.Length || RSAMScatterPlot[BufferIndex] == null)
                            {
                                return true;
                            }
                            if (BufferIndex >= RSAMPlotter.Length || RSAMPlotter[BufferIndex] == null)
                            {
                                return true;
                            }
                            if (xs.Length > 0)
                            {
                                RSAMScatterPlot[BufferIndex].Update(xs, ys);
                                RSAMScatterPlot[BufferIndex].MaxRenderIndex = Math.Max(0, xs.Length - 1);
                            }

                            double startX = PlotBufferList_1Minute[BufferIndex].StartDateTimeOA;
                            double endX = PlotBufferList_1Minute[BufferIndex].EndDateTimeOA;
                            double minY = double.PositiveInfinity;
                            double maxY = double.NegativeInfinity;
                            const double edgeTolerance = 1e-5;
                            for (int i = 0; i < ys.Length; i++)
                            {
                                double x = xs[i];
                                double y = ys[i];
                                if (x < startX - edgeTolerance || x > endX + edgeTolerance)
                                {
                                    continue;
                                }
                                if (double.IsNaN(y) || double.IsInfinity(y))
                                {
                                    continue;
                                }
                                if (y < minY)
                                {
                                    minY = y;
                                }
                                if (y > maxY)
                                {
                                    maxY = y;
                                }
                            }

                            double targetMin;
                            double targetMax;
                            if (minY == double.PositiveInfinity || maxY == double.NegativeInfinity)
                            {
                                targetMin = 0;
                                targetMax = 1;
                            }
                            else
                            {
                                double padTop = Math.Max(1.0, Math.Abs(maxY) / 2.0);
                                double padBottom = minY >= 0 ? 0.0 : Math.Max(1.0, Math.Abs(minY) / 2.0);
                                targetMax = maxY + padTop;
                                targetMin = minY >= 0 ? 0.0 : minY - padBottom;
                                if (targetMax <= targetMin)
                                {
                                    targetMax = targetMin + 1.0;
                                }
                            }
                            RSAMPlotter[BufferIndex].YAxis.ManualTickSpacing(Math.Max(1.0, (targetMax - targetMin) / 3.0));
                            RSAMPlotter[BufferIndex].SetAxisLimitsY(targetMin, targetMax);
                            RSAMPlotter[BufferIndex].SetAxisLimitsX(startX, endX);

                            if (viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                            {
                                viewer.formsPlot1.Refresh(false);
                                if (viewer.formsPlot1.IsHandleCreated)
                                {
                                    viewer.formsPlot1.Invalidate();
                                    viewer.formsPlot1.Update();
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    // Without a handle, the Plot and series are still updated; the Invalidate and
                    // Update calls below are skipped because formsPlot1 has no handle either.
                    try
                    {
                        if (BufferIndex >= RSAMScatterPlot.Length || RSAMScatterPlot[BufferIndex] == null)
                        {
                            return true;
                        }
                        if (BufferIndex >= RSAMPlotter.Length || RSAMPlotter[BufferIndex] == null)
                        {
                            return true;
                        }
                        if (xs.Length > 0)
                        {
                            RSAMScatterPlot[BufferIndex].Update(xs, ys);
                            RSAMScatterPlot[BufferIndex].MaxRenderIndex = Math.Max(0, xs.Length - 1);
                        }

                        double startX = PlotBufferList_1Minute[BufferIndex].StartDateTimeOA;
                        double endX = PlotBufferList_1Minute[BufferIndex].EndDateTimeOA;
                        double minY = double.PositiveInfinity;
                        double maxY = double.NegativeInfinity;
                        const double edgeTolerance = 1e-5;
                        for (int i = 0; i < ys.Length; i++)
                        {
                            double x = xs[i];
                            double y = ys[i];
                            if (x < startX - edgeTolerance || x > endX + edgeTolerance)
                            {
                                continue;
                            }
                            if (double.IsNaN(y) || double.IsInfinity(y))
                            {
                                continue;
                            }
                            if (y < minY)
                            {
                                minY = y;
                            }
                            if (y > maxY)
                            {
                                maxY = y;
                            }
                        }

                        double targetMin;
                        double targetMax;
                        if (minY == double.PositiveInfinity || maxY == double.NegativeInfinity)
                        {
                            targetMin = 0;
                            targetMax = 1;
                        }
                        else
                        {
                            double padTop = Math.Max(1.0, Math.Abs(maxY) / 2.0);
                            double padBottom = minY >= 0 ? 0.0 : Math.Max(1.0, Math.Abs(minY) / 2.0);
                            targetMax = maxY + padTop;
                            targetMin = minY >= 0 ? 0.0 : minY - padBottom;
                            if (targetMax <= targetMin)
                            {
                                targetMax = targetMin + 1.0;
                            }
                        }
                        RSAMPlotter[BufferIndex].YAxis.ManualTickSpacing(Math.Max(1.0, (targetMax - targetMin) / 3.0));
                        RSAMPlotter[BufferIndex].SetAxisLimitsY(targetMin, targetMax);
                        RSAMPlotter[BufferIndex].SetAxisLimitsX(startX, endX);

                        if (viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                        {
                            viewer.formsPlot1.Refresh(false);
                            if (viewer.formsPlot1.IsHandleCreated)
                            {
                                viewer.formsPlot1.Invalidate();
                                viewer.formsPlot1.Update();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Reached by every path that did not return early. Failures inside a queued render
                // are caught there and never change this result.
                return true;
            }
            catch (Exception Ex)
            {
                // Exceptions before the render, such as an index beyond an array or an empty slot,
                // are logged and reported as false.
                mainForm.Logit($"Error during RSAM data update: {Ex.Message}\nFailed to update RSAM data!");
                return false;
            }
        }

        /// <summary>
        /// Records the 10-minute reading and writes it to column 5 of the station list. Unlike the
        /// 1-minute path, it keeps no plot buffer, and a null reading adds no gap point.
        /// </summary>
        public bool UpdateRSAMData_10Minute(int BufferIndex, RSAMData NewRSAMData)
        {
            try
            {
                if (NewRSAMData == null)
                {
                    mainForm.Logit($"RSAM data is null!\nFailed to update RSAM data!");
                    return false;
                }

                // Same in-place copy as the 1-minute path, so the slot must already hold an
                // object.
                LatestRSAMData_10Minute[BufferIndex].DateTimeMillisecond = NewRSAMData.DateTimeMillisecond;
                LatestRSAMData_10Minute[BufferIndex].RSAMValue = NewRSAMData.RSAMValue;
                LatestRSAMData_10Minute[BufferIndex].RSAM_Max = NewRSAMData.RSAM_Max;
                LatestRSAMData_10Minute[BufferIndex].SampleCount = NewRSAMData.SampleCount;
                LatestRSAMData_10Minute[BufferIndex].DCOffset = NewRSAMData.DCOffset;
                LatestRSAMData_10Minute[BufferIndex].RSAM_Min = NewRSAMData.RSAM_Min;

                // Update station list cell value for 10-minute RSAM on UI thread
                int bIdx10 = BufferIndex;
                // Captured before BeginInvoke so the queued cell write uses this call's index and
                // value.
                double rsamVal10 = LatestRSAMData_10Minute[bIdx10].RSAMValue;
                if (mainForm.StationList.InvokeRequired)
                {
                    mainForm.StationList.BeginInvoke(new Action(() =>
                    {
                        if (!mainForm.StationList.IsDisposed && mainForm.StationList.Rows.Count > bIdx10)
                        {
                            mainForm.StationList.Rows[bIdx10].Cells[5].Value = rsamVal10;
                        }
                    }));
                }
                else
                {
                    if (!mainForm.StationList.IsDisposed && mainForm.StationList.Rows.Count > bIdx10)
                    {
                        mainForm.StationList.Rows[bIdx10].Cells[5].Value = rsamVal10;
                    }
                }
                return true;
            }
            catch (Exception Ex)
            {
                mainForm.Logit($"Error during RSAM data update: {Ex.Message}\nFailed to update RSAM data!");
                return false;
            }
        }

        // DEBUG ONLY: seed a deterministic 1-minute series into the buffer for visual verification.
        public void DebugSeedRSAM1MinuteSeries(int bufferIndex, int length)
        {
            // Replaces a station's 1-minute buffer with a generated series and renders it through
            // the same three paths as the live update.
            try
            {
                int cap = PlotBufferList_1Minute[bufferIndex].DataXBuffer.Capacity;
                int capY = PlotBufferList_1Minute[bufferIndex].DataYBuffer.Capacity;
                // Clamped to at least 1 and at most the smaller buffer capacity. Length 500 with
                // capacity 60 gives 60, and a length of 0 or less still gives 1.
                int count = Math.Max(1, Math.Min(length, Math.Min(cap, capY)));
                // Clearing both buffers first discards live data, so the series begins at
                // PlotStartTime with no older points.
                PlotBufferList_1Minute[bufferIndex].DataXBuffer.Clear();
                PlotBufferList_1Minute[bufferIndex].DataYBuffer.Clear();

                double startOA = PlotBufferList_1Minute[bufferIndex].PlotStartTime.ToOADate();
                // One minute in OADate days is 1/1440, which puts consecutive points a minute
                // apart.
                double oneMinuteOA = TimeSpan.FromMinutes(1).TotalDays; // ~1/1440

                // Generate a deterministic y-series (sine-like) with 1-minute spacing
                double baseY = 1000.0;
                double amp = 200.0;
                for (int i = 0; i < count; i++)
                {
                    double x = startOA + i * oneMinuteOA;
                    // A sine with a period of 24 points plus a rise of 1 per point: i = 0 gives
                    // 1000, and i = 6 gives 1000 + 200 + 6 = 1206.
                    double y = baseY + amp * Math.Sin(2 * Math.PI * (i / 24.0)) + i; // slowly increasing trend
                    PlotBufferList_1Minute[bufferIndex].DataXBuffer.Enqueue(x);
                    PlotBufferList_1Minute[bufferIndex].DataYBuffer.Enqueue(y);
                }

                double[] xs = PlotBufferList_1Minute[bufferIndex].DataXBuffer.ToArray();
                double[] ys = PlotBufferList_1Minute[bufferIndex].DataYBuffer.ToArray();

                // Also reflect in these arrays if needed by renderers
                PlotBufferList_1Minute[bufferIndex].PlotXData = xs;
                // PlotXData and PlotYData receive the same arrays that are handed to the chart.
                PlotBufferList_1Minute[bufferIndex].PlotYData = ys;

                // The Y range and X limits use StartDateTimeOA and EndDateTimeOA as they stand;
                // this method does not recompute them for the seeded points.
                if (bufferIndex >= RSAMPlotViewer.Length || RSAMPlotViewer[bufferIndex] == null || RSAMPlotViewer[bufferIndex].IsDisposed)
                {
                    return;
                }
                var viewer = RSAMPlotViewer[bufferIndex];
                if (viewer.IsHandleCreated)
                {
                    if (viewer.InvokeRequired)
                    {
                        viewer.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (bufferIndex >= RSAMScatterPlot.Length || RSAMScatterPlot[bufferIndex] == null)
                                {
                                    return;
                                }
                                if (bufferIndex >= RSAMPlotter.Length || RSAMPlotter[bufferIndex] == null)
                                {
                                    return;
                                }

                                if (xs.Length > 0)
                                {
                                    RSAMScatterPlot[bufferIndex].Update(xs, ys);
                                    RSAMScatterPlot[bufferIndex].MaxRenderIndex = Math.Max(0, xs.Length - 1);
                                }

                                // Compute visible Y range within the visible X window for deterministic vertical scaling
                                double startX = PlotBufferList_1Minute[bufferIndex].StartDateTimeOA;
                                double endX = PlotBufferList_1Minute[bufferIndex].EndDateTimeOA;
                                double minY = double.PositiveInfinity;
                                double maxY = double.NegativeInfinity;
                                const double edgeTolerance = 1e-5; // small OADate tolerance
                                for (int i = 0; i < ys.Length; i++)
                                {
                                    double x = xs[i];
                                    double y = ys[i];
                                    if (x < startX - edgeTolerance || x > endX + edgeTolerance)
                                    {
                                        continue;
                                    }
                                    if (double.IsNaN(y) || double.IsInfinity(y))
                                    {
                                        continue;
                                    }
                                    if (y < minY)
                                    {
                                        minY = y;
                                    }
                                    if (y > maxY)
                                    {
                                        maxY = y;
                                    }
                                }
                                double targetMin;
                                double targetMax;
                                if (minY == double.PositiveInfinity || maxY == double.NegativeInfinity)
                                {
                                    // No data in visible window; default range
                                    targetMin = 0.0;
                                    targetMax = 1.0;
                                }
                                else
                                {
                                    // Add 50% padding on top and bottom of the visible range
                                    double padTop = Math.Max(1.0, Math.Abs(maxY) / 2.0);
                                    double padBottom = minY >= 0 ? 0.0 : Math.Max(1.0, Math.Abs(minY) / 2.0);
                                    targetMax = maxY + padTop;
                                    targetMin = minY >= 0 ? 0.0 : minY - padBottom;
                                    if (targetMax <= targetMin)
                                    {
                                        targetMax = targetMin + 1.0;
                                    }
                                }
                                RSAMPlotter[bufferIndex].YAxis.ManualTickSpacing(Math.Max(1.0, (targetMax - targetMin) / 3.0));
                                RSAMPlotter[bufferIndex].SetAxisLimitsY(targetMin, targetMax);
                                RSAMPlotter[bufferIndex].SetAxisLimitsX(startX, endX);

                                if (viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                                {
                                    viewer.formsPlot1.Refresh(false);
                                    if (viewer.formsPlot1.IsHandleCreated)
                                    {
                                        viewer.formsPlot1.Invalidate();
                                        viewer.formsPlot1.Update();
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }));
                    }
                    else
                    {
                        // Inline UI-thread path; the early exits are plain returns because this
                        // method has no result.
                        try
                        {
                            if (bufferIndex >= RSAMScatterPlot.Length || RSAMScatterPlot[bufferIndex] == null)
                            {
                                return;
                            }
                            if (bufferIndex >= RSAMPlotter.Length || RSAMPlotter[bufferIndex] == null)
                            {
                                return;
                            }
                            if (xs.Length > 0)
                            {
                                RSAMScatterPlot[bufferIndex].Update(xs, ys);
                                RSAMScatterPlot[bufferIndex].MaxRenderIndex = Math.Max(0, xs.Length - 1);
                            }

                            double startX = PlotBufferList_1Minute[bufferIndex].StartDateTimeOA;
                            double endX = PlotBufferList_1Minute[bufferIndex].EndDateTimeOA;
                            double minY = double.PositiveInfinity;
                            double maxY = double.NegativeInfinity;
                            const double edgeTolerance = 1e-5;
                            for (int i = 0; i < ys.Length; i++)
                            {
                                double x = xs[i];
                                double y = ys[i];
                                if (x < startX - edgeTolerance || x > endX + edgeTolerance)
                                {
                                    continue;
                                }
                                if (double.IsNaN(y) || double.IsInfinity(y))
                                {
                                    continue;
                                }
                                if (y < minY)
                                {
                                    minY = y;
                                }
                                if (y > maxY)
                                {
                                    maxY = y;
                                }
                            }
                            double targetMin;
                            double targetMax;
                            if (minY == double.PositiveInfinity || maxY == double.NegativeInfinity)
                            {
                                targetMin = 0.0;
                                targetMax = 1.0;
                            }
                            else
                            {
                                double padTop = Math.Max(1.0, Math.Abs(maxY) / 2.0);
                                double padBottom = minY >= 0 ? 0.0 : Math.Max(1.0, Math.Abs(minY) / 2.0);
                                targetMax = maxY + padTop;
                                targetMin = minY >= 0 ? 0.0 : minY - padBottom;
                                if (targetMax <= targetMin)
                                {
                                    targetMax = targetMin + 1.0;
                                }
                            }
                            RSAMPlotter[bufferIndex].YAxis.ManualTickSpacing(Math.Max(1.0, (targetMax - targetMin) / 3.0));
                            RSAMPlotter[bufferIndex].SetAxisLimitsY(targetMin, targetMax);
                            RSAMPlotter[bufferIndex].SetAxisLimitsX(startX, endX);

                            if (viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                            {
                                viewer.formsPlot1.Refresh(false);
                                if (viewer.formsPlot1.IsHandleCreated)
                                {
                                    viewer.formsPlot1.Invalidate();
                                    viewer.formsPlot1.Update();
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    // No-handle path: the Plot and series are updated while the handle-dependent
                    // repaint is skipped.
                    try
                    {
                        if (bufferIndex >= RSAMScatterPlot.Length || RSAMScatterPlot[bufferIndex] == null)
                        {
                            return;
                        }
                        if (bufferIndex >= RSAMPlotter.Length || RSAMPlotter[bufferIndex] == null)
                        {
                            return;
                        }
                        if (xs.Length > 0)
                        {
                            RSAMScatterPlot[bufferIndex].Update(xs, ys);
                            RSAMScatterPlot[bufferIndex].MaxRenderIndex = Math.Max(0, xs.Length - 1);
                        }

                        double startX = PlotBufferList_1Minute[bufferIndex].StartDateTimeOA;
                        double endX = PlotBufferList_1Minute[bufferIndex].EndDateTimeOA;
                        double minY = double.PositiveInfinity;
                        double maxY = double.NegativeInfinity;
                        const double edgeTolerance = 1e-5;
                        for (int i = 0; i < ys.Length; i++)
                        {
                            double x = xs[i];
                            double y = ys[i];
                            if (x < startX - edgeTolerance || x > endX + edgeTolerance)
                            {
                                continue;
                            }
                            if (double.IsNaN(y) || double.IsInfinity(y))
                            {
                                continue;
                            }
                            if (y < minY)
                            {
                                minY = y;
                            }
                            if (y > maxY)
                            {
                                maxY = y;
                            }
                        }
                        double targetMin;
                        double targetMax;
                        if (minY == double.PositiveInfinity || maxY == double.NegativeInfinity)
                        {
                            targetMin = 0.0;
                            targetMax = 1.0;
                        }
                        else
                        {
                            double padTop = Math.Max(1.0, Math.Abs(maxY) / 2.0);
                            double padBottom = minY >= 0 ? 0.0 : Math.Max(1.0, Math.Abs(minY) / 2.0);
                            targetMax = maxY + padTop;
                            targetMin = minY >= 0 ? 0.0 : minY - padBottom;
                            if (targetMax <= targetMin)
                            {
                                targetMax = targetMin + 1.0;
                            }
                        }
                        RSAMPlotter[bufferIndex].YAxis.ManualTickSpacing(Math.Max(1.0, (targetMax - targetMin) / 3.0));
                        RSAMPlotter[bufferIndex].SetAxisLimitsY(targetMin, targetMax);
                        RSAMPlotter[bufferIndex].SetAxisLimitsX(startX, endX);

                        if (viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                        {
                            viewer.formsPlot1.Refresh(false);
                            if (viewer.formsPlot1.IsHandleCreated)
                            {
                                viewer.formsPlot1.Invalidate();
                                viewer.formsPlot1.Update();
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error while seeding, including an index outside the arrays, is logged
                // instead of thrown.
                mainForm.Logit($"RSAM dummy seed error: {ex.Message}");
            }
        }

        /// <summary>
        /// Per-station state for the 1-minute chart: paired X/Y circular buffers plus the visible
        /// window, kept both as DateTime and as the OADate form that the axis limits use.
        /// </summary>
        public class PlotBuffer
        {
            /// <summary>
            /// Set only by the seeding routine in this form; the live update renders straight from
            /// the circular buffers.
            /// </summary>
            public double[]? PlotXData;
            public double[]? PlotYData;

            /// <summary>
            /// In this form, the two buffers are always enqueued, dequeued and cleared together, so
            /// equal indices describe one point.
            /// </summary>
            public GenericCircularBuffer<double> DataYBuffer { get; set; }
            public GenericCircularBuffer<double> DataXBuffer { get; set; }

            public DateTime PlotStartTime { get; set; }
            public DateTime PlotEndTime { get; set; }

            /// <summary>
            /// OADate versions of the window ends. They are updated together with PlotStartTime and
            /// PlotEndTime and used for the axis limits, the trimming and the visible-range scan.
            /// </summary>
            public double StartDateTimeOA { get; set; }
            public double EndDateTimeOA { get; set; }

            /// <summary>
            /// Window length in minutes. The first window spans the full length from the first
            /// sample, while a slid window spans one minute less and ends at the newest sample.
            /// </summary>
            public long PlotWindowSizeInMinute { get; set; }
        }
    }
}
