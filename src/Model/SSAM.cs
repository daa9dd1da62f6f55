using BelriFen.WaveServer_V;
using ScottPlot;
using System.Buffers;                       // ArrayPool<T>
using System.Globalization;
using System.Numerics;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;    // Fourier

namespace BelriFen.Model
{
    /// <summary>
    /// This <c>SSAM</c> class builds the SSAM plots and computes the SSAM values per frequency band.
    /// File location : Model/SSAM.cs
    /// </summary>
    public class SSAM
    {
        public MainForm mainForm;
        public SettingForm ApplicationSettings;
        /// <summary>
        /// Parameterized constructor for the purpose of initialize MainForm and SettingForm Object
        /// </summary>
        /// <param name="_mainForm"></param>
        /// <param name="_settingForm"></param>
        public SSAM(MainForm _mainForm, SettingForm _settingForm)
        {
            this.mainForm = _mainForm;
            this.ApplicationSettings = _settingForm;

        }
        /// <summary>
        /// This function is used to create layout and all required plot required parameter.
        /// </summary>
        /// <param name="waveServer_V"></param>
        /// <param name="SSAMPlotForm"></param>
        /// <returns></returns>
        public bool GenerateSSAMChart(WaveServer_V.WaveServer_V waveServer_V, FormSSAMPlot SSAMPlotForm)
        {
            try
            {
                // Every per-station array below is sized from this count, and index i always means
                // scnlList[i], layout row i and viewer i.
                int count = waveServer_V.scnlList.Count;
                if (count == 0)
                {
                    //No station list so, no need to do more.
                    return true;

                }
                // The viewers below are forms added to the layout, so the whole build runs on the
                // UI thread.
                if (SSAMPlotForm.PlotLayout.InvokeRequired)
                    return (bool)SSAMPlotForm.PlotLayout.Invoke(new Func<bool>(() => GenerateSSAMChart(waveServer_V, SSAMPlotForm)));

                // Rebuild layout with UI-thread-safe Add/Remove, then resize rows before adding controls.
                if (SSAMPlotForm.PlotLayout.InvokeRequired)
                {
                    // Invoke blocks until the UI thread has finished, so the rows exist before the
                    // viewers are added to them below.
                    SSAMPlotForm.PlotLayout.Invoke(new Action(() =>
                    {
                        SSAMPlotForm.PlotLayout.SuspendLayout();

                        // Remove existing child controls one at a time.
                        while (SSAMPlotForm.PlotLayout.Controls.Count > 0)
                        {
                            // Controls are removed from index 0 one at a time because changing the
                            // collection while enumerating it with foreach would throw. Dispose
                            // releases each old viewer's window handle.
                            System.Windows.Forms.Control old = SSAMPlotForm.PlotLayout.Controls[0];
                            SSAMPlotForm.PlotLayout.Controls.RemoveAt(0);
                            old.Dispose();
                        }

                        // Clear & re-add row styles BEFORE RowCount + controls; row count must match 'count'.
                        SSAMPlotForm.PlotLayout.RowStyles.Clear();
                        // RowCount and the row styles must both equal count, so each viewer added
                        // at (0, i) gets its own row.
                        SSAMPlotForm.PlotLayout.RowCount = count;
                        for (int i = 0; i < count; i++)
                        {
                            // The rows share the height equally, for example 100 / 4 = 25 percent
                            // each for four stations.
                            SSAMPlotForm.PlotLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / count));
                        }

                        // Passing false skips an immediate layout pass; the layout runs again once
                        // the viewers are added.
                        SSAMPlotForm.PlotLayout.ResumeLayout(false);
                    }));
                }
                else
                {
                    SSAMPlotForm.PlotLayout.SuspendLayout();
                    while (SSAMPlotForm.PlotLayout.Controls.Count > 0)
                    {
                        System.Windows.Forms.Control old = SSAMPlotForm.PlotLayout.Controls[0];
                        SSAMPlotForm.PlotLayout.Controls.RemoveAt(0);
                        old.Dispose();
                    }
                    SSAMPlotForm.PlotLayout.RowStyles.Clear();
                    SSAMPlotForm.PlotLayout.RowCount = count;
                    for (int i = 0; i < count; i++)
                    {
                        SSAMPlotForm.PlotLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / count));
                    }
                    SSAMPlotForm.PlotLayout.ResumeLayout(false);
                }
                // Instantiate the per-station plot objects.
                SSAMPlotForm.SSAMPlotter = new Plot[count];
                SSAMPlotForm.SSAMPlotViewer = new ScottPlot.FormsPlotViewer[count];
                SSAMPlotForm.SSAMScatterPlot = new ScottPlot.Plottable.ScatterPlot[count];
                SSAMPlotForm.WaveServerRequestList_1Minute = new WaveServerRequest[count];


                //Each station need layout, so that we are creating here
                for (int i = 0; i < count; i++)
                {
                    // The plot size is only a starting value, because Dock = Fill resizes the
                    // viewer to its table cell.
                    SSAMPlotForm.SSAMPlotter[i] = new Plot(480, 320);
                    SSAMPlotForm.SSAMPlotViewer[i] = new ScottPlot.FormsPlotViewer(SSAMPlotForm.SSAMPlotter[i], 600, 400, "ScottPlot Viewer");
                    SSAMPlotForm.SSAMPlotViewer[i].Dock = DockStyle.Fill;
                    // A Form can only be given a Parent control once TopLevel is false; otherwise
                    // WinForms throws.
                    SSAMPlotForm.SSAMPlotViewer[i].TopLevel = false;
                    SSAMPlotForm.SSAMPlotViewer[i].FormBorderStyle = FormBorderStyle.None;
                    SSAMPlotForm.SSAMPlotViewer[i].Parent = SSAMPlotForm.PlotLayout;
                    // too many event will cause overload so, disable some events
                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.Configuration.Pan = false;
                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.Configuration.Zoom = false;
                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.Configuration.ScrollWheelZoom = false;
                    // Removing the default handler means right-clicking a chart no longer opens
                    // the context menu.
                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.RightClicked -= SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.DefaultRightClickEvent;
                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.Configuration.DoubleClickBenchmark = false;
                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.Configuration.AllowDroppedFramesWhileDragging = true;

                    // Create the predefined padding of data view area , so that axis no need to adjust while the chart is continously rendering
                    var predefinedPadding = new PixelPadding(100f, 25f, 35f, 10f);
                    // A fixed data area stops the axes from moving when the tick label widths
                    // change between refreshes.
                    SSAMPlotForm.SSAMPlotter[i].ManualDataArea(predefinedPadding);

                    // Setting for plot colour,grid, axis name and size
                    SSAMPlotForm.SSAMPlotter[i].Style(ScottPlot.Style.Monospace);
                    SSAMPlotForm.SSAMPlotter[i].Style(Color.LightGray, Color.LightGray);
                    SSAMPlotForm.SSAMPlotter[i].BottomAxis.DateTimeFormat(false);
                    SSAMPlotForm.SSAMPlotter[i].XAxis.TickLabelFormat("0.0", dateTimeFormat: false);
                    SSAMPlotForm.SSAMPlotter[i].Grid(color: Color.DarkGray);
                    SSAMPlotForm.SSAMPlotter[i].Grid(lineStyle: LineStyle.Dot);
                    SSAMPlotForm.SSAMPlotter[i].YAxis.Label("SSAM Count", size: 12, fontName: "Arial");
                    
                    SSAMPlotForm.SSAMPlotter[i].XAxis.Label("Frequency [Hz]", size: 12, fontName: "Arial");

                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.Configuration.Quality = ScottPlot.Control.QualityMode.Low;
                    // This 0 to 25 Hz range is temporary, because CustomizeSSAMPlot sets it again
                    // from the first band's lowest and highest frequency.
                    SSAMPlotForm.SSAMPlotter[i].SetAxisLimitsX(0, 25);

                    // Row styles already assigned; just add the viewer and show it.
                    SSAMPlotForm.PlotLayout.Controls.Add(SSAMPlotForm.SSAMPlotViewer[i], 0, i); // column 0, row i
                    SSAMPlotForm.SSAMPlotViewer[i].Show();

                }
                
                // An empty station list also returns true; false is returned only when an
                // exception was logged.
                return true;



            }
            catch (Exception ex)
            {
                mainForm.Logit($"Error during SSAM chart generation: {ex.Message}");
            }
            return false;
        }
        /// <summary>
        /// Loads SSAM settings, frequency bands, and customizes each plot per station.
        /// </summary>
        /// <param name="waveServer_V">The WaveServer stations to plot.</param>
        /// <param name="SSAMPlotForm">The SSAM plot form instance.</param>
        /// <returns>True on success; false if no frequency band could be loaded or an error occurred.</returns>
        public bool CustomizeSSAMPlot(WaveServer_V.WaveServer_V waveServer_V, FormSSAMPlot SSAMPlotForm)
        {
            try
            {
                //Each non-comment line of the band file is a comma separated list of band frequencies
                SSAMPlotForm.SSAMBandFrequencyList.Clear();
                // ReadLines reads lazily and keeps the file open during the loop. A missing file
                // throws here, which is logged and returns false.
                var lines = File.ReadLines(ApplicationSettings.settingParameters.SSAM.SSAMBandFile);
                foreach (var raw in lines)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    // Anything after '#' is a comment, so "1, 2, 4 # low" leaves "1, 2, 4".
                    string noComment = raw.Split('#')[0];
                    string cleaned = noComment.Trim();
                    if (string.IsNullOrWhiteSpace(cleaned)) continue;
                    var parts = cleaned.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
                    if (parts.Length == 0) continue;
                    try
                    {
                        // InvariantCulture keeps '.' as the decimal separator whatever the system
                        // locale. A bad value throws FormatException, and only that line is
                        // skipped.
                        double[] freqs = parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                        // The folder is named after the number of frequencies, so "1,2,4" uses
                        // "3_Channel", and two lines with the same count share one folder.
                        string dirName = $"{freqs.Length}_Channel";
                        string rootDir = Path.Combine(ApplicationSettings.settingParameters.SSAM.SSAMDirectory, dirName);
                        if (!Directory.Exists(rootDir)) Directory.CreateDirectory(rootDir);
                        string[] sscnlSavePath = new string[waveServer_V.scnlList.Count];
                        for (int i = 0; i < waveServer_V.scnlList.Count; i++)
                        {
                            // The save paths follow scnlList order, so sscnlSavePath[i] belongs to
                            // station i.
                            sscnlSavePath[i] = Path.Combine(rootDir, waveServer_V.scnlList[i].StationName);
                            if (!Directory.Exists(sscnlSavePath[i])) { Directory.CreateDirectory(sscnlSavePath[i]); }
                        }
                        // PlotBuffer has the same length as Frequency because the scatter line
                        // pairs them point by point.
                        var bandObj = new FormSSAMPlot.SSAMBandFrequency
                        {
                            Frequency = freqs,
                            BandLength = freqs.Length,
                            PlotBuffer = new double[freqs.Length],
                            SSAMSCNLSavePath = sscnlSavePath
                        };
                        mainForm.Logit("Processing frequency band, band = " + string.Join(",", bandObj.Frequency.Select(f => f.ToString(CultureInfo.InvariantCulture))));
                        SSAMPlotForm.SSAMBandFrequencyList.Add(bandObj);
                    }
                    catch (FormatException fx)
                    {
                        mainForm.Logit($"Invalid frequency in SSAM band file: {fx.Message}");
                    }
                }
                mainForm.Logit($"SSAM frequency bands list count = {SSAMPlotForm.SSAMBandFrequencyList.Count}");
                // Without a band the plots are left as they are and the caller gets false.
                if (SSAMPlotForm.SSAMBandFrequencyList.Count == 0)
                {
                    mainForm.Logit("No frequency bands loaded; cannot customize SSAM plot.");
                    return false;
                }
                // This assumes GenerateSSAMChart ran first with the same station list; otherwise
                // the per-station arrays are null or too short.
                for (int i = 0; i < waveServer_V.scnlList.Count; i++)
                {
                    // Only the first band in the file is drawn, using its Frequency as X and its
                    // PlotBuffer as Y.
                    SSAMPlotForm.SSAMScatterPlot[i] = SSAMPlotForm.SSAMPlotter[i].AddScatterLines(SSAMPlotForm.SSAMBandFrequencyList[0].Frequency, SSAMPlotForm.SSAMBandFrequencyList[0].PlotBuffer, Color.Blue, 2, LineStyle.Solid, "SSAM 60s");
                    // NaN values in PlotBuffer leave a gap in the line instead of being drawn.
                    SSAMPlotForm.SSAMScatterPlot[i].OnNaN = ScottPlot.Plottable.ScatterPlot.NanBehavior.Gap;
                    string scnl = waveServer_V.scnlList[i].StationName + " " + waveServer_V.scnlList[i].ChannelCode + " " + waveServer_V.scnlList[i].NetworkCode + " " + waveServer_V.scnlList[i].LocationCode;
                    //Create annotation for standard chart
                    var stationNameAnno = SSAMPlotForm.SSAMPlotter[i].AddAnnotation(scnl, Alignment.UpperLeft);
                    stationNameAnno.BackgroundColor = Color.Transparent;
                    stationNameAnno.Font.Bold = true;
                    stationNameAnno.Font.Size = 16;
                    stationNameAnno.Shadow = false;
                    stationNameAnno.Font.Name = "Arial";
                    //Set axis initial standard parameter
                    double maxFreq = SSAMPlotForm.SSAMBandFrequencyList[0].Frequency.Max();
                    double minFreq = SSAMPlotForm.SSAMBandFrequencyList[0].Frequency.Min();
                    SSAMPlotForm.SSAMPlotter[i].SetAxisLimitsX(minFreq, maxFreq);
                    // The Y range is fixed at 0 to 1024 from the start.
                    SSAMPlotForm.SSAMPlotter[i].SetAxisLimitsY(0, 1024);
                    SSAMPlotForm.SSAMPlotter[i].Render(false);
                    SSAMPlotForm.SSAMPlotViewer[i].formsPlot1.Refresh(lowQuality: false, skipIfCurrentlyRendering: false);
                }
                return true;
            }
            catch (Exception ex)
            {
                mainForm.Logit($"Error during SSAM chart customization: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Return nearest power of two
        /// </summary>
        /// <param name="value">Input value</param>
        /// <returns>Nearest power of two value</returns>
        public static double NearestPowerOf2(double value)
        {
            // The base-2 exponent is rounded, so 1000 becomes 2^10 = 1024 and 700 becomes 2^9 =
            // 512.
            return Math.Pow(2, Math.Round(Math.Log(value, 2)));
        }

        /// <summary>
        /// Return a Hanning window
        /// </summary>
        /// <param name="length">Length of the window</param>
        /// <returns>Hanning window array</returns>
        public static double[] HanningWindow(int length)
        {
            double[] window = new double[length];
            for (int i = 0; i < length; i++)
            {
                // This is the symmetric form, so both end samples are 0. For example, length 5
                // gives 0, 0.5, 1, 0.5, 0.
                window[i] = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (length - 1)));
            }
            return window;
        }

        // ==========================================================================
        //   DetrendLinear
        //   WHAT: removes best-fit linear trend (slope+offset) from a window.
        // ==========================================================================

        /// <summary>Array-returning overload.</summary>
        public static double[] DetrendLinear(double[] segment)
        {
            int n = segment.Length;
            // An empty input returns the same array instance, not a new one.
            if (n == 0) return segment;
            double[] output = new double[n];
            DetrendLinear(segment.AsSpan(0, n), output.AsSpan(0, n));
            return output;
        }

        /// <summary>
        /// Span overload (zero-allocation).
        /// <para>After estimating slope M and intercept C via normal equations,
        /// compute residual = value - (M*index + C), writing directly into
        /// destination.</para>
        /// </summary>
        public static void DetrendLinear(System.ReadOnlySpan<double> segment,
                                         System.Span<double> destination)
        {
            int n = segment.Length;
            if (n == 0) return;
            double sumX = 0, sumY = 0, sumXY = 0, sumXX = 0;
            for (int i = 0; i < n; i++)
            {
                double x = i, y = segment[i];
                sumX += x; sumY += y; sumXY += x * y; sumXX += x * x;
            }
            // Least squares over x = 0..n-1. The denominator is 0 only for n = 1, which gives
            // slope 0 and an output of 0.
            double denom = n * sumXX - sumX * sumX;
            double slope = denom != 0 ? (n * sumXY - sumX * sumY) / denom : 0;
            double intercept = (sumY - slope * sumX) / n;
            // The sums are complete before any write, so destination may be the same memory as
            // segment. For example, [1, 3, 5] gives slope 2 and intercept 1, so the residuals are
            // all 0.
            for (int i = 0; i < n; i++)
            {
                destination[i] = segment[i] - (slope * i + intercept); // subtract linear-fit
            }
        }

        // ==========================================================================
        //   ComputeSpecgramPsd
        //   WHAT : single specgram frame loop producing the power per frequency bin.
        //          Each frame is mean-removed, Hann windowed and passed through ONE
        //          forward FFT.
        //
        //   Returns: (freqs, power[frames, freqPoints], times)
        // ==========================================================================
        public static (double[] freqs, double[,] magnitude, double[] times)
            ComputeSpecgramPsd(double[] data, double sampRate,
                               int nfft = 256, int noverlap = 128, int count = -1)
        {
            // count limits the work to the leading samples, so callers can pass pooled buffers
            // that are longer than the real data.
            int Length = count >= 0 ? count : data.Length;
            if (Length == 0) return (Array.Empty<double>(), new double[0, 0], Array.Empty<double>());
            if (nfft <= 0) nfft = 256;
            if (noverlap < 0) noverlap = 0;
            // An overlap of nfft or more would give a step of 0 or less, so the frames fall back
            // to not overlapping.
            int step = nfft - noverlap; if (step <= 0) step = nfft;
            // Samples after the last full frame are dropped. With 6000 samples, nfft 256 and step
            // 128 there are (6000 - 256) / 128 + 1 = 45 frames. Input shorter than nfft gives one
            // zero-padded frame.
            int numFrames = Length >= nfft ? (Length - nfft) / step + 1 : 1;

            double[] window = HanningWindow(nfft);
            double winPower = window.Sum(w => w * w);   // window energy normalization
            // For example, 100 Hz / 256 gives bins 0.390625 Hz apart.
            double freqRes = sampRate / nfft;

            // Only bins 0..nfft/2-1 are kept, so the Nyquist bin is not included here.
            var specgram = new double[numFrames, nfft / 2];   // power output
            var times = new double[numFrames];
            var freqs = new double[nfft / 2];

            // ArrayPool<T> reusable buffers — avoids per-frame allocations
            var segment = ArrayPool<double>.Shared.Rent(nfft);
            var windowedSegment = ArrayPool<double>.Shared.Rent(nfft);
            // Fourier.Forward transforms the whole array, so this one is exactly nfft long, not
            // rented.
            var complexBuffer = new Complex32[nfft];

            try
            {
                for (int frame = 0; frame < numFrames; frame++)
                {
                    int startIdx = Length >= nfft ? frame * step : 0;
                    // Only the single frame of a short input can have copyLen below nfft; its tail
                    // is zero-padded.
                    int copyLen = Math.Min(nfft, Math.Max(0, Length - startIdx));

                    // The pooled buffer may hold data from an earlier use, so anything past
                    // copyLen is cleared.
                    if (copyLen > 0) Array.Copy(data, startIdx, segment, 0, copyLen);
                    if (copyLen < nfft) Array.Clear(segment, copyLen, nfft - copyLen);

                    // a) Remove the mean of the frame, then apply the window.
                    double mean = 0;
                    // The mean includes any zero padding in the frame.
                    for (int i = 0; i < nfft; i++) mean += segment[i];
                    mean /= nfft;
                    for (int i = 0; i < nfft; i++) windowedSegment[i] = (segment[i] - mean) * window[i];

                    // b) Convert to a 32-bit complex float array for the FFT;
                    //    the FFT modifies the buffer IN PLACE.
                    for (int i = 0; i < nfft; i++) complexBuffer[i] = new Complex32((float)windowedSegment[i], 0f);

                    // Forward FFT: Math.NET uses float (Complex32), NOT double.
                    // FourierOptions.NoScaling => unnormalized forward transform.
                    Fourier.Forward(complexBuffer, FourierOptions.NoScaling);

                    for (int i = 0; i < nfft / 2; i++)
                    {
                        // Magnitude is computed in single precision. Dividing |X|^2 by sampRate
                        // times the sum of window squares gives power per Hz.
                        double powerEstimate = complexBuffer[i].Magnitude * complexBuffer[i].Magnitude / (sampRate * winPower);
                        // The DC bin is kept as is; all other bins are doubled
                        // for the one-sided power spectrum.
                        ref double cell = ref specgram[frame, i];
                        cell = i == 0 ? powerEstimate : 2.0 * powerEstimate;
                    }
                    // Frame start time in seconds from data[0]. For example, a step of 128 samples
                    // at 100 Hz gives frames 1.28 s apart.
                    times[frame] = startIdx / sampRate;
                }
            }
            finally
            {
                // ALWAYS return buffers to the pool — prevents memory leak
                ArrayPool<double>.Shared.Return(segment);
                ArrayPool<double>.Shared.Return(windowedSegment);
            }

            // Bin i is at i * sampRate / nfft Hz.
            for (int i = 0; i < nfft / 2; i++) freqs[i] = i * freqRes;
            return (freqs, specgram, times);
        }

        // ==========================================================================
        //   ComputeSpecgram
        //   WHAT: power spectrogram (STFT) with linear detrend, Hann window and FFT.
        //
        //   Returns: (freqs, power[frames, freqPoints], times)
        // ==========================================================================
        public static (double[] freqs, double[,] magnitude, double[] times)
            ComputeSpecgram(double[] data, double sampRate,
                            int nfft = 1024, int noverlap = 0, int count = -1)
        {
            // Unlike the other two variants there is no early return, so a count of 0 gives one
            // all-zero frame.
            int Length = count >= 0 ? count : data.Length;
            if (nfft <= 0) nfft = 1024;
            if (noverlap < 0) noverlap = 0;
            int step = nfft - noverlap;   // hop = nfft - noverlap
            if (step <= 0) step = nfft;
            int numFrames;
            if (Length >= nfft)
            {
                // For example, 60 s at 100 Hz is 6000 samples. With nfft 1024 and no overlap that
                // is (6000 - 1024) / 1024 + 1 = 5 frames, and samples past 5120 are dropped.
                numFrames = (Length - nfft) / step + 1;
            }
            else { numFrames = 1; }

            double[] window = HanningWindow(nfft);                           // Hann window
            double winPower = window.Sum(w => w * w);  // window energy normalization
            // For example, 100 Hz / 1024 is about 0.0977 Hz per bin.
            double freqRes = sampRate / nfft;              // frequency resolution

            // There are nfft/2 + 1 columns, so the Nyquist bin is included, unlike in
            // ComputeSpecgramPsd.
            var specgram = new double[numFrames, nfft / 2 + 1];   // power spectrum
            var times = new double[numFrames];    // time bins
            var freqs = new double[nfft / 2 + 1];
            var segment = ArrayPool<double>.Shared.Rent(nfft);
            var detrendSegment = ArrayPool<double>.Shared.Rent(nfft);
            var windowedSegment = ArrayPool<double>.Shared.Rent(nfft);
            // Fourier.Forward transforms the whole array, so this one is exactly nfft long, not
            // rented.
            var complexBuffer = new Complex32[nfft];

            try
            {
                for (int frame = 0; frame < numFrames; frame++)
                {
                    int startIdx = Length >= nfft ? frame * step : 0;
                    int copyLen = Math.Min(nfft, Math.Max(0, Length - startIdx));   // safe bounds
                    if (copyLen > 0) Array.Copy(data, startIdx, segment, 0, copyLen);
                    if (copyLen < nfft) Array.Clear(segment, copyLen, nfft - copyLen);

                    // Detrend FIRST (linear) then window.
                    // Ordering matters: windowing before detrend leaves a residual
                    // slope / mean creep that shows up as a spurious low-frequency edge.

                    DetrendLinear(segment.AsSpan(0, nfft), detrendSegment.AsSpan(0, nfft));
                    for (int i = 0; i < nfft; i++)
                    {
                        windowedSegment[i] = detrendSegment[i] * window[i];
                    }

                    for (int i = 0; i < nfft; i++)
                    {
                        complexBuffer[i] = new Complex32((float)windowedSegment[i], 0f);
                    }

                    Fourier.Forward(complexBuffer, FourierOptions.NoScaling);    // do not apply 1/nfft 
                    // The sampRate * winPower term provides the power scaling.
                    // Only the one-sided spectrum (0 .. nfft/2) is computed.
                    for (int j = 0; j <= nfft / 2; j++)
                    {
                        double re = complexBuffer[j].Real;
                        double im = complexBuffer[j].Imaginary;
                        // Same power-per-Hz scaling as ComputeSpecgramPsd, computed from re and im
                        // directly.
                        double powerEstimate = (re * re + im * im) / (sampRate * winPower);

                        // DC and Nyquist bins are not doubled; all others are.
                        if (j != 0 && j != nfft / 2) powerEstimate *= 2;

                        specgram[frame, j] = powerEstimate;
                    }

                    // Frame start in seconds from data[0]. A short input's single frame starts at
                    // 0.
                    times[frame] = startIdx / sampRate;   // time offset at frame start
                }
            }
            finally
            {
                ArrayPool<double>.Shared.Return(segment);
                ArrayPool<double>.Shared.Return(detrendSegment);
                ArrayPool<double>.Shared.Return(windowedSegment);
            }

            for (int i = 0; i <= nfft / 2; i++) freqs[i] = i * freqRes;    // frequency bins
            return (freqs, specgram, times);
        }
        /// <summary>
        /// Compute the magnitude spectrogram of a 1D array
        /// </summary>
        /// <param name="data">The input signal array (double[])</param>
        /// <param name="sampRate">The sample rate used to calculate the frequency bin</param>
        /// <param name="nfft">Number of points in fft, default 256</param>
        /// <param name="noverlap">Number of points to overlap, default 128; set noverlap to 0 will prevent overlap</param>
        /// <param name="count">Count of the input data array to limit the specgram range, default calculates the entire array</param>
        /// <returns>The frequency bins, the magnitude spectrum per frame and the frame start times</returns>
        public static (double[] freqs, double[,] magnitude, double[] times)
             ComputeSpecgramMagnitude(double[] data, double sampRate,
                                      int nfft = 256, int noverlap = 128, int count = -1)
        {
            int Length = count >= 0 ? count : data.Length;
            if (Length == 0) return (Array.Empty<double>(), new double[0, 0], Array.Empty<double>());
            if (nfft <= 0) nfft = 256;
            if (noverlap < 0) noverlap = 0;
            int step = nfft - noverlap; if (step <= 0) step = nfft;
            int numFrames = Length >= nfft ? (Length - nfft) / step + 1 : 1;

            double[] window = HanningWindow(nfft);
            // This is the mean window value, about 0.5 for Hann. Dividing by nfft * winScale (the
            // window sum) and then doubling lets a sine centred on a bin read back its own
            // amplitude.
            double winScale = window.Sum() / nfft;
            double freqRes = sampRate / nfft;

            var specgram = new double[numFrames, nfft / 2];
            var times = new double[numFrames];
            var freqs = new double[nfft / 2];

            var segment = ArrayPool<double>.Shared.Rent(nfft);
            var windowedSegment = ArrayPool<double>.Shared.Rent(nfft);
            // Fourier.Forward transforms the whole array, so this one is exactly nfft long, not
            // rented.
            var complexBuffer = new Complex32[nfft];

            try
            {
                for (int frame = 0; frame < numFrames; frame++)
                {
                    int startIdx = Length >= nfft ? frame * step : 0;
                    int copyLen = Math.Min(nfft, Math.Max(0, Length - startIdx));

                    if (copyLen > 0) Array.Copy(data, startIdx, segment, 0, copyLen);
                    if (copyLen < nfft) Array.Clear(segment, copyLen, nfft - copyLen);

                    double mean = 0;
                    for (int i = 0; i < nfft; i++) mean += segment[i];   // manual mean
                    mean /= nfft;
                    for (int i = 0; i < nfft; i++) windowedSegment[i] = (segment[i] - mean) * window[i];   // center + window

                    for (int i = 0; i < nfft; i++) complexBuffer[i] = new Complex32((float)windowedSegment[i], 0f);

                    Fourier.Forward(complexBuffer, FourierOptions.NoScaling);

                    for (int i = 0; i < nfft / 2; i++)
                    {
                        double magNorm = complexBuffer[i].Magnitude / (nfft * winScale);
                        specgram[frame, i] = i == 0 ? magNorm : 2 * magNorm;   // DC gets 1x, others 2x
                    }

                    times[frame] = startIdx / sampRate;
                }
            }
            finally
            {
                ArrayPool<double>.Shared.Return(segment);
                ArrayPool<double>.Shared.Return(windowedSegment);
            }

            for (int i = 0; i < nfft / 2; i++) freqs[i] = i * freqRes;
            return (freqs, specgram, times);
        }

        /// <summary>
        /// Compute SSAM (Seismic Spectral Amplitude Measurement) for each frequency band.
        /// The data is mean-removed, turned into a spectrogram, and the mean amplitude of
        /// all spectrogram bins between the previous and the current band frequency is
        /// taken as the SSAM value of that band.
        /// </summary>
        /// <param name="Data">Active Collector Data</param>
        /// <param name="Frequency">Frequency band list, retrieved from the band file</param>
        /// <param name="SampleRate">Sample per second data</param>
        /// <param name="OverlapSize">Overlap size</param>
        /// <param name="FFTLength">FFT Length, default is 1024</param>
        /// <returns>Calculated SSAM</returns>
        public double[] CalculateSSAM(int[] Data, double[] Frequency,
                                      double SampleRate, double OverlapSize, int FFTLength = 1024)
        {
            try
            {
                // Callers must handle null, which is returned for empty input and after any logged
                // exception.
                if (Data == null || Data.Length == 0 ||
                    Frequency == null || Frequency.Length == 0) return null;
                double[] ResultList = new double[Frequency.Length];
                //Data is updated for the last 1 minute
                int count = Data.Length;
                // The rented buffer can be longer than count, which is why count is passed to
                // ComputeSpecgram.
                var buffer = ArrayPool<double>.Shared.Rent(count);

                try
                {
                    double sum = 0;
                    for (int i = 0; i < count; i++) { buffer[i] = Data[i]; sum += Data[i]; }
                    // The whole window's mean is removed here; each frame is detrended again
                    // inside ComputeSpecgram.
                    double mean = sum / count;
                    for (int i = 0; i < count; i++) buffer[i] -= mean;

                    // OverlapSize is truncated to an int.
                    var result = ComputeSpecgram(buffer, SampleRate, FFTLength, (int)OverlapSize, count);

                double[] spectFrequency = result.freqs;//frequency bin
                double[,] spectValue = result.magnitude;
                double lowCutFrequency = 0;
                double highCutFrequency = 0;
                // Bands are consecutive: band k covers [Frequency[k-1], Frequency[k]) and the
                // first band starts at 0. For example, "1,2,4" gives [0,1), [1,2) and [2,4). A
                // value not above the one before it matches no bins and gives 0.
                for (int freqListIndex = 0; freqListIndex < Frequency.Length; freqListIndex++)
                {
                    double freqListVal = Frequency[freqListIndex];
                    highCutFrequency = freqListVal;

                    double val = 0;
                    int valCount = 0;
                    // Starting at 1 keeps the DC bin out of every band.
                    for (int specIndex = 1; specIndex < spectFrequency.Length; specIndex++)
                    {
                        double specVal = spectFrequency[specIndex];
                        if (lowCutFrequency <= specVal && specVal < highCutFrequency)
                        {
                            double colTot = 0;
                            int rowTotal = spectValue.GetLength(0);
                            for (int j = 0; j < rowTotal; j++)
                            {
                                // The square root turns power into amplitude before it is averaged
                                // over the frames.
                                colTot += Math.Sqrt(spectValue[j, specIndex]);
                            }
                            double ssamCalc = colTot / rowTotal;
                            val += ssamCalc;
                            valCount++;
                        }
                    }
                    // A band narrower than the bin spacing, about 0.0977 Hz at 100 Hz with nfft
                    // 1024, may contain no bin and gets 0.
                    double ssam = (valCount > 0) ? (val / valCount) : 0.0;
                    // Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5
                    // becomes 4.
                    ResultList[freqListIndex] = Math.Round(ssam, 0);
                    lowCutFrequency = freqListVal;
                }
                return ResultList;
                } // end local try
                finally
                {
                    ArrayPool<double>.Shared.Return(buffer);
                }
            }
            catch (Exception ex)
            {
                mainForm.Logit($"Error during SSAM calculation: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Compute SSAM (Seismic Spectral Amplitude Measurement) for the samples of a trace
        /// packet that fall in the requested window, using the packet's actual sample rate.
        /// Call this function for each station; the returned values are plotted separately.
        /// </summary>
        /// <param name="trace2Pack">Data from Earthworm per station and per SCNL</param>
        /// <param name="Frequency">Frequency band, border frequency is predefined in band file</param>
        /// <param name="OverlapSize">Overlap value, set to zero to avoid overlap</param>
        /// <param name="reqWindow"><c>WaveServerRequest reqWindow</c> The requested time window;
        /// only the samples ending at its end time and spanning its length are used.</param>
        /// <param name="FFTLength">FFT Length, default is 1024</param>
        /// <returns>Calculated SSAM</returns>
        public double[] CalculateSSAM(EarthwormTrace.Trace2Pack trace2Pack, double[] Frequency,
                                      double OverlapSize, WaveServerRequest reqWindow,
                                      int FFTLength = 1024)
        {
            try
            {
                if (trace2Pack.data == null || trace2Pack.data.Length == 0) return null;

                double sampleRate = trace2Pack.header.samprate;
                int[] data = trace2Pack.data;

                int buffered = data.Length;
                double traceStartTime = trace2Pack.header.starttime;
                // Number of samples covered by the request window

                int signalLength = (int)Math.Round(
                    sampleRate * (reqWindow.EndTime - reqWindow.StartTime)) + 1;
                // The window includes both end samples, so 60 s at 100 Hz gives 6001 samples.
                int count;     // number of samples to process
                int startIdx;  // first sample to process
                // With too few samples buffered, all of them are used from the start, with no
                // alignment to the request end time.
                if (buffered < signalLength)
                {
                    startIdx = 0;
                    count = buffered;
                }
                else
                {
                    // Index of the sample at the end of the request window,
                    // the window is taken backwards from there.
                    int endIdx = (int)Math.Floor((reqWindow.EndTime - traceStartTime) * sampleRate);
                    // The end index is clamped to the buffered samples. For example, a block
                    // starting at 1000.0 with end time 1060.0 at 100 Hz gives 6000, and the window
                    // then runs back signalLength - 1 samples from there.
                    endIdx = Math.Min(buffered - 1, Math.Max(0, endIdx));
                    startIdx = Math.Max(0, endIdx - signalLength + 1);
                    count = Math.Max(0, endIdx - startIdx + 1);
                }
                if (count <= 0) return null;
                var segment = ArrayPool<double>.Shared.Rent(count);

                try
                {
                    // Copy and convert int[] to double[] (input is int32 here)
                    double refSum = 0;
                    for (int i = 0; i < count; i++)
                    {
                        double val = data[startIdx + i];
                        segment[i] = val;
                        refSum += val;
                    }
                    double refMean = refSum / count;
                    for (int i = 0; i < count; i++) segment[i] -= refMean;

                    // Same spectrogram and band averaging as the int[] overload, but using the
                    // packet's own sample rate.
                    var result = ComputeSpecgram(segment, sampleRate, FFTLength, (int)OverlapSize, count);
                    double[] ResultList = new double[Frequency.Length];
                    //Calculate SSAM for each frequency band
                    double[] spectFrequency = result.freqs;//the frequency bins
                    double[,] spectValue = result.magnitude;
                    double lowCutFrequency = 0;
                    double highCutFrequency = 0;

                    // each band runs from the previous band frequency to the current one
                    for (int freqListIndex = 0; freqListIndex < Frequency.Length; freqListIndex++)
                    {
                        double freqListVal = Frequency[freqListIndex];
                        highCutFrequency = freqListVal;

                        double val = 0;   // output value for each bin
                        int valCount = 0; // check value when zero
                        // Starting at 1 keeps the DC bin out of every band.
                        for (int specIndex = 1; specIndex < spectFrequency.Length; specIndex++)
                        {
                            double specVal = spectFrequency[specIndex];
                            if (lowCutFrequency <= specVal && specVal < highCutFrequency)
                            {
                                // Mean amplitude (square root of power) over all frames
                                double colTot = 0;
                                int rowTotal = spectValue.GetLength(0);
                                for (int j = 0; j < rowTotal; j++)
                                {
                                    colTot += Math.Sqrt(spectValue[j, specIndex]);
                                }
                                double ssamCalc = colTot / rowTotal;
                                val += ssamCalc;
                                valCount++;
                            }//end if
                        }
                        double ssam = (valCount > 0) ? (val / valCount) : 0.0;
                        // SSAM value are double point, so use round to get near integer.
                        ResultList[freqListIndex] = Math.Round(ssam, 0);
                        lowCutFrequency = freqListVal;
                    }  // current band frequency becomes the next low cut
                    return ResultList;
                }
                finally
                {
                    ArrayPool<double>.Shared.Return(segment);
                }
            }
            catch (Exception ex)
            {
                mainForm.Logit($"Error during SSAM calculation (windowed): {ex.Message}");
            }
            return null;
        }
    }   
}
