using BelriFen.Model;
using ScottPlot;
using ScottPlot.Plottable;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelriFen
{
    public partial class FormSSAMPlot : Form
    {
        private readonly MainForm? mainForm;

        public WaveServer_V.WaveServer_V? waveServer_V = null;
        /// <summary>
        /// These per-station arrays are built by SSAM.GenerateSSAMChart and share the index of
        /// waveServer_V.scnlList and the layout rows. They stay null until the charts exist.
        /// </summary>
        public Plot[]? SSAMPlotter;

        public FormsPlotViewer[]? SSAMPlotViewer;
        public ScatterPlot[]? SSAMScatterPlot;

        /// <summary>
        /// Starts empty. GenerateSSAMChart sizes it to the station count before the update loop
        /// indexes into it.
        /// </summary>
        public WaveServerRequest[]? WaveServerRequestList_1Minute = [];

        /// <summary>
        /// One entry per line of the band file, filled by SSAM.CustomizeSSAMPlot. Only the first
        /// band is drawn.
        /// </summary>
        public List<SSAMBandFrequency> SSAMBandFrequencyList = new List<SSAMBandFrequency>();

        /// <summary>
        /// Takes the main form's icon, else the executable's associated icon.
        /// </summary>
        public FormSSAMPlot(MainForm? _mainForm)
        {
            mainForm = _mainForm;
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
            // Same minute alignment as the RSAM window: CurrentTime 1000 gives 960..1020, so the
            // SSAM and RSAM 1-minute requests always cover the same minute.
            long startTime = CurrentTime - CurrentTime % 60;
            long endTime = startTime + 60;

            WaveServerRequestList_1Minute[StationIndex] = new WaveServerRequest
            {
                StartTime = startTime,
                EndTime = endTime,
                RetryCount = 0
            };
        }

        /// <summary>
        /// Only a user-initiated close hides the window. Application exit, Windows shutdown, owner
        /// closing and Application.Exit let the form close.
        /// </summary>
        private void FormSSAMPlot_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Allow actual application shutdown
            if ((mainForm != null && mainForm.IsExiting) ||
                e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.FormOwnerClosing ||
                e.CloseReason == CloseReason.ApplicationExitCall)
            {
                return; // Let the form close normally
            }

            // For user-initiated close (X button), just hide the form
            e.Cancel = true;

            // Save position before hiding
            var fp = mainForm?.ApplicationSettings?.FormPosition;
            if (fp == null)
            {
                this.Hide();
                return;
            }

            // RestoreBounds keeps a maximized window from being stored at full-screen size.
            Rectangle currentBounds = (this.WindowState == FormWindowState.Normal) ? this.Bounds : this.RestoreBounds;
            fp.SSAM.Left = currentBounds.Left;
            fp.SSAM.Top = currentBounds.Top;
            fp.SSAM.Width = currentBounds.Width;
            fp.SSAM.Height = currentBounds.Height;
            // A minimized window is saved as "Normal".
            fp.SSAM.WindowState = (this.WindowState == FormWindowState.Maximized) ? "Maximized" : "Normal";
            fp.SSAM.Visible = false;
            this.Hide();
            mainForm?.ApplicationSettings?.WriteUIPosition(fp);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The plots are redrawn after each resize so they fit the new client size.
            RefreshAllPlots();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                // The form is updated while hidden, so showing it repaints the latest spectra.
                RefreshAllPlots();
            }
        }

        /// <summary>
        /// Refreshes every viewer. Does nothing before the charts exist, and a failure in one
        /// viewer is ignored so the rest still redraw.
        /// </summary>
        public void RefreshAllPlots()
        {
            FormsPlotViewer[]? viewers = SSAMPlotViewer;
            if (viewers == null)
            {
                return;
            }

            foreach (FormsPlotViewer viewer in viewers)
            {
                if (viewer != null && !viewer.IsDisposed && viewer.formsPlot1 != null && !viewer.formsPlot1.IsDisposed)
                {
                    try
                    {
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

        /// <summary>
        /// Builds the SSAM file name for one SCNL; the caller combines it with the band's station
        /// folder. Same time zone and Daily/Monthly rules as the RSAM 1-minute file.
        /// </summary>
        public string GenerateSSAMFileName(DateTime FileTime, EarthwormSCNL scnl)
        {
            bool useLocalTime = mainForm?.ApplicationSettings?.settingParameters?.General?.UseLocalTime ?? false;
            string? recordDuration = mainForm?.ApplicationSettings?.settingParameters?.General?.RecordDuration;

            // The time is converted to the configured zone before formatting. A Kind of
            // Unspecified is used unchanged in either mode.
            DateTime zonedTime = useLocalTime ?
                FileTime.Kind == DateTimeKind.Utc ? FileTime.ToLocalTime() : FileTime :
                FileTime.Kind == DateTimeKind.Local ? FileTime.ToUniversalTime() : FileTime;

            // "Daily" gives one yyyyMMdd file per day. Any other RecordDuration value gives a
            // yyyyMM monthly name.
            if (recordDuration == "Daily")
            {
                return $"{zonedTime:yyyyMMdd}_{scnl.NetworkCode}_{scnl.StationName}_{scnl.ChannelCode}SSAM.DAT";
            }
            else
            {
                return $"{zonedTime:yyyyMM}_{scnl.NetworkCode}_{scnl.StationName}_{scnl.ChannelCode}SSAM.DAT";
            }
        }

        /// <summary>
        /// Draws the station's latest SSAM values. MainForm calls this off the UI thread right
        /// after the station's bands were computed; the first band's arrays are taken now, because
        /// the next station replaces the band's PlotBuffer. Never throws, since an exception would
        /// end MainForm's update loop.
        /// </summary>
        public void PutDataToSSAMPlot(int stationIndex)
        {
            try
            {
                if (SSAMBandFrequencyList.Count == 0)
                {
                    return;
                }
                double[] xs = SSAMBandFrequencyList[0].Frequency;
                double[] ys = SSAMBandFrequencyList[0].PlotBuffer;
                // The scatter pairs frequency and value point by point.
                if (xs == null || ys == null || xs.Length == 0 || xs.Length != ys.Length)
                {
                    return;
                }

                FormsPlotViewer[]? viewers = SSAMPlotViewer;
                if (viewers == null || stationIndex < 0 || stationIndex >= viewers.Length ||
                    viewers[stationIndex] == null || viewers[stationIndex].IsDisposed)
                {
                    return;
                }

                FormsPlotViewer viewer = viewers[stationIndex];
                // The update is queued to the UI thread when called from another thread, and run
                // directly on the UI thread or when the viewer has no handle yet, since BeginInvoke
                // needs a handle.
                if (viewer.IsHandleCreated && viewer.InvokeRequired)
                {
                    viewer.BeginInvoke(new Action(() => RenderSSAMPlot(stationIndex, viewer, xs, ys)));
                }
                else
                {
                    RenderSSAMPlot(stationIndex, viewer, xs, ys);
                }
            }
            catch (Exception Ex)
            {
                mainForm?.Logit($"Error during SSAM plot update: {Ex.Message}");
            }
        }

        private void RenderSSAMPlot(int stationIndex, FormsPlotViewer viewer, double[] xs, double[] ys)
        {
            try
            {
                // Re-checked here because the charts may have been rebuilt before the queued call
                // runs.
                ScatterPlot[]? scatters = SSAMScatterPlot;
                Plot[]? plotters = SSAMPlotter;
                if (scatters == null || stationIndex >= scatters.Length || scatters[stationIndex] == null)
                {
                    return;
                }
                if (plotters == null || stationIndex >= plotters.Length || plotters[stationIndex] == null)
                {
                    return;
                }

                scatters[stationIndex].Update(xs, ys);
                scatters[stationIndex].MaxRenderIndex = xs.Length - 1;

                // Rescale Y to the finite values, with 50% headroom on top and the bottom at 0 for
                // non-negative data, as the RSAM plot does.
                double minY = double.PositiveInfinity;
                double maxY = double.NegativeInfinity;
                foreach (double y in ys)
                {
                    if (double.IsNaN(y) || double.IsInfinity(y))
                    {
                        continue;
                    }
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }

                double targetMin;
                double targetMax;
                if (minY == double.PositiveInfinity)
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
                }
                plotters[stationIndex].SetAxisLimitsY(targetMin, targetMax);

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
            catch (Exception Ex)
            {
                mainForm?.Logit($"Error during SSAM plot render: {Ex.Message}");
            }
        }

        public class SSAMBandFrequency
        {
            public double[] Frequency = [];
            public int BandLength;
            /// <summary>
            /// Same length as Frequency. MainForm replaces the array with each station's result.
            /// </summary>
            public double[] PlotBuffer = [];
            /// <summary>
            /// Folder per station, in waveServer_V.scnlList order.
            /// </summary>
            public string[] SSAMSCNLSavePath = [];
        }
    }
}
