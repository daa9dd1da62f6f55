/*
 * Edits how waveform amplitudes are scaled: pick an output unit (raw counts, volts, drum-recorder
 * millimetres or a physical ground-motion unit) and a counts-per-unit factor for each station. The
 * constructor builds the controls, LoadSettings fills the unit buttons, the calculator inputs and
 * the station grid from the application settings, and RecalculateFromParams turns the calculator
 * inputs into one factor. That factor is cached in lblCalcResult.Tag for the apply buttons to copy
 * into the grid. btnSave_Click turns the grid into a SCNL-to-factor dictionary, writes it with the
 * unit and calculator inputs into the settings, and pushes it to the plot and picker forms if they
 * are open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static BelriFen.SettingForm;
using System.Linq;

namespace BelriFen
{
    public class WaveformUnitSettingForm : Form
    {
        /// <summary>
        /// Source of the station list, the application settings and the plot and picker forms;
        /// LoadSettings and btnSave_Click dereference it without a null check.
        /// </summary>
        private readonly MainForm mainForm;

        private System.ComponentModel.IContainer components;
        private GroupBox TopGroupBox;
        private RadioButton rbUnitPhysical;
        private RadioButton rbUnitVoltage;
        private RadioButton rbUnitMm;
        private RadioButton rbUnitCounts;
        private GroupBox QuickSetGroupBox;
        private Button btnApplyToAll;
        private NumericUpDown numQuickValue;
        private Label lblQuickInfo;
        /// <summary>
        /// Columns are read and written by index everywhere: 0 row number, 1 SCNL key, 2 factor
        /// text (invariant culture), 3 read-only equivalent text.
        /// </summary>
        private DataGridView gridCalibration;
        private Button btnSave;
        private Button btnCancel;
        private Label lblNote;
        private GroupBox CalcGroupBox;
        private Label lblAdcBits;
        /// <summary>
        /// Item order matters: RecalculateFromParams maps index 0 to 24 bits, 1 to 16, 2 to 12 and
        /// 3 to 32, and the index itself is what gets saved.
        /// </summary>
        private ComboBox cbAdcBits;
        private Label lblAdcRange;
        private NumericUpDown numAdcRange;
        private Label lblPreamp;
        private NumericUpDown numPreampGainDb;
        private Label lblSensor;
        private NumericUpDown numSensorSensitivity;
        private TextBox txtSensorUnit;
        private Label lblSensorUnitHint;
        private Label lblDiscrim;
        private NumericUpDown numDiscriminatorGain;
        private Label lblAttenuator;
        /// <summary>
        /// Index i stands for i × 6 dB of attenuation (0 to 36 dB); RecalculateFromParams rebuilds
        /// the dB value from the index, and the index is what gets saved.
        /// </summary>
        private ComboBox cbDrumAttenuator;
        private Label lblGalva;
        private NumericUpDown numGalvaSensitivity;
        private Label lblAdcSensInfo;
        private Label lblCalcResult;
        private Button btnApplyCalcToSelected;
        private Button btnApplyCalcToAll;
        private DataGridViewTextBoxColumn colNo;
        private DataGridViewTextBoxColumn colScnl;
        private DataGridViewTextBoxColumn colCountsPerMm;
        private DataGridViewTextBoxColumn colInfo;

        // Cached SCNL list for rebuilding table when unit changes
        private readonly List<string> stationScnlStrings = new List<string>();

        /// <summary>
        /// InitializeComponent wires the event handlers, so every later assignment to a control
        /// value also runs RecalculateFromParams or UnitMode_CheckedChanged.
        /// </summary>
        public WaveformUnitSettingForm(MainForm _mainForm)
        {
            mainForm = _mainForm;
            InitializeComponent();

            // Uses the main window's icon, else the executable's associated icon; if extraction
            // throws, the form keeps its default icon.
            if (mainForm?.Icon != null)
            {
                this.Icon = mainForm.Icon;
            }
            else
            {
                try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            }

            // Set default physical calculator values
            cbAdcBits.SelectedIndex = 0; // 24-bit
            // Going from no selection to an index raises SelectedIndexChanged, so these two lines
            // already run the calculator once before any saved settings are read.
            cbDrumAttenuator.SelectedIndex = 3; // 18 dB (0.126x)

            // LoadSettings may overwrite the defaults set above with saved values.
            LoadSettings();
            // Recomputes once with the final loaded state, so the result label and Tag match what
            // is on screen even when no loaded value changed a control.
            RecalculateFromParams(this, EventArgs.Empty);
        }

        /// <summary>
        /// Loads SCNL list, settings, parameters and initializes the table with proper columns/headers.
        /// </summary>
        private void LoadSettings()
        {
            // Any exception stops loading at that point; controls and rows already filled keep
            // their values and the user gets a message box.
            try
            {
                // Cache station SCNL strings (for proper fallback lookups)
                stationScnlStrings.Clear();
                // LoadActiveStations is called only when StationSCNLList is null; an empty list
                // from either falls through to the plot form's list.
                List<Model.EarthwormSCNL> scnlList = mainForm.StationSCNLList ?? mainForm.LoadActiveStations();
                if (scnlList != null && scnlList.Count > 0)
                {
                    foreach (var s in scnlList)
                    {
                        // A blank location becomes "--", so every key has four colon-separated
                        // parts, e.g. "STA:EHZ:NET:--"; the fallback lookup below depends on this.
                        string loc = string.IsNullOrWhiteSpace(s.LocationCode) ? "--" : s.LocationCode;
                        stationScnlStrings.Add($"{s.StationName}:{s.ChannelCode}:{s.NetworkCode}:{loc}");
                    }
                }
                else if (mainForm.WaveformPlotForm?.SCNLList != null && mainForm.WaveformPlotForm.SCNLList.Count > 0)
                {
                    foreach (var s in mainForm.WaveformPlotForm.SCNLList)
                    {
                        string loc = string.IsNullOrWhiteSpace(s.LocationCode) ? "--" : s.LocationCode;
                        stationScnlStrings.Add($"{s.StationName}:{s.ChannelCode}:{s.NetworkCode}:{loc}");
                    }
                }

                // Load saved unit and station scale factors
                SettingForm.SettingParameters.WaveformCalibrationSettings settings = mainForm.ApplicationSettings?.settingParameters?.WaveformCalibration;
                // With no saved calibration the form opens in Counts mode; the tests below accept
                // several spellings, compared case-insensitively.
                string savedUnit = settings?.Unit ?? "Counts";

                // Set radio buttons based on saved unit
                if (string.Equals(savedUnit, "Physical", StringComparison.OrdinalIgnoreCase) || string.Equals(savedUnit, "m/s", StringComparison.OrdinalIgnoreCase))
                {
                    // Setting Checked raises CheckedChanged, which relabels the grid (still empty
                    // here) and reruns the calculator.
                    rbUnitPhysical.Checked = true;
                }
                else if (string.Equals(savedUnit, "Voltage", StringComparison.OrdinalIgnoreCase) || string.Equals(savedUnit, "Volt", StringComparison.OrdinalIgnoreCase) || string.Equals(savedUnit, "V", StringComparison.OrdinalIgnoreCase))
                {
                    rbUnitVoltage.Checked = true;
                }
                else if (string.Equals(savedUnit, "mm", StringComparison.OrdinalIgnoreCase))
                {
                    rbUnitMm.Checked = true;
                }
                else
                {
                    // rbUnitCounts is checked by the designer, so this assignment usually raises
                    // no event; the explicit UpdateGridHeaderAndInfo call further down is what
                    // sets the Counts captions in that case.
                    rbUnitCounts.Checked = true;
                }

                // Load calculator parameters
                var paramSettings = mainForm.ApplicationSettings?.settingParameters?.WaveformCalibrationParams;
                if (paramSettings != null)
                {
                    int adcBitsIdx = paramSettings.AdcBits;
                    // Indexes outside the item list are ignored, and the constructor's selection
                    // stays.
                    if (adcBitsIdx >= 0 && adcBitsIdx < cbAdcBits.Items.Count)
                    {
                        cbAdcBits.SelectedIndex = adcBitsIdx;
                    }

                    double rangeVal = paramSettings.AdcRange;
                    // A stored range of exactly 2.5 is loaded as 5.0.
                    if (rangeVal == 2.5) rangeVal = 5.0; // Reset legacy out-of-range default
                    // NumericUpDown.Value throws when given a value outside Minimum..Maximum, so
                    // each stored value is range-checked first; values that fail keep the designer
                    // default.
                    if (rangeVal > 0 && rangeVal <= 100)
                    {
                        numAdcRange.Value = (decimal)rangeVal;
                    }

                    double preampVal = paramSettings.PreampGainDb;
                    if (preampVal >= 0 && preampVal <= 120)
                    {
                        numPreampGainDb.Value = (decimal)preampVal;
                    }

                    double sensVal = paramSettings.SensorSens;
                    if (sensVal > 0 && sensVal <= 100000)
                    {
                        numSensorSensitivity.Value = (decimal)sensVal;
                    }

                    string sensUnit = paramSettings.SensorUnit;
                    if (!string.IsNullOrEmpty(sensUnit))
                    {
                        txtSensorUnit.Text = sensUnit;
                    }

                    double discVal = paramSettings.DiscrimGain;
                    if (discVal > 0 && discVal <= 100)
                    {
                        numDiscriminatorGain.Value = (decimal)discVal;
                    }

                    int attIdx = paramSettings.DrumAttenuatorIdx;
                    if (attIdx >= 0 && attIdx < cbDrumAttenuator.Items.Count)
                    {
                        cbDrumAttenuator.SelectedIndex = attIdx;
                    }

                    double galvaVal = paramSettings.GalvaSens;
                    if (galvaVal > 0 && galvaVal <= 10000)
                    {
                        numGalvaSensitivity.Value = (decimal)galvaVal;
                    }
                }

                // Setup column headers and info descriptions
                UpdateGridHeaderAndInfo();

                // Populate table with stations and factors
                gridCalibration.Rows.Clear();

                Dictionary<string, double> sitesFactors = settings?.StationScaleFactors ?? new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < stationScnlStrings.Count; i++)
                {
                    string scnl = stationScnlStrings[i];
                    double factor = 1000.0; // absolute default

                    // Lookup factor with fallback for SCNN:CHAN:NET:-- and SCNN:CHAN:NET:00
                    if (sitesFactors.TryGetValue(scnl, out double f) && f > 0)
                    {
                        factor = f;
                    }
                    else
                    {
                        // Tries the other spelling of an empty location: "STA:EHZ:NET:--" drops
                        // its last two characters and becomes "STA:EHZ:NET:00", and the reverse.
                        // Keys ending in neither are looked up twice unchanged.
                        string fallbackKey = scnl.EndsWith(":--") ? scnl.Substring(0, scnl.Length - 2) + "00" :
                                             scnl.EndsWith(":00") ? scnl.Substring(0, scnl.Length - 2) + "--" : scnl;
                        if (sitesFactors.TryGetValue(fallbackKey, out double fallbackFactor) && fallbackFactor > 0)
                        {
                            factor = fallbackFactor;
                        }
                        else
                        {
                            // Automatically suggest correct default counts_per_V default for Voltage mode
                            if (rbUnitVoltage.Checked)
                            {
                                // 2097152 is 2^21, so this equals 2^24 / 40, the calculator's
                                // 24-bit and 40 Vpp result.
                                factor = 2097152.0 / 5.0; // 419,430.4 Counts/V
                            }
                        }
                    }

                    int rowIdx = gridCalibration.Rows.Add();
                    DataGridViewRow row = gridCalibration.Rows[rowIdx];
                    row.Cells[0].Value = (i + 1).ToString();
                    row.Cells[1].Value = scnl;
                    // Written with invariant culture because UpdateGridHeaderAndInfo,
                    // gridCalibration_CellValueChanged and btnSave_Click all parse column 2 with
                    // invariant culture.
                    row.Cells[2].Value = factor.ToString("G", System.Globalization.CultureInfo.InvariantCulture);
                    // Depends on the radio buttons set above, so the text matches the loaded unit.
                    row.Cells[3].Value = GetEquivalentText(factor);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading calibration settings: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// CheckedChanged fires on both the button being cleared and the one being set, so one
        /// switch runs this twice. Sensor unit edits run it too, so the captions show the new unit.
        /// </summary>
        private void UnitMode_CheckedChanged(object sender, EventArgs e)
        {
            UpdateGridHeaderAndInfo();
            RecalculateFromParams(sender, e);
        }

        /// <summary>
        /// Returns the clean physical measurement unit extracted from the sensor config string.
        /// Examples: "V/(m/s)" -> "m/s", "V/(m/s^2)" -> "m/s^2", "V/(g)" -> "g".
        /// </summary>
        private string GetCurrentPhysicalUnitLabel()
        {
            // Returns the text after a leading "V/", with one pair of outer parentheses removed.
            // For example "V/(m/s^2)" gives "m/s^2", "V/m/s" gives "m/s", and "counts/g" comes
            // back unchanged.
            string su = txtSensorUnit.Text.Trim();
            // An empty box falls back to m/s, the designer's default unit.
            if (string.IsNullOrEmpty(su)) return "m/s";

            if (su.StartsWith("V/", StringComparison.OrdinalIgnoreCase))
            {
                string unitPart = su.Substring(2).Trim();
                if (unitPart.StartsWith("(") && unitPart.EndsWith(")"))
                {
                    unitPart = unitPart.Substring(1, unitPart.Length - 2).Trim();
                }
                return unitPart;
            }
            return su;
        }

        /// <summary>
        /// Enables only the calculator inputs the current mode uses, renames the factor column and
        /// the quick-input captions, and rebuilds column 3 for every row.
        /// </summary>
        private void UpdateGridHeaderAndInfo()
        {
            bool isPhysical = rbUnitPhysical.Checked;
            bool isVoltage = rbUnitVoltage.Checked;
            bool isMm = rbUnitMm.Checked;

            // Enable/Disable param groups based on mode
            cbAdcBits.Enabled = isPhysical || isVoltage || isMm;
            // ADC inputs serve every mode except Counts, where the whole calculator is disabled.
            numAdcRange.Enabled = isPhysical || isVoltage || isMm;
            lblAdcBits.Enabled = isPhysical || isVoltage || isMm;
            lblAdcRange.Enabled = isPhysical || isVoltage || isMm;

            // Preamp gain and sensor sensitivity only enter the Physical formula.
            numPreampGainDb.Enabled = isPhysical;
            lblPreamp.Enabled = isPhysical;
            numSensorSensitivity.Enabled = isPhysical;
            txtSensorUnit.Enabled = isPhysical;
            lblSensor.Enabled = isPhysical;
            lblSensorUnitHint.Enabled = isPhysical;

            // Discriminator, attenuator and galvanometer only enter the mm formula.
            numDiscriminatorGain.Enabled = isMm;
            lblDiscrim.Enabled = isMm;
            cbDrumAttenuator.Enabled = isMm;
            lblAttenuator.Enabled = isMm;
            numGalvaSensitivity.Enabled = isMm;
            lblGalva.Enabled = isMm;

            if (isPhysical)
            {
                string physUnitLabel = GetCurrentPhysicalUnitLabel();
                colCountsPerMm.HeaderText = "Counts / (" + physUnitLabel + ")";
                lblQuickInfo.Text = "Counts / (" + physUnitLabel + "):";
                QuickSetGroupBox.Text = "Direct Input (Counts per " + physUnitLabel + ")";
            }
            else if (isVoltage)
            {
                colCountsPerMm.HeaderText = "Counts / V";
                lblQuickInfo.Text = "Counts / V (1 V = X cts):";
                QuickSetGroupBox.Text = "Direct Input (Counts per Volt - V)";
            }
            else if (isMm)
            {
                colCountsPerMm.HeaderText = "Counts / mm";
                lblQuickInfo.Text = "Counts / mm (1 mm = X cts):";
                QuickSetGroupBox.Text = "Direct Input (Counts per mm)";
            }
            else // Counts
            {
                colCountsPerMm.HeaderText = "Counts";
                lblQuickInfo.Text = "Counts (Raw):";
                QuickSetGroupBox.Text = "Direct Input (Raw Counts)";
            }

            // Refresh all current row info texts
            foreach (DataGridViewRow row in gridCalibration.Rows)
            {
                // Rows whose factor does not parse or is not positive keep their old text;
                // gridCalibration_CellValueChanged already marked them "Invalid value".
                if (double.TryParse(row.Cells[2].Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double f) && f > 0)
                {
                    row.Cells[3].Value = GetEquivalentText(f);
                }
            }
        }

        /// <summary>
        /// Builds the column 3 text for the current mode; callers pass a factor already checked to
        /// be positive.
        /// </summary>
        private string GetEquivalentText(double scaleFactor)
        {
            if (rbUnitPhysical.Checked)
            {
                string physUnitLabel = GetCurrentPhysicalUnitLabel();
                // N0 rounds to whole counts with digit grouping from the current culture, unlike
                // the invariant text in column 2.
                return $"1 {physUnitLabel} = {scaleFactor:N0} Counts";
            }
            else if (rbUnitVoltage.Checked)
            {
                return $"1 V = {scaleFactor:N0} Counts";
            }
            else if (rbUnitMm.Checked)
            {
                // One optional decimal and no grouping: 33316.55 shows as "1 mm = 33316.6 Counts".
                return $"1 mm = {scaleFactor:0.#} Counts";
            }
            else
            {
                return $"{scaleFactor:N0} Counts (1:1)";
            }
        }

        /// <summary>
        /// Computes counts per output unit. The base value is 2^bits / full-scale Vpp; Physical
        /// multiplies it by sensor sensitivity and preamp gain, and the mm branch divides it by
        /// attenuator × discriminator × galvanometer (mm per V). Every control's change event runs
        /// it.
        /// </summary>
        private void RecalculateFromParams(object sender, EventArgs e)
        {
            try
            {
                // Dynamic bits max: 24-bit -> 16777216, 16-bit -> 65536, 12-bit -> 4096, 32-bit -> 4294967296
                int bits = 24;
                // Index 0 or any unknown index, including -1, gives 24 bits.
                if (cbAdcBits.SelectedIndex == 1) bits = 16;
                else if (cbAdcBits.SelectedIndex == 2) bits = 12;
                else if (cbAdcBits.SelectedIndex == 3) bits = 32;

                double range = (double)numAdcRange.Value;
                // A range of 0 or less would divide by zero, so 40 V is used instead.
                if (range <= 0) range = 40.0; // fallback default

                double baseCountsPerV = Math.Pow(2, bits) / range; // e.g. 2^24 / 40 = 419,430.4 Cts/V

                // Preamp Gain Multiplier
                double preampDb = (double)numPreampGainDb.Value;
                // Decibels to an amplitude ratio: 20 dB gives 10×, 6 dB gives about 1.995×.
                double preampGain = Math.Pow(10, preampDb / 20.0);

                // Sensor sensitivity
                double sensSens = (double)numSensorSensitivity.Value;
                // The sensitivity and galvanometer defaults of 100 match the designer values.
                if (sensSens <= 0) sensSens = 100.0;

                // Discriminator gain
                double discGain = (double)numDiscriminatorGain.Value;
                if (discGain <= 0) discGain = 1.0;

                // Drum attenuator multiplier
                double attDb = 0;
                // Six decibels per index; keep this in step with the combo's item list.
                switch (cbDrumAttenuator.SelectedIndex)
                {
                    case 0: attDb = 0; break;
                    case 1: attDb = 6; break;
                    case 2: attDb = 12; break;
                    case 3: attDb = 18; break;
                    case 4: attDb = 24; break;
                    case 5: attDb = 30; break;
                    case 6: attDb = 36; break;
                    default: attDb = 0; break;
                }
                // The negative exponent makes this a loss: index 3 (18 dB) gives 10^-0.9 ≈ 0.126.
                double drumAttenGain = Math.Pow(10, -attDb / 20.0);

                // Galvanometer sensitivity
                double galvaSens = (double)numGalvaSensitivity.Value;
                if (galvaSens <= 0) galvaSens = 100.0;

                // Stored in lblCalcResult.Tag at the end; if anything throws before that, Tag
                // keeps its previous value.
                double countsPerOutputUnit;

                if (rbUnitPhysical.Checked)
                {
                    // Defaults: 100 V/(m/s) × 1 (0 dB) × 419,430.4 counts/V gives 41,943,040
                    // counts per m/s.
                    countsPerOutputUnit = sensSens * preampGain * baseCountsPerV;
                    string physUnitLabel = GetCurrentPhysicalUnitLabel();
                    lblCalcResult.Text = $"Calculated: 1 {physUnitLabel} = {countsPerOutputUnit:N0} Counts";
                }
                else if (rbUnitVoltage.Checked)
                {
                    countsPerOutputUnit = baseCountsPerV;
                    lblCalcResult.Text = $"Calculated: 1 V = {countsPerOutputUnit:N0} Counts";
                }
                else // Analog Drum Recorder (mm)
                {
                    // Counts mode also takes this branch; both calculator apply buttons return
                    // early in Counts mode. Defaults: 0.126 × 1 × 100 gives about 12.59 mm per V,
                    // so 419,430.4 / 12.59 comes to roughly 33,300 counts per mm.
                    double mmPerVolt = drumAttenGain * discGain * galvaSens;
                    // The 0.0001 floor caps the result at 10,000 × baseCountsPerV; the input
                    // minimums allow products as small as about 0.000016.
                    countsPerOutputUnit = baseCountsPerV / Math.Max(0.0001, mmPerVolt);
                    lblCalcResult.Text = $"Calculated: 1 mm = {countsPerOutputUnit:N1} Counts";
                }

                // Update ADC Sens display
                lblAdcSensInfo.Text = $"ADC Sens: {baseCountsPerV:N0} Cts/V  (±{range / 2.0:0.##} V peak)";

                // Cache tag value for button clicks
                lblCalcResult.Tag = countsPerOutputUnit;
            }
            catch
            {
                // ignore arithmetic parse errors
            }
        }

        /// <summary>
        /// The grid allows one full-row selection, so this writes at most one row: the selected
        /// row, else the current cell's row, else row 0; with no rows it does nothing.
        /// </summary>
        private void btnApplyCalcToSelected_Click(object sender, EventArgs e)
        {
            if (lblCalcResult.Tag is double calculatedVal)
            {
                // Raw counts take no calculated factor.
                if (calculatedVal <= 0 || rbUnitCounts.Checked) return;

                string calculatedEq = GetEquivalentText(calculatedVal);
                // Physical and Voltage keep full "G" precision; mm mode is written with one
                // decimal, e.g. 33316.55 becomes "33316.6".
                string fmt = (rbUnitPhysical.Checked || rbUnitVoltage.Checked) ? "G" : "F1";

                if (gridCalibration.SelectedRows.Count > 0)
                {
                    foreach (DataGridViewRow row in gridCalibration.SelectedRows)
                    {
                        row.Cells[2].Value = calculatedVal.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                        row.Cells[3].Value = calculatedEq;
                    }
                }
                else if (gridCalibration.CurrentCell != null)
                {
                    DataGridViewRow row = gridCalibration.Rows[gridCalibration.CurrentCell.RowIndex];
                    row.Cells[2].Value = calculatedVal.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                    row.Cells[3].Value = calculatedEq;
                }
                else if (gridCalibration.Rows.Count > 0)
                {
                    DataGridViewRow row = gridCalibration.Rows[0];
                    row.Cells[2].Value = calculatedVal.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                    row.Cells[3].Value = calculatedEq;
                }
            }
        }

        /// <summary>
        /// Overwrites every row with the calculated factor, using the same mode and format rules as
        /// the single-row button.
        /// </summary>
        private void btnApplyCalcToAll_Click(object sender, EventArgs e)
        {
            if (lblCalcResult.Tag is double calculatedVal)
            {
                if (calculatedVal <= 0 || rbUnitCounts.Checked) return;

                string calculatedEq = GetEquivalentText(calculatedVal);
                string fmt = (rbUnitPhysical.Checked || rbUnitVoltage.Checked) ? "G" : "F1";

                foreach (DataGridViewRow row in gridCalibration.Rows)
                {
                    row.Cells[2].Value = calculatedVal.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                    row.Cells[3].Value = calculatedEq;
                }
            }
        }

        private void gridCalibration_SelectionChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Writes the quick-input value to every row; unlike the calculator buttons it also works
        /// in Counts mode.
        /// </summary>
        private void btnApplyToAll_Click(object sender, EventArgs e)
        {
            // The box allows 0.1 to 10,000,000, so the factor is always positive.
            double newFactor = (double)numQuickValue.Value;
            string eqText = GetEquivalentText(newFactor);
            // Counts and mm modes write one decimal ("F1"), e.g. 1000 becomes "1000.0".
            string fmt = (rbUnitPhysical.Checked || rbUnitVoltage.Checked) ? "G" : "F1";

            foreach (DataGridViewRow row in gridCalibration.Rows)
            {
                row.Cells[2].Value = newFactor.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
                row.Cells[3].Value = eqText;
            }
        }

        /// <summary>
        /// Keeps column 3 in step with edits to column 2; header events (row -1) and other columns
        /// are ignored.
        /// </summary>
        private void gridCalibration_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 2)
            {
                DataGridViewRow row = gridCalibration.Rows[e.RowIndex];
                if (double.TryParse(row.Cells[2].Value?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double f) && f > 0)
                {
                    row.Cells[3].Value = GetEquivalentText(f);
                }
                else
                {
                    // Non-numeric, zero and negative entries are flagged here; btnSave_Click later
                    // saves them as 1000.
                    row.Cells[3].Value = "Invalid value";
                }
            }
        }

        /// <summary>
        /// Collects the grid and calculator inputs, saves them, updates any open plot and picker
        /// forms, and closes. Any exception shows a message and skips Close, so the dialog stays
        /// open.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            try
            {
                // These names are among the spellings LoadSettings recognises, so a saved unit
                // reloads into the same mode.
                string selectedUnit = rbUnitPhysical.Checked ? "Physical" : (rbUnitVoltage.Checked ? "Voltage" : (rbUnitMm.Checked ? "mm" : "Counts"));

                Dictionary<string, double> newFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (DataGridViewRow row in gridCalibration.Rows)
                {
                    string scnl = row.Cells[1].Value?.ToString();
                    string factorText = row.Cells[2].Value?.ToString();

                    // Rows without a SCNL are skipped; if two rows share a key, the later row's
                    // factor wins.
                    if (!string.IsNullOrEmpty(scnl))
                    {
                        if (!double.TryParse(factorText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double f) || f <= 0)
                        {
                            f = 1000.0; // Default fallback
                        }
                        newFactors[scnl] = f;
                    }
                }

                // Store in settings object
                if (mainForm.ApplicationSettings?.settingParameters != null)
                {
                    // The whole factor dictionary is replaced, so keys missing from the grid are
                    // dropped from the settings.
                    SettingParameters settings = mainForm.ApplicationSettings.settingParameters;
                    settings.WaveformCalibration.Unit = selectedUnit;
                    settings.WaveformCalibration.StationScaleFactors = newFactors;

                    // Save calculator parameters
                    settings.WaveformCalibrationParams.AdcBits = cbAdcBits.SelectedIndex;
                    settings.WaveformCalibrationParams.AdcRange = (double)numAdcRange.Value;
                    settings.WaveformCalibrationParams.PreampGainDb = (double)numPreampGainDb.Value;
                    settings.WaveformCalibrationParams.SensorSens = (double)numSensorSensitivity.Value;
                    settings.WaveformCalibrationParams.SensorUnit = txtSensorUnit.Text.Trim();
                    settings.WaveformCalibrationParams.DiscrimGain = (double)numDiscriminatorGain.Value;
                    settings.WaveformCalibrationParams.DrumAttenuatorIdx = cbDrumAttenuator.SelectedIndex;
                    settings.WaveformCalibrationParams.GalvaSens = (double)numGalvaSensitivity.Value;

                    // Everything above only changes the in-memory settings object; this call is
                    // what saves them.
                    mainForm.ApplicationSettings.SaveSettings();
                }

                // Apply to plot form if opened
                if (mainForm.WaveformPlotForm != null && !mainForm.WaveformPlotForm.IsDisposed)
                {
                    // Both forms get the same dictionary instance that was just stored in the
                    // settings, plus the unit label parsed from the sensor unit box.
                    mainForm.WaveformPlotForm.ApplyUnitCalibration(selectedUnit, newFactors, GetCurrentPhysicalUnitLabel());
                }

                // Apply to picker form if opened
                if (mainForm.WaveformPickerForm != null && !mainForm.WaveformPickerForm.IsDisposed)
                {
                    mainForm.WaveformPickerForm.ApplyUnitCalibration(selectedUnit, newFactors, GetCurrentPhysicalUnitLabel());
                }

                // btnSave's DialogResult is None, so the form closes only through this call and
                // only when everything above succeeded.
                Close();
            }
            catch (Exception ex)
            {
                // Settings written in memory before the failure stay changed even though the
                // dialog remains open.
                MessageBox.Show("Failed to save calibration: " + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Closes without writing anything; grid and calculator edits are discarded.
            Close();
        }

        /// <summary>
        /// Clean up resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Releases the designer container when disposing, then lets the base Form dispose its
            // controls.
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Code généré par le Concepteur Windows Form
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WaveformUnitSettingForm));
            this.TopGroupBox = new System.Windows.Forms.GroupBox();
            this.rbUnitPhysical = new System.Windows.Forms.RadioButton();
            this.rbUnitVoltage = new System.Windows.Forms.RadioButton();
            this.rbUnitMm = new System.Windows.Forms.RadioButton();
            this.rbUnitCounts = new System.Windows.Forms.RadioButton();
            this.QuickSetGroupBox = new System.Windows.Forms.GroupBox();
            this.btnApplyToAll = new System.Windows.Forms.Button();
            this.numQuickValue = new System.Windows.Forms.NumericUpDown();
            this.lblQuickInfo = new System.Windows.Forms.Label();
            this.gridCalibration = new System.Windows.Forms.DataGridView();
            this.colNo = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colScnl = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colCountsPerMm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colInfo = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblNote = new System.Windows.Forms.Label();
            this.CalcGroupBox = new System.Windows.Forms.GroupBox();
            this.btnApplyCalcToAll = new System.Windows.Forms.Button();
            this.btnApplyCalcToSelected = new System.Windows.Forms.Button();
            this.lblCalcResult = new System.Windows.Forms.Label();
            this.lblAdcSensInfo = new System.Windows.Forms.Label();
            this.numGalvaSensitivity = new System.Windows.Forms.NumericUpDown();
            this.lblGalva = new System.Windows.Forms.Label();
            this.cbDrumAttenuator = new System.Windows.Forms.ComboBox();
            this.lblAttenuator = new System.Windows.Forms.Label();
            this.numDiscriminatorGain = new System.Windows.Forms.NumericUpDown();
            this.lblDiscrim = new System.Windows.Forms.Label();
            this.numSensorSensitivity = new System.Windows.Forms.NumericUpDown();
            this.txtSensorUnit = new System.Windows.Forms.TextBox();
            this.lblSensorUnitHint = new System.Windows.Forms.Label();
            this.lblSensor = new System.Windows.Forms.Label();
            this.numPreampGainDb = new System.Windows.Forms.NumericUpDown();
            this.lblPreamp = new System.Windows.Forms.Label();
            this.numAdcRange = new System.Windows.Forms.NumericUpDown();
            this.lblAdcRange = new System.Windows.Forms.Label();
            this.cbAdcBits = new System.Windows.Forms.ComboBox();
            this.lblAdcBits = new System.Windows.Forms.Label();
            this.TopGroupBox.SuspendLayout();
            this.QuickSetGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.numQuickValue).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.gridCalibration).BeginInit();
            this.CalcGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.numGalvaSensitivity).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.numDiscriminatorGain).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.numSensorSensitivity).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.numPreampGainDb).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.numAdcRange).BeginInit();
            this.SuspendLayout();
            // 
            // TopGroupBox
            // 
            this.TopGroupBox.Controls.Add(this.rbUnitPhysical);
            this.TopGroupBox.Controls.Add(this.rbUnitMm);
            this.TopGroupBox.Controls.Add(this.rbUnitVoltage);
            this.TopGroupBox.Controls.Add(this.rbUnitCounts);
            this.TopGroupBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.TopGroupBox.Location = new System.Drawing.Point(14, 12);
            this.TopGroupBox.Name = "TopGroupBox";
            this.TopGroupBox.Size = new System.Drawing.Size(826, 52);
            this.TopGroupBox.TabIndex = 0;
            this.TopGroupBox.TabStop = false;
            this.TopGroupBox.Text = "Waveform Amplitude Unit";
            // 
            // rbUnitCounts
            // 
            this.rbUnitCounts.AutoSize = true;
            this.rbUnitCounts.Checked = true;
            this.rbUnitCounts.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.rbUnitCounts.Location = new System.Drawing.Point(20, 22);
            this.rbUnitCounts.Name = "rbUnitCounts";
            this.rbUnitCounts.Size = new System.Drawing.Size(130, 19);
            this.rbUnitCounts.TabIndex = 0;
            this.rbUnitCounts.TabStop = true;
            this.rbUnitCounts.Text = "Counts (Digital Raw)";
            this.rbUnitCounts.UseVisualStyleBackColor = true;
            this.rbUnitCounts.CheckedChanged += new System.EventHandler(this.UnitMode_CheckedChanged);
            // 
            // rbUnitVoltage
            // 
            this.rbUnitVoltage.AutoSize = true;
            this.rbUnitVoltage.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.rbUnitVoltage.Location = new System.Drawing.Point(165, 22);
            this.rbUnitVoltage.Name = "rbUnitVoltage";
            this.rbUnitVoltage.Size = new System.Drawing.Size(125, 19);
            this.rbUnitVoltage.TabIndex = 1;
            this.rbUnitVoltage.Text = "Voltage (Volt - V)";
            this.rbUnitVoltage.UseVisualStyleBackColor = true;
            this.rbUnitVoltage.CheckedChanged += new System.EventHandler(this.UnitMode_CheckedChanged);
            // 
            // rbUnitMm
            // 
            this.rbUnitMm.AutoSize = true;
            this.rbUnitMm.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.rbUnitMm.Location = new System.Drawing.Point(305, 22);
            this.rbUnitMm.Name = "rbUnitMm";
            this.rbUnitMm.Size = new System.Drawing.Size(211, 19);
            this.rbUnitMm.TabIndex = 2;
            this.rbUnitMm.Text = "mm (Analog Drum Recorder Equiv)";
            this.rbUnitMm.UseVisualStyleBackColor = true;
            this.rbUnitMm.CheckedChanged += new System.EventHandler(this.UnitMode_CheckedChanged);
            // 
            // rbUnitPhysical
            // 
            this.rbUnitPhysical.AutoSize = true;
            this.rbUnitPhysical.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.rbUnitPhysical.Location = new System.Drawing.Point(530, 22);
            this.rbUnitPhysical.Name = "rbUnitPhysical";
            this.rbUnitPhysical.Size = new System.Drawing.Size(245, 19);
            this.rbUnitPhysical.TabIndex = 3;
            this.rbUnitPhysical.Text = "Physical Ground Motion (e.g. m/s, m/s^2)";
            this.rbUnitPhysical.UseVisualStyleBackColor = true;
            this.rbUnitPhysical.CheckedChanged += new System.EventHandler(this.UnitMode_CheckedChanged);
            // 
            // QuickSetGroupBox
            // 
            this.QuickSetGroupBox.Controls.Add(this.btnApplyToAll);
            this.QuickSetGroupBox.Controls.Add(this.numQuickValue);
            this.QuickSetGroupBox.Controls.Add(this.lblQuickInfo);
            this.QuickSetGroupBox.Location = new System.Drawing.Point(14, 70);
            this.QuickSetGroupBox.Name = "QuickSetGroupBox";
            this.QuickSetGroupBox.Size = new System.Drawing.Size(826, 48);
            this.QuickSetGroupBox.TabIndex = 1;
            this.QuickSetGroupBox.TabStop = false;
            this.QuickSetGroupBox.Text = "Direct / Quick Input (Counts per mm)";
            // 
            // btnApplyToAll
            // 
            this.btnApplyToAll.Location = new System.Drawing.Point(340, 15);
            this.btnApplyToAll.Name = "btnApplyToAll";
            this.btnApplyToAll.Size = new System.Drawing.Size(160, 26);
            this.btnApplyToAll.TabIndex = 2;
            this.btnApplyToAll.Text = "Apply to All Stations";
            this.btnApplyToAll.UseVisualStyleBackColor = true;
            this.btnApplyToAll.Click += new System.EventHandler(this.btnApplyToAll_Click);
            // 
            // numQuickValue
            // 
            this.numQuickValue.DecimalPlaces = 1;
            this.numQuickValue.Location = new System.Drawing.Point(190, 17);
            this.numQuickValue.Maximum = new decimal(new int[] {
            10000000,
            0,
            0,
            0});
            this.numQuickValue.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.numQuickValue.Name = "numQuickValue";
            this.numQuickValue.Size = new System.Drawing.Size(135, 23);
            this.numQuickValue.TabIndex = 1;
            this.numQuickValue.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            // 
            // lblQuickInfo
            // 
            this.lblQuickInfo.AutoSize = true;
            this.lblQuickInfo.Location = new System.Drawing.Point(18, 20);
            this.lblQuickInfo.Name = "lblQuickInfo";
            this.lblQuickInfo.Size = new System.Drawing.Size(157, 15);
            this.lblQuickInfo.TabIndex = 0;
            this.lblQuickInfo.Text = "Counts / mm (1 mm = X cts):";
            // 
            // gridCalibration
            // 
            this.gridCalibration.AllowUserToAddRows = false;
            this.gridCalibration.AllowUserToDeleteRows = false;
            this.gridCalibration.AllowUserToResizeRows = false;
            this.gridCalibration.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gridCalibration.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.gridCalibration.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridCalibration.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colNo,
            this.colScnl,
            this.colCountsPerMm,
            this.colInfo});
            this.gridCalibration.Location = new System.Drawing.Point(14, 126);
            this.gridCalibration.MultiSelect = false;
            this.gridCalibration.Name = "gridCalibration";
            this.gridCalibration.RowHeadersVisible = false;
            this.gridCalibration.RowTemplate.Height = 25;
            this.gridCalibration.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.gridCalibration.Size = new System.Drawing.Size(826, 140);
            this.gridCalibration.TabIndex = 2;
            this.gridCalibration.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.gridCalibration_CellValueChanged);
            this.gridCalibration.SelectionChanged += new System.EventHandler(this.gridCalibration_SelectionChanged);
            // 
            // colNo
            // 
            this.colNo.FillWeight = 20F;
            this.colNo.HeaderText = "No";
            this.colNo.Name = "colNo";
            this.colNo.ReadOnly = true;
            // 
            // colScnl
            // 
            this.colScnl.FillWeight = 80F;
            this.colScnl.HeaderText = "SCNL (Station:Chan:Net:Loc)";
            this.colScnl.Name = "colScnl";
            this.colScnl.ReadOnly = true;
            // 
            // colCountsPerMm
            // 
            this.colCountsPerMm.FillWeight = 65F;
            this.colCountsPerMm.HeaderText = "Counts / mm";
            this.colCountsPerMm.Name = "colCountsPerMm";
            // 
            // colInfo
            // 
            this.colInfo.FillWeight = 95F;
            this.colInfo.HeaderText = "Equivalent Info";
            this.colInfo.Name = "colInfo";
            this.colInfo.ReadOnly = true;
            // 
            // CalcGroupBox
            // 
            this.CalcGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CalcGroupBox.Controls.Add(this.btnApplyCalcToAll);
            this.CalcGroupBox.Controls.Add(this.btnApplyCalcToSelected);
            this.CalcGroupBox.Controls.Add(this.lblCalcResult);
            this.CalcGroupBox.Controls.Add(this.lblAdcSensInfo);
            this.CalcGroupBox.Controls.Add(this.numGalvaSensitivity);
            this.CalcGroupBox.Controls.Add(this.lblGalva);
            this.CalcGroupBox.Controls.Add(this.cbDrumAttenuator);
            this.CalcGroupBox.Controls.Add(this.lblAttenuator);
            this.CalcGroupBox.Controls.Add(this.numDiscriminatorGain);
            this.CalcGroupBox.Controls.Add(this.lblDiscrim);
            this.CalcGroupBox.Controls.Add(this.txtSensorUnit);
            this.CalcGroupBox.Controls.Add(this.lblSensorUnitHint);
            this.CalcGroupBox.Controls.Add(this.numSensorSensitivity);
            this.CalcGroupBox.Controls.Add(this.lblSensor);
            this.CalcGroupBox.Controls.Add(this.numPreampGainDb);
            this.CalcGroupBox.Controls.Add(this.lblPreamp);
            this.CalcGroupBox.Controls.Add(this.numAdcRange);
            this.CalcGroupBox.Controls.Add(this.lblAdcRange);
            this.CalcGroupBox.Controls.Add(this.cbAdcBits);
            this.CalcGroupBox.Controls.Add(this.lblAdcBits);
            this.CalcGroupBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.CalcGroupBox.Location = new System.Drawing.Point(14, 275);
            this.CalcGroupBox.Name = "CalcGroupBox";
            this.CalcGroupBox.Size = new System.Drawing.Size(826, 205);
            this.CalcGroupBox.TabIndex = 3;
            this.CalcGroupBox.TabStop = false;
            this.CalcGroupBox.Text = "Instrument Parameter Calculator (Telemetry & Drum Recorder Specification)";
            // 
            // btnApplyCalcToAll
            // 
            this.btnApplyCalcToAll.Location = new System.Drawing.Point(660, 160);
            this.btnApplyCalcToAll.Name = "btnApplyCalcToAll";
            this.btnApplyCalcToAll.Size = new System.Drawing.Size(150, 32);
            this.btnApplyCalcToAll.TabIndex = 16;
            this.btnApplyCalcToAll.Text = "Apply to All Stations";
            this.btnApplyCalcToAll.UseVisualStyleBackColor = true;
            this.btnApplyCalcToAll.Click += new System.EventHandler(this.btnApplyCalcToAll_Click);
            // 
            // btnApplyCalcToSelected
            // 
            this.btnApplyCalcToSelected.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.btnApplyCalcToSelected.Location = new System.Drawing.Point(480, 160);
            this.btnApplyCalcToSelected.Name = "btnApplyCalcToSelected";
            this.btnApplyCalcToSelected.Size = new System.Drawing.Size(170, 32);
            this.btnApplyCalcToSelected.TabIndex = 15;
            this.btnApplyCalcToSelected.Text = "Apply to Selected Station";
            this.btnApplyCalcToSelected.UseVisualStyleBackColor = true;
            this.btnApplyCalcToSelected.Click += new System.EventHandler(this.btnApplyCalcToSelected_Click);
            // 
            // lblCalcResult
            // 
            this.lblCalcResult.AutoSize = true;
            this.lblCalcResult.Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.lblCalcResult.ForeColor = System.Drawing.Color.DarkSlateBlue;
            this.lblCalcResult.Location = new System.Drawing.Point(18, 167);
            this.lblCalcResult.Name = "lblCalcResult";
            this.lblCalcResult.Size = new System.Drawing.Size(251, 19);
            this.lblCalcResult.TabIndex = 14;
            this.lblCalcResult.Text = "Calculated: 1 mm = 16,777.2 Counts";
            // 
            // lblAdcSensInfo
            // 
            this.lblAdcSensInfo.AutoSize = true;
            this.lblAdcSensInfo.ForeColor = System.Drawing.Color.DimGray;
            this.lblAdcSensInfo.Location = new System.Drawing.Point(18, 134);
            this.lblAdcSensInfo.Name = "lblAdcSensInfo";
            this.lblAdcSensInfo.Size = new System.Drawing.Size(180, 15);
            this.lblAdcSensInfo.TabIndex = 12;
            this.lblAdcSensInfo.Text = "ADC Sens: 3,355,443 Cts/V";
            // 
            // numGalvaSensitivity
            // 
            this.numGalvaSensitivity.DecimalPlaces = 1;
            this.numGalvaSensitivity.Location = new System.Drawing.Point(700, 60);
            this.numGalvaSensitivity.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.numGalvaSensitivity.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.numGalvaSensitivity.Name = "numGalvaSensitivity";
            this.numGalvaSensitivity.Size = new System.Drawing.Size(110, 23);
            this.numGalvaSensitivity.TabIndex = 11;
            this.numGalvaSensitivity.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.numGalvaSensitivity.ValueChanged += new System.EventHandler(this.RecalculateFromParams);
            // 
            // lblGalva
            // 
            this.lblGalva.AutoSize = true;
            this.lblGalva.Location = new System.Drawing.Point(545, 63);
            this.lblGalva.Name = "lblGalva";
            this.lblGalva.Size = new System.Drawing.Size(150, 15);
            this.lblGalva.TabIndex = 10;
            this.lblGalva.Text = "Galva Sens (mm peak / V):";
            // 
            // cbDrumAttenuator
            // 
            this.cbDrumAttenuator.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDrumAttenuator.FormattingEnabled = true;
            this.cbDrumAttenuator.Items.AddRange(new object[] {
            "0 dB (1.000x)",
            "6 dB (0.501x)",
            "12 dB (0.251x)",
            "18 dB (0.126x)",
            "24 dB (0.063x)",
            "30 dB (0.032x)",
            "36 dB (0.016x)"});
            this.cbDrumAttenuator.Location = new System.Drawing.Point(700, 25);
            this.cbDrumAttenuator.Name = "cbDrumAttenuator";
            this.cbDrumAttenuator.Size = new System.Drawing.Size(110, 23);
            this.cbDrumAttenuator.TabIndex = 9;
            this.cbDrumAttenuator.SelectedIndexChanged += new System.EventHandler(this.RecalculateFromParams);
            // 
            // lblAttenuator
            // 
            this.lblAttenuator.AutoSize = true;
            this.lblAttenuator.Location = new System.Drawing.Point(560, 29);
            this.lblAttenuator.Name = "lblAttenuator";
            this.lblAttenuator.Size = new System.Drawing.Size(123, 15);
            this.lblAttenuator.TabIndex = 8;
            this.lblAttenuator.Text = "Drum Attenuator (dB):";
            // 
            // numDiscriminatorGain
            // 
            this.numDiscriminatorGain.DecimalPlaces = 2;
            this.numDiscriminatorGain.Increment = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.numDiscriminatorGain.Location = new System.Drawing.Point(430, 60);
            this.numDiscriminatorGain.Maximum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.numDiscriminatorGain.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            131072});
            this.numDiscriminatorGain.Name = "numDiscriminatorGain";
            this.numDiscriminatorGain.Size = new System.Drawing.Size(95, 23);
            this.numDiscriminatorGain.TabIndex = 7;
            this.numDiscriminatorGain.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numDiscriminatorGain.ValueChanged += new System.EventHandler(this.RecalculateFromParams);
            // 
            // lblDiscrim
            // 
            this.lblDiscrim.AutoSize = true;
            this.lblDiscrim.Location = new System.Drawing.Point(290, 63);
            this.lblDiscrim.Name = "lblDiscrim";
            this.lblDiscrim.Size = new System.Drawing.Size(130, 15);
            this.lblDiscrim.TabIndex = 6;
            this.lblDiscrim.Text = "Discriminator (Vout/Vin):";
            // 
            // numSensorSensitivity
            // 
            this.numSensorSensitivity.DecimalPlaces = 1;
            this.numSensorSensitivity.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.numSensorSensitivity.Location = new System.Drawing.Point(390, 25);
            this.numSensorSensitivity.Maximum = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.numSensorSensitivity.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.numSensorSensitivity.Name = "numSensorSensitivity";
            this.numSensorSensitivity.Size = new System.Drawing.Size(80, 23);
            this.numSensorSensitivity.TabIndex = 5;
            this.numSensorSensitivity.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.numSensorSensitivity.ValueChanged += new System.EventHandler(this.RecalculateFromParams);
            // 
            // txtSensorUnit
            // 
            this.txtSensorUnit.Location = new System.Drawing.Point(475, 25);
            this.txtSensorUnit.Name = "txtSensorUnit";
            this.txtSensorUnit.Size = new System.Drawing.Size(70, 23);
            this.txtSensorUnit.TabIndex = 6;
            this.txtSensorUnit.Text = "V/(m/s)";
            this.txtSensorUnit.TextChanged += new System.EventHandler(this.UnitMode_CheckedChanged);
            // 
            // lblSensor
            // 
            this.lblSensor.AutoSize = true;
            this.lblSensor.Location = new System.Drawing.Point(290, 29);
            this.lblSensor.Name = "lblSensor";
            this.lblSensor.Size = new System.Drawing.Size(95, 15);
            this.lblSensor.TabIndex = 4;
            this.lblSensor.Text = "Sensor Sens Unit:";
            // 
            // lblSensorUnitHint
            // 
            this.lblSensorUnitHint.AutoSize = true;
            this.lblSensorUnitHint.Font = new System.Drawing.Font("Segoe UI", 7.5F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point);
            this.lblSensorUnitHint.ForeColor = System.Drawing.Color.DimGray;
            this.lblSensorUnitHint.Location = new System.Drawing.Point(390, 48);
            this.lblSensorUnitHint.Name = "lblSensorUnitHint";
            this.lblSensorUnitHint.Size = new System.Drawing.Size(155, 12);
            this.lblSensorUnitHint.TabIndex = 19;
            this.lblSensorUnitHint.Text = "Hint: V/(m/s), V/m/s, V/(m/s^2), V/g";
            // 
            // numPreampGainDb
            // 
            this.numPreampGainDb.DecimalPlaces = 1;
            this.numPreampGainDb.Increment = new decimal(new int[] {
            6,
            0,
            0,
            0});
            this.numPreampGainDb.Location = new System.Drawing.Point(160, 95);
            this.numPreampGainDb.Maximum = new decimal(new int[] {
            120,
            0,
            0,
            0});
            this.numPreampGainDb.Minimum = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.numPreampGainDb.Name = "numPreampGainDb";
            this.numPreampGainDb.Size = new System.Drawing.Size(95, 23);
            this.numPreampGainDb.TabIndex = 17;
            this.numPreampGainDb.Value = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.numPreampGainDb.ValueChanged += new System.EventHandler(this.RecalculateFromParams);
            // 
            // lblPreamp
            // 
            this.lblPreamp.AutoSize = true;
            this.lblPreamp.Location = new System.Drawing.Point(18, 98);
            this.lblPreamp.Name = "lblPreamp";
            this.lblPreamp.Size = new System.Drawing.Size(115, 15);
            this.lblPreamp.TabIndex = 16;
            this.lblPreamp.Text = "Pre-Amp Gain (dB):";
            // 
            // numAdcRange
            // 
            this.numAdcRange.DecimalPlaces = 2;
            this.numAdcRange.Increment = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numAdcRange.Location = new System.Drawing.Point(160, 60);
            this.numAdcRange.Maximum = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.numAdcRange.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            65536});
            this.numAdcRange.Name = "numAdcRange";
            this.numAdcRange.Size = new System.Drawing.Size(95, 23);
            this.numAdcRange.TabIndex = 3;
            this.numAdcRange.Value = new decimal(new int[] {
            40,
            0,
            0,
            0});
            this.numAdcRange.ValueChanged += new System.EventHandler(this.RecalculateFromParams);
            // 
            // lblAdcRange
            // 
            this.lblAdcRange.AutoSize = true;
            this.lblAdcRange.Location = new System.Drawing.Point(18, 63);
            this.lblAdcRange.Name = "lblAdcRange";
            this.lblAdcRange.Size = new System.Drawing.Size(130, 15);
            this.lblAdcRange.TabIndex = 2;
            this.lblAdcRange.Text = "ADC Full Scale (Vpp):";
            // 
            // cbAdcBits
            // 
            this.cbAdcBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAdcBits.FormattingEnabled = true;
            this.cbAdcBits.Items.AddRange(new object[] {
            "24-bit (16,777,216)",
            "16-bit (65,536)",
            "12-bit (4,096)",
            "32-bit"});
            this.cbAdcBits.Location = new System.Drawing.Point(160, 25);
            this.cbAdcBits.Name = "cbAdcBits";
            this.cbAdcBits.Size = new System.Drawing.Size(95, 23);
            this.cbAdcBits.TabIndex = 1;
            this.cbAdcBits.SelectedIndexChanged += new System.EventHandler(this.RecalculateFromParams);
            // 
            // lblAdcBits
            // 
            this.lblAdcBits.AutoSize = true;
            this.lblAdcBits.Location = new System.Drawing.Point(18, 29);
            this.lblAdcBits.Name = "lblAdcBits";
            this.lblAdcBits.Size = new System.Drawing.Size(88, 15);
            this.lblAdcBits.TabIndex = 0;
            this.lblAdcBits.Text = "ADC Resolution:";
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.None;
            this.btnSave.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            this.btnSave.Location = new System.Drawing.Point(634, 492);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(100, 32);
            this.btnSave.TabIndex = 5;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(740, 492);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(100, 32);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblNote
            // 
            this.lblNote.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.lblNote.AutoSize = true;
            this.lblNote.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point);
            this.lblNote.ForeColor = System.Drawing.Color.DimGray;
            this.lblNote.Location = new System.Drawing.Point(14, 485);
            this.lblNote.Name = "lblNote";
            this.lblNote.Size = new System.Drawing.Size(580, 13);
            this.lblNote.TabIndex = 4;
            this.lblNote.Text = "* Formula: Counts per mm = ADC Sensitivity (Counts/V) / [Drum Attenuator x Discri" +
    "minator Gain x Galva Sens (mm/V)].";
            // 
            // WaveformUnitSettingForm
            // 
            this.AcceptButton = this.btnSave;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(854, 536);
            this.Controls.Add(this.CalcGroupBox);
            this.Controls.Add(this.lblNote);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.gridCalibration);
            this.Controls.Add(this.QuickSetGroupBox);
            this.Controls.Add(this.TopGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(870, 575);
            this.Name = "WaveformUnitSettingForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Waveform Amplitude Unit & Calibration Setting";
            this.TopGroupBox.ResumeLayout(false);
            this.TopGroupBox.PerformLayout();
            this.QuickSetGroupBox.ResumeLayout(false);
            this.QuickSetGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.numQuickValue).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.gridCalibration).EndInit();
            this.CalcGroupBox.ResumeLayout(false);
            this.CalcGroupBox.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.numGalvaSensitivity).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.numDiscriminatorGain).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.numSensorSensitivity).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.numPreampGainDb).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.numAdcRange).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
