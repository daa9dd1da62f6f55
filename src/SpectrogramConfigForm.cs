/*
 * Runs a modal dialog for editing spectrogram display settings. The constructor loads the passed
 * settings into the controls, clamped to the station's Nyquist frequency and to each control's
 * range. The two auto checkboxes switch their manual fields on or off, and the preset buttons fill
 * in frequency bounds. Apply and OK both validate through BuildSettingsFromUI, which replaces
 * ResultSettings, and then hand it to the optional callback. OK also closes the dialog with
 * DialogResult.OK. Until a build succeeds, ResultSettings holds currentSettings.Clone().
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using BelriFen.Model;

namespace BelriFen;

public partial class SpectrogramConfigForm : Form
{
    public SpectrogramSettings ResultSettings { get; private set; }
    /// <summary>
    /// Reads the radio button live, so it reflects the current choice even after the dialog closes.
    /// </summary>
    public bool ApplyToAllStations => rbApplyAll.Checked;

    private readonly Action<SpectrogramSettings, bool> onApplyCallback;
    private readonly double stationNyquist;

    public SpectrogramConfigForm(
        SpectrogramSettings currentSettings, 
        double sampleRate, 
        string? stationName,
        string[] colormapList,
        Action<SpectrogramSettings, bool>? onApply = null)
    {
        InitializeComponent();

        // Set main application window icon for proper taskbar association
        try
        {
            // Prefers an open MainForm, then any open form, and falls back to the executable's
            // icon; any failure leaves the default icon.
            var mainForm = System.Windows.Forms.Application.OpenForms.OfType<MainForm>().FirstOrDefault() 
                ?? (System.Windows.Forms.Application.OpenForms.Count > 0 ? System.Windows.Forms.Application.OpenForms[0] : null);
            if (mainForm?.Icon != null)
            {
                this.Icon = mainForm.Icon;
            }
            else
            {
                this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
        }
        catch
        {
            // ignore
        }
        
        onApplyCallback = onApply;
        // Half the sample rate, floored at 1 Hz, so the clamp bound for the max field never drops
        // below its 0.1 minimum: 100 Hz gives 50, and 0 gives 1.
        stationNyquist = Math.Max(1.0, sampleRate / 2.0);

        lblStationNyquist.Text = $"(Station Nyquist: {stationNyquist:F1} Hz)";

        if (!string.IsNullOrEmpty(stationName))
        {
            rbApplySelected.Text = $"Selected Station Only ({stationName})";
        }
        else
        {
            // Without a station only the global scope makes sense.
            rbApplySelected.Enabled = false;
            rbApplyAll.Checked = true;
        }

        // Populate Colormaps
        cmbColormap.Items.AddRange(colormapList);
        if (colormapList.Contains(currentSettings.ColormapName, StringComparer.OrdinalIgnoreCase))
        {
            // Selects the list's own spelling, so a stored "turbo" still matches an item such as
            // "Turbo".
            cmbColormap.SelectedItem = colormapList.First(c => string.Equals(c, currentSettings.ColormapName, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            cmbColormap.SelectedIndex = 0;
        }

        // Populate Nfft
        int[] nfftOptions = { 64, 128, 256, 512, 1024, 2048 };
        foreach (var opt in nfftOptions)
        {
            cmbNfft.Items.Add(opt);
        }
        // A stored size outside the offered list falls back to 256.
        if (nfftOptions.Contains(currentSettings.Nfft))
        {
            cmbNfft.SelectedItem = currentSettings.Nfft;
        }
        else
        {
            cmbNfft.SelectedItem = 256;
        }

        // Load Settings
        chkAutoFreq.Checked = currentSettings.AutoFreqRange;
        numMinFreq.Value = (decimal)Math.Clamp(currentSettings.MinFreq, 0, stationNyquist);
        // A MaxFreq of zero or less means use Nyquist; with MaxFreq 0 and a sample rate of 40, the
        // field shows 20.
        double maxFreqVal = currentSettings.MaxFreq > 0 ? currentSettings.MaxFreq : stationNyquist;
        numMaxFreq.Value = (decimal)Math.Clamp(maxFreqVal, 0.1, stationNyquist);

        chkAutoScalePower.Checked = currentSettings.AutoScalePower;
        numMinDb.Value = (decimal)Math.Clamp(currentSettings.MinDb, -100.0, 140.0);
        // If the stored max does not exceed the min, it uses min + 50 (MinDb 20, MaxDb 10 gives
        // 70), then clamps to numMaxDb's range.
        double maxDbVal = currentSettings.MaxDb > currentSettings.MinDb ? currentSettings.MaxDb : currentSettings.MinDb + 50.0;
        numMaxDb.Value = (decimal)Math.Clamp(maxDbVal, -50.0, 180.0);

        // Without a station only apply-to-all is possible, whatever was stored.
        rbApplyAll.Checked = currentSettings.ApplyToAll || string.IsNullOrEmpty(stationName);
        rbApplySelected.Checked = !rbApplyAll.Checked;

        // Called explicitly because setting Checked to its existing value raises no
        // CheckedChanged, which would leave the enabled state unsynced.
        UpdateFreqControlState();
        UpdatePowerControlState();

        ResultSettings = currentSettings.Clone();
    }

    private void chkAutoFreq_CheckedChanged(object? sender, EventArgs e)
    {
        UpdateFreqControlState();
    }

    private void chkAutoScalePower_CheckedChanged(object? sender, EventArgs e)
    {
        UpdatePowerControlState();
    }

    private void UpdateFreqControlState()
    {
        bool enabled = !chkAutoFreq.Checked;
        numMinFreq.Enabled = enabled;
        numMaxFreq.Enabled = enabled;
    }

    private void UpdatePowerControlState()
    {
        bool enabled = !chkAutoScalePower.Checked;
        numMinDb.Enabled = enabled;
        numMaxDb.Enabled = enabled;
    }

    /// <summary>
    /// Presets turn auto off so the filled values become editable, and cap the max at Nyquist.
    /// </summary>
    private void btnPresetVolcano_Click(object? sender, EventArgs e)
    {
        chkAutoFreq.Checked = false;
        numMinFreq.Value = 0.0m;
        numMaxFreq.Value = (decimal)Math.Min(10.0, stationNyquist);
    }

    private void btnPresetRegional_Click(object? sender, EventArgs e)
    {
        chkAutoFreq.Checked = false;
        numMinFreq.Value = 0.5m;
        numMaxFreq.Value = (decimal)Math.Min(25.0, stationNyquist);
    }

    private void btnPresetFull_Click(object? sender, EventArgs e)
    {
        // Turns auto on, disabling the fields, but still fills them so they show the full band.
        chkAutoFreq.Checked = true;
        numMinFreq.Value = 0.0m;
        numMaxFreq.Value = (decimal)stationNyquist;
    }

    /// <summary>
    /// Checks an ordering only when its manual mode is active. On failure it warns, focuses the min
    /// field and returns false, leaving ResultSettings as it was. On success it builds a fresh
    /// object.
    /// </summary>
    private bool BuildSettingsFromUI()
    {
        double minF = (double)numMinFreq.Value;
        double maxF = (double)numMaxFreq.Value;

        if (!chkAutoFreq.Checked && minF >= maxF)
        {
            MessageBox.Show("Min Frequency must be strictly less than Max Frequency.", 
                "Invalid Range", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            numMinFreq.Focus();
            return false;
        }

        double minDb = (double)numMinDb.Value;
        double maxDb = (double)numMaxDb.Value;

        if (!chkAutoScalePower.Checked && minDb >= maxDb)
        {
            MessageBox.Show("Min Power (dB) must be strictly less than Max Power (dB).", 
                "Invalid Power Range", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            numMinDb.Focus();
            return false;
        }

        ResultSettings = new SpectrogramSettings
        {
            ColormapName = cmbColormap.SelectedItem?.ToString() ?? "Turbo",
            AutoFreqRange = chkAutoFreq.Checked,
            MinFreq = minF,
            MaxFreq = maxF,
            Nfft = cmbNfft.SelectedItem is int nfft ? nfft : 256,
            AutoScalePower = chkAutoScalePower.Checked,
            MinDb = minDb,
            MaxDb = maxDb,
            ApplyToAll = rbApplyAll.Checked
        };
        return true;
    }

    private void btnApply_Click(object? sender, EventArgs e)
    {
        // Keeps the dialog open, so several settings can be tried in turn.
        if (BuildSettingsFromUI() && onApplyCallback != null)
        {
            onApplyCallback(ResultSettings, ApplyToAllStations);
        }
    }

    private void btnOk_Click(object? sender, EventArgs e)
    {
        if (BuildSettingsFromUI())
        {
            // Because btnOk has DialogResult None, invalid input leaves the dialog open; the
            // result is set only after validation passes.
            onApplyCallback?.Invoke(ResultSettings, ApplyToAllStations);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
